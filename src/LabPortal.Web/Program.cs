/*
 * Boots the lab portal. It fixes the culture to en-US, uses SQL Server or a SQLite file, and picks
 * Windows or cookie authentication from the Lab config section. It then registers services and
 * background workers, ensures the required database columns exist, and builds the request
 * pipeline. A request passes through the column-repair guard, localization, body buffering, static
 * files, routing and mail-link learning, plus a group check in Windows mode, before it reaches
 * Razor pages, legacy redirects, the RDP download or one of two copies of the anonymous host API.
 * The host endpoints find their caller with HostIdentity and read bodies with ReadJsonAsync, which
 * relies on the buffering middleware. WriteDiag appends timestamped lines to diagnostic files and
 * swallows its own errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);

// Only en-US is supported, so request localization can resolve to nothing else whatever the
// browser's Accept-Language says.
var en = new CultureInfo("en-US");
CultureInfo.DefaultThreadCurrentCulture = en;
CultureInfo.DefaultThreadCurrentUICulture = en;
builder.Services.Configure<RequestLocalizationOptions>(o =>
{
    o.DefaultRequestCulture = new RequestCulture("en-US");
    o.SupportedCultures = [en];
    o.SupportedUICultures = [en];
});

builder.Services.Configure<LabOptions>(builder.Configuration.GetSection("Lab"));
builder.Services.AddHttpContextAccessor();
// The options are also read eagerly here because the auth mode and the dev admin are needed before
// the container is built. A missing Lab section yields a default LabOptions.
var labCfg = builder.Configuration.GetSection("Lab").Get<LabOptions>() ?? new LabOptions();
var windowsAuth = labCfg.RequireWindowsAuth;

builder.Services.AddRazorPages(o =>
{
    // The AllowAnonymous convention gives these pages IAllowAnonymous metadata, which the access
    // middleware checks first, so users who fail the group check can still see Denied and Error.
    if (windowsAuth)
    {
        o.Conventions.AllowAnonymousToPage("/Denied");
        o.Conventions.AllowAnonymousToPage("/Error");
    }
});

var sql = builder.Configuration.GetConnectionString("LabPortal");
builder.Services.AddDbContext<LabPortalDbContext>(o =>
{
    // A non-blank LabPortal connection string selects SQL Server. Otherwise SQLite uses
    // Lab:Database, or data/labportal.db two folders above the content root. The folder is created
    // first because SQLite will not create missing directories.
    if (!string.IsNullOrWhiteSpace(sql))
    {
        o.UseSqlServer(sql);
    }
    else
    {
        var path = builder.Configuration["Lab:Database"]
                   ?? Path.Combine(builder.Environment.ContentRootPath, "..", "..", "data", "labportal.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        o.UseSqlite($"Data Source={Path.GetFullPath(path)}");
    }
});

if (windowsAuth)
{
    // "Windows" is the IIS integration scheme. AutomaticAuthentication lets IIS set
    // HttpContext.User from its Windows login.
    builder.Services.AddAuthentication("Windows");
    builder.Services.Configure<IISServerOptions>(o => o.AutomaticAuthentication = true);
}
else
{
    // Dev mode signs nobody in; this scheme only answers a page's Forbid() with the Denied page.
    builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
        .AddCookie(o => o.AccessDeniedPath = "/Denied");
}

// With Ignore, a worker that throws an unhandled exception stops alone instead of taking the host
// down. Hosted services get 15 seconds to stop at shutdown.
builder.Services.Configure<HostOptions>(o =>
{
    o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
    o.ShutdownTimeout = TimeSpan.FromSeconds(15);
});
builder.WebHost.CaptureStartupErrors(true);
builder.WebHost.UseIIS();

builder.Services.AddSingleton<AppSettings>();
builder.Services.AddScoped<HostApiService>();
builder.Services.AddScoped<ActorAccessor>();
builder.Services.AddScoped<VmLifecycle>();
builder.Services.AddScoped<VmDuration>();
builder.Services.AddHttpClient("graph", c => c.Timeout = TimeSpan.FromSeconds(60));
builder.Services.AddSingleton<SmtpEmailSender>();
builder.Services.AddSingleton<GraphEmailSender>();
// IEmailSender resolves to MailRouter, and both concrete senders are also registered as
// singletons.
builder.Services.AddSingleton<IEmailSender, MailRouter>();
builder.Services.AddHostedService<LocalHostSimulator>();
builder.Services.AddHostedService<ExpiryNoticeWorker>();
builder.Services.AddHostedService<VmLifecycleWorker>();
builder.Services.AddScoped<PortalNotifier>();
builder.Services.AddHostedService<NotificationWorker>();
builder.Services.AddSingleton<ManualMailQueue>();
// The hosted service is the same singleton instance, so code that injects ManualMailQueue and its
// background loop share one object.
builder.Services.AddHostedService(sp => sp.GetRequiredService<ManualMailQueue>());

var app = builder.Build();

if (windowsAuth)
{
    app.Logger.LogInformation("Windows Auth IIS. IIS_PHYSICAL={Path} HTTPAUTH={Auth}",
        Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH"),
        Environment.GetEnvironmentVariable("ASPNETCORE_IIS_HTTPAUTH"));
}

// Ensure required database columns exist. Never crash the host if it cannot.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();
    // Order matters: columns first, then seeding, then the settings load. On any failure the error
    // is logged and written to startup-error.txt, the column step alone is retried, and startup
    // continues regardless.
    try
    {
        await Seed.EnsureRequiredColumnsAsync(db);
        // The dev user is seeded as admin only when Windows auth is off and DevIsAdmin is true. In
        // every other case null is passed.
        var devAdmin = !labCfg.RequireWindowsAuth && labCfg.DevIsAdmin ? labCfg.DevUserSam : null;
        await Seed.EnsureAsync(db, Environment.MachineName, devAdmin);
        var appSettings = scope.ServiceProvider.GetRequiredService<AppSettings>();
        await appSettings.LoadAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogCritical(ex, "Database initialization failed");
        WriteDiag("startup-error.txt", ex.ToString());
        try { await Seed.EnsureRequiredColumnsAsync(db); }
        catch (Exception retryEx) { WriteDiag("startup-error.txt", "Required columns retry: " + retryEx); }
    }
}

// Every line carries the pid, so entries from overlapping processes during a recycle can be told
// apart.
WriteDiag("lifetime.txt", $"pid={Environment.ProcessId} started IIS_PHYSICAL={Environment.GetEnvironmentVariable("ASPNETCORE_IIS_PHYSICAL_PATH")} HTTPAUTH={Environment.GetEnvironmentVariable("ASPNETCORE_IIS_HTTPAUTH")}");
app.Lifetime.ApplicationStarted.Register(() => WriteDiag("lifetime.txt", $"pid={Environment.ProcessId} ApplicationStarted"));
app.Lifetime.ApplicationStopping.Register(() => WriteDiag("lifetime.txt", $"pid={Environment.ProcessId} ApplicationStopping (IIS recycle / pool stop / file change — not an app crash)"));
app.Lifetime.ApplicationStopped.Register(() => WriteDiag("lifetime.txt", $"pid={Environment.ProcessId} ApplicationStopped"));

if (!app.Environment.IsDevelopment())
    app.UseExceptionHandler("/Error");

// A missing column detected at request time is repaired, and the client is asked to retry.
app.Use(async (ctx, next) =>
{
    // This guard sits inside the exception handler, so it sees column errors first. Exceptions
    // that Seed.IsMissingRequiredColumn rejects pass on untouched.
    try
    {
        await next();
    }
    catch (Exception ex) when (Seed.IsMissingRequiredColumn(ex))
    {
        WriteDiag("error.txt", ex.ToString());
        using (var scope = ctx.RequestServices.CreateScope())
        {
            try
            {
                // Repair runs in a fresh scope with the request's abort token. If it fails, the
                // failure is only logged, and the client still gets the 503 below.
                await Seed.EnsureRequiredColumnsAsync(scope.ServiceProvider.GetRequiredService<LabPortalDbContext>(), ctx.RequestAborted);
            }
            catch (Exception repairEx)
            {
                WriteDiag("error.txt", "Required columns repair failed: " + repairEx);
            }
            // Once headers are sent, the status can no longer change, so the original exception is
            // rethrown instead.
            if (ctx.Response.HasStarted)
                throw;
            ctx.Response.Clear();
            ctx.Response.StatusCode = 503;
            ctx.Response.Headers.RetryAfter = "2";
            await ctx.Response.WriteAsync("The database schema was just updated. Please retry (refresh the page).");
        }
    }
});

app.UseRequestLocalization();

app.Use(async (ctx, next) =>
{
    // Buffering makes every request body seekable. Without it, ReadJsonAsync setting Body.Position
    // would throw on the raw request stream.
    ctx.Request.EnableBuffering();
    await next();
});

app.UseStaticFiles();
app.UseRouting();

// Only portal page traffic feeds MailLinks. API, host and health calls are excluded, so their
// scheme, host and path base are never learned.
app.Use((ctx, next) =>
{
    var path = ctx.Request.Path;
    if (!path.StartsWithSegments("/api") && !path.StartsWithSegments("/host") && !path.StartsWithSegments("/healthz"))
        MailLinks.Learn(ctx.Request.Scheme, ctx.Request.Host.Value ?? "", ctx.Request.PathBase.Value ?? "");
    return next();
});

if (windowsAuth)
{
    app.UseAuthentication();

    // Wrapping the identity in a WindowsPrincipal makes IsInRole below check Windows group
    // membership by name.
    app.Use(async (ctx, next) =>
    {
        if (ctx.User.Identity is WindowsIdentity wi)
            ctx.User = new WindowsPrincipal(wi);
        await next();
    });

    // Portal pages are limited to domain users in the admin or user group.
    app.Use(async (ctx, next) =>
    {
        // Requests leave this check in order: endpoints with anonymous metadata, the fixed path
        // prefixes, unauthenticated users with a 401, then the group test. GetEndpoint works here
        // because UseRouting ran earlier.
        var endpoint = ctx.GetEndpoint();
        if (endpoint?.Metadata.GetMetadata<IAllowAnonymous>() != null)
        {
            await next();
            return;
        }

        var path = ctx.Request.Path;
        if (path.StartsWithSegments("/api") || path.StartsWithSegments("/host") || path.StartsWithSegments("/healthz")
            || path.StartsWithSegments("/Denied") || path.StartsWithSegments("/Error"))
        {
            await next();
            return;
        }

        if (ctx.User.Identity?.IsAuthenticated != true)
        {
            var authHeader = ctx.Request.Headers.Authorization.ToString();
            // Only the scheme word of the Authorization header is logged. For example, "Negotiate
            // abc123" becomes "Negotiate", so the token itself is not written.
            WriteDiag("auth.txt", $"no-user {ctx.Request.Path} ip={ctx.Connection.RemoteIpAddress} AUTH_USER={ctx.GetServerVariable("AUTH_USER")} LOGON_USER={ctx.GetServerVariable("LOGON_USER")} AUTH_TYPE={ctx.GetServerVariable("AUTH_TYPE")} Authorization={(authHeader.Length == 0 ? "(none)" : authHeader.Split(' ', 2)[0])}");
            // 401 is the Windows challenge: IIS adds the Negotiate/NTLM headers.
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var log = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("WindowsAuth");
        var cfg = ctx.RequestServices.GetRequiredService<AppSettings>().Current;
        var name = WindowsAccess.DisplayName(ctx.User, ctx);
        // Roles are NetBios\Group. For example, NetBios "LAB" and AdminGroup "PortalAdmins" give
        // "LAB\PortalAdmins". Each membership holds if IsInRole or the WindowsAccess helper
        // agrees. Admin alone is enough, and machine accounts or non-domain users are refused even
        // when they are in a group.
        var adminRole = cfg.NetBios + "\\" + cfg.AdminGroup;
        var userRole = cfg.NetBios + "\\" + cfg.UserGroup;
        var isAdmin = ctx.User.IsInRole(adminRole) || WindowsAccess.IsAdmin(ctx.User, cfg);
        var isUser = ctx.User.IsInRole(userRole) || WindowsAccess.IsInGroup(ctx.User, cfg, cfg.UserGroup);
        if (WindowsAccess.IsMachineAccount(name) || !WindowsAccess.IsDomainUser(name, cfg) || (!isAdmin && !isUser))
        {
            log.LogWarning("Forbidden {Name} domain={Domain} {AdminRole}={Admins} {UserRole}={Users}",
                name, WindowsAccess.IsDomainUser(name, cfg), adminRole, isAdmin, userRole, isUser);
            ctx.Response.StatusCode = 403;
            ctx.Response.Redirect("/Denied");
            return;
        }

        log.LogDebug("Portal OK {Name} admin={Admin}", name, isAdmin);
        await next();
    });
}

app.MapGet("/healthz", () => Results.Text("ok")).AllowAnonymous();
// Login and logout do no sign-in or sign-out; both only redirect to the root.
app.MapGet("/login", () => Results.Redirect("/"));
app.MapGet("/logout", () => Results.Redirect("/"));
app.MapRazorPages();

// Old page addresses redirect to their current counterparts.
app.MapGet("/Requests/New", () => Results.Redirect("/"));
// The int route constraint keeps the id; a non-numeric id does not match this route.
app.MapGet("/Requests/Details/{id:int}", (int id) => Results.Redirect($"/Vms/Details/{id}"));
app.MapGet("/Admin/Queue", () => Results.Redirect("/"));
app.MapGet("/Wnioski/Nowy", () => Results.Redirect("/"));
app.MapGet("/Wnioski/Szczegoly/{id:int}", (int id) => Results.Redirect($"/Vms/Details/{id}"));
app.MapGet("/Admin/Kolejka", () => Results.Redirect("/"));
app.MapGet("/Admin/Hosty", () => Results.Redirect("/Admin/Hosts"));
app.MapGet("/Admin/Uzytkownicy", () => Results.Redirect("/Admin/Users"));
app.MapGet("/Admin/Ustawienia", () => Results.Redirect("/Admin/Settings"));
app.MapGet("/Admin/Scripts", () => Results.Redirect("/"));
app.MapGet("/Admin/Skrypty", () => Results.Redirect("/"));

// The same API is mapped under two prefixes. Both prefixes are exempt from the access check and
// mail-link learning, so a host can call either one.
MapHostApi("/api/host");
MapHostApi("/host");

// Portal-only: download an RDP shortcut for the looked-up VM.
app.MapGet("/rdp/{id:int}", async (int id, LabPortalDbContext db, ActorAccessor actor, CancellationToken ct) =>
{
    var vm = await db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == id, ct);
    // A missing VM and a VM with no IP address both return 404, before any ownership check.
    if (vm is null || string.IsNullOrEmpty(vm.IpAddress)) return Results.NotFound();

    // Authorization: owner email from the VM row vs authenticated user.
    if (!actor.Current.IsAdmin && !string.Equals(vm.OwnerEmail, actor.Current.Upn, StringComparison.OrdinalIgnoreCase))
    {
        return Results.Forbid();
    }

    var rdp = $"full address:s:{vm.IpAddress}\r\nprompt for credentials:i:1\r\nauthentication level:i:2\r\nscreen mode id:i:2\r\n";
    return Results.File(System.Text.Encoding.UTF8.GetBytes(rdp), "application/rdp", $"{vm.VmName}.rdp");
});

app.Run();

// Backend host endpoints, served anonymously under the given prefix.
void MapHostApi(string prefix)
{
    // The IAllowAnonymous metadata lets the Windows access middleware pass these endpoints
    // through, separately from its path-prefix rule.
    var h = app.MapGroup(prefix).AllowAnonymous();

    h.MapGet("/load", async (HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        // Unlike the other endpoints, load passes the identity on even when HostIdentity returns
        // null.
        var snap = await api.GetLoadAsync(HostIdentity(req), ct);
        return Results.Json(snap);
    }).AllowAnonymous();

    h.MapGet("/ping", async (HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var name = HostIdentity(req);
        // Ping always answers 200. It reports registered=false when no identity is found, and
        // otherwise whether FindHostAsync matched, with the matched name and last heartbeat.
        if (string.IsNullOrWhiteSpace(name)) return Results.Json(new { registered = false, message = "missing X-Lab-Host" });
        var host = await api.FindHostAsync(name, ct);
        return Results.Json(new { registered = host != null, hostname = name, matched = host?.Hostname, lastHeartbeatUtc = host?.LastHeartbeatUtc });
    }).AllowAnonymous();

    h.MapGet("/jobs/next", async (HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var host = HostIdentity(req);
        if (string.IsNullOrWhiteSpace(host)) return Results.BadRequest("missing X-Lab-Host");
        var next = await api.NextJobAsync(host, ct);
        // An empty 200 means no job is waiting; otherwise the job is returned as JSON.
        return next is null ? Results.Ok() : Results.Json(next);
    }).AllowAnonymous();

    h.MapPost("/jobs/{id:int}/log", async (int id, HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var b = await ReadJsonAsync(req);
        // POST endpoints pass the body so that its hostname field can identify the host when there
        // is no header or query value. If no identity is found, the endpoint answers 400.
        var host = HostIdentity(req, b);
        if (host == null) return Results.BadRequest("missing X-Lab-Host");
        // A missing or non-string level defaults to "INFO", and a missing message defaults to an
        // empty string.
        await api.LogAsync(id, host, Str(b, "level") ?? "INFO", Str(b, "message") ?? "", ct);
        return Results.Ok();
    }).AllowAnonymous();

    h.MapPost("/jobs/{id:int}/progress", async (int id, HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var b = await ReadJsonAsync(req);
        var host = HostIdentity(req, b);
        if (host == null) return Results.BadRequest("missing X-Lab-Host");
        // Any JSON number is accepted and truncated toward zero, so 42.9 becomes 42. A missing or
        // non-numeric percent is passed as null.
        int? pct = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("percent", out var p) && p.ValueKind == JsonValueKind.Number ? (int)p.GetDouble() : null;
        await api.ProgressAsync(id, host, Str(b, "step") ?? "", pct, ct);
        return Results.Ok();
    }).AllowAnonymous();

    h.MapPost("/jobs/{id:int}/complete", async (int id, HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var b = await ReadJsonAsync(req);
        var host = HostIdentity(req, b);
        if (host == null) return Results.BadRequest("missing X-Lab-Host");
        await api.CompleteAsync(id, host, b, ct);
        return Results.Ok();
    }).AllowAnonymous();

    h.MapPost("/jobs/{id:int}/fail", async (int id, HttpRequest req, HostApiService api, CancellationToken ct) =>
    {
        var b = await ReadJsonAsync(req);
        var host = HostIdentity(req, b);
        if (host == null) return Results.BadRequest("missing X-Lab-Host");
        // A missing code becomes "FAILED", and a missing message becomes an empty string.
        await api.FailAsync(id, host, Str(b, "code") ?? "FAILED", Str(b, "message") ?? "", ct);
        return Results.Ok();
    }).AllowAnonymous();

    h.MapPost("/inventory", async (HttpRequest req, HostApiService api, ILoggerFactory logs, CancellationToken ct) =>
    {
        var body = await ReadJsonAsync(req);
        var host = HostIdentity(req, body);
        if (host == null) return Results.BadRequest("missing X-Lab-Host");
        // Inventory from an unknown host is only warned about and is still passed on. Lookup or
        // storage failures are logged, and the endpoint still tries to answer with the load
        // snapshot.
        try
        {
            var info = await api.FindHostAsync(host, ct);
            if (info == null)
            {
                logs.CreateLogger("HostInventory").LogWarning("Inventory host '{Host}' is not in Hosts table", host);
            }
            await api.InventoryAsync(host, body, ct);
        }
        catch (Exception ex)
        {
            logs.CreateLogger("HostInventory").LogWarning(ex, "Inventory from {Host} failed", host);
        }
        try
        {
            var snap = await api.GetLoadAsync(host, ct);
            return Results.Json(snap);
        }
        catch (Exception ex)
        {
            logs.CreateLogger("HostInventory").LogWarning(ex, "Load snapshot after inventory from {Host} failed", host);
            // If the snapshot also fails, the host gets an empty 200 rather than an error.
            return Results.Ok();
        }
    }).AllowAnonymous();
}

/// <summary>Identity of the host calling the API: X-Lab-Host header, then ?host= query, then body hostname, then the Windows machine account.</summary>
static string? HostIdentity(HttpRequest req, JsonElement body = default)
{
    // The first non-blank source wins and is trimmed. For example, header "hv01 " gives "hv01",
    // even if the query or body names another host.
    if (req.Headers.TryGetValue("X-Lab-Host", out var h) && !string.IsNullOrWhiteSpace(h))
        return h.ToString().Trim();
    if (req.Query.TryGetValue("host", out var q) && !string.IsNullOrWhiteSpace(q))
        return q.ToString().Trim();
    if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("hostname", out var hn))
    {
        var fromBody = hn.GetString();
        if (!string.IsNullOrWhiteSpace(fromBody))
            return fromBody.Trim();
    }

    // Windows auth: machine accounts are "NAME$" / "DOMAIN\NAME$". Logon user accounts are not hosts.
    var identity = req.HttpContext.User.Identity?.Name;
    // Any name containing '$' counts, except this server's own machine account. For example,
    // "LAB\HV02$" gives "HV02". A user name without '$' falls through to null.
    if (!string.IsNullOrWhiteSpace(identity) && identity.Contains('$', StringComparison.Ordinal)
        && !identity.Contains(Environment.MachineName + "$", StringComparison.OrdinalIgnoreCase))
    {
        var leaf = identity.Contains('\\', StringComparison.Ordinal)
            ? identity.Split('\\')[^1]
            : identity;
        return leaf.TrimEnd('$');
    }

    return null;
}

static async Task<JsonElement> ReadJsonAsync(HttpRequest req)
{
    // Empty body is fine for POST /jobs/{id}/log endpoints (all fields are optional).
    if (req.ContentLength is null or 0 && !req.HasJsonContentType())
        return default;

    // Rewinding relies on the buffering middleware and rereads a body that something earlier may
    // already have consumed.
    req.Body.Position = 0;
    try
    {
        return await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
    }
    catch
    {
        // Malformed or truncated JSON is swallowed and treated like an empty body.
        return default;
    }
}

// Returns null for a non-object element, a missing property or a non-string value. For example,
// {"level":3} gives null, so the caller's default applies.
static string? Str(JsonElement el, string name)
    => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

static void WriteDiag(string file, string text)
{
    try
    {
        // Lines go to a LabPortal folder under CommonApplicationData, each prefixed with local
        // time in ISO 8601. Any failure, including folder creation, is ignored, so diagnostics
        // never break startup or a request.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LabPortal");
        Directory.CreateDirectory(dir);
        File.AppendAllText(Path.Combine(dir, file), DateTime.Now.ToString("o") + " " + text + Environment.NewLine);
    }
    catch
    {
    }
}
