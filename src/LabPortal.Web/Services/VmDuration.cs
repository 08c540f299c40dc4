using System.Globalization;
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using LabPortal.Core;
using LabPortal.Data;

namespace LabPortal.Web.Services;

/// <summary>
/// Changes the portal-owned Notes (Duration / Owner / Description) for VMs, for admins and owners.
/// It writes the Notes into the database and queues a SetNotes job for the host agent, which
/// writes those Notes into Hyper-V. The portal never writes to Hyper-V Notes directly.
/// </summary>
public sealed class VmDuration
{
    private readonly LabPortalDbContext _db;
    private readonly ActorAccessor _actor;
    private readonly VmLifecycle _lifecycle;
    private readonly AppSettings _settings;

    public VmDuration(LabPortalDbContext db, ActorAccessor actor, VmLifecycle lifecycle, AppSettings settings)
    { _db = db; _actor = actor; _lifecycle = lifecycle; _settings = settings; }

    /// <summary>
    /// Sets the Duration to a calendar date for every VM the current user can extend.
    /// </summary>
    public async Task<string> ExtendAsync(IReadOnlyList<int> ids, DateOnly until, CancellationToken ct)
    {
        // The UTC date is used, so "today" follows UTC rather than the user's local date.
        DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (until < today) throw new InvalidOperationException("Duration must be today or later.");
        return await SaveNotesAsync(ids, "ExtendDuration", vm => VmNotes.WithDuration(vm.Notes, until),
            (vm, _) => { vm.ExpiryNoticeSentUtc = null; vm.ExpiryNoticeForDate = null; _lifecycle.ClearDecom(vm, ActorName()); },
            vm => vm.VmName + " until " + until.ToString("yyyy-MM-dd"),
            ok => ok == 1 ? "Duration set to " + until.ToString("yyyy-MM-dd") + ". The host agent will write it into Hyper-V Notes."
                          : "Duration set to " + until.ToString("yyyy-MM-dd") + " on " + ok + " VMs. The host agent will write it into Hyper-V Notes.",
            "None of the selected VMs can be extended (missing from host or no access).", ct);
    }

    /// <summary>Sets the Owner account for every VM the current user can edit.</summary>
    public async Task<string> SetOwnerAsync(IReadOnlyList<int> ids, string owner, CancellationToken ct)
    {
        string normalized = NormalizeOwner(owner);
        return await SaveNotesAsync(ids, "SetOwner", vm => VmNotes.WithOwner(vm.Notes, normalized), null,
            vm => vm.VmName + " Owner=" + normalized,
            ok => ok == 1 ? "Owner set to " + normalized + ". The host agent will write it into Hyper-V Notes."
                          : "Owner set to " + normalized + " on " + ok + " VMs. The host agent will write it into Hyper-V Notes.",
            "None of the selected VMs can be edited (missing from host or no access).", ct);
    }

    /// <summary>Sets the Description for every VM the current user can edit.</summary>
    public async Task<string> SetDescriptionAsync(IReadOnlyList<int> ids, string description, CancellationToken ct)
    {
        string normalized = NormalizeDescription(description);
        return await SaveNotesAsync(ids, "SetDescription", vm => VmNotes.WithDescription(vm.Notes, normalized), null,
            vm => vm.VmName + " Description=" + normalized,
            ok => ok == 1 ? "Description saved. The host agent will write it into Hyper-V Notes."
                          : "Description saved on " + ok + " VMs. The host agent will write it into Hyper-V Notes.",
            "None of the selected VMs can be edited (missing from host or no access).", ct);
    }

    /// <summary>True when the current user can edit the Notes (Duration / Owner / Description) for this VM.</summary>
    public static bool CanEditNotes(Actor me, VirtualMachine vm) => CanExtend(me, vm);

