/*
 * Runs the portal with the simulated host agent switched on and waits for its sample inventory to
 * reach the database. It then checks how the reported fields map onto the Host and VirtualMachine
 * rows. An extend through VmDuration must go out as a job and succeed. It must also still hold
 * after a later inventory rewrites the row.
 */
using LabPortal.Core;
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>LocalHostSimulator's inventory and SetNotes handling, as the portal reads them.</summary>
public class SimulatorTests
{
    /// <summary>
    /// Polls every 250 ms until the probe returns non-null or the deadline passes, then throws
    /// TimeoutException. If the probe itself throws, the wait ends at once.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T?>> probe, int seconds = 30) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (await probe() is { } found) return found;
        throw new TimeoutException("condition not met");
    }

    [Fact]
    public async Task TheSampleInventoryArrivesUnderTheContractNamesAndAnExtendSurvivesTheNextInventories()
    {
        using var app = new PortalFactory().With("Lab:SimulateHostAgent", "true");
        // Creating a client starts the host and with it the simulator; the client itself is not
        // used.
        app.CreateClient();
        var vms = await WaitForAsync(() => app.DbAsync(async db =>
        {
            var all = await db.VirtualMachines.OrderBy(v => v.VmName).ToListAsync();
            // Returns null until all three sample VMs exist, so the wait continues.
            return all.Count == 3 ? all : null;
        }));
        var host = await app.DbAsync(db => db.Hosts.SingleAsync());

        Assert.Equal([new HostVolume("C:", "System", 220, 400)], host.Volumes);
        var sql = vms.Single(v => v.VmName == "jdoe-sql");
        Assert.Equal((Guid.Parse("11111111-1111-1111-1111-111111111111"), "10.10.10.21", 8192, 8192, "StartIfRunning", "Save"),
            (sql.HyperVId, sql.IpAddress, sql.MemoryStartupMb, sql.MemoryAssignedMb, sql.AutomaticStartAction, sql.AutomaticStopAction));
        Assert.Contains("\"mac\":\"00155D010101\"", sql.NicsJson);
        Assert.Contains("\"sizeGb\":80,\"vhdType\":\"Dynamic\"", sql.DisksJson);
        Assert.Equal(["lab-dc"], vms.Where(v => v.HasPathWarning).Select(v => v.VmName));
        Assert.Equal(@"CORP\jdoe", vms.Single(v => v.VmName == "orphan-vm").OwnerEmail);

        var until = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(40);
        using (var scope = app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<VmDuration>().ExtendAsync([sql.Id], until, default);
        var done = await WaitForAsync(() => app.DbAsync(db => db.Jobs.FirstOrDefaultAsync(j => j.VirtualMachineId == sql.Id && j.Status == "Succeeded")));
        // Waits for an inventory newer than the job's completion time. The assertions then see the
        // row as the simulator reported it again, not only the portal's own write.
        var after = await WaitForAsync(() => app.DbAsync(db => db.VirtualMachines.FirstOrDefaultAsync(v => v.Id == sql.Id && v.LastSeenUtc > done.CompletedAtUtc)));

        Assert.Equal(until, after.ExpirationDate);
        Assert.Contains($"Duration: {until:yyyy-MM-dd}", after.Notes);
    }
}
