/*
 * When the SimulateHostAgent option is on, this service loops every eight seconds until shutdown.
 * Each pass builds a fixed three-VM inventory for the host with the lowest Id and hands it to
 * HostApiService.InventoryAsync, as if an agent had reported it. It then marks that host's queued
 * SetNotes jobs as succeeded. Each VM's notes come from a static dictionary that the jobs
 * overwrite, so a notes edit shows up in the next reported inventory.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using LabPortal.Core;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LabPortal.Web.Services;

/// <summary>
/// Background simulator for local development only (no Hyper-V / Windows Agent needed).
/// Posts sample VMs to the portal as if a host agent reported inventory.
/// </summary>
public sealed class LocalHostSimulator : BackgroundService
{
    /// <summary>
    /// Static, so entries persist across ticks for the life of the process. Keys compare ignoring
    /// case, so a job naming "LAB-DC" replaces the "lab-dc" entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> NoteOverrides =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<LabOptions> _options;
    private readonly ILogger<LocalHostSimulator> _log;

    public LocalHostSimulator(IServiceScopeFactory scopes, IOptions<LabOptions> options, ILogger<LocalHostSimulator> log)
    {
        _scopes = scopes;
        _options = options;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With the option off, the method returns at once and the background service ends without
        // error.
        if (!_options.Value.SimulateHostAgent)
            return;

        _log.LogInformation("Local host simulator enabled — posting sample VM inventory (no Hyper-V).");
        var first = true;

        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed tick is logged and the loop goes on to the next one. Only cancellation ends
            // the loop.
            try
            {
                await TickAsync(first, stoppingToken);
                first = false;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Host simulator");
            }

            try
            {
                // Passing the token lets shutdown cut the wait short instead of blocking for up to
                // eight seconds.
                await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TickAsync(bool seed, CancellationToken ct)
    {
        // Each tick gets a new scope, so the DbContext and HostApiService are fresh and are
        // disposed when the tick ends.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LabPortalDbContext>();
        var api = scope.ServiceProvider.GetRequiredService<HostApiService>();
        // Only the lowest-Id host is simulated. With no hosts, nothing is posted and queued jobs
        // stay queued.
        var host = await db.Hosts.OrderBy(h => h.Id).FirstOrDefaultAsync(ct);
        if (host == null)
            return;

        const string defaultVmPath = @"C:\ProgramData\Microsoft\Windows\Hyper-V";
        const string defaultVhdPath = @"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks";

        // These dates are recomputed every tick, but GetOrAdd uses them only when the key is
        // absent. The seeded Duration therefore stays at the first tick's value, eight days or
        // three months after that tick.
        var expiryWithDate = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(8)).ToString("yyyy-MM-dd");
        var expiryOther = DateOnly.FromDateTime(DateTime.UtcNow.AddMonths(3)).ToString("yyyy-MM-dd");
        var notesRunning = NoteOverrides.GetOrAdd("jdoe-sql",
            $"Owner: jdoe@corp.example\nDuration: {expiryWithDate}\nDescription: SQL lab for Corp tests");
        var notesOff = NoteOverrides.GetOrAdd("lab-dc",
            $"Owner: jdoe@corp.example\nDuration: {expiryOther}\nDescription: Nested test domain controller");
        // orphan-vm starts with empty notes, and it keeps them until a SetNotes job changes them.
        var notesOrphan = NoteOverrides.GetOrAdd("orphan-vm", "");

        // The anonymous object is serialized with its property names exactly as written.
        // collectedAtUtc lies three days in the past, and the interval is 3 × 86400 = 259200
        // seconds.
        var payload = new
        {
            hostName = host.Hostname,
            physicalMemoryMB = 24576,
            collectedAtUtc = DateTime.UtcNow.AddDays(-3).ToString("o"),
            updateIntervalSeconds = (long)TimeSpan.FromDays(3).TotalSeconds,
            defaultVmPath,
            defaultVhdPath,
            volumes = new object[] { new { wmiPath = "C:", label = "System", totalGB = 400, freeGB = 220 } },
            vms = new object?[]
            {
                new
                {
                    // The three entries differ. The first uses the default paths. The second is
                    // running, with its configuration and disk outside the defaults. The third is
                    // Off, with zero assigned memory, no IP, no uptimeSeconds and an extra
                    // createdBy field.
                    name = "jdoe-sql",
                    hyperVId = "11111111-1111-1111-1111-111111111111",
                    state = "Running",
                    generation = 2,
                    version = 4,
                    memoryStartupMb = 8192,
                    memoryAssignedMb = 8192,
                    dynamicMemory = false,
                    notes = notesRunning,
                    path = Path.Combine(defaultVmPath, "jdoe-sql"),
                    configurationLocation = Path.Combine(defaultVmPath, "jdoe-sql"),
                    automaticStartAction = "StartIfRunning",
                    automaticStopAction = "Save",
                    disks = new[] { new { path = Path.Combine(defaultVhdPath, "jdoe-sql.vhdx"), controllerType = "SCSI", sizeGb = 80, vhdType = "Dynamic" } },
                    nics = new[] { new { switchName = "LAN", mac = "00155D010101", ipAddresses = new[] { "10.10.10.21" } } },
                    ipAddress = "10.10.10.21",
                    uptimeSeconds = (long)TimeSpan.FromHours(18).TotalSeconds,
                    statusTime = DateTime.UtcNow.AddHours(-18).ToString("o")
                },
                new
                {
                    name = "lab-dc",
                    hyperVId = "22222222-2222-2222-2222-222222222222",
                    state = "Running",
                    generation = 2,
                    version = 2,
                    memoryStartupMb = 4096,
                    memoryAssignedMb = 4096,
                    dynamicMemory = true,
                    notes = notesOff,
                    path = @"E:\OddConfig\lab-dc",
                    configurationLocation = @"E:\OddConfig\lab-dc",
                    automaticStartAction = "Nothing",
                    automaticStopAction = "TurnOff",
                    disks = new[] { new { path = @"E:\OddDisks\lab-dc.vhdx", controllerType = "SCSI", sizeGb = 60, vhdType = "Fixed" } },
                    nics = new[] { new { switchName = "LAN", mac = "00155D010102", ipAddresses = new[] { "10.10.10.22" } } },
                    ipAddress = "10.10.10.22",
                    uptimeSeconds = (long)TimeSpan.FromDays(2).TotalSeconds,
                    statusTime = DateTime.UtcNow.AddDays(-2).ToString("o")
                },
                new
                {
                    name = "orphan-vm",
                    hyperVId = "33333333-3333-3333-3333-333333333333",
                    state = "Off",
                    generation = 1,
                    version = 1,
                    memoryStartupMb = 2048,
                    memoryAssignedMb = 0,
                    dynamicMemory = false,
                    notes = notesOrphan,
                    path = Path.Combine(defaultVmPath, "orphan-vm"),
                    configurationLocation = Path.Combine(defaultVmPath, "orphan-vm"),
                    automaticStartAction = "Nothing",
                    automaticStopAction = "Save",
                    disks = new[] { new { path = Path.Combine(defaultVhdPath, "orphan-vm.vhdx"), controllerType = "IDE", sizeGb = 40, vhdType = "Dynamic" } },
                    nics = new[] { new { switchName = "LAN", mac = "00155D010103", ipAddresses = Array.Empty<string>() } },
                    ipAddress = (string?)null,
                    statusTime = DateTime.UtcNow.AddDays(-2).ToString("o"),
                    createdBy = "CORP\\jdoe"
                }
            }
        };

        _ = seed;
        // Cloning detaches the root element from the document, so it stays usable after doc is
        // disposed.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
        await api.InventoryAsync(host.Hostname, doc.RootElement.Clone(), ct);

        // Only this host's SetNotes jobs still in Queued are taken.
        var queued = await db.Jobs
            .Where(j => j.HostId == host.Id && j.Type == "SetNotes" && j.Status == "Queued")
            .ToListAsync(ct);
        foreach (var j in queued)
        {
            string? vmName = null;
            string? notes = null;
            // A job with a blank payload has no VM name. It changes no notes but is still marked
            // succeeded. A malformed payload makes Parse throw, so the tick fails before saving
            // and the jobs stay queued for the next tick.
            if (!string.IsNullOrWhiteSpace(j.PayloadJson))
            {
                using var pd = JsonDocument.Parse(j.PayloadJson);
                if (pd.RootElement.TryGetProperty("vmName", out var v))
                {
                    vmName = v.GetString();
                }
                if (pd.RootElement.TryGetProperty("notes", out var n))
                {
                    notes = n.GetString();
                }
            }
            if (!string.IsNullOrWhiteSpace(vmName))
            {
                // A null notes value is stored as an empty string. The inventory for this tick was
                // already sent, so the change is reported on the next tick.
                NoteOverrides[vmName] = notes ?? "";
            }
            j.Status = "Succeeded";
            j.CompletedAtUtc = DateTime.UtcNow;
        }
        // SaveChangesAsync runs only when at least one job changed.
        if (queued.Count > 0)
        {
            await db.SaveChangesAsync(ct);
        }
    }
}
