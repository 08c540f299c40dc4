/*
 * Builds every mail LAB Portal sends as a MailContent: a subject, heading, tone banner,
 * paragraphs, fact and row tables, callouts, a button into the portal and a footer. Single-VM
 * mails (expiry, turn-off, trash, last purge warning, restore) share the VmFacts table and the
 * VmLink button. Digest mails (host alerts, per-owner expiry and purge lists, admin summaries,
 * incomplete Notes) take prepared rows from the caller. UTC times are converted to portal time
 * before they are shown, and the LabOptions switches change the consequence text.
 */
using LabPortal.Core;

namespace LabPortal.Web.Services;

/// <summary>
/// All mails LAB Portal sends.
/// </summary>
public static class PortalMails
{
    // Who gets which footer: owners are told why they get their mail; admins that
    // the summaries are theirs.
    private const string OwnerFooter = "You get this mail as the owner of this VM or as a LAB Portal admin.";
    private const string AdminFooter = "You get this mail as a LAB Portal admin recipient (Settings → SMTP).";

    /// <summary>
    /// Both formatters convert UTC to portal time before formatting. D shows the date only; DT adds
    /// hours and minutes and turns a null time into "never".
    /// </summary>
    private static string D(DateTime utc) => PortalTime.ToPortalTime(utc).ToString("yyyy-MM-dd");
    private static string DT(DateTime? utc) => utc is null ? "never" : PortalTime.ToPortalTime(utc.Value).ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Singular only for exactly 1. Callers pass the absolute value for overdue counts, as
    /// ExpiryForOwner does with -v.Days.
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    /// <summary>Link into the portal: the VM's page, or the start page when the VM has no id yet.</summary>
    private static string VmLink(VirtualMachine vm) => vm.Id > 0 ? $"/Vms/Details/{vm.Id}" : "/";

    /// <summary>
    /// Builds the three-line Notes text a user can paste into Hyper-V. The owner is the trimmed
    /// email if LooksLikeEmail accepts it, otherwise a placeholder. Duration is today's portal date
    /// plus DefaultExtendDaysSafe days, so with 30 it suggests the date 30 days from today. A blank
    /// description is replaced by a prompt text.
    /// </summary>
    public static string NotesFor(VirtualMachine vm, LabOptions o)
        => $"Owner: {(PortalMail.LooksLikeEmail(vm.OwnerEmail) ? vm.OwnerEmail!.Trim() : "name@company.example")}\n" +
           $"Duration: {DateOnly.FromDateTime(PortalTime.Now).AddDays(o.DefaultExtendDaysSafe):yyyy-MM-dd}\n" +
           $"Description: {(string.IsNullOrWhiteSpace(vm.Description) ? "Short reason this VM exists" : vm.Description!.Trim())}";

    /// <summary>The standard facts table of a single-VM mail: VM, host, owner, description + extras.</summary>
    private static MailContent VmFacts(MailContent m, VirtualMachine vm, string? hostname, params (string Key, string Value)[] extra)
        => m.Facts([("Virtual machine", $"**{vm.VmName}**"), ("Host", hostname ?? vm.Host?.Hostname), ("Owner", vm.OwnerEmail), ("Description", vm.Description), .. extra]);

