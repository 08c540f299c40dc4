/*
 * Sends expiry notices by mail for virtual machines whose expiration date falls within the
 * configured notice window, then records on each VM that a notice went out for that date so it is
 * not repeated. ExecuteAsync waits briefly, then runs TickAsync on a repeating timer. Each tick
 * opens its own service scope for the database context and mail sender. A single due VM goes
 * through the per-VM path in TickAsync, while two or more go to SendGroupedAsync, which sends one
 * mail per owner and then a summary to admins.
 */
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

/// <summary>
/// Sends notices for VMs nearing their expiration date to their owners and/or the
/// admins listed in config. It only sends mail and records that it did; nothing is
/// changed on the VM itself.
/// </summary>
public sealed class ExpiryNoticeWorker : BackgroundService
{
    /// <summary>
    /// Used to open a fresh scope per tick, so the database context and mail sender are resolved
    /// anew and disposed when TickAsync ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly AppSettings _settings;
    private readonly IConfiguration _config;
    private readonly ILogger<ExpiryNoticeWorker> _log;

    public ExpiryNoticeWorker(IServiceScopeFactory scopes, AppSettings settings, IConfiguration config,
        ILogger<ExpiryNoticeWorker> log)
    {
        _scopes = scopes;
        _settings = settings;
        _config = config;
        _log = log;
    }

