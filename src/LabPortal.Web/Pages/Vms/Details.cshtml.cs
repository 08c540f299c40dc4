/*
 * Backs the detail page for one virtual machine, showing it and acting on it. The GET handler
 * loads the VM with its host and allows admins or the owner matched by email, but only admins once
 * the VM is removed. It then fills the disk, NIC and history lists, the default extension date,
 * the pending-restore flag and the decom hold reason. Each POST handler reloads the VM by id or
 * passes the id to a service, and puts its outcome or error message in TempData. It then redirects
 * back to the GET, so the page is rebuilt from the database after every action.
 */
using System.Linq.Expressions;
using System.Text.Json;
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Pages.Vms;

public class DetailsModel : PageModel
{
    private readonly LabPortalDbContext db;
    private readonly ActorAccessor actor;
    private readonly VmDuration duration;
    private readonly AppSettings settings;
    private readonly VmLifecycle lifecycle;

    public DetailsModel(LabPortalDbContext db, ActorAccessor actor, VmDuration duration, AppSettings settings, VmLifecycle lifecycle)
    {
        this.db = db;
        this.actor = actor;
        this.duration = duration;
        this.settings = settings;
        this.lifecycle = lifecycle;
    }

    public Actor Me => actor.Current;
    public VirtualMachine? Item { get; private set; }
    public bool RestorePending { get; private set; }
    /// <summary>Why the VM's removal is on hold awaiting approval, else null.</summary>
    public string? DecomHoldReason { get; private set; }
    /// <summary>When a trashed VM is due to be purged; null when the VM is not in the trash.</summary>
    public DateTime? PurgeOnUtc => Item?.TrashedAtUtc?.AddDays(settings.Current.TrashRetentionDaysSafe);
    public bool AutoPurge => settings.Current.AutoPurgeTrashEnabled;
    public List<DiskRow> Disks { get; private set; } = new();
    public List<NicRow> Nics { get; private set; } = new();
    public List<LogRow> Logs { get; private set; } = new();
    /// <summary>
    /// Assigned only in OnGetAsync; the null-forgiving initializer assumes the page is rendered
    /// from that handler.
    /// </summary>
    public string DefaultUntil { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync(int id, CancellationToken ct)
    {
        Item = await db.VirtualMachines.Include(v => v.Host).FirstOrDefaultAsync(v => v.Id == id, ct);
        if (Item == null) return NotFound();
        // The owner check compares the stored owner email to the actor's UPN ignoring case; admins
        // skip it.
        if (!actor.Current.IsAdmin && !string.Equals(Item.OwnerEmail, actor.Current.Upn, StringComparison.OrdinalIgnoreCase))
            return Forbid();
        // Runs after the owner check, so an owner who passed it is still refused once the VM is
        // removed.
        if (Item.IsRemoved && !actor.Current.IsAdmin) return Forbid();

        Disks = ParseDisks(Item.DisksJson);
        Nics = ParseNics(Item.NicsJson);
        Logs = await LoadLogsAsync(id, ct);
        // Today in UTC plus the configured default extension days, as a yyyy-MM-dd string; with 30
        // days it is the date one month ahead.
        DefaultUntil = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(settings.Current.DefaultExtendDaysSafe)).ToString("yyyy-MM-dd");
        // True while any Restore or PurgeTrash job for this VM is Queued, Claimed or Running;
        // finished jobs of those types do not count.
        RestorePending = await db.Jobs.AnyAsync(j => j.VirtualMachineId == id
            && (j.Type == "Restore" || j.Type == "PurgeTrash")
            && (j.Status == "Queued" || j.Status == "Claimed" || j.Status == "Running"), ct);
        DecomHoldReason = await lifecycle.DecomHoldReasonAsync(Item, ct);
        return Page();
    }