    /// <summary>
    /// Precondition: vm.ExpirationDate must be set, because the ! and .Value throw on null. days is
    /// the signed day count to expiry: negative means expired, 0 means today. For example, days = 3
    /// gives the subject "expires in 3 days" and the banner "3 days left · Duration &lt;date&gt;".
    /// </summary>
    public static MailContent Expiry(VirtualMachine vm, string? hostname, int days, LabOptions o)
    {
        var due = vm.ExpirationDate!.Value;
        // Whether the VM has expired selects the subject, heading, tone (Bad or Warn), preheader
        // and first paragraph.
        var expired = days < 0;
        var m = new MailContent(
                expired ? $"[LAB] VM {vm.VmName} has expired" : $"[LAB] VM {vm.VmName} expires in {Days(days)}",
                expired ? $"{vm.VmName} has expired" : $"{vm.VmName} expires in {Days(days)}")
            .WithKicker("VM expiry")
            .WithTone(expired ? MailTone.Bad : MailTone.Warn,
                expired ? $"Expired on {due:yyyy-MM-dd}" : days == 0 ? "Expires today" : $"{Days(days)} left · Duration {due:yyyy-MM-dd}");
        m.Preheader = expired ? "Extend Duration if you still need it." : $"Duration ends {due:yyyy-MM-dd}. Extend it if you still need the VM.";
        m.P(expired
            ? $"The Duration of virtual machine **{vm.VmName}** ended on **{due:yyyy-MM-dd}**."
            : $"The Duration of virtual machine **{vm.VmName}** ends on **{due:yyyy-MM-dd}** ({Days(days)} left).");
        VmFacts(m, vm, hostname, ("Duration", $"{due:yyyy-MM-dd}"));
        // Same three switches as ConsequenceText, worded for one VM. With auto-decom on,
        // ShutdownOnDecom adds the turn-off step, and AutoPurgeTrashEnabled chooses between a
        // timed restore window and an admin-emptied trash.
        m.Callout(o.AutoDecomEnabled
            ? $"After Duration the VM will be {(o.ShutdownOnDecom ? "**turned off**, then " : "")}**removed after {Days(o.DecomPurgeDaysSafe)}** " +
              $"and its disks moved to the host trash {(o.AutoPurgeTrashEnabled ? $"({Days(o.TrashRetentionDaysSafe)} to restore, then deleted permanently)" : "(restorable by an admin until the trash is emptied)")}."
            : "Automatic removal is currently **switched off** by the LAB admins. Please still extend Duration if you need the VM, or tell the admins it can be deleted.");
        // Shows the Notes block from NotesFor so the owner can extend Duration without opening the
        // portal.
        m.P("**To keep it**, extend Duration on the VM page in LAB Portal (Extend), or update the Hyper-V Notes of the VM:")
         .Code("Hyper-V Notes", NotesFor(vm, o));
        return m.Button("Open the VM in LAB Portal", VmLink(vm)).WithFooter(OwnerFooter);
    }

    /// <summary>
    /// hardPowerOff only changes the sentence that says how the VM was stopped.
    /// </summary>
    public static MailContent TurnedOff(VirtualMachine vm, string? hostname, bool hardPowerOff, LabOptions o)
    {
        // The removal date is the decom start plus DecomPurgeDaysSafe. It falls back to the
        // current time when DecomAtUtc is null, so decom at noon with 7 days shows the date seven
        // days later.
        var removeOn = (vm.DecomAtUtc ?? DateTime.UtcNow).AddDays(o.DecomPurgeDaysSafe);
        var m = new MailContent(
                $"[LAB] VM {vm.VmName} was turned off - Duration expired",
                $"{vm.VmName} was turned off")
            .WithKicker("VM decommissioned")
            .WithTone(MailTone.Warn, "Removal on " + D(removeOn));
        m.Preheader = $"Duration ended. Extend it before {D(removeOn)} to keep the VM.";
        m.P($"LAB Portal turned off **{vm.VmName}** because its Duration ({vm.ExpirationDate:yyyy-MM-dd}) has passed and it entered Decom. " +
            (hardPowerOff
                ? "It did not respond to a guest shutdown, so it was **powered off** (like pulling the plug)."
                : "It was shut down from the guest OS."));
        VmFacts(m, vm, hostname, ("Duration", $"{vm.ExpirationDate:yyyy-MM-dd}"), ("Removal", D(removeOn)));
        // The trash sentence depends on AutoPurgeTrashEnabled: a retention period in days, or kept
        // until an admin deletes the files.
        m.Callout($"On **{D(removeOn)}** the VM will be removed and its disks moved to the host trash " +
                  (o.AutoPurgeTrashEnabled
                      ? $"({Days(o.TrashRetentionDaysSafe)} more to restore, then deleted permanently)."
                      : "(they stay there until an admin deletes them)."));
        m.P("**To keep it:** extend Duration (VM page → Extend, or Hyper-V Notes). That cancels Decom. Then start the VM again.");
        return m.Button("Open the VM in LAB Portal", VmLink(vm)).WithFooter(OwnerFooter);
    }

