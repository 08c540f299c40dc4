/*
 * Runs a background loop that emails lab alerts. After a short startup delay, each pass opens a
 * new DI scope and runs three checks in a fixed order: trash purge warnings, host and disk alerts,
 * and the weekly Notes digest. The audit log acts as the worker's memory between passes: earlier
 * PurgeWarning, HostDown/HostUp and NotesDigest entries decide what is sent again. Disk alerts
 * keep their state in columns on each host instead. Each check saves its database changes before
 * handing mail to PortalNotifier.
 */
using Microsoft.EntityFrameworkCore;
using LabPortal.Core;
using LabPortal.Data;

namespace LabPortal.Web.Services;

/// <summary>Periodic e-mail checks: trash purge warnings, host down/up, mass-missing VMs, low disk space
/// and a weekly Notes digest.</summary>
public sealed class NotificationWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguration _config;
    private readonly ILogger<NotificationWorker> _log;

    public NotificationWorker(IServiceScopeFactory scopes, IConfiguration config,
        ILogger<NotificationWorker> log)
    {
        _scopes = scopes;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Evaluated on each read. The configured seconds, 300 by default, are clamped to 5..3600, so 2
    /// becomes 5 and 7200 becomes 3600.
    /// </summary>
    private TimeSpan Interval => TimeSpan.FromSeconds(Math.Clamp(
        _config.GetValue("Lab:NotificationIntervalSeconds", 300), 5, 3600));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first pass waits the shorter of the interval and 45 seconds. An interval of 300
        // gives 45 seconds; an interval of 10 gives 10 seconds.
        try { await Task.Delay(Interval < TimeSpan.FromSeconds(45) ? Interval : TimeSpan.FromSeconds(45), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // A failing pass is only logged, and the loop keeps its normal interval. Cancellation
            // ends the loop.
            try
            {
                // A fresh scope per pass gives each tick its own DbContext and services, which are
                // disposed after the pass.
                using var scope = _scopes.CreateScope();
                await TickAsync(scope.ServiceProvider, stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Notification worker"); }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Public and static so a pass can be run against any service provider, not only from the loop.
    /// </summary>
    public static async Task TickAsync(IServiceProvider sp, CancellationToken ct)
    {
        var db = sp.GetRequiredService<LabPortalDbContext>();
        var notifier = sp.GetRequiredService<PortalNotifier>();
        var o = sp.GetRequiredService<AppSettings>().Current;

        await PurgeWarningsAsync(db, notifier, o, ct);
        await HostAlertsAsync(db, notifier, o, ct);
        await NotesDigestAsync(db, notifier, o, ct);
    }

    /// <summary>Trashed VMs nearing the automatic purge get a one-shot warning mail before the purge.</summary>
    private static async Task PurgeWarningsAsync(LabPortalDbContext db, PortalNotifier notifier,
        LabOptions o, CancellationToken ct)
    {
        if (!o.AutoPurgeTrashEnabled || !o.MailPurgeWarningEnabled) return;
        // Example: with 30 days retention and 3 warning days, warnFrom is now minus 27 days, so
        // VMs trashed at least 27 days ago qualify.
        var warnFrom = DateTime.UtcNow.AddDays(o.PurgeWarningDaysSafe - o.TrashRetentionDaysSafe);
        var candidates = await db.VirtualMachines.Include(v => v.Host)
            .Where(v => v.TrashedAtUtc != null && v.TrashPurgedAtUtc == null
                     && v.TrashedAtUtc <= warnFrom && !v.DeletionProtected)
            .ToListAsync(ct);

        var warned = new List<VirtualMachine>();
        // Candidates are further filtered in memory by InTrash.
        foreach (var v in candidates.Where(v => v.InTrash))
        {
            var id = v.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var trashedAt = v.TrashedAtUtc!.Value;
            // Any PurgeWarning entry at or after this trash time counts as already warned. A VM
            // trashed again later has a newer TrashedAtUtc, so it can be warned once more.
            var alreadyWarned = await db.AuditLogs.AnyAsync(a => a.ObjectType == "VM" && a.ObjectId == id
                && a.Action == "PurgeWarning" && a.AtUtc >= trashedAt, ct);
            if (alreadyWarned) continue;
            // The logged date is the trash time plus retention, converted to portal time.
            VmLog.Add(db, v, "portal", "PurgeWarning",
                $"Last warning sent: trash is purged on {PortalTime.ToPortalTime(trashedAt.AddDays(o.TrashRetentionDaysSafe)):yyyy-MM-dd}.");
            warned.Add(v);
        }
        if (warned.Count > 0)
        {
            // Saved before sending, so the warning entries persist even if the mail call throws,
            // and later passes skip these VMs.
            await db.SaveChangesAsync(ct);
            await notifier.PurgeWarningsAsync(warned, ct);
        }
    }

    /// <summary>Host down/up transitions (noted in the audit log), pending mass-missing holds and low-disk
    /// volumes (re-sent after the repeat interval, with a note once they recover), batched into one digest mail.</summary>
    private static async Task HostAlertsAsync(LabPortalDbContext db, PortalNotifier notifier,
        LabOptions o, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var hosts = await db.Hosts.Where(h => h.Enabled).ToListAsync(ct);
        // Starts with empty host, missing, disk and recovered lists; the disk threshold is carried
        // for the mail text.
        var digest = new PortalMails.HostAlertDigest([], [], [], [], o.DiskAlertFreeGbSafe);
        var hostDown = now.AddMinutes(-o.HostDownMinutesSafe);
        var hostStale = now.AddMinutes(-o.HostStaleMinutesSafe);
        foreach (var host in hosts.Where(h => h.LastHeartbeatUtc != null))
        {
            var hostId = host.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The newest HostDown/HostUp entry (highest Id) is the recorded state. With no entry
            // the host counts as up.
            var lastState = await db.AuditLogs
                .Where(a => a.ObjectType == "Host" && a.ObjectId == hostId && (a.Action == "HostDown" || a.Action == "HostUp"))
                .OrderByDescending(a => a.Id).Select(a => a.Action).FirstOrDefaultAsync(ct);
            var nowDown = lastState == "HostDown";
            // Hosts in maintenance never go down. Only changes from the recorded state add a log
            // entry or a mail row.
            var isDown = host.LastHeartbeatUtc < hostDown && !host.Maintenance;
            var isUp = host.LastHeartbeatUtc >= hostStale;
            if (isDown && !nowDown)
            {
                // The audit entry is written even when host mail is off, so state tracking stays
                // correct.
                Log(db, hostId, "HostDown", $"No heartbeat since {host.LastHeartbeatUtc:u}.");
                if (o.MailHostDownEnabled) digest.Hosts.Add(new PortalMails.HostRow(host.Hostname, host.LastHeartbeatUtc, true));
            }
            else if (nowDown && isUp)
            {
                Log(db, hostId, "HostUp", $"Heartbeat again at {host.LastHeartbeatUtc:u}.");
                if (o.MailHostDownEnabled) digest.Hosts.Add(new PortalMails.HostRow(host.Hostname, host.LastHeartbeatUtc, false));
            }
        }

        // Called even when mass-missing mail is disabled.
        var holds = HostApiService.TakeUnmailedHolds();
        if (o.MailMassMissingEnabled) digest.Missing.AddRange(holds);

        if (o.MailDiskAlertEnabled)
        {
            var threshold = o.DiskAlertFreeGbSafe;
            var repeat = TimeSpan.FromHours(o.DiskAlertRepeatHoursSafe);
            // Pairs every enabled host with its volumes below the free-space threshold; hosts with
            // no heartbeat are included here.
            var statuses = hosts.Select(h => (h, vols: HostDisks.Low(HostDisks.Parse(h.VolumesJson), threshold))).ToList();
            var lowHosts = statuses.Where(s => s.vols.Count > 0).ToList();
            var recovered = statuses.Where(s => s.vols.Count == 0 && s.h.DiskAlertSignature != null).ToList();
            // Due if any low host has a new volume set, was never mailed, or its last mail is at
            // least the repeat interval old. Example: repeat 24 h and a mail sent 25 h ago makes
            // it due. Once due, every low host is listed, not only the changed ones.
            var due = lowHosts.Any(s => s.h.DiskAlertSignature != HostDisks.Signature(s.vols)
                    || s.h.DiskAlertSentUtc == null || now - s.h.DiskAlertSentUtc.Value >= repeat);
            // Recovered hosts still hold a signature from an earlier alert but now have no low
            // volumes.
            if (due || recovered.Count > 0)
            {
                // Reclaimable trash size per host, shown next to each low volume.
                var trashed = await db.VirtualMachines.AsNoTracking()
                    .Where(v => v.TrashedAtUtc != null && v.TrashPurgedAtUtc == null)
                    .ToListAsync(ct);
                // Reclaimable trash in GB per host ID, from VmLifecycle.SummarizeTrash.
                var gbByHost = trashed.GroupBy(v => v.HostId).ToDictionary(g => g.Key, g => VmLifecycle.SummarizeTrash(g.ToList(), o.TrashRetentionDaysSafe).Gb);
                if (due)
                {
                    foreach (var (h, vols) in lowHosts)
                    {
                        // Volumes missing from the last mailed signature are flagged as new,
                        // compared without case.
                        var lastSig = h.DiskAlertSignature?.Split('|', StringSplitOptions.RemoveEmptyEntries) ?? [];
                        foreach (var v in vols)
                            digest.Disks.Add(new PortalMails.DiskRow(h.Hostname, v.Name, v.Label, v.FreeGb, v.SizeGb,
                                !lastSig.Contains(v.Name, StringComparer.OrdinalIgnoreCase),
                                gbByHost.TryGetValue(h.Id, out var trashGb) ? trashGb : 0));
                        // Storing the current signature and time resets the repeat timer for this
                        // host.
                        h.DiskAlertSignature = HostDisks.Signature(vols);
                        h.DiskAlertSentUtc = now;
                    }
                }
                foreach (var (h, _) in recovered)
                {
                    // The stored signature lists the volumes that were low, with the separator
                    // replaced by commas for the mail.
                    digest.DisksRecovered.Add($"**{h.Hostname}**: {h.DiskAlertSignature!.Replace("|", ", ")} above {threshold:0} GB free again");
                    h.DiskAlertSignature = null;
                    h.DiskAlertSentUtc = null;
                }
            }
        }
        // Saves the audit entries and host disk fields before any mail goes out.
        await db.SaveChangesAsync(ct);
        if (digest.Any) await notifier.HostAlertsAsync(digest, ct);
    }

    /// <summary>Weekly digest of VMs with incomplete Notes, sent no earlier than 08:00 portal time.</summary>
    private static readonly TimeSpan DigestEvery = TimeSpan.FromDays(7);

    private static async Task NotesDigestAsync(LabPortalDbContext db, PortalNotifier notifier,
        LabOptions o, CancellationToken ct)
    {
        // Runs only when enabled and from 08:00 portal time onward.
        if (!o.MailNotesDigestEnabled || PortalTime.Now.Hour < 8) return;
        var since = DateTime.UtcNow - DigestEvery;
        // A NotesDigest entry within the last 7 days suppresses this run.
        if (await db.AuditLogs.AnyAsync(a => a.ObjectType == "Portal" && a.Action == "NotesDigest"
            && a.AtUtc >= since, ct)) return;

        var vms = (await db.VirtualMachines.AsNoTracking().Include(v => v.Host)
            .Where(v => v.Status != "Removed" && !v.MissingFromHost)
            .OrderBy(v => v.VmName).ToListAsync(ct))
            .Where(PortalNotifier.HasIncompleteNotes).ToList();
        // The entry is written even with zero VMs, which starts the next 7-day wait.
        Log(db, "notes", "NotesDigest", $"{vms.Count} VM(s) with incomplete Notes.");
        await db.SaveChangesAsync(ct);
        await notifier.NotesDigestAsync(vms, ct);
    }

    /// <summary>
    /// ObjectType is Portal for NotesDigest and Host for every other action.
    /// </summary>
    private static void Log(LabPortalDbContext db, string objectId, string action, string details)
        => db.AuditLogs.Add(new AuditLog { Actor = "portal", Action = action,
            ObjectType = action == "NotesDigest" ? "Portal" : "Host", ObjectId = objectId, Details = details });
}
