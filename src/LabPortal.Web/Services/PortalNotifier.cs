using LabPortal.Core;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

/// <summary>Decides who gets which notification, renders it, sends it.</summary>
public sealed class PortalNotifier
{
    private readonly LabPortalDbContext _db;
    private readonly AppSettings _settings;
    private readonly IEmailSender _mail;
    private readonly ILogger<PortalNotifier> _log;

    public PortalNotifier(LabPortalDbContext db, AppSettings settings,
                          IEmailSender mail, ILogger<PortalNotifier> log)
    { _db = db; _settings = settings; _mail = mail; _log = log; }

    /// <summary>
    /// O reads _settings.Current again at each use instead of keeping one copy for the whole call.
    /// </summary>
    private LabOptions O => _settings.Current;
    #region Turn off / trash / restore

    /// <summary>Mail that a VM was powered off.</summary>
    public Task VmTurnedOffAsync(VirtualMachine vm, string? hostname, bool hardPowerOff, CancellationToken ct)
    {
        if (!O.MailShutdownEnabled) return Task.CompletedTask;
        return SendVmAsync(vm, PortalMails.TurnedOff(vm, hostname, hardPowerOff, O), ct);
    }

    /// <summary>Mail that a VM was moved to Trash, and when it will be deleted for good.</summary>
    public Task VmTrashedAsync(VirtualMachine vm, string? hostname, CancellationToken ct)
    {
        if (!O.MailTrashEnabled) return Task.CompletedTask;
        var files = VmLifecycle.ReadTrash(vm.TrashJson);
        // Byte total divided by 1024 three times gives GiB, with unknown sizes counted as zero.
        // For example, 5,368,709,120 bytes gives 5.0.
        var freed = files.Sum(f => f.SizeBytes ?? 0) / 1024.0 / 1024.0 / 1024.0;
        return SendVmAsync(vm, PortalMails.Trashed(vm, hostname, PurgeOn(vm), files.Count, freed, O), ct);
    }

