/*
 * Builds the dashboard page model for the VM estate. On GET it loads every VM whose status is not
 * Removed (all of them for admins, only the caller's own for everyone else) and derives the
 * headline counters, per-host status rows, a watch list and a JSON blob of chart datasets from
 * that one list. For admins it then adds an attention list drawn from settings, all hosts, recent
 * jobs, trash, decommission state and the audit log. OnGetAsync is the only entry point: it reads
 * settings first because the thresholds feed every later step, and the static helpers shape groups
 * into aligned label/data arrays for serialisation.
 */
using System.Text.Json;
using System.Globalization;
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Host = LabPortal.Core.Host;

namespace LabPortal.Web.Pages;

/// <summary>
/// Services arrive through the primary constructor; the actor supplies the caller, settings supply
/// thresholds and the lifecycle service is only asked about decommission holds.
/// </summary>
public class DashboardModel(LabPortalDbContext db, ActorAccessor actor, AppSettings settings,
    VmLifecycle lifecycle) : PageModel
{
    public Actor Me => actor.Current;

    /// <summary>
    /// These defaults only stand until OnGetAsync overwrites all three from settings.
    /// </summary>
    public int NoticeDays { get; private set; } = 10; // notice window, read from settings
    public int HostStaleMinutes { get; private set; } = 2;
    public double DiskAlertGb { get; private set; } = 80;

    // headline counters
    public int Total { get; private set; }
    public int Running { get; private set; }
    public int Off { get; private set; }
    /// <summary>
    /// Counts VMs flagged MissingFromHost as well as those whose derived status is Missing, so the
    /// counters overlap rather than partition Total.
    /// </summary>
    public int Missing { get; private set; }       // gone from the host / not inventoried
    public int Warnings { get; private set; }      // path or notes template
    /// <summary>
    /// Has no lower bound on the date, so already-expired VMs are counted here as well as in
    /// Expired.
    /// </summary>
    public int Expiring { get; private set; }      // expiry date within the notice window
    public int Expired { get; private set; }
    public int HostsReady { get; private set; }
    public int HostsTotal { get; private set; }
    public int CpuTotal { get; private set; }      // configured vCPUs, whole estate (in scope)
    public int RamGb { get; private set; }         // assigned (or startup) vRAM, GB

    /// <summary>
    /// Starts as an empty object so the page still has valid JSON before OnGetAsync fills it.
    /// </summary>
    public string ChartsJson { get; private set; } = "{}";   // pre-baked datasets, serialised on the server
    public List<HostPulse> Hosts { get; private set; } = [];         // per-host agent state
    public List<AttentionItem> Attention { get; private set; } = []; // things that need a human, admins only
    public List<WatchItem> Watch { get; private set; } = [];         // VMs that need a look

    public async Task OnGetAsync(CancellationToken ct)
    {
        // The Safe variants are read before anything else because the cutoff, stale window and
        // disk threshold all depend on them.
        NoticeDays = settings.Current.ExpiryNoticeDaysSafe;
        HostStaleMinutes = settings.Current.HostStaleMinutesSafe;
        DiskAlertGb = settings.Current.DiskAlertFreeGbSafe;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // With a notice window of 10 days, any expiry date up to today plus 10 counts as expiring.
        var cutoff = today.AddDays(NoticeDays);

        // Host is eager-loaded because non-admin host lists, chart grouping and watch items all
        // read v.Host after the query has run.
        var q = db.VirtualMachines.Include(v => v.Host).Where(v => v.Status != VmStatus.Removed);
        if (!Me.IsAdmin) // "mine" is the whole point for users - don't leak counts of other people's VMs
        {
            // Both sides are lower-cased so owner matching ignores case, and VMs with no owner
            // never match a non-admin.
            var upn = Me.Upn.ToLower();
            q = q.Where(v => v.OwnerEmail != null && v.OwnerEmail.ToLower() == upn);
        }
        var vms = await q.AsNoTracking().ToListAsync(ct);

        var staleAfter = DateTime.UtcNow.AddMinutes(-settings.Current.HostStaleMinutesSafe);
        // Admins see every host, including empty ones; others only see hosts carrying their own
        // VMs, with null hosts dropped by OfType and duplicates removed by Id.
        var hosts = Me.IsAdmin
            ? await db.Hosts.AsNoTracking().OrderBy(h => h.Hostname).ToListAsync(ct)
            : vms.Select(v => v.Host).OfType<Host>().DistinctBy(h => h.Id).OrderBy(h => h.Hostname).ToList();

        Total = vms.Count;
        Running = vms.Count(v => StatusOf(v) == VmStatus.Running);
        Off = vms.Count(v => StatusOf(v) == VmStatus.Off);
        // StatusOf maps MissingFromHost to Missing before Running is checked, so such a VM never
        // also counts as Running.
        Missing = vms.Count(v => v.MissingFromHost || StatusOf(v) == VmStatus.Missing);
        Warnings = vms.Count(v => v.HasPathWarning || v.HasNotesWarning);
        Expired = vms.Count(v => v.IsExpired);
        Expiring = vms.Count(v => v.ExpirationDate is { } d && d <= cutoff);
        CpuTotal = vms.Sum(v => v.ProcessorCount ?? 0);
        // Sums in MB and rounds once at the end; 4096 + 2048 + 1536 MB is 7680 MB, 7.5 GB, which
        // rounds to 8.
        RamGb = (int)Math.Round(vms.Sum(RamMb) / 1024.0);
        HostsTotal = hosts.Count;
        // Ready here ignores disk alerts, unlike the per-host state below, where a low disk
        // replaces "ready".
        HostsReady = hosts.Count(h => h.Enabled && !h.Maintenance
            && h.LastHeartbeatUtc is { } ha && ha >= staleAfter);

        Hosts = hosts.Select(h =>
        {
            var fresh = h.LastHeartbeatUtc is { } hb && hb >= staleAfter;
            var low = HostDisks.Low(h.Volumes, DiskAlertGb);
            var vmCount = vms.Count(v => v.HostId == h.Id);
            // The order sets precedence: disabled, then maintenance, then low disk, then stale, so
            // a silent host with a low volume shows "disk".
            var state = !h.Enabled ? "disabled" : h.Maintenance ? "maintenance" : low.Count > 0 ? "disk" : !fresh ? "stale" : "ready";
            // Free memory is shown in GB to one decimal, so 6656 MB becomes "6.5 GB"; missing
            // heartbeat or memory shows a dash.
            return new HostPulse(h.Hostname, state, fresh,
                h.LastHeartbeatUtc is { } hb2 ? PortalTime.ToPortalTime(hb2).ToString("HH:mm:ss") : "—",
                UptimeText.Display(h.BootTimeUtc),
                h.FreeMemoryMb is { } m ? $"{m / 1024.0:0.#} GB" : "—",
                vmCount, low.Count == 0 ? "" : string.Join("; ", low.Select(v => $"{v.Name} {v.FreeGb:0.#} GB")));
        }).ToList();

        Watch = BuildWatch(vms, cutoff);

        // Non-admins keep the empty array; admins get 14 days of jobs for the job-status chart.
        var jobs = Array.Empty<Job>();
        if (Me.IsAdmin)
        {
            var since = DateTime.UtcNow.AddDays(-14);
            jobs = await db.Jobs.AsNoTracking()
                .Where(j => j.CreatedAtUtc >= since)
                .ToArrayAsync(ct);
        }

        // Top-N charts fold the tail into "Other", the status and expiry charts use fixed label
        // orders, and jobs is null for non-admins, so JsonOpts drops the key entirely.
        ChartsJson = JsonSerializer.Serialize(new
        {
            status = Bucket(StatusOrder, vms.Select(StatusOf)),
            hostLoad = CountMap(vms.GroupBy(v => string.IsNullOrWhiteSpace(v.Host?.Hostname) ? "Unknown" : v.Host!.Hostname), null, 12),
            owners = CountMap(vms.GroupBy(v => string.IsNullOrWhiteSpace(v.OwnerEmail) ? "No owner" : v.OwnerEmail!), null, 10),
            expiry = Bucket(ExpiryLabels(NoticeDays), vms.Select(v => ExpiryBucket(v, NoticeDays))),
            warnings = new
            {
                labels = new[] { "Path", "Notes", "Missing", "Expired" },
                data = new[] { vms.Count(v => v.HasPathWarning), vms.Count(v => v.HasNotesWarning),
                               vms.Count(v => v.MissingFromHost), Expired }
            },
            domain = new
            {
                labels = new[] { "Domain joined", "Workgroup" },
                data = new[] { vms.Count(v => v.DomainJoined), vms.Count(v => !v.DomainJoined) }
            },
            generation = CountMap(vms.GroupBy(v => v.Generation is { } g ? $"Gen {g}" : "Unknown"), null, 12),
            cpuByHost = CountMap(vms.Where(v => (v.ProcessorCount ?? 0) > 0).GroupBy(v => v.Host?.Hostname ?? "Unknown"),
                g => g.Sum(v => v.ProcessorCount ?? 0), 12),
            ramByHost = CountMap(vms.Where(v => RamMb(v) > 0).GroupBy(v => v.Host?.Hostname ?? "Unknown"),
                g => (int)Math.Round(g.Sum(RamMb) / 1024.0), 12),
            disk = DiskSeries(hosts, DiskAlertGb),
            jobs = Me.IsAdmin ? Bucket(new[] { "Queued", "Claimed", "Running", "Succeeded", "Failed" },
                jobs.Select(j => string.IsNullOrWhiteSpace(j.Status) ? JobStatus.Queued : j.Status)) : null,
            isAdmin = Me.IsAdmin
        }, JsonOpts);

        // Built last and only for admins, because it queries the whole database rather than the
        // caller's scoped VM list.
        if (Me.IsAdmin)
            Attention = await BuildAttentionAsync(hosts, ct);
    }

    /// <summary>
    /// WhenWritingNull is what removes the jobs chart from non-admin output.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>A thing the admin is expected to act on - automation silently accumulating VMs
    /// (and host space) against their back is the failure mode this panel exists to prevent.</summary>
    // Level drives the colour: bad | warn. Href may be "/" when there is nothing to link to.
    public sealed record AttentionItem(string Level, string Text, string Href);

    /// <summary>
    /// Items come out in section order: automation and mail switches, credentials, hosts, failed
    /// jobs, trash, decommission and expiry, mail failures, notes.
    /// </summary>
    async Task<List<AttentionItem>> BuildAttentionAsync(List<Host> hosts, CancellationToken ct)
    {
        var o = settings.Current;
        var now = DateTime.UtcNow;
        var items = new List<AttentionItem>();

        // 1. Automation and mail that are switched OFF.
        if (!o.AutoDecomEnabled)
            items.Add(new("warn", "Automatic removal of expired VMs is OFF - expired VMs are kept until you act (Settings -> Automation)", "/Admin/Settings"));
        // Each disabled automation switch adds one warning, independently of the others.
        if (!o.AutoTrashMissingEnabled)
            items.Add(new("warn", "Leftover disks of VMs deleted in Hyper-V are NOT moved to the trash (Settings -> Automation)", "/Admin/Settings"));
        if (!o.AutoPurgeTrashEnabled)
            items.Add(new("warn", "Automatic trash purge is OFF - trashed disks keep using space (Hosts -> Trash column)", "/Admin/Hosts"));
        // A disabled SMTP switch takes precedence; readiness is only reported when mail is
        // switched on.
        if (!o.Smtp.Enabled)
            items.Add(new("bad", "Mail is OFF - no mail is sent to owners or admins", "/Admin/Settings#mail"));
        else if (!o.MailReady)
            items.Add(new("bad", $"Mail is not configured ({o.MailTransportLabel}) - no mail can be sent", "/Admin/Settings#mail"));

        // 2. Microsoft Graph's certificate or client secret expiring - without it mail sends silently fail.
        if (o.Graph.IsGraph)
        {
            DateTime? expires = null;
            string kind;
            // Certificate and secret expiry both end up in the same nullable expires value, so one
            // check below handles both.
            if (o.Graph.UsesCertificate)
            {
                kind = "certificate";
                var c = GraphCertificates.Describe(o.Graph.CertThumbprint);
                expires = c.NotAfterUtc;
                // An unreadable certificate with no expiry date gets its own item, because the
                // 30-day check below needs a date.
                if (!c.Ok && c.NotAfterUtc is null)
                    items.Add(new("bad", $"Microsoft Graph certificate: {c.Text}", "/Admin/Settings#mail"));
            }
            else
            {
                kind = "client secret";
                // An unparseable secret date leaves expires null, so no expiry item is raised.
                if (DateOnly.TryParse(o.Graph.SecretExpires, CultureInfo.InvariantCulture, out var d))
                    expires = d.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            }
            // Fires within 30 days of expiry; past dates are "bad", otherwise "warn" with whole
            // days truncated, so 12.7 days shows as 12.
            if (expires is not null && expires.Value - now <= TimeSpan.FromDays(30))
                items.Add(new(expires.Value <= now ? "bad" : "warn",
                    expires.Value <= now
                        ? $"Microsoft Graph {kind} has EXPIRED ({expires.Value:yyyy-MM-dd}) - no mail is sent until you renew it"
                        : $"Microsoft Graph {kind} expires on {expires.Value:yyyy-MM-dd} ({Math.Max(0, (int)(expires.Value - now).TotalDays)} days) - renew it in the app registration and Settings → Mail",
                    "/Admin/Settings#mail"));
        }

        // 3. Hosts that went silent - jobs pile up as Queued, inventory stops updating.
        var staleAfter = now.AddMinutes(-o.HostStaleMinutesSafe);
        // A host that has never sent a heartbeat counts as stale and is reported as silent since
        // "ever"; disabled or maintenance hosts are skipped.
        foreach (var h in hosts.Where(h => h.Enabled && !h.Maintenance
            && (h.LastHeartbeatUtc is null || h.LastHeartbeatUtc < staleAfter)))
            items.Add(new("bad", $"Host {h.Hostname}: no heartbeat since {(h.LastHeartbeatUtc is { } lh ? lh.ToPortalTime().ToString("yyyy-MM-dd HH:mm") : "ever")} - jobs and inventory are stuck",
                "/Admin/Hosts"));

        // 3b. A mass MISSING on a host that is being held pending review.
        foreach (var hold in HostApiService.MassMissingHolds)
        {
            // A hold on a host absent from the list is shown by its Id instead of a name.
            var name = hosts.FirstOrDefault(h => h.Id == hold.HostId)?.Hostname ?? $"#{hold.HostId}";
            items.Add(new("bad", $"Host {name}: {hold.Gone} VM(s) vanished from inventory at once - held since {hold.SinceUtc.ToPortalTime():HH:mm}, check Hyper-V on the host",
                "/Admin/Hosts"));
        }

        // 4. Failed jobs, most recent ones.
        var since = now.AddHours(-24);
        // Takes the 50 newest failures of the last 24 hours by Id; only 8 are itemised, so the
        // summary below reports at most 42 more.
        var failed = await db.Jobs.AsNoTracking().Include(j => j.VirtualMachine)
            .Where(j => j.Status == JobStatus.Failed && j.CompletedAtUtc != null && j.CompletedAtUtc >= since)
            .OrderByDescending(j => j.Id).Take(50).ToListAsync(ct);
        foreach (var j in failed.Take(8))
        {
            // Falls back to FAILED when ResultJson is empty, malformed or has a non-string code;
            // the empty catch covers both parse and GetString errors.
            var code = "FAILED";
            try
            {
                using var doc = JsonDocument.Parse(j.ResultJson ?? "{}");
                if (doc.RootElement.TryGetProperty("code", out var c) && c.GetString() is { } s) code = s;
            }
            catch { }
            var vmName = j.VirtualMachine?.VmName ?? "-";
            var link = j.VirtualMachineId is { } vmid ? $"/Vms/Details/{vmid}" : "/";
            // These three codes are treated as expected refusals and shown as warnings instead of
            // failures.
            items.Add(new(code is "DISK_IN_USE" or "PROTECTED" or "RETIRED" ? "warn" : "bad",
                $"Job {j.Type} for {vmName} failed {j.CompletedAtUtc!.Value.ToPortalTime():MM-dd HH:mm}: {code}", link));
        }
        if (failed.Count > 8)
            items.Add(new("bad", $"... and {failed.Count - 8} more failed job(s) in the last 24 h", "/"));

        // 5. Trashed disks about to be purged for good.
        var purgeBefore = now.AddDays(o.PurgeWarningDaysSafe - o.TrashRetentionDaysSafe);
        // Trashed before now plus warning days minus retention days; with 30 days retention and a
        // 7-day warning that means trashed 23 or more days ago, so the purge is due within a week.
        var inTrash = await db.VirtualMachines.AsNoTracking()
            .Where(v => v.TrashedAtUtc != null && v.TrashPurgedAtUtc == null
                && v.TrashedAtUtc <= purgeBefore && !v.DeletionProtected)
            .ToListAsync(ct);
        // The purge warnings are only added when automatic purge is on, since otherwise nothing
        // gets purged.
        foreach (var v in o.AutoPurgeTrashEnabled ? inTrash : [])
            items.Add(new("warn", $"{v.VmName}: trash purged for good on {v.TrashedAtUtc!.Value.AddDays(o.TrashRetentionDaysSafe).ToPortalTime():yyyy-MM-dd} - restore now if still needed",
                $"/Vms/Details/{v.Id}"));

        // 6. VMs stuck in Decom, and expired VMs piling up with removal switched off / on hold.
        var decom = await db.VirtualMachines.AsNoTracking()
            .Where(v => v.Status == VmStatus.Decom && !v.DeletionProtected)
            .OrderBy(v => v.DecomAtUtc).ToListAsync(ct);
        // Oldest Decom entries come first and only 8 are listed; the removal date is DecomAtUtc,
        // or now when it is unset, plus the purge days.
        foreach (var v in decom.Take(8))
            items.Add(new("warn", o.AutoDecomEnabled
                ? $"{v.VmName} in Decom: removed to trash on {(v.DecomAtUtc ?? now).AddDays(o.DecomPurgeDaysSafe).ToPortalTime():yyyy-MM-dd} unless Duration is extended"
                : $"{v.VmName} in Decom - automatic removal is off, it stays until you act",
                $"/Vms/Details/{v.Id}"));

        // VMs whose expiry date is on or before today minus the grace days should already be in
        // Decom.
        var dayStart = DateOnly.FromDateTime(now).AddDays(-o.DecomAfterExpiryDaysSafe);
        var expiredVms = await db.VirtualMachines
            .Where(v => v.ExpirationDate != null && v.ExpirationDate <= dayStart
                && v.Status != VmStatus.Decom && v.Status != VmStatus.Removed && !v.DeletionProtected)
            .OrderBy(v => v.ExpirationDate).ToListAsync(ct);
        var onHold = 0;
        // With automatic removal off, up to 8 examples plus a summary are listed, then the list is
        // cleared so no hold checks run below.
        if (!o.AutoDecomEnabled)
        {
            foreach (var v in expiredVms.Take(8))
                items.Add(new("warn", $"{v.VmName} expired {v.ExpirationDate:yyyy-MM-dd} - kept (automatic removal is off)", $"/Vms/Details/{v.Id}"));
            if (expiredVms.Count > 8)
                items.Add(new("warn", $"... and {expiredVms.Count - 8} more expired VM(s)", "/?filter=expiring"));
            expiredVms.Clear();
        }

        // Full set, not just the 8 examples above - the count is the whole point of this item.
        foreach (var v in expiredVms)
        {
            // A null reason means the VM is not held and is skipped; each VM costs one lifecycle
            // call.
            var reason = await lifecycle.DecomHoldReasonAsync(v, ct);
            if (reason == null)
                continue;
            // Every held VM is counted, but only the first 8 are itemised.
            if (++onHold <= 8)
                items.Add(new("bad", $"{v.VmName} expired {v.ExpirationDate:yyyy-MM-dd} - removal on hold: {reason}. Fix the Owner or approve on the VM page",
                    $"/Vms/Details/{v.Id}"));
        }
        if (onHold > 8)
            items.Add(new("bad", $"... and {onHold - 8} more expired VM(s) on hold", "/?filter=expiring"));

        // 7. Mail failures are silent otherwise - nobody reads the audit log day to day.
        var mailFailed = await db.AuditLogs.AsNoTracking()
            .CountAsync(a => a.ObjectType == "Mail" && a.Action == "MailFailed" && a.AtUtc >= since, ct);
        // Reuses the 24-hour window from the failed-jobs section.
        if (mailFailed > 0)
            items.Add(new("bad", $"{mailFailed} mail(s) failed in the last 24 h - owners may not be warned; check SMTP (Settings -> Test email)", "/Admin/Settings"));

        // 8. VMs that never receive expiry notices because their Notes are incomplete.
        var incompleteNotes = (await db.VirtualMachines.AsNoTracking()
            .Where(v => v.Status != VmStatus.Removed && !v.MissingFromHost)
            .ToListAsync(ct))
            .Count(PortalNotifier.HasIncompleteNotes);
        // Loads all non-removed, non-missing VMs and applies the notes check in memory.
        if (incompleteNotes > 0)
            items.Add(new("warn", $"{incompleteNotes} VM(s) with incomplete Notes (no Owner / Duration / Description) - never get expiry notices", "/?filter=notes"));

        return items;
    }

    /// <summary>
    /// Soonest expiry comes first, with no expiry sorted last as 9999, then by name; each VM gets
    /// only its first matching kind, VMs with none are skipped, and the list is cut to 12.
    /// </summary>
    static List<WatchItem> BuildWatch(List<VirtualMachine> vms, DateOnly cutoff)
    {
        var items = new List<WatchItem>();
        foreach (var v in vms.OrderBy(v => v.DaysUntilExpiry ?? 9999).ThenBy(v => v.VmName))
        {
            if (v.MissingFromHost) items.Add(Item(v, "missing", "Missing from last inventory"));
            else if (v.IsExpired) items.Add(Item(v, "expired", $"Duration {v.ExpirationDate:yyyy-MM-dd}"));
            else if (v.ExpirationDate is { } d && d <= cutoff) items.Add(Item(v, "expiring", $"{v.DaysUntilExpiry} day(s) left"));
            else if (v.HasNotesWarning) items.Add(Item(v, "notes", "Notes template incomplete"));
            else if (v.HasPathWarning) items.Add(Item(v, "path", "Config or disk outside default path"));
        }
        return items.Take(12).ToList();
    }

    /// <summary>
    /// Hostless VMs show a dash in place of the host name.
    /// </summary>
    static WatchItem Item(VirtualMachine v, string kind, string detail)
        => new(kind, v.VmName, v.Host?.Hostname ?? "—", detail, $"/Vms/Details/{v.Id}");

    public sealed record WatchItem(string Kind, string Name, string Host, string Detail, string Href);

    public sealed record HostPulse(string Hostname, string State, bool Fresh, string Heartbeat, string Uptime, string FreeRam, int Vms, string DiskAlert);

    /// <summary>
    /// Removed, Decom and Missing flags win over the stored status; any status outside StatusOrder,
    /// compared ignoring case, becomes "Other".
    /// </summary>
    static string StatusOf(VirtualMachine v)
        => v.IsRemoved ? VmStatus.Removed : v.IsDecom ? VmStatus.Decom : v.MissingFromHost ? VmStatus.Missing
         : StatusOrder.Contains(v.Status, StringComparer.OrdinalIgnoreCase) ? v.Status : "Other";

    /// <summary>
    /// Assigned memory is preferred, falling back to startup memory and then 0.
    /// </summary>
    static int RamMb(VirtualMachine v) => v.MemoryAssignedMb ?? v.MemoryStartupMb ?? 0;

    /// <summary>
    /// Also serves as the label order for the status chart; Removed is not listed, so Bucket drops
    /// any VM mapped to it.
    /// </summary>
    static readonly string[] StatusOrder = [VmStatus.Running, VmStatus.Off, VmStatus.Saved, VmStatus.Paused, VmStatus.Decom, VmStatus.Missing, "Other"];

    /// <summary>
    /// Labels must match ExpiryBucket's strings exactly; a notice of 10 gives "11–30 days", while
    /// 30 or more yields "≤30 days" twice and Distinct keeps one.
    /// </summary>
    static string[] ExpiryLabels(int notice) => new[] { "Expired", $"≤{notice} days", notice < 30 ? $"{notice + 1}–30 days" : "≤30 days", "31–90 days", "Later", "No duration" }.Distinct().ToArray();

    /// <summary>
    /// With a notice of 10, 0 days gives "≤10 days", 25 gives "11–30 days" and 60 gives "31–90
    /// days"; negative days mean expired.
    /// </summary>
    static string ExpiryBucket(VirtualMachine v, int notice)
    {
        if (v.DaysUntilExpiry is not { } d) return "No duration";
        if (d < 0) return "Expired";
        if (d <= notice) return $"≤{notice} days";
        if (d <= 30) return notice >= 30 ? "≤30 days" : $"{notice + 1}–30 days";
        if (d <= 90) return "31–90 days";
        return "Later";
    }

    /// <summary>
    /// Counts values ignoring case, then reads them back in label order, so data aligns with
    /// labels, missing labels get 0 and unlisted values are dropped.
    /// </summary>
    static object Bucket(IReadOnlyList<string> labels, IEnumerable<string> values)
    {
        var map = values.GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        return new { labels, data = labels.Select(l => map.TryGetValue(l, out var n) ? n : 0).ToArray() };
    }

    /// <summary>
    /// Groups with a zero value are dropped, and the rest are sorted by value descending, then by
    /// key; with top 12 and 15 groups, 11 are kept and the last 4 are summed into "Other".
    /// </summary>
    static object CountMap<T>(IEnumerable<IGrouping<string, T>> groups, Func<IGrouping<string, T>, int>? value = null, int top = 12)
    {
        value ??= g => g.Count();
        var rows = groups.Select(g => (g.Key, n: value(g))).Where(r => r.n > 0)
                         .OrderByDescending(r => r.n).ThenBy(r => r.Key, StringComparer.OrdinalIgnoreCase).ToList();
        if (rows.Count > top) rows = rows.Take(top - 1).Append(("Other", rows.Skip(top - 1).Sum(r => r.n))).ToList();
        return new { labels = rows.Select(r => r.Key).ToArray(), data = rows.Select(r => r.n).ToArray() };
    }

    /// <summary>
    /// Produces one bar per host volume, with four parallel lists that stay index-aligned; used
    /// space is clamped at 0 and volumes below the alert threshold get the alert colour.
    /// </summary>
    static object DiskSeries(IReadOnlyList<Host> hosts, double alertGb)
    {
        var labels = new List<string>();
        var used = new List<double>();
        var free = new List<double>();
        var colors = new List<string>();
        foreach (var h in hosts)
            foreach (var v in h.Volumes)
            {
                labels.Add(ShortHost(h.Hostname) + " " + v.Name);
                var u = Math.Max(0, v.SizeGb - v.FreeGb);
                used.Add(Math.Round(u, 1));
                free.Add(Math.Round(v.FreeGb, 1));
                colors.Add(v.FreeGb < alertGb ? "#e07a7a" : "#5dcaa5");
            }
        return new { labels, used, free, colors };
    }

    /// <summary>
    /// Turns "web01.lab.local" into "web01"; a name starting with a dot, or with none, is returned
    /// whole.
    /// </summary>
    static string ShortHost(string hostname)
    {
        var dot = hostname.IndexOf('.', StringComparison.Ordinal);
        return dot > 0 ? hostname[..dot] : hostname;
    }
}