    /// <summary>
    /// files and gb are the counts for the moved disk files. gb is shown with at most one decimal,
    /// so 12.34 becomes "12.3 GB".
    /// </summary>
    public static MailContent Trashed(VirtualMachine vm, string? hostname, DateTime purgeOnUtc, int files, double gb, LabOptions o)
    {
        var m = new MailContent($"[LAB] VM {vm.VmName} moved to trash - restorable until {D(purgeOnUtc)}", $"{vm.VmName} was removed")
            .WithKicker("VM removed")
            .WithTone(MailTone.Bad, "Restorable until " + D(purgeOnUtc));
        m.Preheader = $"Its disks are in the host trash until {D(purgeOnUtc)}.";
        m.P($"LAB Portal removed virtual machine **{vm.VmName}** from host **{hostname}**. Its disks were moved to the host trash.");
        VmFacts(m, vm, hostname,
            ("Reason", vm.RemovedReason),
            ("Disk files", $"{files} file(s), {gb:0.#} GB"),
            ("Restorable until", D(purgeOnUtc)));
        m.Callout(o.AutoPurgeTrashEnabled
            ? $"After **{D(purgeOnUtc)}** the files are deleted permanently and the VM can no longer be restored."
            : "The files stay in the trash until an admin deletes them.");
        m.P("To get the VM back, ask a LAB Portal admin to use **Restore** (Removed tab or the VM page).");
        return m.Button("Open the VM in LAB Portal", VmLink(vm)).WithFooter(OwnerFooter);
    }

    public static MailContent PurgeWarning(VirtualMachine vm, string? hostname, DateTime purgeOnUtc)
    {
        // Whole days left, rounded up and never negative. Purge in 1.2 days shows "2 days"; a
        // purge date already past shows "0 days".
        var left = Math.Max(0, (int)Math.Ceiling((purgeOnUtc - DateTime.UtcNow).TotalDays));
        var m = new MailContent($"[LAB] Last warning: VM {vm.VmName} will be deleted permanently on {D(purgeOnUtc)}", $"Last warning: {vm.VmName}")
            .WithKicker("Trash")
            .WithTone(MailTone.Bad, "Deleted permanently on " + D(purgeOnUtc));
        m.Preheader = $"{Days(left)} left to restore it.";
        // The "in trash since" date is shown only when TrashedAtUtc is set, otherwise a dash.
        m.P($"The disks of **{vm.VmName}** have been in the trash since {(vm.TrashedAtUtc is { } trashed ? D(trashed) : "-")}. " +
            $"In **{Days(left)}**, on **{D(purgeOnUtc)}**, they are deleted permanently and the VM can no longer be restored.");
        VmFacts(m, vm, hostname, ("Deleted on", D(purgeOnUtc)));
        m.Callout("If you still need it, ask a LAB Portal admin to **Restore** it now (Removed tab or the VM page).");
        return m.Button("Open the VM in LAB Portal", VmLink(vm)).WithFooter(OwnerFooter);
    }

    /// <summary>
    /// The new Duration row reads vm.ExpirationDate as already updated by the restore. A null date
    /// formats as empty.
    /// </summary>
    public static MailContent Restored(VirtualMachine vm, string? hostname)
    {
        var m = new MailContent($"[LAB] VM {vm.VmName} restored", $"{vm.VmName} is back")
            .WithKicker("VM restored")
            .WithTone(MailTone.Ok, "Restored from the trash");
        m.Preheader = "It is turned off - start it when you need it.";
        m.P($"Virtual machine **{vm.VmName}** on host **{hostname}** was restored from the trash. It is **turned off** - start it when you need it.");
        VmFacts(m, vm, hostname, ("New Duration", $"{vm.ExpirationDate:yyyy-MM-dd}"));
        m.P("Disks, CPU, memory, network switch and MAC address are as before. Checkpoints were not restored.");
        return m.Button("Open the VM in LAB Portal", VmLink(vm)).WithFooter(OwnerFooter);
    }

    /// <summary>
    /// Age of a heartbeat, coarser as it grows: 48 hours or more as whole days, 120 minutes or more
    /// as whole hours, else minutes. For example 50 h gives "2 days", 3 h 10 min gives "3 h", 90
    /// min gives "90 min".
    /// </summary>
    private static string Ago(DateTime? utc)
    {
        if (utc is null) return "never seen";
        var t = DateTime.UtcNow - utc.Value;
        return t.TotalHours >= 48 ? $"{(int)t.TotalDays} days" : t.TotalMinutes >= 120 ? $"{(int)t.TotalHours} h" : $"{(int)t.TotalMinutes} min";
    }

