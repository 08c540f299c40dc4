/*
 * Renders the access-denied page. It takes an access snapshot of the current user against the
 * configured admin and user groups. It sets a 403 status when a signed-in user belongs to neither
 * group, and it shows the running assembly's last write time.
 */
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace LabPortal.Web.Pages;

/// <summary>
/// Shown when the user is not in any allowed group.
/// AllowAnonymous = they are authenticated but not permitted.
/// </summary>
[AllowAnonymous]
public class DeniedModel : PageModel
{
    private readonly AppSettings _settings;

    public DeniedModel(AppSettings settings)
    {
        _settings = settings;
        // These defaults keep the view's properties non-null before OnGet fills them.
        Access = new AccessSnapshot();
        AppStamp = "";
    }

    public AccessSnapshot Access { get; private set; }

    public string AdminGroup => _settings.Current.AdminGroup;

    public string UserGroup => _settings.Current.UserGroup;

    /// <summary>Last write time of the running app so you can see it's updated.</summary>
    public string AppStamp { get; private set; }

    public void OnGet()
    {
        Access = WindowsAccess.Snapshot(User, _settings.Current, HttpContext);
        // Anonymous callers keep the default status; only a signed-in user who is in neither group
        // gets 403.
        if (Access.Authenticated && !Access.InAdmins && !Access.InUsers)
        {
            HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
        // The stamp is the assembly file's local write time to the minute; any failure reading it
        // leaves the stamp empty so the page still renders.
        try
        {
            var asm = typeof(DeniedModel).Assembly.Location;
            AppStamp = System.IO.File.GetLastWriteTime(asm).ToString("yyyy-MM-dd HH:mm");
        }
        catch
        {
            AppStamp = "";
        }
    }
}
