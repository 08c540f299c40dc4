using LabPortal.Core;
using Microsoft.EntityFrameworkCore;
using Host = LabPortal.Core.Host;

namespace LabPortal.Web.Services;

/// <summary>The agent's job claim and the audit line for what an inventory changed in Hyper-V.</summary>
public sealed partial class HostApiService
{
    /// <summary>Job types a host in Maintenance is not given.</summary>
    private static readonly string[] MaintenanceHeld = ["Start", "Stop", HostJob.Delete];

    /// <summary>Claims the calling host's oldest queued job; null when there is none.</summary>
    public async Task<object?> NextJobAsync(string hostname, CancellationToken ct)
    {
        var host = await FindHostAsync(hostname, ct);
        if (host is null) return null;

        var queued = _db.Jobs.Where(j => j.HostId == host.Id && j.Status == JobStatus.Queued);
        if (host.Maintenance)
            queued = queued.Where(j => !MaintenanceHeld.Contains(j.Type));
        var job = await queued.OrderBy(j => j.CreatedAtUtc).ThenBy(j => j.Id).FirstOrDefaultAsync(ct);
        if (job is null) return null;

        job.Status = "Claimed";
        job.ClaimedBy = host.Hostname;
        job.ClaimedAtUtc = DateTime.UtcNow;
        job.Attempts++;
        await _db.SaveChangesAsync(ct);
        return ToAgentJob(job);
    }

    /// <summary>One audit line for what this inventory changed on the VM in Hyper-V.</summary>
    private void LogHyperVChanges(Host host, VirtualMachine vm, VmSnapshot before, string? rawNotes, bool hadOurNotes)
    {
        var after = VmSnapshot.Of(vm);
        var changes = new List<string>();
        if (!string.Equals(before.Status, after.Status, StringComparison.OrdinalIgnoreCase))
            changes.Add($"state {before.Status} -> {after.Status}");

        // Notes count as edited in Hyper-V only when the reported text is new (not the last one seen)
        // and differs from what the portal held; while our own SetNotes write is pending it is ours.
        var raw = NormalizeNotes(rawNotes);
        var seen = LastRawNotes.TryGetValue(vm.Id, out var last);
        LastRawNotes[vm.Id] = raw;
        if (!hadOurNotes && raw != NormalizeNotes(before.Notes) && (!seen || last != raw))
        {
            var notes = new List<string>();
            if (before.Owner != after.Owner) notes.Add($"Owner {before.Owner ?? "-"} -> {after.Owner ?? "-"}");
            if (before.Duration != after.Duration) notes.Add($"Duration {before.Duration:yyyy-MM-dd} -> {after.Duration:yyyy-MM-dd}");
            if (before.Description != after.Description) notes.Add($"Description {before.Description ?? "-"} -> {after.Description ?? "-"}");
            changes.Add(notes.Count == 0 ? "Notes edited" : "Notes edited: " + string.Join(", ", notes));
        }

        if (before.Cpu != after.Cpu) changes.Add($"CPU {before.Cpu?.ToString() ?? "-"} -> {after.Cpu?.ToString() ?? "-"}");
        if (before.MemoryMb != after.MemoryMb || before.DynamicMemory != after.DynamicMemory)
            changes.Add($"memory {Memory(before.MemoryMb, before.DynamicMemory)} -> {Memory(after.MemoryMb, after.DynamicMemory)}");
        if (!before.Disks.SequenceEqual(after.Disks, StringComparer.OrdinalIgnoreCase))
            changes.Add($"disks {List(before.Disks)} -> {List(after.Disks)}");
        if (!before.Nics.SequenceEqual(after.Nics, StringComparer.OrdinalIgnoreCase))
        {
            var switchesBefore = before.Nics.Select(SwitchOf).ToList();
            var switchesAfter = after.Nics.Select(SwitchOf).ToList();
            changes.Add(switchesBefore.SequenceEqual(switchesAfter, StringComparer.OrdinalIgnoreCase)
                ? $"NICs {List(before.Nics)} -> {List(after.Nics)}"
                : $"network {List(switchesBefore)} -> {List(switchesAfter)}");
        }
        if (before.StartAction != after.StartAction) changes.Add($"start action {before.StartAction ?? "-"} -> {after.StartAction ?? "-"}");
        if (before.StopAction != after.StopAction) changes.Add($"stop action {before.StopAction ?? "-"} -> {after.StopAction ?? "-"}");

        if (changes.Count > 0)
            VmLog.Add(_db, vm, $"Hyper-V@{host.Hostname}", "HyperVChange", "Changed in Hyper-V: " + string.Join("; ", changes) + ".");
    }

    private static string Memory(int? mb, bool dynamic) => (mb is { } m ? $"{m} MB" : "-") + (dynamic ? " (dynamic)" : "");

    private static string List(IReadOnlyList<string> items) => items.Count == 0 ? "(none)" : string.Join(", ", items);
}
