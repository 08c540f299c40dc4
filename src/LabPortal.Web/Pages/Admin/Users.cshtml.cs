/*
 * Serves an admin page that manages two lists of who may use the portal: membership of the
 * configured AD admin and user groups, and rows in the portal's own user table. Every handler
 * first checks that the current actor is an admin, then applies one change, records it through
 * AdminLog on the same DbContext, saves, and redirects back with an Ok or Error message in
 * TempData. Only the GET path loads data: the table rows always, and the two AD group member lists
 * only when Windows authentication is required. Settings are read from _settings.Current on each
 * request rather than held in fields.
 */
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Pages.Admin;

public class UsersModel : PageModel
{
    private readonly LabPortalDbContext _db;
    private readonly ActorAccessor _actor;
    private readonly AppSettings _settings;

    public UsersModel(LabPortalDbContext db, ActorAccessor actor, AppSettings settings)
    {
        _db = db;
        _actor = actor;
        _settings = settings;
        // Collections start empty so the view can render even when LoadAsync returns early or the
        // AD listing throws.
        Users = new();
        AdAdmins = Array.Empty<AdMember>();
        AdUsers = Array.Empty<AdMember>();
    }

    public List<PortalUser> Users { get; private set; }
    public IReadOnlyList<AdMember> AdAdmins { get; private set; }
    public IReadOnlyList<AdMember> AdUsers { get; private set; }
    public string AdminGroup => _settings.Current.AdminGroup;
    public string UserGroup => _settings.Current.UserGroup;
    public bool WindowsAuth => _settings.Current.RequireWindowsAuth;
    /// <summary>
    /// Set only by LoadAsync, either to a missing-bind-password hint or to the message of an
    /// exception from listing the AD groups.
    /// </summary>
    public string? AdError { get; private set; }
    public string? AdBind { get; private set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        await LoadAsync(ct);
        return Page();
    }

    public IActionResult OnPostAdAdd(string sam, string? role)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        // A null sam becomes an empty string before SamPart, so it ends up in the empty-name error
        // below.
        var name = VmNaming.SamPart(sam ?? "");
        if (string.IsNullOrWhiteSpace(name))
        {
            TempData["Error"] = "Enter a SAM (e.g. jdoe).";
            return RedirectToPage();
        }

