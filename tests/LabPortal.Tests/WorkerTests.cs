/*
 * Drives the background services directly instead of waiting for their timers. TickAsync runs one
 * VmLifecycle pass in a fresh scope. The tests stand in for the host by calling
 * ApplyCheckFilesResult and ApplyTrashFilesResult and by marking jobs as done. JobsAsync lists a
 * VM's job types in creation order, which shows the sequence of host jobs the lifecycle queued.
 * The mail tests use the local Graph receiver from MailTests.
 */
using LabPortal.Core;
using LabPortal.Data;
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>The background jobs: VM lifecycle, expiry notices, host and disk notifications.</summary>
public class WorkerTests
{
    /// <summary>
    /// One disk path gives the lifecycle a file to check and then to trash.
    /// </summary>
    private const string Disks = """[{"path":"C:\\Users\\Public\\Documents\\Hyper-V\\Virtual Hard Disks\\x.vhdx"}]""";

    /// <summary>
    /// Each call gets its own scope, so the DbContext and scoped services are fresh and are
    /// disposed afterwards.
    /// </summary>
    private static async Task InScopeAsync(PortalFactory app, Func<IServiceProvider, LabPortalDbContext, Task> work)
    {
        using var scope = app.Services.CreateScope();
        await work(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<LabPortalDbContext>());
    }

    private static Task TickAsync(PortalFactory app)
        => InScopeAsync(app, (sp, _) => sp.GetRequiredService<VmLifecycle>().TickAsync(default));

    private static Task<List<string>> JobsAsync(PortalFactory app, int vmId)
        => app.DbAsync(db => db.Jobs.Where(j => j.VirtualMachineId == vmId).OrderBy(j => j.Id).Select(j => j.Type).ToListAsync());

    [Fact]
    public async Task AMissingVmIsCheckedThenItsSurvivingDiskGoesToTheTrashAndTheVmIsRemoved()
    {
        using var app = new PortalFactory();
        var vm = new VirtualMachine { HostId = 1, VmName = "gone", Status = VmStatus.Missing, MissingFromHost = true, DisksJson = Disks, MissingSinceUtc = DateTime.UtcNow.AddDays(-11) };
        await app.DbAsync(db => { db.VirtualMachines.Add(vm); return db.SaveChangesAsync(); });

        await TickAsync(app);
        // A second tick still leaves a single CheckFiles job, so the lifecycle does not queue
        // another while the first is open.
        await TickAsync(app);
        Assert.Equal([HostJob.CheckFiles], await JobsAsync(app, vm.Id));

        // Reports that files still exist and marks the job Succeeded; the next tick then queues
        // TrashFiles.
        await InScopeAsync(app, async (sp, db) =>
        {
            var row = await db.VirtualMachines.SingleAsync();
            sp.GetRequiredService<VmLifecycle>().ApplyCheckFilesResult(row, anyExist: true);
            (await db.Jobs.SingleAsync()).Status = "Succeeded";
            await db.SaveChangesAsync();
        });
        await TickAsync(app);
        Assert.Equal([HostJob.CheckFiles, HostJob.TrashFiles], await JobsAsync(app, vm.Id));

        await InScopeAsync(app, async (sp, db) =>
        {
            // The trash result lists each moved file with its original path, trash path and size.
            // Applying it leaves the VM both removed and in trash.
            using var result = System.Text.Json.JsonDocument.Parse("""{"files":[{"original":"C:\\x.vhdx","trash":"C:\\Trash\\x.vhdx","sizeBytes":1073741824}]}""");
            sp.GetRequiredService<VmLifecycle>().ApplyTrashFilesResult(await db.VirtualMachines.SingleAsync(), result.RootElement);
            await db.SaveChangesAsync();
        });
        var removed = await app.DbAsync(db => db.VirtualMachines.SingleAsync());
        Assert.True(removed.IsRemoved && removed.InTrash);
    }

    [Fact]
    public async Task AnExpiredVmIsHeldUntilItsOwnerWasWarnedThenDecommissionedAndShutDown()
    {
        using var app = new PortalFactory().With("Lab:AutoDecomEnabled", "true");
        var expired = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-5);
        var vm = new VirtualMachine { HostId = 1, VmName = "old", Status = VmStatus.Running, ExpirationDate = expired, OwnerEmail = "ann@lab.example", DisksJson = Disks };
        await app.DbAsync(db => { db.VirtualMachines.Add(vm); return db.SaveChangesAsync(); });