    public async Task<IActionResult> OnPostApproveDecomAsync(int id, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        var vm = await db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (vm == null) return NotFound();
        // The hold is re-evaluated from current data instead of trusting the page, so a stale form
        // on a VM no longer on hold gets an error and nothing changes.
        if (await lifecycle.DecomHoldReasonAsync(vm, ct) == null)
        {
            TempData["Error"] = "This VM is not on hold.";
            return RedirectToPage(new { id });
        }

        // ApproveDecom only changes the tracked entity; the SaveChangesAsync call below is what
        // persists it.
        lifecycle.ApproveDecom(vm, actor.Current.DisplayName);
        await db.SaveChangesAsync(ct);
        TempData["Ok"] = $"Removal of {vm.VmName} approved. It goes to Decom within the grace period ({settings.Current.DecomAfterExpiryDaysSafe} day(s)).";
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostProtectAsync(int id, bool value, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        var vm = await db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (vm == null) return NotFound();
        // Setting the value it already has writes no log entry and saves nothing, yet the success
        // message below is still shown.
        if (vm.DeletionProtected != value)
        {
            vm.DeletionProtected = value;
            VmLog.Add(db, vm, actor.Current.DisplayName, value ? "ProtectOn" : "ProtectOff",
                value ? "Deletion protection turned on." : "Deletion protection turned off.");
            await db.SaveChangesAsync(ct);
        }

        TempData["Ok"] = value ? $"{vm.VmName} is protected: no Decom, trash or purge." : $"Deletion protection removed from {vm.VmName}.";
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostPurgeNowAsync(int id, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        var vm = await db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (vm == null) return NotFound();
        // The lifecycle call returns the success text; an InvalidOperationException becomes the
        // error message, and any other exception propagates.
        try { TempData["Ok"] = await lifecycle.QueuePurgeNowAsync(vm, actor.Current.DisplayName, ct); }
        catch (InvalidOperationException ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostRestoreAsync(int id, string? until, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        // The date is checked before the VM is loaded, so a missing or malformed value never
        // touches the database; a null string fails TryParse.
        if (!DateOnly.TryParse(until, out var date))
        {
            TempData["Error"] = "Pick a valid Duration date for the restored VM.";
            return RedirectToPage(new { id });
        }

        var vm = await db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (vm == null) return NotFound();
        try { TempData["Ok"] = await lifecycle.QueueRestoreAsync(vm, date, actor.Current.DisplayName, ct); }
        catch (InvalidOperationException ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostExtendAsync(int id, string? until, CancellationToken ct)
    {
        // Parses with the server's current culture; the VM is not loaded here, only its id is
        // passed on as a VmKey.
        if (!DateOnly.TryParse(until, out var date))
        {
            TempData["Error"] = "Pick a valid date.";
            return RedirectToPage(new { id });
        }

        try { TempData["Ok"] = await duration.ExtendAsync(new VmKey(id), date, ct); }
        catch (Exception ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostSetOwnerAsync(int id, string? value, CancellationToken ct)
    {
        // A null or empty value is passed through to the service unchanged.
        try { TempData["Ok"] = await duration.SetOwnerAsync(new VmKey(id), value, ct); }
        catch (Exception ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage(new { id });
    }

    public async Task<IActionResult> OnPostSetDescriptionAsync(int id, string? value, CancellationToken ct)
    {
        try { TempData["Ok"] = await duration.SetDescriptionAsync(new VmKey(id), value, ct); }
        catch (Exception ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage(new { id });
    }

    /// <summary>
    /// History combines the audit log with the job queue, newest first.
    /// </summary>
    private async Task<List<LogRow>> LoadLogsAsync(int id, CancellationToken ct)
    {
        // Audit rows store the object id as text, so the numeric id is matched as a string.
        var key = id.ToString();
        var audit = await db.AuditLogs.AsNoTracking()
            .Where(a => a.ObjectType == "VM" && a.ObjectId == key)
            .OrderByDescending(a => a.AtUtc).Take(200).ToListAsync(ct);
        var jobs = await db.Jobs.AsNoTracking()
            .Where(j => j.VirtualMachineId == id)
            .OrderByDescending(j => j.Id).Take(100).ToListAsync(ct);

        var rows = new List<LogRow>(audit.Count + jobs.Count);
        foreach (var a in audit) rows.Add(new LogRow(a.AtUtc, a.Actor, a.Action, a.Details));
        // A job is dated by completion, else creation; its actor is whoever claimed it, else
        // "portal"; its status fills the details column.
        foreach (var j in jobs) rows.Add(new LogRow(j.CompletedAtUtc ?? j.CreatedAtUtc, j.ClaimedBy ?? "portal", $"Job {j.Type}", j.Status));
        return rows.OrderByDescending(r => r.At).Take(200).ToList();
    }

    /// <summary>
    /// Reads path, vhdType, controllerType and sizeGb from the disk JSON.
    /// Unreadable JSON is skipped rather than failing the page.
    /// </summary>
    private static List<DiskRow> ParseDisks(string? json)
    {
        var list = new List<DiskRow>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an array throws here and yields an empty list.
            foreach (var d in doc.RootElement.EnumerateArray())
            {
                // A missing path becomes an empty string, while the other missing fields stay
                // null.
                var path = d.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
                var vhdType = d.TryGetProperty("vhdType", out var v) ? v.GetString() : null;
                var controllerType = d.TryGetProperty("controllerType", out var c) ? c.GetString() : null;
                // A sizeGb that is not a number gives a null size; a non-integer or too-large
                // number makes GetInt32 throw, which stops parsing and keeps only the earlier
                // disks.
                var size = d.TryGetProperty("sizeGb", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : (int?)null;
                list.Add(new DiskRow(path, vhdType, controllerType, size));
            }
        }
        catch { /* unexpected shape: return what was read */ }
        // Holds whatever rows were read before any failure, or none for blank input.
        return list;
    }

    /// <summary>
    /// Reads switch name, MAC and the non-empty IP addresses from the NIC JSON.
    /// </summary>
    private static List<NicRow> ParseNics(string? json)
    {
        var list = new List<NicRow>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var n in doc.RootElement.EnumerateArray())
            {
                var switchName = n.TryGetProperty("switchName", out var sw) ? sw.GetString() : null;
                var mac = n.TryGetProperty("mac", out var m) ? m.GetString() : null;
                var ips = new List<string>();
                // A missing or non-array ipAddresses gives the NIC an empty address list.
                if (n.TryGetProperty("ipAddresses", out var ipArray) && ipArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ip in ipArray.EnumerateArray())
                    {
                        // A non-string element makes GetString throw, which drops this NIC and all
                        // later ones and keeps the ones already read.
                        var text = ip.GetString();
                        if (!string.IsNullOrWhiteSpace(text)) ips.Add(text);
                    }
                }
                list.Add(new NicRow(switchName, mac, ips));
            }
        }
        catch { }
        // Blank input or a parse failure yields an empty or partial list, never an exception.
        return list;
    }

    public sealed record DiskRow(string Path, string? VhdType, string? ControllerType, int? SizeGb);
    public sealed record NicRow(string? SwitchName, string? Mac, List<string> IpAddresses);
    /// <summary>
    /// At is UTC, since both audit and job timestamps are stored in UTC fields.
    /// </summary>
    public sealed record LogRow(DateTime At, string Actor, string Action, string Details);
}