    /// <summary>
    /// From 1024 GB upward the size is shown in TB with one decimal, so 2048 gives "2 TB". Below
    /// that it is whole GB, so 500.4 gives "500 GB".
    /// </summary>
    private static string Size(double gb) => gb >= 1024 ? $"{gb / 1024:0.#} TB" : $"{gb:0} GB";

    /// <summary>Up to four names, the rest as a count (one mail may name many VMs).</summary>
    private static string Names(IReadOnlyList<string> names) =>
        names.Count > 4 ? string.Join(", ", names.Take(4)) + $" (+{names.Count - 4})" : string.Join(", ", names);

    /// <summary>
    /// Down splits the rows in HostAlerts: true rows go to the not-responding table, false rows to
    /// Back online.
    /// </summary>
    public sealed record HostRow(string Host, DateTime? LastHeartbeatUtc, bool Down);
    /// <summary>
    /// Seen and Active appear as "Reported / known", and UntilUtc as the end of the hold.
    /// </summary>
    public sealed record MissingRow(string Host, IReadOnlyList<string> Names, int Active, int Seen, DateTime UntilUtc);

    /// <summary>
    /// One disk on one host. <see cref="TrashGb"/> is space LabPortal-Trash holds on that volume.
    /// </summary>
    public sealed record DiskRow(string Host, string Volume, string Label, double FreeGb, double SizeGb, bool IsNew, double TrashGb);

    /// <summary>
    /// Host alerts, one mail for all hosts.
    /// </summary>
    public sealed record HostAlertDigest(List<HostRow> Hosts, List<MissingRow> Missing, List<DiskRow> Disks, List<string> DisksRecovered, double DiskThreshold)
    {
        /// <summary>
        /// HostAlerts relies on this being true. With all four lists empty the reason text is
        /// empty, and why[0] would throw.
        /// </summary>
        public bool Any => Hosts.Count + Missing.Count + Disks.Count + DisksRecovered.Count > 0;
    }