        // The VM expired five days ago, but no owner notice is on record. It therefore stays
        // Running, and a DecomHeld audit entry is written.
        await TickAsync(app);
        Assert.Equal(VmStatus.Running, (await app.DbAsync(db => db.VirtualMachines.SingleAsync())).Status);
        Assert.True(await app.DbAsync(db => db.AuditLogs.AnyAsync(a => a.Action == "DecomHeld")));

        await app.DbAsync(db =>
        {
            // An owner notice three days old for the same expiry date lets the next tick move the
            // VM to Decom and queue exactly one ExpireShutdown job.
            db.AuditLogs.Add(new AuditLog { AtUtc = DateTime.UtcNow.AddDays(-3), Actor = "portal", Action = VmLifecycle.OwnerNoticeAction, ObjectType = "VM", ObjectId = vm.Id.ToString(), Details = $"Duration {expired:yyyy-MM-dd}: notice sent." });
            return db.SaveChangesAsync();
        });
        await TickAsync(app);

        Assert.Equal(VmStatus.Decom, (await app.DbAsync(db => db.VirtualMachines.SingleAsync())).Status);
        Assert.Equal([HostJob.ExpireShutdown], await JobsAsync(app, vm.Id));
    }

    [Fact]
    public async Task ExpiryNoticesGoOneMailPerOwnerWithASummaryForTheAdmins()
    {
        var (graphApp, graph) = await MailTests.StartGraphAsync();
        await using var _ = graphApp;
        using var app = MailTests.GraphPortal(graphApp).With("Lab:AdminEmails:0", "admin@lab.example");
        var soon = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(3);
        await app.DbAsync(db =>
        {
            db.VirtualMachines.AddRange(
                new VirtualMachine { HostId = 1, VmName = "one", Status = VmStatus.Running, ExpirationDate = soon, OwnerEmail = "ann@lab.example" },
                new VirtualMachine { HostId = 1, VmName = "two", Status = VmStatus.Off, ExpirationDate = soon, OwnerEmail = "Ann@lab.example" });
            return db.SaveChangesAsync();
        });
        // Creating the client only starts the host and its background workers; no request is sent.
        app.CreateClient();

        // This allows up to 80 waits of 250 ms, about twenty seconds.
        for (var i = 0; i < 80 && graph.Messages.Count < 2; i++) await Task.Delay(250);

        var owner = Assert.Single(graph.Messages, m => m.To.SequenceEqual(["ann@lab.example"]));
        Assert.Contains("one", owner.Body);
        Assert.Contains("two", owner.Body);
        Assert.Single(graph.Messages, m => m.To.SequenceEqual(["admin@lab.example"]));
        // Each VM records the expiry date its notice covered.
        Assert.All(await app.DbAsync(db => db.VirtualMachines.ToListAsync()), v => Assert.Equal(soon, v.ExpiryNoticeForDate));
    }

    [Fact]
    public async Task AHostDownAndALowDiskGoToTheAdminsInOneDigest()
    {
        var (graphApp, graph) = await MailTests.StartGraphAsync();
        await using var _ = graphApp;
        using var app = MailTests.GraphPortal(graphApp).With("Lab:AdminEmails:0", "admin@lab.example");
        await app.DbAsync(async db =>
        {
            var host = await db.Hosts.SingleAsync();
            // The heartbeat is two hours old, and the D: volume has 12 GB free of 900.
            host.LastHeartbeatUtc = DateTime.UtcNow.AddHours(-2);
            host.VolumesJson = """[{"name":"D:","label":"VMs","freeGb":12,"sizeGb":900}]""";
            return await db.SaveChangesAsync();
        });

        // One NotificationWorker pass must put both the host-down and the low-disk alert into a
        // single mail to the admins.
        await InScopeAsync(app, (sp, _) => NotificationWorker.TickAsync(sp, default));

        var digest = Assert.Single(graph.Messages);
        Assert.Equal(["admin@lab.example"], digest.To);
        Assert.Contains(Environment.MachineName, digest.Body);
        Assert.Contains("D:", digest.Body);
        var host = await app.DbAsync(db => db.Hosts.SingleAsync());
        // The host stores the name of the alerted volume as its disk alert signature.
        Assert.Equal("D:", host.DiskAlertSignature);
        Assert.True(await app.DbAsync(db => db.AuditLogs.AnyAsync(a => a.Action == "HostDown")));
    }
}