    /// <summary>Heads-up that one or more VMs will be deleted permanently soon.</summary>
    public async Task PurgeWarningsAsync(IReadOnlyList<VirtualMachine> vms, CancellationToken ct)
    {
        // Also skipped when auto-purge is off, because no purge date then applies. An empty list
        // sends nothing.
        if (!O.MailPurgeWarningEnabled || !O.AutoPurgeTrashEnabled || vms.Count == 0) return;

        // A single VM goes through SendVmAsync, so admins and owner share one mail. Larger lists
        // become per-owner mails plus one admin summary.
        if (vms.Count == 1)
        {
            await SendVmAsync(vms[0], PortalMails.PurgeWarning(vms[0], vms[0].Host?.Hostname, PurgeOn(vms[0])), ct);
            return;
        }

        var items = vms.Select(v => (Vm: v, On: PurgeOn(v))).ToList();

        if (O.MailNotifyOwners)
        {
            // Owners are grouped by trimmed address, ignoring case, so " A@x" and "a@x" get one
            // mail. VMs without a usable owner address appear only in the admin summary.
            foreach (var group in items.Where(i => PortalMail.LooksLikeEmail(i.Vm.OwnerEmail))
                                       .GroupBy(i => i.Vm.OwnerEmail!.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var mine = group.ToList();
                // An owner with only one VM in the batch gets the single-VM wording.
                var one = mine.Count == 1 ? PortalMails.PurgeWarning(mine[0].Vm, mine[0].Vm.Host?.Hostname, mine[0].On)
                                          : PortalMails.PurgeForOwner(group.Key, mine);
                // Each owner is sent separately. A failed send is logged inside SendAsync and the
                // loop goes on to the next owner.
                await SendAsync(new List<string> { group.Key }, one, ct);
            }
        }

        if (O.MailNotifyAdmins)
        {
            var admins = await PortalMail.AdminAddressesAsync(_db, O, ct);
            await SendAsync(admins, PortalMails.PurgeSummary(items), ct);
        }
    }

    /// <summary>Alert for VMs whose Host Agent has not called in for a while.</summary>
    public async Task<bool> HostAlertsAsync(PortalMails.HostAlertDigest digest, CancellationToken ct)
    {
        // Returns false when nothing went out, including when no admin address is found or the
        // send fails.
        if (!digest.Any || !O.MailNotifyAdmins) return false;

        var admins = await PortalMail.AdminAddressesAsync(_db, O, ct);
        return await SendAsync(admins, PortalMails.HostAlerts(digest, O), ct);
    }

    /// <summary>Mail that a VM was brought back from Trash.</summary>
    public Task VmRestoredAsync(VirtualMachine vm, string? hostname, CancellationToken ct)
    {
        if (!O.MailRestoreEnabled) return Task.CompletedTask;
        return SendVmAsync(vm, PortalMails.Restored(vm, hostname), ct);
    }

    /// <summary>
    /// One e-mail to the lab admins listing every running VM that still has an
    /// incomplete Notes block. Called from the daily disk scan, so at most one
    /// mail per day. Users are not involved here, only admins.
    /// </summary>
    public async Task NotesDigestAsync(IReadOnlyList<VirtualMachine> vms, CancellationToken ct)
    {
        if (!O.MailNotesDigestEnabled || !O.MailNotifyAdmins) return;
        if (vms.Count == 0) return;

        var admins = await PortalMail.AdminAddressesAsync(_db, O, ct);
        await SendAsync(admins, PortalMails.NotesDigest(vms, O), ct);
    }
    #endregion
    #region Detecting incomplete Notes (used by the digest and the Overview page)

    /// <summary>Short list of what is wrong with a VM's notes, for the Overview page.</summary>
    public static string NotesProblem(VirtualMachine v)
    {
        var missing = new List<string>();
        if (!PortalMail.LooksLikeEmail(v.OwnerEmail)) missing.Add("no Owner");
        if (!v.ExpirationDate.HasValue)               missing.Add("no Duration");
        if (string.IsNullOrWhiteSpace(v.Description)) missing.Add("no Description");

        // The template error is listed only when owner, duration and description are all present,
        // so the line stays short. LastError is preferred when set.
        if (missing.Count == 0 && !v.NotesValid)
            missing.Add(v.LastError ?? "Notes template not valid");

        // Empty when nothing is wrong; otherwise, for example, "no Owner, no Description".
        return string.Join(", ", missing);
    }

    /// <summary>
    /// True when the VM's notes are not valid, have no duration or have no owner.
    /// </summary>
    public static bool HasIncompleteNotes(VirtualMachine v)
    {
        if (!v.NotesValid) return true;
        if (!v.ExpirationDate.HasValue) return true;
        return !PortalMail.LooksLikeEmail(v.OwnerEmail);
    }
    #endregion
    #region Sending

    /// <summary>
    /// Trash time plus retention days. A VM with no trash time counts from now. Retention 0 falls
    /// back to 30, so the purge date is 30 days after trashing.
    /// </summary>
    private DateTime PurgeOn(VirtualMachine vm)
        => (vm.TrashedAtUtc ?? DateTime.UtcNow).AddDays(O.TrashRetentionDaysSafe);

    /// <summary>Delivers one mail to the lab admins (and the VM owner, if enabled).</summary>
    private async Task SendVmAsync(VirtualMachine vm, MailContent content, CancellationToken ct)
    {
        // Admins come first and the owner is added after. SendAsync removes duplicates, so an
        // owner who is also an admin gets one copy.
        var to = new List<string>();

        if (O.MailNotifyAdmins)
            to.AddRange(await PortalMail.AdminAddressesAsync(_db, O, ct));

        if (O.MailNotifyOwners && PortalMail.LooksLikeEmail(vm.OwnerEmail))
            to.Add(vm.OwnerEmail!.Trim());

        await SendAsync(to, content, ct);
    }

    private async Task<bool> SendAsync(List<string> to, MailContent content, CancellationToken ct)
    {
        // Blank addresses are dropped and duplicates are removed ignoring case. With no address
        // left, the sender is never called.
        to = to.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (to.Count == 0) return false;

        try
        {
            return await _mail.SendAsync(to, content, ct, false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mail '{Subject}' failed", content.Subject);
            // Recording the failure is best-effort. An error here is dropped so the caller still
            // just gets false.
            try { PortalMail.LogFailure(_db, content.Subject, ex.Message); await _db.SaveChangesAsync(ct); }
            catch {}
            return false;
        }
    }
    #endregion
}