        var options = _settings.Current;
        // Any role other than "admin" (case-insensitive), including null, targets the user group.
        var group = IsAdminRole(role) ? options.AdminGroup : options.UserGroup;
        try
        {
            // The group change runs before the log entry is added; if it throws, nothing is logged
            // or saved and the exception message is shown as the error.
            WindowsAccess.AddToGroup(options, group, name);
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, name, "AdGroupAdd",
                $"{name} added to AD group {group}.");
            _db.SaveChanges();
            TempData["Ok"] = $"{name} added to {group}.";
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToPage();
    }

    public IActionResult OnPostAdRemove(string sam, string group)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        var name = VmNaming.SamPart(sam ?? "");
        var options = _settings.Current;
        // Only the two configured groups may be targeted, so a posted group name cannot reach any
        // other AD group.
        if (!string.Equals(group, options.AdminGroup, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(group, options.UserGroup, StringComparison.OrdinalIgnoreCase))
        {
            TempData["Error"] = $"Only {options.AdminGroup} and {options.UserGroup} can be changed here.";
            return RedirectToPage();
        }
        // Stops an admin removing their own SAM from the admin group; removing others, or removing
        // themselves from the user group, is still allowed.
        if (string.Equals(group, options.AdminGroup, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(name, _actor.Current.Sam, StringComparison.OrdinalIgnoreCase))
        {
            TempData["Error"] = "You cannot remove yourself from the admins group.";
            return RedirectToPage();
        }

        try
        {
            WindowsAccess.RemoveFromGroup(options, group, name);
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, name, "AdGroupRemove",
                $"{name} removed from AD group {group}.");
            _db.SaveChanges();
            TempData["Ok"] = $"{name} removed from {group}.";
        }
        catch (Exception ex)
        {
            TempData["Error"] = ex.Message;
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAddAsync(string sam, bool isAdmin, CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        var name = VmNaming.SamPart(sam ?? "");
        if (string.IsNullOrWhiteSpace(name))
        {
            TempData["Error"] = "Enter a SAM (e.g. jdoe).";
            return RedirectToPage();
        }

        // Match is case-insensitive, so posting "JDoe" when "jdoe" exists updates that row rather
        // than adding a second one.
        var existing = await _db.PortalUsers.FirstOrDefaultAsync(u => u.SamAccountName.ToLower() == name.ToLower(), ct);
        if (existing == null)
        {
            _db.PortalUsers.Add(new PortalUser { SamAccountName = name, IsAdmin = isAdmin });
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, name, "PortalUserAdd",
                $"{name} added as portal {(isAdmin ? "admin" : "user")}.");
            TempData["Ok"] = $"{name} added.";
        }
        else
        {
            existing.IsAdmin = isAdmin;
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, name, "PortalUserUpdate",
                $"{name} is now portal {(isAdmin ? "admin" : "user")}.");
            TempData["Ok"] = $"{name} updated.";
        }

        // One save commits both the user row change and its log entry.
        await _db.SaveChangesAsync(ct);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostToggleAsync(string sam, CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        var row = await _db.PortalUsers.FirstOrDefaultAsync(u => u.SamAccountName == sam, ct);
        if (row != null)
        {
            // The last-admin check applies only when the actor demotes their own row; e.g. with
            // one admin who is the actor, the count is 1 and the toggle is refused, while granting
            // admin to another row always passes.
            if (row.IsAdmin && string.Equals(row.SamAccountName, _actor.Current.Sam, StringComparison.OrdinalIgnoreCase) &&
                await _db.PortalUsers.CountAsync(u => u.IsAdmin, ct) <= 1)
            {
                TempData["Error"] = "Cannot remove the last admin.";
                return RedirectToPage();
            }

            row.IsAdmin = !row.IsAdmin;
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, row.SamAccountName,
                row.IsAdmin ? "PortalAdminOn" : "PortalAdminOff",
                $"{row.SamAccountName}: portal admin {(row.IsAdmin ? "granted" : "revoked")}.");
            await _db.SaveChangesAsync(ct);
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(string sam, CancellationToken ct)
    {
        if (!_actor.Current.IsAdmin) return Forbid();
        var row = await _db.PortalUsers.FirstOrDefaultAsync(u => u.SamAccountName == sam, ct);
        if (row != null)
        {
            // The count includes this row, so deleting the only admin (count 1) is refused while
            // any non-admin row can be deleted.
            if (row.IsAdmin && await _db.PortalUsers.CountAsync(u => u.IsAdmin, ct) <= 1)
            {
                TempData["Error"] = "Cannot delete the last admin.";
                return RedirectToPage();
            }

            _db.PortalUsers.Remove(row);
            AdminLog.Add(_db, _actor.Current.DisplayName, AdminLog.User, row.SamAccountName, "PortalUserDelete",
                $"{row.SamAccountName} removed from portal users.");
            await _db.SaveChangesAsync(ct);
        }

        return RedirectToPage();
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        Users = await _db.PortalUsers.OrderBy(u => u.SamAccountName).ToListAsync(ct);
        var options = _settings.Current;
        AdBind = options.AdUser;
        // Without Windows auth the AD lists stay empty and no directory call is made.
        if (!WindowsAuth)
            return;
        try
        {
            // A missing password only sets a hint; the group listing still runs, and an exception
            // from it replaces this message.
            if (string.IsNullOrWhiteSpace(options.AdPassword))
                AdError = "Set the AD bind password on Settings (EXAMPLEDOM\\LabPortalSrv).";
            AdAdmins = WindowsAccess.ListGroupMembersDetailed(options, AdminGroup);
            AdUsers = WindowsAccess.ListGroupMembersDetailed(options, UserGroup);
        }
        catch (Exception ex)
        {
            AdError = ex.Message;
        }
    }

    /// <summary>
    /// Comparison is case-insensitive and null-safe: a null role yields false.
    /// </summary>
    private static bool IsAdminRole(string? role) =>
        string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);
}
