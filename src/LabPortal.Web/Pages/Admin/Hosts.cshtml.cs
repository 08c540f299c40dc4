using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Host = LabPortal.Core.Host;

namespace LabPortal.Web.Pages.Admin;

public class HostsModel(LabPortalDbContext db, ActorAccessor actor, AppSettings settings) : PageModel
{
    public List<Host> Hosts { get; private set; } = new();
    public Dictionary<int, VmLifecycle.TrashSummary> Trash { get; private set; } = new();
    public double DiskAlertFreeGb => settings.Current.DiskAlertFreeGbSafe;
    public int HostStaleMinutes => settings.Current.HostStaleMinutesSafe;
    public bool SmtpEnabled => settings.Current.Smtp.Enabled;
    public string SmtpSummary => settings.Current.MailTransportLabel;
    public IReadOnlyList<string> AdminEmails => settings.Current.AdminEmails;

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        Hosts = await db.Hosts.AsNoTracking().OrderBy(h => h.Hostname).ToListAsync(ct);
        var trashed = await db.VirtualMachines.AsNoTracking()
            .Where(v => v.TrashedAtUtc != null && v.TrashPurgedAtUtc == null).ToListAsync(ct);
        Trash = trashed.GroupBy(v => v.HostId)
            .ToDictionary(g => g.Key, g => VmLifecycle.SummarizeTrash(g, settings.Current.TrashRetentionDaysSafe));
        return Page();
    }

    public async Task<IActionResult> OnPostMaintenanceAsync(int id, CancellationToken ct)
    {
        if (!actor.Current.IsAdmin) return Forbid();
        var host = await db.Hosts.FirstOrDefaultAsync(h => h.Id == id, ct);
        if (host == null)
        {
            TempData["Error"] = "Host not found.";
            return RedirectToPage();
        }
        host.Maintenance = !host.Maintenance;
        AdminLog.Add(db, actor.Current.DisplayName, AdminLog.Host, host.Id.ToString(), host.Maintenance ? "MaintenanceOn" : "MaintenanceOff",
            $"{host.Hostname}: maintenance {(host.Maintenance ? "on" : "off")}.");
        await db.SaveChangesAsync(ct);
        TempData["Ok"] = $"{host.Hostname}: maintenance {(host.Maintenance ? "on - no Start/Stop/Delete jobs" : "cleared")}.";
        return RedirectToPage();
    }
}
