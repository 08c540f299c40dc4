using System.Net.Http.Json;
using System.Text.Json;
using LabPortal.Core;
using LabPortal.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LabPortal.Tests;

/// <summary>The host agent's contract (/api/host/*), called as the agent calls it.</summary>
public class HostAgentTests : IDisposable
{
    private const string Notes = "Owner: jane@corp.example\nDuration: 2030-01-01\nDescription: lab";
    private readonly PortalFactory _app = new();
    private readonly HttpClient _agent;

    public HostAgentTests()
    {
        _agent = _app.CreateClient();
        // Every call names this machine as the host. The tests then expect this name as the job's
        // ClaimedBy and in the audit actor "Hyper-V@name".
        _agent.DefaultRequestHeaders.Add("X-Lab-Host", Environment.MachineName);
    }

    public void Dispose() => _app.Dispose();

    private Task PostAsync(string path, object body) => _agent.PostAsJsonAsync("/api/host" + path, body);

    /// <summary>
    /// The object has the shape of one VM in an inventory post, with a valid Notes template, 2 CPUs
    /// by default and one .vhdx named after the VM.
    /// </summary>
    private static object Vm(string name, string notes = Notes, int cpu = 2) => new
    {
        name, state = "Running", notes, processorCount = cpu, hyperVId = Guid.Empty,
        disks = new[] { new { path = $@"C:\Users\Public\Documents\Hyper-V\Virtual Hard Disks\{name}.vhdx" } },
    };

    /// <summary>
    /// HostId 1 is the host created by the first inventory post. createdUtc lets a test backdate a
    /// job, so that age alone cannot explain which job is handed out first.
    /// </summary>
    private async Task<int> QueueAsync(string type, int vmId, DateTime? createdUtc = null) => await _app.DbAsync(async db =>
    {
        var job = new Job { Type = type, Status = "Queued", HostId = 1, VirtualMachineId = vmId, PayloadJson = "{}", CreatedAtUtc = createdUtc ?? DateTime.UtcNow };
        db.Jobs.Add(job);
        await db.SaveChangesAsync();
        return job.Id;
    });

    [Fact]
    public async Task AClaimedCheckFilesWithNoFileLeftMakesTheMissingVmRemoved()
    {
        await PostAsync("/inventory", new { vms = new[] { Vm("a1"), Vm("a2") } });
        // a1 is left out of the second inventory, so the portal keeps it but marks it Missing
        // rather than deleting it.
        await PostAsync("/inventory", new { vms = new[] { Vm("a2") } });
        var a1 = await _app.DbAsync(db => db.VirtualMachines.SingleAsync(v => v.VmName == "a1"));
        Assert.Equal(VmStatus.Missing, a1.Status);
        var jobId = await QueueAsync(HostJob.CheckFiles, a1.Id);

        var next = JsonDocument.Parse(await _agent.GetStringAsync("/api/host/jobs/next")).RootElement;
        Assert.Equal((jobId, "CheckFiles", "Claimed"), (next.GetProperty("id").GetInt32(), next.GetProperty("type").GetString(), next.GetProperty("status").GetString()));
        // The only queued job is now claimed, so a second poll gets an empty body, meaning no job.
        Assert.Equal("", await _agent.GetStringAsync("/api/host/jobs/next"));
        await PostAsync($"/jobs/{jobId}/progress", new { step = "scan", percent = 50 });
        // Every reported file has exists=false, so completing CheckFiles turns the Missing VM into
        // Removed. The progress post becomes the single log line "50% — scan".
        await PostAsync($"/jobs/{jobId}/complete", new { files = new[] { new { path = "x", exists = false } } });

        var (job, vm, logs) = await _app.DbAsync(async db => (
            await db.Jobs.SingleAsync(j => j.Id == jobId),
            await db.VirtualMachines.SingleAsync(v => v.Id == a1.Id),
            await db.JobLogs.Where(l => l.JobId == jobId).Select(l => l.Message).ToListAsync()));
        // One claim counts as one attempt. The claim also records the claiming host and time.
        Assert.Equal(("Succeeded", Environment.MachineName, 1), (job.Status, job.ClaimedBy, job.Attempts));
        Assert.NotNull(job.ClaimedAtUtc);
        Assert.Equal(["50% — scan"], logs);
        Assert.Equal(VmStatus.Removed, vm.Status);
    }

