using LabPortal.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

// The app keeps some state in statics (mass-missing holds, last raw Notes, learned mail origin):
// test classes run one at a time so that no two apps share it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LabPortal.Tests;

/// <summary>The portal as Program builds it, on its own SQLite file; settings overridable per test class.</summary>
public class PortalFactory : WebApplicationFactory<Program>
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"labportal-test-{Guid.NewGuid():N}.db");
    private readonly Dictionary<string, string?> _settings = new()
    {
        ["Lab:SimulateHostAgent"] = "false",
        ["Lab:DevUserSam"] = "jdoe",
    };

    public PortalFactory With(string key, string? value)
    {
        _settings[key] = value;
        return this;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Lab:Database", _db);
        foreach (var (key, value) in _settings) builder.UseSetting(key, value);
    }

    /// <summary>Runs work against the app's own database.</summary>
    public async Task<T> DbAsync<T>(Func<LabPortalDbContext, Task<T>> work)
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<LabPortalDbContext>());
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        foreach (var f in new[] { _db, _db + "-wal", _db + "-shm" })
            try { File.Delete(f); } catch { }
    }
}
