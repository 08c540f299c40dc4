/*
 * Builds the Actor for the current request from the Windows identity and the portal settings, then
 * caches it in the request's Items so later reads in the same request skip the lookup. The account
 * name is the first usable candidate from ReadWindowsUser. With RequireWindowsAuth on, admin
 * rights come from WindowsAccess.IsAdmin on the request user. With it off, a missing or ignored
 * name falls back to DevUserSam, and admin rights come from the matching PortalUsers row.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using LabPortal.Core;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

/// <summary>
/// Resolves the current user from Windows Authentication or the development settings.
/// </summary>
public sealed class ActorAccessor
{
    private readonly IHttpContextAccessor _http;
    private readonly AppSettings          _settings;
    private readonly Data.LabPortalDbContext _db;

    public ActorAccessor(IHttpContextAccessor http, AppSettings settings, Data.LabPortalDbContext db)
    { _http = http; _settings = settings; _db = db; }

    public Actor Current
    {
        get
        {
            var ctx = _http.HttpContext;
            // The actor is cached per request under "lab-actor". Without an HttpContext nothing is
            // cached, so each read builds it again.
            if (ctx?.Items["lab-actor"] is Actor cached) return cached;

            var opts   = _settings.Current;
            var sam    = ReadWindowsUser(ctx);
            // This applies only when Windows auth is not required: a name on DevIgnoreAccounts is
            // dropped so the development account below takes over.
            if (!opts.RequireWindowsAuth
                && (opts.DevIgnoreAccounts ?? Array.Empty<string>())
                    .Any(n => string.Equals(n, VmNaming.SamPart(sam ?? ""), StringComparison.OrdinalIgnoreCase)))
                sam = null;

            string actorSam;
            string display;
            bool isAdmin;
            if (opts.RequireWindowsAuth)
            {
                actorSam = string.IsNullOrWhiteSpace(sam) ? "" : VmNaming.SamPart(sam);
                display  = string.IsNullOrWhiteSpace(sam) ? actorSam
                    : sam.Contains('\\') ? sam : opts.NetBios + "\\" + actorSam;
                isAdmin  = ctx != null && WindowsAccess.IsAdmin(ctx.User, opts);
            }
            else
            {
                actorSam = string.IsNullOrWhiteSpace(sam) ? opts.DevUserSam : VmNaming.SamPart(sam);
                display = string.IsNullOrWhiteSpace(sam)
                    ? opts.NetBios + "\\" + actorSam
                    : sam.Contains('\\') ? sam : opts.NetBios + "\\" + actorSam;
                // Lowering both sides makes the match case-insensitive. If no row matches, the
                // user is not an admin.
                var pu = _db.PortalUsers.AsNoTracking().FirstOrDefault(u => u.SamAccountName.ToLower() == actorSam.ToLower());
                isAdmin = pu?.IsAdmin == true;
            }

            var actor = new Actor
            {
                Sam         = actorSam,
                DisplayName = display,
                Upn         = string.IsNullOrWhiteSpace(actorSam) ? "" : actorSam.Contains('@') ? actorSam : actorSam + "@" + opts.Domain,
                IsAdmin     = isAdmin,
            };
            if (ctx != null) ctx.Items["lab-actor"] = actor;
            return actor;
        }
    }

    /// <summary>
    /// Windows Authentication leaves the account name in different places depending
    /// on how the request reaches the server. The first name that is not a junk
    /// identity wins.
    /// </summary>
    private static string? ReadWindowsUser(HttpContext? ctx)
    {
        if (ctx == null) return null;

        // Candidates are checked in this order. Blank and junk names are skipped, and if none is
        // left the result is null.
        foreach (var candidate in new[]
        {
            ctx.User.Identity?.Name,
            ctx.GetServerVariable("AUTH_USER"),
            ctx.GetServerVariable("LOGON_USER"),
            ctx.GetServerVariable("REMOTE_USER")
        })
            if (!string.IsNullOrWhiteSpace(candidate) && !IsJunkIdentity(candidate))
                return candidate.Trim();

        return null;
    }

    /// <summary>Accounts that are never a real logged-in user.</summary>
    private static bool IsJunkIdentity(string name) => WindowsAccess.IsJunk(name);
}