    [Fact]
    public async Task AHostInMaintenanceIsGivenNoStartStopOrDeleteJob()
    {
        await PostAsync("/inventory", new { vms = new[] { Vm("a1") } });
        await _app.DbAsync(async db => { (await db.Hosts.SingleAsync()).Maintenance = true; return await db.SaveChangesAsync(); });
        var old = DateTime.UtcNow.AddHours(-1);
        // Start and Delete are an hour older than SetNotes, yet with Maintenance on only SetNotes
        // is handed out, and nothing follows it.
        await QueueAsync("Start", 1, old);
        await QueueAsync("Delete", 1, old);
        var setNotes = await QueueAsync("SetNotes", 1);

        var next = JsonDocument.Parse(await _agent.GetStringAsync("/api/host/jobs/next")).RootElement;
        Assert.Equal(setNotes, next.GetProperty("id").GetInt32());
        Assert.Equal("", await _agent.GetStringAsync("/api/host/jobs/next"));
    }

    [Fact]
    public async Task AFailedJobKeepsTheAgentsCodeAndATimedOutOneGetsTheSameShape()
    {
        await PostAsync("/inventory", new { vms = new[] { Vm("a1") } });
        var trash = await QueueAsync(HostJob.TrashFiles, 1);
        await _agent.GetStringAsync("/api/host/jobs/next");
        await PostAsync($"/jobs/{trash}/fail", new { code = "DISK_BUSY", message = "in use" });
        var stale = await QueueAsync(HostJob.CheckFiles, 1);
        await _app.DbAsync(async db =>
        {
            var j = await db.Jobs.SingleAsync(x => x.Id == stale);
            (j.Status, j.ClaimedBy, j.ClaimedAtUtc, j.Attempts) = ("Claimed", "vm", DateTime.UtcNow.AddDays(-1), VmLifecycle.MaxJobAttempts);
            return await db.SaveChangesAsync();
        });

        using (var scope = _app.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<VmLifecycle>().ReleaseStaleJobsAsync(default);

        var codes = await _app.DbAsync(db => db.Jobs.Where(j => j.Status == "Failed").OrderBy(j => j.Id)
            .Select(j => j.ResultJson!).ToListAsync());
        // Ordered by id, the agent's own failure keeps its code DISK_BUSY. The stale job gets
        // TIMEOUT in the same ResultJson shape, {"code": ...}.
        Assert.Equal(["DISK_BUSY", "TIMEOUT"], codes.Select(r => JsonDocument.Parse(r).RootElement.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task NotesEditedInHyperVAreLoggedButThePortalsOwnWriteIsNot()
    {
        await PostAsync("/inventory", new { vms = new[] { Vm("a1") } });
        // Hyper-V changes the owner to joe and the CPU count to 4. This is the one change the test
        // expects to see logged.
        await PostAsync("/inventory", new { vms = new[] { Vm("a1", Notes.Replace("jane", "joe"), cpu: 4) } });
        var ours = Notes.Replace("2030-01-01", "2031-01-01");
        // The portal writes its own Notes (Duration 2031) and queues SetNotes, as an edit made in
        // the portal would.
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LabPortal.Data.LabPortalDbContext>();
            var vm = await db.VirtualMachines.SingleAsync();
            vm.Notes = ours;
            db.Jobs.Add(new Job { Type = "SetNotes", Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id });
            await db.SaveChangesAsync();
        }
        // While SetNotes is still queued, Hyper-V reporting the old notes must not be logged as a
        // change. Once the job has succeeded, Hyper-V reporting the portal's own text must not be
        // logged either.
        await PostAsync("/inventory", new { vms = new[] { Vm("a1", Notes.Replace("jane", "joe"), cpu: 4) } });
        await _app.DbAsync(async db => { (await db.Jobs.SingleAsync()).Status = "Succeeded"; return await db.SaveChangesAsync(); });
        await PostAsync("/inventory", new { vms = new[] { Vm("a1", ours, cpu: 4) } });

        var changes = await _app.DbAsync(db => db.AuditLogs.Where(a => a.Action == "HyperVChange").Select(a => a.Actor + " " + a.Details).ToListAsync());
        // One HyperVChange entry in total, carrying both the owner and CPU differences of the
        // first change.
        var line = Assert.Single(changes);
        Assert.StartsWith($"Hyper-V@{Environment.MachineName} ", line);
        Assert.Contains("Owner jane@corp.example -> joe@corp.example", line);
        Assert.Contains("CPU 2 -> 4", line);
    }
}