    /// <summary>
    /// Read again before every wait, defaulting to 3600 seconds and clamped to 5..86400; for
    /// example, a configured 2 becomes 5 seconds and 200000 becomes 86400.
    /// </summary>
    private TimeSpan Interval =>
        TimeSpan.FromSeconds(Math.Clamp(_config.GetValue("Lab:ExpiryNoticeIntervalSeconds", 3600), 5, 86400));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during this first delay ends the worker without running a tick.
        try { await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Any failure in a tick is logged and the loop keeps going, so one bad tick does not
            // stop later ones.
            try { await TickAsync(stoppingToken); }
            catch (Exception ex) { _log.LogWarning(ex, "Expiry notice worker"); }

            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();
        var mail = scope.ServiceProvider.GetRequiredService<IEmailSender>();
        var o = _settings.Current;
        // Checked on every tick, so turning expiry mail off takes effect at the next interval
        // without a restart.
        if (!o.MailExpiryEnabled) return;

        var noticeDays = o.ExpiryNoticeDaysSafe;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var admins = o.MailNotifyAdmins ? await PortalMail.AdminAddressesAsync(db, o, ct) : [];

        // A VM is due when its days left are at most noticeDays and no notice has yet been
        // recorded for its current expiration date. For example, with noticeDays 14, a VM expiring
        // in 10 days gives left=10 and is due. An already-expired VM has a negative left and stays
        // due until a notice is recorded. Changing the expiration date makes a VM eligible again.
        var due = (await db.VirtualMachines.Include(v => v.Host)
                .Where(v => !v.MissingFromHost && v.ExpirationDate != null && v.Status != "Removed").ToListAsync(ct))
            .Select(v => (vm: v, left: v.ExpirationDate!.Value.DayNumber - today.DayNumber))
            .Where(x => x.left <= noticeDays
                        && x.vm.ExpiryNoticeForDate != x.vm.ExpirationDate)
            .ToList();

        // With more than one VM due, send one mail per owner listing that owner's VMs
        // rather than one mail per VM.
        if (due.Count > 1)
        {
            await SendGroupedAsync(db, mail, o, due, admins, ct);
            await db.SaveChangesAsync(ct);
            return;
        }

        // Only reached with zero or one due VM, because larger sets return earlier through
        // SendGroupedAsync.
        foreach (var (vm, left) in due)
        {
            var expires = vm.ExpirationDate!.Value;

            var recipients = new List<string>();
            if (o.MailNotifyAdmins) recipients.AddRange(admins);
            if (o.MailNotifyOwners && vm.OwnerEmail is { } oe && PortalMail.LooksLikeEmail(oe))
                recipients.Add(oe);
            if (recipients.Count == 0) continue;

            var summary = PortalMails.Expiry(vm, vm.Host?.Hostname, left, o);
            // Non-null only when some recipient equals the trimmed owner address, ignoring case,
            // which chooses between the owner and admins-only log entries.
            var ownerAddress = recipients.FirstOrDefault(a =>
                string.Equals(a, vm.OwnerEmail?.Trim(), StringComparison.OrdinalIgnoreCase));
            try
            {
                // A false result records nothing, so the VM stays due and is tried again on the
                // next tick.
                if (!await mail.SendAsync(recipients, summary, ct)) continue;

                vm.ExpiryNoticeSentUtc = DateTime.UtcNow;
                vm.ExpiryNoticeForDate = expires;
                VmLog.Add(db, vm, "portal",
                    ownerAddress is not null ? VmLifecycle.OwnerNoticeAction : "ExpiryNoticeAdminsOnly",
                    ownerAddress is not null ? $"Duration {expires:yyyy-MM-dd}: notice sent to owner {ownerAddress}."
                        : $"Duration {expires:yyyy-MM-dd}: notice sent to admins only (no valid owner address).");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // The notice date is not stored on failure, so the VM is retried on the next tick,
                // and the failure goes to both the VM log and the audit log.
                _log.LogWarning(ex, "Expiry notice for {Vm} failed", vm.VmName);
                VmLog.Add(db, vm, "portal", "ExpiryNoticeFailed", $"Duration {expires:yyyy-MM-dd}: mail failed - {ex.Message}");
                PortalMail.LogFailure(db, summary.Subject, ex.Message);
            }

            await db.SaveChangesAsync(ct);
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// One mail per owner covering all of that owner's due VMs; the admins then get
    /// one summary of every due VM and how it was handled.
    /// </summary>
    private async Task SendGroupedAsync(LabPortalDbContext db, IEmailSender mail, LabOptions o,
        List<(LabPortal.Core.VirtualMachine vm, int left)> due, List<string> admins, CancellationToken ct)
    {
        var summaryRows = new List<PortalMails.NoticeRow>();
        var adminOnlyVms = new List<LabPortal.Core.VirtualMachine>();

        var byOwner = due
            .Where(x => o.MailNotifyOwners && PortalMail.LooksLikeEmail(x.vm.OwnerEmail))
            .GroupBy(x => x.vm.OwnerEmail!.Trim(), StringComparer.OrdinalIgnoreCase);

        foreach (var group in byOwner)
        {
            var items = group.ToList();
            // A group with a single VM reuses the single-VM template, and larger groups get the
            // combined owner template.
            var content = items.Count == 1
                ? PortalMails.Expiry(items[0].vm, items[0].vm.Host?.Hostname, items[0].left, o)
                : PortalMails.ExpiryForOwner(group.Key, items, o);

            try
            {
                // A false result ends the whole method, so later owners and the admin summary are
                // not handled on this tick, and their VMs stay due.
                if (!await mail.SendAsync([group.Key], content, ct)) return;
                foreach (var (vm, left) in items)
                {
                    vm.ExpiryNoticeSentUtc = DateTime.UtcNow;
                    vm.ExpiryNoticeForDate = vm.ExpirationDate;
                    VmLog.Add(db, vm, "portal", VmLifecycle.OwnerNoticeAction,
                        $"Duration {vm.ExpirationDate:yyyy-MM-dd}: notice sent to owner {group.Key}" +
                        (items.Count > 1 ? $" (one mail for {items.Count} VMs)" : "") + ".");
                    summaryRows.Add(new PortalMails.NoticeRow(vm, left, "sent", MailTone.Ok));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Expiry notice to {Owner} failed", group.Key);
                foreach (var (vm, left) in items)
                {
                    VmLog.Add(db, vm, "portal", "ExpiryNoticeFailed", $"Duration {vm.ExpirationDate:yyyy-MM-dd}: mail failed - {ex.Message}");
                    summaryRows.Add(new PortalMails.NoticeRow(vm, left, "mail failed - held, retried next hour", MailTone.Bad));
                }
                PortalMail.LogFailure(db, content.Subject, ex.Message);
            }
            // Saving after each owner keeps the records already written for earlier groups if a
            // later group throws.
            await db.SaveChangesAsync(ct);
        }

        // Due VMs without a usable owner address, or with owner mails off, are left to the admin summary.
        foreach (var (vm, left) in due.Where(x => !o.MailNotifyOwners || !PortalMail.LooksLikeEmail(x.vm.OwnerEmail)))
        {
            // These VMs are marked as handled only after the admin summary is sent, so they stay
            // due while admin mail is off or no admin addresses are set.
            summaryRows.Add(new PortalMails.NoticeRow(vm, left, o.MailNotifyOwners ? "no valid owner - held" : "owner mails are off - held", MailTone.Bad));
            adminOnlyVms.Add(vm);
        }

        if (!o.MailNotifyAdmins || admins.Count == 0 || summaryRows.Count == 0) return;

        var adminSummary = PortalMails.ExpirySummary(summaryRows, o);
        try
        {
            // Marks are not saved here. The SaveChangesAsync call in TickAsync that follows this
            // method persists them, along with any audit entry from the catch below.
            if (!await mail.SendAsync(admins, adminSummary, ct)) return;
            foreach (var vm in adminOnlyVms)
            {
                vm.ExpiryNoticeSentUtc = DateTime.UtcNow;
                vm.ExpiryNoticeForDate = vm.ExpirationDate;
                VmLog.Add(db, vm, "portal", "ExpiryNoticeAdminsOnly",
                    $"Duration {vm.ExpirationDate:yyyy-MM-dd}: notice sent to admins only (no valid owner address), in the expiry summary.");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Expiry summary for admins failed");
            PortalMail.LogFailure(db, adminSummary.Subject, ex.Message);
        }
    }
}
