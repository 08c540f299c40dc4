/*
 * Serves an admin-only page that lists VMs with status "Removed", with their host and the newest
 * removal first, and lets an admin queue a restore of one VM to a chosen date. The GET handler
 * loads the rows, maps each one to any queued, claimed or running Restore or PurgeTrash job, and
 * works out a default date. The POST handler checks the date, hands the queuing to the lifecycle
 * service and redirects back with a TempData message.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;

namespace LabPortal.Web.Pages.Vms;

/// <summary>Soft-removed VMs awaiting admin action: restore (extend to a date).</summary>
public class RemovedModel : PageModel
{
    private readonly LabPortalDbContext _db;
    private readonly ActorAccessor _actor;
    private readonly VmLifecycle _lifecycle;
    private readonly AppSettings _settings;

    public RemovedModel(LabPortalDbContext db, ActorAccessor actor, VmLifecycle lifecycle, AppSettings settings)
    {
        _db = db; _actor = actor; _lifecycle = lifecycle; _settings = settings;
    }

    public Actor? Me => _actor.Current;
    public List<VirtualMachine> Vms { get; private set; } = new();
    /// <summary>VmId → job type ("PurgeTrash"/"Restore") for an in-flight trash action.</summary>
    public Dictionary<int, string> PendingTrashJobs { get; private set; } = new();
    public int TrashRetentionDays => _settings.Current.TrashRetentionDaysSafe;
    public string DefaultUntil { get; private set; } = "";

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        // A missing actor also fails this check, so anonymous callers are redirected rather than
        // forbidden.
        if (Me?.IsAdmin != true) return RedirectToPage("/Denied");

        // Rows without RemovedAtUtc sort by LastSeenUtc instead, and rows that tie are ordered by
        // name.
        Vms = await _db.VirtualMachines.Include(v => v.Host)
            .Where(v => v.Status == "Removed")
            .OrderByDescending(v => v.RemovedAtUtc ?? v.LastSeenUtc).ThenBy(v => v.VmName)
            .ToListAsync(ct);

        // pending trash jobs (Restore/PurgeTrash) for these rows
        var ids = Vms.Select(v => v.Id).ToList();
        // The database does the filtering and the grouping runs in memory. If one VM has several
        // active jobs, only the first type returned is kept, and no ordering decides which one
        // that is.
        PendingTrashJobs = (await _db.Jobs.AsNoTracking()
            .Where(j => j.VirtualMachineId != null && ids.Contains(j.VirtualMachineId.Value)
                        && (j.Type == "Restore" || j.Type == "PurgeTrash")
                        && (j.Status == "Queued" || j.Status == "Claimed" || j.Status == "Running"))
            .Select(j => new { Id = j.VirtualMachineId!.Value, j.Type })
            .ToListAsync(ct))
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Type);

        // With 30 default extend days, this is today's UTC date plus 30 days, formatted as
        // yyyy-MM-dd.
        DefaultUntil = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(_settings.Current.DefaultExtendDaysSafe)).ToString("yyyy-MM-dd");
        return Page();
    }

    public async Task<IActionResult> OnPostRestoreAsync(int id, string? until, CancellationToken ct)
    {
        if (!Me!.IsAdmin) return Forbid();
        // A missing or unparsable date returns before any database lookup.
        if (!DateOnly.TryParse(until, out var date)) { TempData["Error"] = "Pick a valid Duration date for the restored VM."; return RedirectToPage(); }

        var vm = await _db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
        if (vm is null) return NotFound();
        // The service's returned text becomes the success message. An InvalidOperationException
        // becomes the error message instead, so a rejected restore still redirects.
        try { TempData["Ok"] = await _lifecycle.QueueRestoreAsync(vm, date, Me!.DisplayName, ct); }
        catch (InvalidOperationException ex) { TempData["Error"] = ex.Message; }
        return RedirectToPage();
    }

    /// <summary>When a trashed VM will be purged (trashed + retention).</summary>
    public DateTime? PurgeOnUtc(VirtualMachine vm) => vm.TrashedAtUtc is null ? null : vm.TrashedAtUtc.Value.AddDays(TrashRetentionDays);
}
