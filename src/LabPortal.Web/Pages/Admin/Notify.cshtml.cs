/*
 * Backs the admin Notify page. It composes a one-off announcement for chosen VM owners, admins or
 * typed addresses, and it shows the portal's built-in mails filled with sample data. Every handler
 * first returns Forbid unless the current actor is an admin. A composed mail flows Validate →
 * ResolveAsync → Build, giving one MailContent per recipient: preview renders one of them, while
 * send queues them all and writes an audit entry. Built-in mails go through SampleAsync, which
 * reads or invents a VM and host for the matching PortalMails factory, then are shown as HTML or
 * mailed at once.
 */
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using Host = LabPortal.Core.Host;

namespace LabPortal.Web.Pages.Admin;

/// <summary>
/// The primary-constructor parameters are captured by every handler, so the database context,
/// actor, settings, queue and sender are shared across all of them for the request.
/// </summary>
public class NotifyModel(LabPortalDbContext db, ActorAccessor actor, AppSettings settings,
    ManualMailQueue queue, IEmailSender mailer) : PageModel
{
    // ---- what may be chosen (value, label) ----
    public static readonly (string Value, string Label)[] Audiences =
    {
        ("owners", "Owners of all active VMs"),
        ("host", "Owners of VMs on one host"),
        ("vms", "Owners of selected VMs"),
        ("admins", "Admin recipients only"),
        ("custom", "Only the addresses below")
    };

    /// <summary>
    /// Label is what the form shows. Kicker is the small heading that Build puts into the mail for
    /// the chosen tone.
    /// </summary>
    public static readonly (MailTone Value, string Label, string Kicker)[] Tones =
    {
        (MailTone.Info, "Information", "Announcement"),
        (MailTone.Warn, "Planned maintenance", "Planned maintenance"),
        (MailTone.Bad, "Outage / action required", "Service disruption"),
        (MailTone.Ok, "Resolved / good news", "Resolved")
    };

    // The mails the portal sends on its own - so an admin can see what they look
    // like and can fire one at an address they type.
    public static readonly (string Key, string Label)[] Templates =
    {
        ("expiring", "VM expires in N days"),
        ("expired", "VM has expired"),
        ("expiry-owner", "Expiry: several VMs of one owner"),
        ("expiry-summary", "Expiry: summary for admins"),
        ("off", "VM turned off at Decom"),
        ("trash", "VM moved to the trash"),
        ("purge", "Last warning before purge"),
        ("purge-owner", "Purge: several VMs of one owner"),
        ("purge-summary", "Purge: summary for admins"),
        ("restored", "VM restored"),
        ("hosts", "Host alerts (down, vanished VMs, low disk - all hosts)"),
        ("hosts-back", "Host alerts (back online, disk recovered)"),
        ("digest", "Incomplete Notes (weekly)"),
        ("test", "Test email")
    };

    /// <summary>
    /// Only the send handler enforces this limit. Preview renders whatever ResolveAsync returns,
    /// however many recipients that is.
    /// </summary>
    public const int MaxRecipients = 500;

    /// <summary>
    /// Starts at the first template and is replaced in LoadAsync when TempData carries a valid key
    /// from the previous post.
    /// </summary>
    public string TemplateKey { get; private set; } = Templates[0].Key;
    public string? TemplateTo { get; private set; }
    /// <summary>
    /// Filled in LoadAsync from the same source that ResolveAsync and the template sender use for
    /// admin recipients.
    /// </summary>
    public IReadOnlyList<string> AdminAddresses { get; private set; } = Array.Empty<string>();

    // ---- the form ----
    [BindProperty] public string Audience { get; set; } = "owners";
    /// <summary>
    /// Required only when Audience is "host"; Validate rejects a null value in that case.
    /// </summary>
    [BindProperty] public int? HostId { get; set; }
    /// <summary>
    /// Used only when Audience is "vms"; it must hold at least one id there.
    /// </summary>
    [BindProperty] public List<int> VmIds { get; set; } = new();
    /// <summary>
    /// Free text that ResolveAsync splits on line breaks, commas, semicolons and spaces.
    /// </summary>
    [BindProperty] public string ExtraTo { get; set; } = "";
    /// <summary>
    /// When set, admin recipients are added whatever the audience is.
    /// </summary>
    [BindProperty] public bool CopyAdmins { get; set; } = true;
    /// <summary>
    /// When set, each owner's mail carries a list of that owner's VMs (see Build).
    /// </summary>
    [BindProperty] public bool ListVms { get; set; } = true;

    [BindProperty] public MailTone Tone { get; set; } = MailTone.Info;
    [BindProperty] public string Subject { get; set; } = "";
    /// <summary>
    /// A blank or whitespace badge is passed to WithTone as null.
    /// </summary>
    [BindProperty] public string? Badge { get; set; }
    [BindProperty] public string Message { get; set; } = "";
    /// <summary>
    /// When not blank, it is added as a callout after the paragraphs.
    /// </summary>
    [BindProperty] public string? Highlight { get; set; }
    [BindProperty] public bool AddButton { get; set; } = true;

    /// <summary>
    /// Hosts, Vms and Recent are refilled by LoadAsync on every handler that redraws the form.
    /// </summary>
    public List<Host> Hosts { get; private set; } = new();
    public List<VirtualMachine> Vms { get; private set; } = new();
    /// <summary>
    /// Holds the resolved list only after a preview or send post; it stays empty on a plain GET.
    /// </summary>
    public List<Recipient> Recipients { get; private set; } = new();

    /// <summary>
    /// Set only by the preview handler; a null value means no preview is shown.
    /// </summary>
    public string? PreviewHtml { get; private set; }
    /// <summary>
    /// The eight newest mail audit entries, newest first.
    /// </summary>
    public List<AuditLog> Recent { get; private set; } = new();

    /// <summary>
    /// The count of pending items as reported by the manual mail queue.
    /// </summary>
    public int Pending => queue.Pending;

    /// <summary>
    /// Send refuses to queue anything while this is false. Preview still works without mail
    /// configured.
    /// </summary>
    public bool SmtpOn => settings.Current.MailReady;

    /// <summary>
    /// The link base that MailRenderer uses for links and the button in every rendered mail.
    /// </summary>
    public string LinkBase => MailLinks.Base(settings.Current);

    // ---- page ----

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // A non-admin gets Forbid before any database query runs.
        if (!actor.Current.IsAdmin) return Forbid();
        // The form's host and VM lists and the recent log must be loaded before the page can draw.
        await LoadAsync(ct);
        return Page();
    }

    /// <summary>
    /// Renders one mail as the recipients would see it, without sending anything.
    /// </summary>
    public async Task<IActionResult> OnPostPreviewAsync(CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        // LoadAsync runs before Validate so that a failed validation can still redraw a complete
        // form.
        await LoadAsync(ct);
        if (!Validate()) return Page();

        Recipients = await ResolveAsync(ct);
        // Prefers a recipient who owns VMs, so the preview shows the VM list. With no recipients
        // at all, Build(null) renders the mail without a list and with the plain footer.
        var sample = Recipients.FirstOrDefault(r => r.Vms.Count > 0) ?? Recipients.FirstOrDefault();
        PreviewHtml = MailRenderer.Html(Build(sample), LinkBase);

        // The preview is still shown; the error only warns that sending would reach nobody.
        if (Recipients.Count == 0) TempData["Error"] = "Nobody would get this mail - check the recipients.";
        return Page();
    }

    /// <summary>
    /// Repeats the preview's resolution and then hands the built mails to the queue rather than
    /// sending them here.
    /// </summary>
    public async Task<IActionResult> OnPostSendAsync(CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        await LoadAsync(ct);
        if (!Validate()) return Page();

        // Recipients are resolved again from the posted form, so a preview result from an earlier
        // post is never reused.
        Recipients = await ResolveAsync(ct);
        if (Recipients.Count == 0) { TempData["Error"] = "Nobody would get this mail - check the recipients."; return Page(); }
        // Checked before the SMTP check, so an audience that is too large is reported even when
        // mail is off.
        if (Recipients.Count > MaxRecipients)
        {
            TempData["Error"] = $"{Recipients.Count} recipients - the limit is {MaxRecipients}. Narrow the audience.";
            return Page();
        }
        if (!SmtpOn) { TempData["Error"] = "Mail is off or not configured (Settings → Mail). Nothing was sent."; return Page(); }

        // Each recipient gets its own MailContent, because Build lists that recipient's VMs and
        // adjusts the footer by recipient kind.
        var items = Recipients.Select(r => (r.Address, Build(r))).ToList();

        // FirstOrDefault on the tuple array yields a default tuple with a null Label, so an
        // unknown audience value is shown as its raw value.
        var what = Audiences.FirstOrDefault(a => a.Value == Audience).Label ?? Audience;
        // Example: audience "host", host SRV-HV-SBOX1 and 12 recipients give "owners of VMs on one
        // host SRV-HV-SBOX1 (12 recipient(s))".
        var who = char.ToLowerInvariant(what[0]) + what[1..]
                  + (Audience == "host" ? " " + Hosts.FirstOrDefault(h => h.Id == HostId)?.Hostname : "")
                  + $" ({Recipients.Count} recipient(s))";

        // The batch records the actor, the final subject with its tag, the audience description
        // and the (address, mail) pairs.
        queue.Enqueue(new ManualMailBatch(actor.Current.Sam, FullSubject, who, items));
        // Logged as ManualMailQueued, an action the Recent filter in LoadAsync picks up.
        AdminLog.Add(db, actor.Current.Sam, AdminLog.Mail, "manual", "ManualMailQueued",
            $"\"{FullSubject}\" to {who}");
        // Persists the audit entry added above; nothing else is tracked here.
        await db.SaveChangesAsync(ct);

        TempData["Ok"] = $"Sending \"{FullSubject}\" to {Recipients.Count} recipient(s), one mail each" +
                         (Recipients.Count > 25 ? " (about 30 per minute)" : "") +
                         ". The result appears below and in Admin → Logs.";
        // Redirects after the post, so a browser refresh repeats the GET instead of queuing the
        // batch again.
        return RedirectToPage();
    }

    /// <summary>An example of a built-in mail, so it can be looked at in the browser.</summary>
    public async Task<IActionResult> OnGetTemplateAsync(string? key, CancellationToken ct)
    {
        // The key comes from the query string; a missing or unknown key falls through
        // SampleAsync's switch to the test mail.
        if (!actor.Current.IsAdmin) return Forbid();
        var mail = await SampleAsync(key ?? "test", ct);
        // Returns the rendered HTML directly, not the page, so it can be opened on its own in a
        // browser tab.
        return Content(MailRenderer.Html(mail, LinkBase), "text/html; charset=utf-8");
    }

    /// <summary>
    /// Sends a built-in mail (with example data) to an address the admin typed.
    /// </summary>
    public async Task<IActionResult> OnPostSendTemplateAsync(string? templateKey, string? templateTo,
        bool templateAdmins, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();

        // An unknown or missing key falls back to the first template, "expiring".
        var key = Templates.Any(t => t.Key == templateKey) ? templateKey! : Templates[0].Key;
        var label = Templates.First(t => t.Key == key).Label;
        // Key and address go into TempData so that LoadAsync can restore the open template and
        // address after the redirect.
        TempData["TemplateKey"] = key;
        TempData["TemplateTo"] = templateTo;

        var to = new List<string>();
        // Admin addresses are added first; the typed address comes after them.
        if (templateAdmins) to.AddRange(await PortalMail.AdminAddressesAsync(db, settings.Current, ct));
        var typed = templateTo?.Trim();
        if (!string.IsNullOrEmpty(typed))
        {
            // A malformed address stops the send before anything goes out, and the redirect
            // targets the "built-in" fragment of the page.
            if (!PortalMail.LooksLikeEmail(typed)) { TempData["TplError"] = $"\"{typed}\" is not a mail address."; return RedirectToPage(null, null, "built-in"); }
            to.Add(typed);
        }
        // Removes duplicates without regard to letter case, so an admin who also types their own
        // address gets a single mail.
        to = to.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Reached when admins were not ticked and nothing was typed, or when the admin list is
        // empty and nothing was typed.
        if (to.Count == 0)
        {
            TempData["TplError"] = templateAdmins
                ? "There are no admin recipients (Settings → SMTP) - enter an address."
                : "Tick the admin recipients or enter an address.";
            return RedirectToPage(null, null, "built-in");
        }

        // A fresh sample is built for this mail, so the subject tag and note added next touch only
        // this mail.
        var mail = await SampleAsync(key, ct);
        mail.Subject = "[TEST] " + mail.Subject;
        // The note is inserted at index 0, so it appears above all of the template's own blocks.
        mail.Blocks.Insert(0, new MailBlock.Note(
            $"**Test of a built-in mail** (\"{label}\") sent by {actor.Current.DisplayName} from Admin → Notify. It uses sample data: nothing happened to the VM or host below.",
            MailTone.Info));

        // Synchronous - it is one explicit action, and the result should show.
        try
        {
            // Awaited in the request, so a failure reaches the catch below and is shown to the
            // admin.
            await mailer.SendAsync(to, mail, ct, required: true);
            TempData["TplOk"] = $"Test \"{label}\" sent to {string.Join(", ", to)}.";
            AdminLog.Add(db, actor.Current.Sam, AdminLog.Mail, "template", "TemplateTestSent",
                $"\"{label}\" to {string.Join(", ", to)}");
        }
        catch (Exception ex)
        {
            // The exception message is shown to the admin and also written to the audit log.
            TempData["TplError"] = $"Sending failed: {ex.Message}";
            AdminLog.Add(db, actor.Current.Sam, AdminLog.Mail, "template", "TemplateTestFailed",
                $"\"{label}\" to {string.Join(", ", to)} - {ex.Message}");
        }
        // Saves whichever audit entry was added, the success one or the failure one.
        await db.SaveChangesAsync(ct);
        return RedirectToPage(null, null, "built-in");
    }

    /// <summary>A VM, a host and the dates around it - every built-in mail needs some.</summary>
    private async Task<MailContent> SampleAsync(string key, CancellationToken ct)
    {
        // The safe option values read from here drive every sample date, so the samples follow the
        // current settings.
        var o = settings.Current;

        // Uses the first live VM with an owner, by name, when one exists; otherwise a made-up VM
        // with Id 0.
        var sample = await db.VirtualMachines.AsNoTracking().Include(v => v.Host)
            .Where(v => !v.MissingFromHost && v.Status != VmStatus.Removed && v.OwnerEmail != null)
            .OrderBy(v => v.VmName).FirstOrDefaultAsync(ct)
            ?? new VirtualMachine { Id = 0, VmName = "LAB-SQL01", OwnerEmail = "alex.sample@lab.example", Description = "SQL Server for the reporting tests" };

        // Prefers the sample VM's own host, then the first host by name, then a made-up host.
        var host = sample.Host ?? await db.Hosts.AsNoTracking().OrderBy(h => h.Hostname).FirstOrDefaultAsync(ct)
            ?? new Host { Hostname = "SRV-HV-SBOX1" };
        // The entity was read with AsNoTracking, so filling in a heartbeat only affects the mail
        // being rendered.
        host.LastHeartbeatUtc ??= DateTime.UtcNow.AddMinutes(-42);

        // Sample dates are based on the portal's clock, through PortalTime.Now.
        var today = DateOnly.FromDateTime(PortalTime.Now);

        VirtualMachine Copy(VirtualMachine v) => new()
        {
            Id = v.Id, VmName = v.VmName, Host = v.Host, HostId = v.HostId,
            OwnerEmail = v.OwnerEmail, Description = v.Description, Status = v.Status,
            ExpirationDate = v.ExpirationDate, RemovedReason = v.RemovedReason
        };

        // Works on a copy so that the date changes below stay off the VM that was read from the
        // database.
        var sampleCopy = Copy(sample);
        // The "expiring" sample expires in exactly the notice period; all other samples show a VM
        // that expired two days ago.
        sampleCopy.ExpirationDate = key == "expiring" ? today.AddDays(o.ExpiryNoticeDaysSafe) : today.AddDays(-2);
        sampleCopy.DecomAtUtc = DateTime.UtcNow;
        // Example: with 30 retention days and a 7-day purge warning, the VM was trashed 23 days
        // ago.
        sampleCopy.TrashedAtUtc = DateTime.UtcNow.AddDays(-(o.TrashRetentionDaysSafe - o.PurgeWarningDaysSafe));
        sampleCopy.RemovedReason ??= "Duration expired (Decom)";
        // Following the example, the purge falls 30 days after trashing, which is 7 days from now,
        // exactly the warning window.
        var purgeAt = (sampleCopy.TrashedAtUtc ?? DateTime.UtcNow).AddDays(o.TrashRetentionDaysSafe);

        // Turns an offset in days into an expiry date relative to today.
        DateOnly? Day(int days) => today.AddDays(days);

        // VMs with incomplete notes
        var incomplete = new List<VirtualMachine>
        {
            new() { VmName = "TEST-W11-01", Host = host, NotesValid = false },
            new() { VmName = "build-agent-3", Host = host, OwnerEmail = "sam.sample@lab.example", NotesValid = false, Description = "CI" }
        };

        // several VMs of one owner
        var ownerVms = new List<(VirtualMachine vm, int days)>
        {
            (WithHost(sampleCopy.VmName, -2), -2),
            (WithHost("LAB-WEB02", 3, hostName: "SRV-HV-SBOX2"), 3),
            (WithHost("LAB-TEST-AD", o.ExpiryNoticeDaysSafe), o.ExpiryNoticeDaysSafe)
        };
        // Both sample VMs expired weeks ago; their purge times are purgeAt and one day later.
        var purgeVms = new List<(VirtualMachine vm, DateTime at)>
        {
            (WithHost(sampleCopy.VmName, -40), purgeAt),
            (WithHost("LAB-WEB02", -35, hostName: "SRV-HV-SBOX2"), purgeAt.AddDays(1))
        };

        // The summary rows mix sent and held notices, so the admin summary shows both outcomes.
        var rows = new List<PortalMails.NoticeRow>
        {
            new(ownerVms[0].vm, -2, "sent", MailTone.Ok),
            new(ownerVms[1].vm, 3, "sent", MailTone.Ok),
            new(WithHost("build-agent-3", 5, "sam.sample@lab.example"), 5, "mail failed - held, retried next hour", MailTone.Bad),
            new(WithHost("TEST-W11-01", 1, "-"), 1, "no valid owner - held", MailTone.Bad)
        };

        // A down host, a batch of vanished VMs and several disk rows, all fixed sample values,
        // together with the current free-disk threshold.
        var hostAlerts = new PortalMails.HostAlertDigest(
            new List<PortalMails.HostRow> { new(host.Hostname, DateTime.UtcNow.AddMinutes(-42), true) },
            new List<PortalMails.MissingRow>
            {
                new("SRV-HV-SBOX2", new[] { "LAB-SQL01", "TEST-W11-01", "build-agent-3", "dc-test", "LAB-WEB02" },
                    12, 7, DateTime.UtcNow.AddMinutes(o.MassMissingHoldMinutesSafe))
            },
            new List<PortalMails.DiskRow>
            {
                new(host.Hostname, "C:", "System", 42.4, 249.4, false, 0),
                new("SRV-HV-SBOX2", "D:", "VMs", 61.2, 1863, true, 120.4),
                new("SRV-HV-SBOX3", "D:", "VMs", 18.7, 931, true, 0)
            },
            new List<string>(), o.DiskAlertFreeGbSafe);

        // The recovery case: a host seen a minute ago and a disk line built from the same
        // threshold.
        var hostBack = new PortalMails.HostAlertDigest(
            new List<PortalMails.HostRow> { new(host.Hostname, DateTime.UtcNow.AddMinutes(-1), false) },
            new List<PortalMails.MissingRow>(), new List<PortalMails.DiskRow>(),
            new List<string> { $"**SRV-HV-SBOX2**: D: above {o.DiskAlertFreeGbSafe:0} GB free again" },
            o.DiskAlertFreeGbSafe);

        // Exactly one arm runs, and any key not listed, "test" included, yields the test mail.
        return key switch
        {
            "expiring" => PortalMails.Expiry(sampleCopy, host.Hostname, o.ExpiryNoticeDaysSafe, o),
            "expired" => PortalMails.Expiry(sampleCopy, host.Hostname, -2, o),
            "off" => PortalMails.TurnedOff(sampleCopy, host.Hostname, true, o),
            "trash" => PortalMails.Trashed(sampleCopy, host.Hostname, DateTime.UtcNow.AddDays(o.TrashRetentionDaysSafe), 3, 84.2, o),
            "purge" => PortalMails.PurgeWarning(sampleCopy, host.Hostname, purgeAt),
            "restored" => PortalMails.Restored(Restored(sampleCopy, today, o), host.Hostname),
            "expiry-owner" => PortalMails.ExpiryForOwner(sampleCopy.OwnerEmail ?? "alex.sample@lab.example", ownerVms, o),
            "expiry-summary" => PortalMails.ExpirySummary(rows, o),
            "purge-owner" => PortalMails.PurgeForOwner(sampleCopy.OwnerEmail ?? "alex.sample@lab.example", purgeVms),
            "purge-summary" => PortalMails.PurgeSummary(purgeVms),
            "hosts" => PortalMails.HostAlerts(hostAlerts, o),
            "hosts-back" => PortalMails.HostAlerts(hostBack, o),
            "digest" => PortalMails.NotesDigest(incomplete, o),
            _ => PortalMails.Test(o, actor.Current.Sam)
        };

        // Local functions may follow the return. They capture sampleCopy, host and o from above.
        VirtualMachine WithHost(string name, int days, string? owner = null, string? hostName = null)
            => new()
            {
                VmName = name, OwnerEmail = owner ?? sampleCopy.OwnerEmail, Host = new Host { Hostname = hostName ?? host.Hostname },
                ExpirationDate = Day(days), TrashedAtUtc = DateTime.UtcNow.AddDays(-(o.TrashRetentionDaysSafe - o.PurgeWarningDaysSafe))
            };
        // Changes sampleCopy in place. Only one switch arm runs, so no other sample sees the new
        // date.
        static VirtualMachine Restored(VirtualMachine v, DateOnly today, LabOptions o) { v.ExpirationDate = today.AddDays(o.DefaultExtendDaysSafe); return v; }
    }

    /// <summary>The subject as it will really be sent - with the [LAB] tag in front.</summary>
    private string FullSubject =>
        Subject.TrimStart().StartsWith('[') ? Subject.Trim() : "[LAB] " + Subject.Trim();

    /// <summary>
    /// Checks run in order and only the first failure is reported. The "admins" and "custom"
    /// audiences need nothing here; an empty result is caught after ResolveAsync.
    /// </summary>
    private bool Validate()
    {
        if (string.IsNullOrWhiteSpace(Subject) || string.IsNullOrWhiteSpace(Message))
        { TempData["Error"] = "Subject and message are required."; return false; }
        if (Audience == "host" && HostId is null) { TempData["Error"] = "Choose a host."; return false; }
        if (Audience == "vms" && VmIds.Count == 0) { TempData["Error"] = "Choose at least one VM."; return false; }
        return true;
    }

    /// <summary>
    /// Public, and called once per recipient by send and once by preview. A null recipient gives a
    /// mail without a VM list.
    /// </summary>
    public MailContent Build(Recipient? r)
    {
        // A tone missing from Tones leaves Kicker null, and the mail then falls back to
        // "Announcement".
        var tone = Tones.FirstOrDefault(t => t.Value == Tone);
        // The heading inside the mail leaves out a leading "[Tag]" of the subject.
        var header = Subject.Trim().StartsWith('[')
            ? Subject.Trim()[(Subject.Trim().IndexOf(']') + 1)..].Trim()
            : Subject.Trim();

        // The sent subject keeps its tag, while the heading inside the mail drops it. Example:
        // "[LAB] Maintenance" has ']' at index 4, so the heading is "Maintenance". A subject
        // without ']' gets index 0 and is kept whole.
        var mail = new MailContent(FullSubject, header)
            .WithKicker(tone.Kicker ?? "Announcement")
            .WithTone(Tone, string.IsNullOrWhiteSpace(Badge) ? null : Badge.Trim());

        // the message: paragraphs separated by a blank line
        var parts = Regex.Split(Message.Replace("\r\n", "\n").Trim(), @"\n\s*\n");
        // The first paragraph, with bold markers removed, serves as the preheader.
        mail.Preheader = parts.FirstOrDefault()?.Replace("**", "");
        foreach (var p in parts) mail.P(p);

        if (!string.IsNullOrWhiteSpace(Highlight)) mail.Callout(Highlight.Trim());

        // At most 50 VMs are listed, sorted by name. Example: with 73 VMs the list shows 50 lines
        // followed by "... and 23 more".
        if (ListVms && r?.Vms is { Count: > 0 })
            mail.List(r.Vms.Count == 1 ? "Your virtual machine" : $"Your virtual machines ({r.Vms.Count})",
                r.Vms.OrderBy(v => v.VmName).Take(50).Select(v =>
                    $"**{v.VmName}** · {v.Host?.Hostname}" + (v.ExpirationDate is { } e ? $" · Duration {e:yyyy-MM-dd}" : "")),
                r.Vms.Count > 50 ? $"... and {r.Vms.Count - 50} more" : null);

        // The button links to the portal root, relative to LinkBase.
        if (AddButton) mail.Button("Open LAB Portal", "/");

        // Only recipients of kind "owner" get the footer phrase naming VM owners; admin and extra
        // recipients get a plain ending.
        return mail.WithFooter("Sent by " + actor.Current.DisplayName + " (LAB Portal admin)" +
                               (r?.Kind == "owner" ? " to the owners of LAB virtual machines." : "."));
    }

    // ---- who gets it ----

    public sealed record Recipient(string Address, string Kind, List<VirtualMachine> Vms);

    /// <summary>
    /// One recipient per address - someone with three VMs gets one mail listing
    /// all three, not three mails. The admin recipients are added when they are
    /// the audience or when copying them is ticked, so the author sees the mail too.
    /// </summary>
    private async Task<List<Recipient>> ResolveAsync(CancellationToken ct)
    {
        // The dictionary ignores letter case, so "Alex@x" and "alex@x" share one entry and one
        // mail.
        var result = new Dictionary<string, Recipient>(StringComparer.OrdinalIgnoreCase);

        void Add(string? address, string kind, VirtualMachine? vm = null)
        {
            // Values that do not look like mail addresses are dropped without notice, which also
            // covers null owner addresses.
            if (!PortalMail.LooksLikeEmail(address)) return;
            var key = address!.Trim();
            // The first kind recorded for an address wins; later calls only add VMs to it.
            if (!result.TryGetValue(key, out var r)) result[key] = r = new Recipient(key, kind, new List<VirtualMachine>());
            if (vm is not null) r.Vms.Add(vm);
        }

        if (Audience is "owners" or "host" or "vms")
        {
            // Uses the same live-VM filter as the sample query, and owners without an address are
            // skipped here as well.
            var q = db.VirtualMachines.AsNoTracking().Include(v => v.Host)
                .Where(v => !v.MissingFromHost && v.Status != VmStatus.Removed && v.OwnerEmail != null);
            if (Audience == "host") q = q.Where(v => v.HostId == HostId);
            if (Audience == "vms") q = q.Where(v => VmIds.Contains(v.Id));
            // An owner with three VMs ends up as one recipient whose Vms list holds all three.
            foreach (var vm in await q.ToListAsync(ct)) Add(vm.OwnerEmail, "owner", vm);
        }

        // An admin who already owns VMs keeps the "owner" entry and its VM list.
        if (Audience == "admins" || CopyAdmins)
            foreach (var a in await PortalMail.AdminAddressesAsync(db, settings.Current, ct))
                if (!result.ContainsKey(a)) Add(a, "admin");

        // The typed-in addresses: any separator, any letter case.
        foreach (var typed in (ExtraTo ?? "").Split(new[] { '\r', '\n', ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!result.ContainsKey(typed)) Add(typed, "extra");

        // Kinds sort as "admin", "extra", "owner", and within each kind addresses sort
        // alphabetically.
        return result.Values.OrderBy(r => r.Kind).ThenBy(r => r.Address, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Lists for the form. Unlike ResolveAsync, the VM list here also includes VMs that have no
        // owner address.
        Hosts = await db.Hosts.AsNoTracking().OrderBy(h => h.Hostname).ToListAsync(ct);
        Vms = await db.VirtualMachines.AsNoTracking().Include(v => v.Host)
            .Where(v => !v.MissingFromHost && v.Status != VmStatus.Removed)
            .OrderBy(v => v.VmName).ToListAsync(ct);

        // Also matches ManualMailSent and ManualMailPartial, which this page never writes itself.
        Recent = await db.AuditLogs.AsNoTracking()
            .Where(l => l.ObjectType == "Mail" && (l.Action == "ManualMailSent" || l.Action == "ManualMailPartial" || l.Action == "ManualMailQueued" || l.Action == "TemplateTestSent" || l.Action == "TemplateTestFailed"))
            .OrderByDescending(l => l.Id).Take(8).ToListAsync(ct);

        // Shown on the page so the admin can see who the admin recipients are.
        AdminAddresses = await PortalMail.AdminAddressesAsync(db, settings.Current, ct);

        // that page is reloaded after a send - which template was open must survive it.
        if (TempData["TemplateKey"] is string k && Templates.Any(t => t.Key == k)) TemplateKey = k;
        // Reading TempData here consumes it, so the address survives only the one redirect.
        TemplateTo = TempData["TemplateTo"] as string;
    }
}