    /// <summary>
    /// Builds one mail for all hosts. Sections appear in a fixed order (down, missing, low disk,
    /// back online, recovered), each only when its list has rows.
    /// </summary>
    public static MailContent HostAlerts(HostAlertDigest d, LabOptions o)
    {
        var down = d.Hosts.Where(h => h.Down).ToList();
        var back = d.Hosts.Where(h => !h.Down).ToList();
        // Disk rows are grouped by host, ignoring case, so two low volumes on one host count as
        // one host in the subject.
        var diskHosts = d.Disks.Select(x => x.Host).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // Every reason lives in the subject, because one inbox line is all most
        // people read.
        var reasons = new List<string>();
        if (down.Count > 0) reasons.Add(down.Count == 1 ? $"{down[0].Host} not responding" : $"{down.Count} hosts not responding");
        if (d.Missing.Count > 0) reasons.Add(d.Missing.Count == 1 ? $"VMs vanished from {d.Missing[0].Host}" : $"VMs vanished from {d.Missing.Count} hosts");
        if (d.Disks.Count > 0) reasons.Add(diskHosts == 1 ? $"low disk on {d.Disks[0].Host}" : $"low disk on {diskHosts} hosts");
        if (back.Count > 0) reasons.Add(back.Count == 1 ? $"{back[0].Host} is back" : $"{back.Count} hosts back");
        // Recovered disks are named only when nothing else happened; otherwise the other reasons
        // already fill the subject.
        if (d.DisksRecovered.Count > 0 && reasons.Count == 0) reasons.Add("disk space recovered");
        var why = string.Join(", ", reasons);

        // The worst reason decides the banner's colour (a down host is never just "info").
        var tone = down.Count + d.Missing.Count > 0 ? MailTone.Bad : d.Disks.Count > 0 ? MailTone.Warn : MailTone.Info;
        var m = new MailContent("[LAB] Host alerts: " + why, "Host alerts")
            .WithKicker("Hosts").WithTone(tone, char.ToUpperInvariant(why[0]) + why[1..]);
        m.Preheader = why;

        if (down.Count > 0)
        {
            m.Table($"Not responding (no heartbeat for {o.HostDownMinutesSafe}+ min)", ["Host", "Last heartbeat", "Silent for"],
                down.Select(h => new MailTableRow(["**" + h.Host + "**", DT(h.LastHeartbeatUtc), Ago(h.LastHeartbeatUtc)], MailTone.Bad, 2)));
            m.Callout("Until a host is back, nothing on it is updated: no inventory, no Start/Stop, no trash or restore jobs. " +
                      "Check the host (power, network), the service **LabPortalHostAgent** and the Event Log **LabPortal.HostAgent**. " +
                      "Planned work? Put the host in **Maintenance** on the Hosts tab to silence this alert.", MailTone.Bad);
        }

        if (d.Missing.Count > 0)
        {
            m.Table("VMs vanished from the inventory - held, nothing marked Missing yet", ["Host", "Missing", "Reported / known", "Held until"],
                d.Missing.Select(x => new MailTableRow(["**" + x.Host + "**", Names(x.Names), $"{x.Seen} / {x.Active}", DT(x.UntilUtc)], MailTone.Warn, 1)));
            m.Callout("If Hyper-V or the agent recovers before the hold ends, nothing happens. If the same VMs are still missing then, they are marked Missing " +
                      "(and later their disks go to the trash).", MailTone.Warn);
        }

        if (d.Disks.Count > 0)
        {
            // Rows are sorted by host (case-insensitive), then volume, so each host's volumes stay
            // together.
            m.Table($"Low disk space (below {d.DiskThreshold:0} GB free)", ["Host", "Volume", "Free", "Size", "Free %", "Trash"],
                d.Disks.OrderBy(x => x.Host, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Volume).Select(x =>
                {
                    // A volume with size 0 gets 0 %. That also makes it critical through the pct <
                    // 5 test.
                    var pct = x.SizeGb > 0 ? x.FreeGb / x.SizeGb * 100 : 0;
                    // Critical when it is half way into the danger zone or almost gone by percentage.
                    var critical = x.FreeGb < d.DiskThreshold / 2 || pct < 5;
                    return new MailTableRow(["**" + x.Host + "**" + (x.IsNew ? " · new" : ""), x.Volume + (string.IsNullOrWhiteSpace(x.Label) ? "" : " (" + x.Label + ")"),
                        $"{x.FreeGb:0.#} GB", Size(x.SizeGb), $"{pct:0}%", x.TrashGb > 0 ? $"{x.TrashGb:0.#} GB" : "-"], critical ? MailTone.Bad : MailTone.Warn, 2);
                }));
            // The explanation of the Trash column is added only when at least one row shows trash
            // space.
            if (d.Disks.Any(x => x.TrashGb > 0))
                m.P("**Trash** is what LabPortal-Trash holds on that host: the space comes back when the trash is purged (or an admin deletes it on the VM page).");
        }

        if (back.Count > 0)
            m.Table("Back online", ["Host", "Heartbeat"], back.Select(h => new MailTableRow(["**" + h.Host + "**", DT(h.LastHeartbeatUtc)], MailTone.Ok, 1)));

        if (d.DisksRecovered.Count > 0)
            m.List("Disk space back above the threshold", d.DisksRecovered);

        return m.Button("Open Hosts", "/Admin/Hosts").WithFooter(AdminFooter + " One mail collects all hosts.");
    }

    /// <summary>
    /// vms is one owner's list with signed day counts, as in Expiry. Sorting by Days puts the
    /// longest-expired VMs first; for example Days = -3 reads "expired 3 days ago".
    /// </summary>
    public static MailContent ExpiryForOwner(string? owner, IReadOnlyList<(VirtualMachine Vm, int Days)> vms, LabOptions o)
    {
        // The expired count decides the Bad or Warn tone and splits the banner into expired and
        // expiring.
        var expired = vms.Count(v => v.Days < 0);
        var m = new MailContent($"[LAB] {vms.Count} of your VMs expire soon or have expired", $"{vms.Count} of your VMs need a new Duration")
            .WithKicker("VM expiry")
            .WithTone(expired > 0 ? MailTone.Bad : MailTone.Warn,
                expired > 0 ? $"{expired} expired · {vms.Count - expired} expiring" : $"Expiring within {o.ExpiryNoticeDaysSafe} days");
        m.Preheader = "Extend Duration for the VMs you still need.";
        m.P("These virtual machines registered to **" + owner + "** reach the end of their Duration:");
        m.Table(null, ["VM", "Host", "Duration", "Status"], vms.OrderBy(v => v.Days).Select(v =>
            new MailTableRow(["**" + v.Vm.VmName + "**", v.Vm.Host?.Hostname ?? "-", $"{v.Vm.ExpirationDate:yyyy-MM-dd}",
                v.Days < 0 ? "expired " + Days(-v.Days) + " ago" : v.Days == 0 ? "expires today" : Days(v.Days) + " left"],
                v.Days < 0 ? MailTone.Bad : MailTone.Warn, 3)));
        m.Callout(ConsequenceText(o));
        m.P("**To keep a VM**, open it in LAB Portal and use Extend, or change **Duration** in its Hyper-V Notes. VMs you no longer need: nothing to do.");
        return m.Button("Open my VMs in LAB Portal", "/").WithFooter(OwnerFooter);
    }