    /// <summary>True when the current user can extend this VM's Duration.</summary>
    public static bool CanExtend(Actor me, VirtualMachine vm)
    {
        // Removed or missing VMs are never editable, even by admins.
        if (vm.IsRemoved || vm.MissingFromHost) return false;
        if (me.IsAdmin) return true;
        // Ownership is matched case-insensitively on the UPN; a VM with no owner email is editable
        // only by admins.
        return !string.IsNullOrWhiteSpace(vm.OwnerEmail)
            && string.Equals(vm.OwnerEmail, me.Upn, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<string> SaveNotesAsync(
        IReadOnlyList<int> ids, string auditAction, Func<VirtualMachine, string> notesOf,
        Action<VirtualMachine, ParsedVmNotes>? extra, Func<VirtualMachine, string> detailsOf,
        Func<int, string> okMessage, string noneMessage, CancellationToken ct)
    {
        if (ids.Count == 0) throw new InvalidOperationException("Select at least one VM.");

        var me = _actor.Current;
        var unique = ids.Distinct().ToList();
        var vms = await _db.VirtualMachines.Include(v => v.Host).Where(v => unique.Contains(v.Id)).ToListAsync(ct);
        // Only VMs the user may edit and that are still on the host are changed; every other id,
        // including ids with no matching row, counts as skipped.
        var editable = vms.Where(v => CanEditNotes(me, v) && !v.MissingFromHost).ToList();
        var editIds = editable.Select(v => v.Id).ToList();

        // Drop any pending SetNotes job for these VMs so the newest Notes value is the one the host
        // agent applies (otherwise an older queued job could still win).
        if (editIds.Count > 0)
        {
            // Only jobs still Queued are removed; a SetNotes job the agent has already picked up
            // is left alone.
            var pending = await _db.Jobs.Where(j => j.VirtualMachineId != null
                                                    && editIds.Contains(j.VirtualMachineId.Value)
                                                    && j.Type == "SetNotes" && j.Status == "Queued").ToListAsync(ct);
            _db.Jobs.RemoveRange(pending);
        }

        int ok = 0;
        // Counted from distinct ids, so duplicates never count twice. Example: ids [3, 3, 5, 9]
        // where 5 is not the user's and 9 has no row gives 3 unique, 1 editable, 2 skipped.
        int skipped = unique.Count - editable.Count;
        var audit = new List<AuditLog>();

        foreach (var vm in editable)
        {
            var newNotes = notesOf(vm);
            var parsed = VmNotes.Parse(newNotes);
            vm.Notes = newNotes;
            // Notes without a Duration keep the stored expiry instead of clearing it.
            vm.ExpirationDate = parsed.Duration ?? vm.ExpirationDate;
            vm.OwnerEmail = Clip(parsed.OwnerEmail, 256);
            vm.Description = Clip(parsed.Description, 1000);
            vm.NotesValid = parsed.IsValid;
            // Only errors from Notes parsing are cleared on a valid parse; other errors stay.
            if (!parsed.IsValid)
                vm.LastError = Clip(parsed.Error, 1000);
            else if (vm.LastError != null && vm.LastError.StartsWith("Notes template", StringComparison.OrdinalIgnoreCase))
                vm.LastError = null;
            // Runs after the parsed fields are stored, so the hook sees the new values.
            extra?.Invoke(vm, parsed);

            // The job carries the whole Notes text, not just the changed field, so the latest
            // queued job fully defines what the agent writes.
            _db.Jobs.Add(new Job
            {
                Type = "SetNotes", Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id,
                PayloadJson = System.Text.Json.JsonSerializer.Serialize(new { vmName = vm.VmName, hyperVId = vm.HyperVId, notes = newNotes }),
            });

            audit.Add(new AuditLog
            {
                Actor = Clip(ActorName(), 64) ?? "portal", Action = auditAction, ObjectType = "VM",
                ObjectId = vm.Id.ToString(CultureInfo.InvariantCulture),
                Details = Clip(detailsOf(vm), 2000),
            });
            ok++;
        }

        // Nothing has been saved yet, so the queued-job removals above are dropped along with this
        // failure.
        if (ok == 0)
            throw new InvalidOperationException(skipped > 0 ? noneMessage : "Select at least one VM.");

        // VM changes and the jobs that deliver them must commit together.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException ex) { throw new InvalidOperationException(ex.GetBaseException().Message, ex); }

        // Audit rows are best-effort and must not undo the committed change above.
        try { _db.AuditLogs.AddRange(audit); await _db.SaveChangesAsync(ct); }
        catch { /* best-effort audit */ }

        string msg = okMessage(ok);
        if (skipped > 0) msg += " Skipped " + skipped + ".";
        return msg;
    }

    private string NormalizeOwner(string? raw)
    {
        string value = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Enter an owner (email, CALBETEC\\user, or account name).");
        var lab = _settings.Current;
        // Lab domain accounts are stored as their mail address when the lookup finds one,
        // otherwise as entered.
        if (WindowsAccess.IsLabDomainAccount(lab, value))
        {
            if (WindowsAccess.TryLookupMail(lab, value, out var mail) && !string.IsNullOrWhiteSpace(mail))
                return Clip(mail.Trim(), 256)!;
            return Clip(value, 256)!;
        }
        if (VmNotes.IsValidOwner(value))
        {
            try { return Clip(new MailAddress(value).Address, 256)!; }
            catch { }
        }
        return Clip(value, 256)!;
    }

    private static string NormalizeDescription(string? raw)
    {
        // Line breaks become spaces so the description stays on one line.
        string value = (raw ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Enter a description.");
        return Clip(value, 1000)!;
    }

    private string ActorName()
    {
        var me = _actor.Current;
        // The account name is preferred; the display name is used when it is blank.
        return string.IsNullOrWhiteSpace(me.Sam) ? me.DisplayName : me.Sam;
    }
    /// <summary>
    /// Null passes through; longer strings are cut to max UTF-16 chars.
    /// </summary>
    private static string? Clip(string? value, int max) => value == null || value.Length <= max ? value : value[..max];
}