    public sealed record NoticeRow(VirtualMachine Vm, int Days, string OwnerStatus, MailTone StatusTone);

    /// <summary>
    /// Admin copy of an expiry run. Each row's OwnerStatus and StatusTone come from the caller.
    /// </summary>
    public static MailContent ExpirySummary(IReadOnlyList<NoticeRow> rows, LabOptions o)
    {
        // Rows with a Bad status tone are counted as VMs whose owner got no notice. Any such row
        // turns the banner from Ok to Warn.
        var wasted = rows.Count(r => r.StatusTone == MailTone.Bad);
        var m = new MailContent($"[LAB] Expiry notices: {rows.Count} VM(s)", $"Expiry notices: {rows.Count} VM(s)")
            .WithKicker("Admin summary")
            .WithTone(wasted > 0 ? MailTone.Warn : MailTone.Ok,
                wasted > 0 ? $"{wasted} VM(s) without an owner notice" : "All owners notified");
        m.P("The portal sent expiry notices for these VMs (one mail per owner). VMs whose owner did not get the mail are **held**: they are not removed until an admin approves it on the VM page.");
        m.Table(null, ["VM", "Host", "Owner", "Duration", "Owner notice"],
            rows.OrderBy(r => r.Days).Select(r => new MailTableRow(
                ["**" + r.Vm.VmName + "**", r.Vm.Host?.Hostname ?? "-", r.Vm.OwnerEmail ?? "-", $"{r.Vm.ExpirationDate:yyyy-MM-dd}", r.OwnerStatus], r.StatusTone, 4)));
        m.Callout(ConsequenceText(o), MailTone.Info);
        return m.Button("Open the Dashboard", "/Dashboard").WithFooter(AdminFooter);
    }

    public static MailContent PurgeForOwner(string? owner, IReadOnlyList<(VirtualMachine Vm, DateTime PurgeOnUtc)> vms)
    {
        // Precondition: vms must not be empty, because Min throws on an empty sequence. The
        // earliest purge date goes into the subject and banner.
        var first = vms.Min(v => v.PurgeOnUtc);
        var m = new MailContent($"[LAB] Last warning: {vms.Count} VMs will be deleted permanently from {D(first)}", $"Last warning: {vms.Count} VMs")
            .WithKicker("Trash")
            .WithTone(MailTone.Bad, "Deleted permanently from " + D(first));
        m.P("The disks of these virtual machines of **" + owner + "** are in the trash. On the date shown they are deleted permanently and can no longer be restored:");
        m.Table(null, ["VM", "Host", "In trash since", "Deleted on"],
            vms.OrderBy(v => v.PurgeOnUtc).Select(v => new MailTableRow(
                ["**" + v.Vm.VmName + "**", v.Vm.Host?.Hostname ?? "-", v.Vm.TrashedAtUtc is { } t ? D(t) : "-", D(v.PurgeOnUtc)], MailTone.Bad, 3)));
        m.Callout("If you still need one of them, ask a LAB Portal admin to **Restore** it now (Removed tab or the VM page).");
        return m.Button("Open LAB Portal", "/").WithFooter(OwnerFooter);
    }

    public static MailContent PurgeSummary(IReadOnlyList<(VirtualMachine Vm, DateTime PurgeOnUtc)> vms)
    {
        // Same rule as in PurgeForOwner: the list must not be empty, and the earliest date heads
        // the mail.
        var first = vms.Min(v => v.PurgeOnUtc);
        var m = new MailContent($"[LAB] Trash purge soon: {vms.Count} VM(s) from {D(first)}", $"Trash purge soon: {vms.Count} VM(s)")
            .WithKicker("Admin summary")
            .WithTone(MailTone.Warn, "First purge on " + D(first));
        m.P("These VMs are deleted permanently from the host trash on the dates below. Their owners got a last warning.");
        m.Table(null, ["VM", "Host", "Owner", "Deleted on"],
            vms.OrderBy(v => v.PurgeOnUtc).Select(v => new MailTableRow(
                ["**" + v.Vm.VmName + "**", v.Vm.Host?.Hostname ?? "-", v.Vm.OwnerEmail ?? "-", D(v.PurgeOnUtc)], MailTone.Warn, 3)));
        return m.Button("Open Removed", "/Vms/Removed").WithFooter(AdminFooter);
    }

    /// <summary>
    /// Shared by ExpiryForOwner and ExpirySummary. It states what happens after Duration under the
    /// current AutoDecomEnabled, ShutdownOnDecom and AutoPurgeTrashEnabled settings.
    /// </summary>
    private static string ConsequenceText(LabOptions o) =>
        o.AutoDecomEnabled
            ? $"After Duration a VM is {(o.ShutdownOnDecom ? "**turned off**, then " : "")}**removed after {Days(o.DecomPurgeDaysSafe)}** " +
              $"and its disks moved to the host trash {(o.AutoPurgeTrashEnabled ? $"({Days(o.TrashRetentionDaysSafe)} to restore, then deleted permanently)" : "(restorable by an admin until the trash is emptied)")}."
            : "Automatic removal is currently **switched off** by the LAB admins. Please still extend Duration for the VMs you need, or tell the admins which ones can be deleted.";

    public static MailContent NotesDigest(IReadOnlyList<VirtualMachine> vms, LabOptions o)
    {
        var m = new MailContent($"[LAB] {vms.Count} VM(s) with incomplete Notes", $"{vms.Count} VM(s) with incomplete Notes")
            .WithKicker("Weekly digest")
            .WithTone(MailTone.Warn, "Owner / Duration / Description missing");
        m.P("These VMs have no valid Owner, Duration or Description in their Hyper-V Notes. They never get expiry notices, and without a Duration they are never cleaned up.");
        // At most 100 VMs are listed, each with the reason from NotesProblem; the rest become a
        // count line. For example, 130 VMs give "... and 30 more."
        m.List(null, vms.Take(100).Select(v => $"**{v.VmName}** ({v.Host?.Hostname}) - {PortalNotifier.NotesProblem(v)}"), vms.Count > 100 ? $"... and {vms.Count - 100} more." : null);
        m.P("Fix them in LAB Portal (VM page → Owner / Description / Extend) or in Hyper-V Notes:");
        m.Code("Hyper-V Notes template", "Owner: name@company.example\r\nDuration: 2026-12-31\r\nDescription: Short reason this VM exists");
        return m.Button("Open the VM list", "/").WithFooter(AdminFooter);
    }

    /// <summary>
    /// The kicker, the "Sent through" row and the From row follow Graph.IsGraph. Otherwise the SMTP
    /// host and port are shown, with "(TLS)" when UseSsl is set. sentBy is shown as given.
    /// </summary>
    public static MailContent Test(LabOptions o, string sentBy)
    {
        var m = new MailContent("[LAB] Test email from LAB Portal", "Test email")
            .WithKicker(o.Graph.IsGraph ? "Microsoft Graph" : "SMTP")
            .WithTone(MailTone.Ok, "Mail delivery works");
        m.Preheader = "If you can read this, LAB Portal can send mail.";
        m.P("This is a test message from LAB Portal. If you can read it, notifications will reach this mailbox.");
        m.Facts([
            ("Server", Environment.MachineName),
            ("Time", PortalTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
            ("Sent through", o.Graph.IsGraph ? o.MailTransportLabel : $"SMTP {o.Smtp.Host}:{o.Smtp.Port}{(o.Smtp.UseSsl ? " (TLS)" : "")}"),
            ("From", o.Graph.IsGraph ? o.Graph.Sender : o.Smtp.From),
            ("Sent by", sentBy)]);
        return m.Button("Open LAB Portal", "/").WithFooter("Sent from Settings → Send test email.");
    }
}
