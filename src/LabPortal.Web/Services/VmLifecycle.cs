using System.Text.Json;
using LabPortal.Core;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace LabPortal.Web.Services;

/// <summary>
/// The Missing / Decom / Removed lifecycle. A VM that disappears from Hyper-V inventory is NOT
/// immediately gone: it sits in "Missing" for MissingDiskGraceDays while the portal checks whether
/// one of its disks survived. If a disk is left behind the host is asked to MOVE it to its trash
/// (TrashFiles) — trashed files can be restored. Only when no disk survives does the VM become
/// Removed (record kept; a resurfacing VM resets it). Decom is the planned counterpart for test VMs:
/// shut down at Duration + DecomAfterExpiryDays but kept until DecomPurgeDays have passed, then the
/// disks are deleted (VM still on the host) or moved to the trash (VM already gone). Trashed files
/// are purged for good after TrashRetentionDays. A job the host does not finish within
/// JobTimeoutMinutes is released: re-queued for another attempt, or failed once it hit MaxJobAttempts.
///
/// State changes on a VM record are applied directly. Host operations (checking, trashing or
/// deleting files) go through the normal job queue.
/// </summary>
public sealed class VmLifecycle
{
    public sealed record TrashSummary(int Vms, int Files, long Bytes, DateTime? NextPurgeUtc)
    {
        /// <summary>
        /// Binary gigabytes: 5368709120 bytes gives 5.0.
        /// </summary>
        public double Gb => Bytes / 1024d / 1024d / 1024d;
    }

    public sealed class TrashFile
    {
        [System.Text.Json.Serialization.JsonPropertyName("original")]
        public string Original { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("trash")]
        public string Trash { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("sizeBytes")]
        public long? SizeBytes { get; set; }
    }

    private readonly LabPortalDbContext _db;
    private readonly AppSettings _settings;

    /// <summary>
    /// Shared limit: it decides both the re-queue of a timed-out job and the failing of a queued
    /// one.
    /// </summary>
    public const int MaxJobAttempts = 3;

    // Audit entries of these actions are the proof (action + details + timestamp) that the owner
    // was warned about an expiring test VM.
    public const string OwnerNoticeAction = "ExpiryNoticeOwner";
    public const string DecomApprovedAction = "DecomApproved";

    // Minimum gap between two trash attempts on the same VM: a retry must not run the same instant
    // the daily cleanup failed (and must not pile visible Failed jobs with identical reasons into
    // the job list).
    private static readonly TimeSpan TrashRetryDelay = TimeSpan.FromHours(24);

    public VmLifecycle(LabPortalDbContext db, AppSettings settings)
    { _settings = settings; _db = db; }

    public TimeSpan MissingDiskGrace => TimeSpan.FromDays(_settings.Current.MissingDiskGraceDaysSafe);
    public TimeSpan DecomGrace => TimeSpan.FromDays(_settings.Current.DecomPurgeDaysSafe);
    public TimeSpan TrashRetention => TimeSpan.FromDays(_settings.Current.TrashRetentionDaysSafe);

    /// <summary>One pass over all VMs: advance the lifecycle, queue host jobs that are due, release overdue jobs.</summary>
    public async Task TickAsync(CancellationToken ct)
    {
        // Release overdue jobs first - a re-queued CheckFiles/Delete is due again in this same pass.
        try { await ReleaseStaleJobsAsync(ct); }
        catch { /* never block the VM state machine on a job release failure */ }

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Removed VMs never enter the state machine. A resurfacing one is handled by Resurrect
        // from the inventory scan.
        var vms = await _db.VirtualMachines.Include(v => v.Host).Where(v => v.Status != VmStatus.Removed).ToListAsync(ct);
        var o = _settings.Current;

        foreach (var vm in vms)
        {
            try
            {
                // Order matters: a VM put into Decom here is seen as Decom by the two calls below
                // in the same pass. With zero Decom time elapsed, a missing one still gets its
                // disk check.
                if (o.AutoDecomEnabled) await ApplyDecomAsync(vm, today, ct);
                if (o.AutoTrashMissingEnabled) await ApplyMissingAsync(vm, ct);
                if (o.AutoDecomEnabled) await ApplyDecomPurgeAsync(vm, ct);
            }
            catch { /* one broken VM must not stop the others */ }
        }

        // Trashed-disk cleanup: purge after the retention period.
        var purgeBefore = DateTime.UtcNow - TrashRetention;
        // With auto purge off, the list is empty and no trash is purged automatically.
        var expired = o.AutoPurgeTrashEnabled
            ? await _db.VirtualMachines.Where(v => v.TrashedAtUtc != null && v.TrashPurgedAtUtc == null && v.TrashedAtUtc < purgeBefore).ToListAsync(ct)
            : new List<VirtualMachine>();
        foreach (var vm in expired)
        {
            try { await QueuePurgeTrashAsync(vm, ct); }
            catch { /* one broken VM must not stop the others */ }
        }
        // Saved once for the whole pass. A VM whose step threw may still carry the changes made
        // before the throw, and they are saved with the rest.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Timeout handling: a Claimed/Running job whose ClaimedAtUtc is older than JobTimeoutMinutes was
    /// orphaned (crashed or hung host agent) - once its attempts are used it is failed, otherwise
    /// returned to the queue so the next healthy agent can finish it. A Queued job that was already
    /// attempted MaxJobAttempts times is failed as well: nobody is left to rescue it.
    /// </summary>
    public async Task ReleaseStaleJobsAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var cutoff = now - TimeSpan.FromMinutes(_settings.Current.JobTimeoutMinutesSafe);
        var stale = await _db.Jobs.Include(j => j.VirtualMachine)
            .Where(j => ((j.Status == "Claimed" || j.Status == "Running")
                         && (j.ClaimedAtUtc == null || j.ClaimedAtUtc < cutoff))
                        || (j.Status == "Queued" && j.Attempts >= MaxJobAttempts))
            .ToListAsync(ct);
        // Returns without saving; nothing was changed.
        if (stale.Count == 0) return;

        foreach (var j in stale)
        {
            string message;
            // A Queued job at MaxJobAttempts is failed here. Attempts is not changed in this
            // method, so the counts shown are those the job already carries.
            if (j.Status == "Queued")
            {
                j.Status = "Failed";
                j.CompletedAtUtc = now;
                j.ResultJson = JsonSerializer.Serialize(new { code = "MAX_ATTEMPTS", message = $"Not finished after {j.Attempts} attempts." });
                message = $"MAX_ATTEMPTS: not finished after {j.Attempts} attempts.";
            }
            else if (j.Attempts < MaxJobAttempts)
            {
                message = $"TIMEOUT: claimed by {j.ClaimedBy ?? "?"} at {j.ClaimedAtUtc:u} and never finished — re-queued (attempt {j.Attempts}/{MaxJobAttempts}).";
                j.Status = "Queued";
                j.ClaimedBy = null;
                j.ClaimedAtUtc = null;
            }
            else
            {
                j.Status = "Failed";
                j.CompletedAtUtc = now;
                j.ResultJson = JsonSerializer.Serialize(new { code = "TIMEOUT", message = $"Claimed by {j.ClaimedBy} and never finished ({j.Attempts} attempts)." });
                message = $"TIMEOUT: claimed by {j.ClaimedBy ?? "?"} and never finished after {j.Attempts} attempts — failed.";
            }
            _db.JobLogs.Add(new JobLog { JobId = j.Id, Level = "WARN", Message = message });
            // The VM log action is built from the job type plus "Failed" or "Requeued", for
            // example TrashFilesFailed.
            if (j.VirtualMachine != null)
                VmLog.Add(_db, j.VirtualMachine, "portal", j.Type + (j.Status == "Failed" ? "Failed" : "Requeued"), message);
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>VM vanished from Hyper-V inventory: enter Missing and start the disk grace period.</summary>
    public void MarkMissing(VirtualMachine vm)
    {
        if (vm.IsRemoved) return;
        // Computed before the flags are set, so the Missing log entry is written only on the first
        // transition, not on every inventory scan.
        bool changed = !vm.MissingFromHost && !string.Equals(vm.Status, VmStatus.Missing, StringComparison.OrdinalIgnoreCase);
        vm.MissingFromHost = true;
        // A Decom VM keeps its Decom status; MissingFromHost alone records its absence.
        if (!vm.IsDecom) vm.Status = VmStatus.Missing;
        vm.BootTimeUtc = null; // stale uptime would be misleading
        // Keeps the first disappearance time; later scans do not restart the grace period.
        vm.MissingSinceUtc ??= DateTime.UtcNow;
        if (changed) VmLog.Add(_db, vm, "portal", VmLog.Missing, "VM disappeared from Hyper-V inventory.");
    }

    /// <summary>Planned removal of a test VM on/after its Duration (+ DecomAfterExpiryDays): the host shuts it down now, everything stays on the host and in the portal's records; the purge follows DecomPurgeDays later.</summary>
    public void MarkDecom(VirtualMachine vm)
    {
        if (vm.IsRemoved || vm.IsDecom) return;
        // Captured before Status is overwritten with Decom, which would otherwise hide whether the
        // guest needs a shutdown.
        bool wasRunning = string.Equals(vm.Status, VmStatus.Running, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(vm.Status, VmStatus.Paused, StringComparison.OrdinalIgnoreCase);
        vm.Status = VmStatus.Decom;
        vm.DecomAtUtc ??= DateTime.UtcNow;
        VmLog.Add(_db, vm, "portal", VmLog.Decom,
            $"Duration {vm.ExpirationDate:yyyy-MM-dd} exceeded by {_settings.Current.DecomAfterExpiryDaysSafe} day(s). VM will be purged in {DecomGrace.Days} days.");

        // Actually stop the running guest.
        if (wasRunning && _settings.Current.ShutdownOnDecom && !vm.MissingFromHost && !vm.DeletionProtected && vm.Id != 0)
        {
            _db.Jobs.Add(new Job
            {
                Type = HostJob.ExpireShutdown, Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id,
                PayloadJson = JsonSerializer.Serialize(new { vmName = vm.VmName, hyperVId = vm.HyperVId })
            });
            VmLog.Add(_db, vm, "portal", VmLog.Job, "ExpireShutdown queued (Decom).");
        }
    }

    /// <summary>VM is definitively gone — kept as a record so the decision stays visible and the id can resurface.</summary>
    public void MarkRemoved(VirtualMachine vm, string reason)
    {
        if (vm.IsRemoved) return;
        vm.Status = VmStatus.Removed;
        vm.MissingFromHost = true; // it is not on the host any more
        vm.RemovedAtUtc = DateTime.UtcNow;
        // RemovedReason holds at most 500 characters; the log entry keeps the full reason.
        vm.RemovedReason = reason.Length <= 500 ? reason : reason[..500];
        vm.BootTimeUtc = null;
        vm.IpAddress = null;
        VmLog.Add(_db, vm, "portal", VmLog.Removed, reason);
    }

    /// <summary>The decommission was revoked - the VM is no longer scheduled for removal; its state is reconciled on the next inventory scan.</summary>
    public void ClearDecom(VirtualMachine vm, string actor)
    {
        if (!vm.IsDecom && vm.DecomAtUtc == null) return;
        bool wasDecom = vm.IsDecom;
        vm.DecomAtUtc = null;
        // Back to Missing or Off; the next inventory scan sets the real state.
        if (wasDecom) vm.Status = vm.MissingFromHost ? VmStatus.Missing : VmStatus.Off;
        VmLog.Add(_db, vm, actor, VmLog.Reinstate, "Duration extended — Decom cancelled.");
    }

    /// <summary>VM re-appeared on the host — back into service as regular VM and out of Removed.</summary>
    public void Resurrect(VirtualMachine vm, string incomingStatus)
    {
        // Captured before Status is overwritten; only a Removed or Missing VM gets a Reappeared
        // log entry.
        bool wasGone = string.Equals(vm.Status, VmStatus.Removed, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(vm.Status, VmStatus.Missing, StringComparison.OrdinalIgnoreCase);
        var prev = vm.Status;
        vm.Status = incomingStatus;
        vm.MissingFromHost = false;
        vm.MissingSinceUtc = null;
        vm.RemovedAtUtc = null;
        vm.RemovedReason = null;
        // Disk presence is re-evaluated by the next check-files pass; drop the stale answer meanwhile.
        vm.DiskPresent = null;
        if (wasGone)
            VmLog.Add(_db, vm, "portal", VmLog.Reappeared, $"VM is back on the host (was {prev}).");
    }

    /// <summary>CheckFiles result: did any leftover VHDX survive?</summary>
    public void ApplyCheckFilesResult(VirtualMachine vm, bool anyExist)
    {
        // Recorded even for a Removed VM, before the early return.
        vm.DiskPresent = anyExist;
        if (vm.IsRemoved) return;
        // Either the flag or the status counts as missing; the two can disagree, for example for a
        // Decom VM that left the host.
        bool missing = vm.MissingFromHost || string.Equals(vm.Status, VmStatus.Missing, StringComparison.OrdinalIgnoreCase);
        if (!missing) return; // a live VM's leftover disk is not our business on this path

        VmLog.Add(_db, vm, "portal", VmLog.DiskCheck, anyExist ? "Leftover VHDX still exists on the host." : "No VHDX found at the recorded path.");
        if (!anyExist) MarkRemoved(vm, "Missing from Hyper-V and disk file is gone.");
        // anyExist == true: keep the VM Missing; TrashFiles runs once the grace period is over.
    }

    /// <summary>DeleteFiles result from the host.</summary>
    public void ApplyDeleteFilesResult(VirtualMachine vm)
    {
        vm.DiskPresent = false;
        if (vm.IsRemoved) return;
        if (vm.MissingFromHost || string.Equals(vm.Status, VmStatus.Missing, StringComparison.OrdinalIgnoreCase))
            MarkRemoved(vm, vm.IsDecom
                ? "Decom grace ended — disks deleted and VM removed from inventory."
                : $"Missing leftover disk deleted after {_settings.Current.MissingDiskGraceDaysSafe} days.");
        else
            // Unexpected for a live VM - do not flip it; report for the audit trail only.
            VmLog.Add(_db, vm, "portal", VmLog.DiskDelete, "Recorded VHDX files deleted on the host.");
    }

    /// <summary>
    /// TrashFiles result from the host: the disks are in the trash now - restorable. Records the
    /// trash location; the VM (by then normally already gone from inventory) becomes Removed. A
    /// result without the file list counts as nothing having been trashed - the VM is removed with
    /// whatever was there before, never with a claim that files were safely stored.
    /// </summary>
    public void ApplyTrashFilesResult(VirtualMachine vm, JsonElement body)
    {
        // Recorded even when the VM is already Removed, so a late trash result still makes the
        // disks restorable.
        var files = ReadTrashFiles(body);
        vm.DiskPresent = false;
        if (files.Count > 0)
        {
            // Replaces any earlier trash list rather than appending to it.
            vm.TrashJson = JsonSerializer.Serialize(files);
            vm.TrashedAtUtc = DateTime.UtcNow;
            // A fresh trash round starts unpurged, so the retention clock restarts from
            // TrashedAtUtc.
            vm.TrashPurgedAtUtc = null;
            var until = DateTime.UtcNow.Add(TrashRetention);
            VmLog.Add(_db, vm, "portal", VmLog.Trash, $"{files.Count} disk file(s) moved to the host trash. Restorable until {until:yyyy-MM-dd}.");
        }

        if (vm.IsRemoved) return;
        string reason = vm.IsDecom ? "Decom grace ended" : $"Missing for {_settings.Current.MissingDiskGraceDaysSafe}+ days";
        MarkRemoved(vm, files.Count > 0
            ? $"{reason} — VM removed, disks moved to trash (purge after {_settings.Current.TrashRetentionDaysSafe} days)."
            : $"{reason} — VM removed, no disk files were left to move.");
    }

    /// <summary>PurgeTrash result from the host: the trashed files are gone for good.</summary>
    public void ApplyPurgeTrashResult(VirtualMachine vm)
    {
        vm.TrashPurgedAtUtc = DateTime.UtcNow;
        VmLog.Add(_db, vm, "portal", VmLog.TrashPurge, "Trashed disk files deleted permanently. The VM can no longer be restored.");
    }

    /// <summary>
    /// Restore result from the host: the disks are back on their VHDX paths and the VM is re-created
    /// in Hyper-V (Off). The duration and notes chosen at queue time are taken from the job payload;
    /// the VM returns to normal service — Removed, Missing and the whole Decom state are reset.
    /// </summary>
    public void ApplyRestoreResult(VirtualMachine vm, Job job)
    {
        DateOnly? until = null;
        string? notes = null;
        try
        {
            // A null payload parses as an empty object, leaving until and notes null.
            using var doc = JsonDocument.Parse(job.PayloadJson ?? "{}");
            if (doc.RootElement.TryGetProperty("until", out var u) && DateOnly.TryParse(u.GetString(), out var d)) until = d;
            if (doc.RootElement.TryGetProperty("config", out var c) && c.TryGetProperty("notes", out var n)) notes = n.GetString();
        }
        catch { /* payload shape not parseable - the portal's own duration and notes survive as they are */ }

        // Resurrect runs first; it logs Reappeared because the VM is still Removed at this point.
        // The fields below are cleared after it.
        Resurrect(vm, VmStatus.Off);
        vm.DecomAtUtc = null;
        vm.BootTimeUtc = null;
        vm.TrashJson = null;
        vm.TrashedAtUtc = null;
        vm.TrashPurgedAtUtc = null;
        // The VM lives again — a Restore followed by a second deletion must warn its owner again,
        // not stay "already notified" from the previous round.
        vm.ExpiryNoticeSentUtc = null;
        vm.ExpiryNoticeForDate = null;
        if (notes != null) vm.Notes = notes;
        // A missing or unparsable date keeps the current ExpirationDate.
        if (until != null) vm.ExpirationDate = until;
        VmLog.Add(_db, vm, job.ClaimedBy ?? "host", VmLog.Restored, $"Disks moved back from trash and VM re-created in Hyper-V (Off). Duration {until:yyyy-MM-dd}.");
    }

    /// <summary>Admin restore of a Removed VM whose disks are still in the trash: new Duration required; restore job for the host. Returns a message.</summary>
    public async Task<string> QueueRestoreAsync(VirtualMachine vm, DateOnly until, string actor, CancellationToken ct)
    {
        if (!vm.IsRemoved) throw new InvalidOperationException("Only Removed VMs can be restored.");
        if (!vm.InTrash) throw new InvalidOperationException(vm.TrashPurgedAtUtc != null ? "The trash for this VM was already purged — nothing to restore." : "This VM has no disks in the trash.");
        // Compared against the UTC date, so near midnight "today" may differ from the local date.
        if (until < DateOnly.FromDateTime(DateTime.UtcNow)) throw new InvalidOperationException("Duration must be today or later.");
        bool open = await HasOpenJobAsync(vm.Id, new[] { HostJob.Restore, HostJob.PurgeTrash }, ct);
        if (open) throw new InvalidOperationException("A restore or purge job is already pending for this VM.");

        var files = ReadTrash(vm.TrashJson);
        var notes = VmNotes.WithDuration(vm.Notes, until);
        var payload = new
        {
            vmName = vm.VmName,
            until = until.ToString("yyyy-MM-dd"),
            files = files.Select(f => new { original = f.Original, trash = f.Trash }),
            config = new
            {
                generation = vm.Generation ?? 2,
                processorCount = vm.ProcessorCount ?? 2,
                memoryStartupMb = vm.MemoryStartupMb ?? 4096,
                dynamicMemory = vm.DynamicMemory,
                notes,
                disks = RestoreDisks(vm.DisksJson),
                nics = RestoreNics(vm.NicsJson)
            }
        };
        _db.Jobs.Add(new Job { Type = HostJob.Restore, Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id, PayloadJson = JsonSerializer.Serialize(payload) });
        VmLog.Add(_db, vm, actor, VmLog.RestoreRequested, $"Restore from trash queued. New Duration {until:yyyy-MM-dd}.");
        // Saves at once, unlike the tick helpers that rely on TickAsync's single save.
        await _db.SaveChangesAsync(ct);
        return $"Restore of {vm.VmName} queued. The host agent will move the disks back and re-create the VM (Off).";
    }

    // The exact remembered disk paths survive into the restore payload.
    private static List<object> RestoreDisks(string? disksJson)
    {
        var list = new List<object>();
        if (string.IsNullOrWhiteSpace(disksJson)) return list;
        try
        {
            using var doc = JsonDocument.Parse(disksJson);
            // A single disk object is handled as a one-element array.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            foreach (var d in items)
            {
                string? path = d.TryGetProperty("path", out var p) ? p.GetString() : null;
                // Entries whose path fails VmDisks.IsDiskFile are dropped from the restore
                // payload.
                if (!VmDisks.IsDiskFile(path)) continue;
                string? controller = d.TryGetProperty("controllerType", out var c) ? c.GetString() : null;
                list.Add(new { path = path!, controllerType = controller });
            }
        }
        catch { }
        return list;
    }

    private static List<object> RestoreNics(string? nicsJson)
    {
        var list = new List<object>();
        if (string.IsNullOrWhiteSpace(nicsJson)) return list;
        try
        {
            using var doc = JsonDocument.Parse(nicsJson);
            // Like RestoreDisks, a single object counts as one NIC. Absent switchName or mac is
            // sent as null.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            foreach (var n in items)
                list.Add(new { switchName = n.TryGetProperty("switchName", out var s) ? s.GetString() : null, mac = n.TryGetProperty("mac", out var m) ? m.GetString() : null });
        }
        catch { }
        return list;
    }

    /// <summary>Totals over all VMs with disks in the trash, plus the earliest due purge.</summary>
    public static TrashSummary SummarizeTrash(IEnumerable<VirtualMachine> vms, int retentionDays)
    {
        var inTrash = vms.Where(v => v.InTrash).ToList();
        var files = inTrash.SelectMany(v => ReadTrash(v.TrashJson)).ToList();
        // Earliest trash time plus retention. Example: trashed 3 and 10 days ago with
        // retentionDays 30 gives a next purge 27 days from now.
        DateTime? nextPurge = inTrash.Count != 0
            ? inTrash.Min(v => v.TrashedAtUtc!.Value).AddDays(retentionDays)
            : null;
        // Files without a known size count as 0 bytes, so Bytes can understate the real total.
        return new TrashSummary(inTrash.Count, files.Count, files.Sum(f => f.SizeBytes ?? 0), nextPurge);
    }

    public static List<TrashFile> ReadTrash(string? trashJson)
    {
        if (string.IsNullOrWhiteSpace(trashJson)) return new List<TrashFile>();
        try { return JsonSerializer.Deserialize<List<TrashFile>>(trashJson) ?? new List<TrashFile>(); }
        catch { return new List<TrashFile>(); }
    }

    private static List<TrashFile> ReadTrashFiles(JsonElement body)
    {
        var list = new List<TrashFile>();
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("files", out var files)) return list;
        // "files" may be an array or one object; any other kind yields no files.
        IEnumerable<JsonElement> items = files.ValueKind switch { JsonValueKind.Array => files.EnumerateArray(), JsonValueKind.Object => new[] { files }, _ => Array.Empty<JsonElement>() };
        foreach (var f in items)
        {
            if (f.ValueKind != JsonValueKind.Object) continue;
            string? original = f.TryGetProperty("original", out var o) ? o.GetString() : null;
            string? trash = f.TryGetProperty("trash", out var t) ? t.GetString() : null;
            // Entries lacking either path are dropped. A result holding only such entries counts
            // as nothing trashed.
            if (string.IsNullOrWhiteSpace(original) || string.IsNullOrWhiteSpace(trash)) continue;
            // A size that is not a JSON number is stored as unknown (null).
            long? size = f.TryGetProperty("sizeBytes", out var sz) && sz.ValueKind == JsonValueKind.Number ? sz.GetInt64() : null;
            list.Add(new TrashFile { Original = original!, Trash = trash!, SizeBytes = size });
        }
        return list;
    }

    /// <summary>
    /// Open means Queued, Claimed or Running. Failed and finished jobs never block a new one.
    /// </summary>
    private async Task<bool> HasOpenJobAsync(int vmId, string[] types, CancellationToken ct) =>
        await _db.Jobs.AnyAsync(j => j.VirtualMachineId == vmId && types.Contains(j.Type)
                                    && (j.Status == "Queued" || j.Status == "Claimed" || j.Status == "Running"), ct);

    private async Task ApplyDecomAsync(VirtualMachine vm, DateOnly today, CancellationToken ct)
    {
        if (vm.IsRemoved || vm.DeletionProtected || vm.IsDecom) return;
        if (vm.ExpirationDate is not { } exp) return;
        int after = _settings.Current.DecomAfterExpiryDaysSafe;
        // Example: expiry on day D with DecomAfterExpiryDays 3 gives Decom from day D+3, by UTC
        // date.
        if (today < exp.AddDays(after)) return;
        if (_settings.Current.RequireOwnerNoticeBeforeDecom)
        {
            var warnedAt = await OwnerWarnedAtAsync(vm, ct);
            if (warnedAt == null)
            {
                await LogDecomHeldOnceAsync(vm, exp, ct);
                return;
            }
            // The owner gets the same number of days after the notice as after the expiry.
            if (DateTime.UtcNow < warnedAt.Value.AddDays(after)) return;
        }
        MarkDecom(vm);
    }

    /// <summary>
    /// True when the owner was verifiably warned about this expiry: an ExpiryNoticeOwner audit entry
    /// whose details name this exact expiry date (also covers notices from before the cached
    /// ExpiryNoticeForDate existed), or the cached delivered-mail marker. Guarded by the delivery
    /// rule too: a legacy cached marker counts only if the recipient has a valid Owner address in
    /// Notes right now.
    /// </summary>
    public async Task<DateTime?> OwnerWarnedAtAsync(VirtualMachine vm, CancellationToken ct)
    {
        if (vm.ExpirationDate is not { } exp || vm.Id == 0) return null;
        // Invariant culture keeps the key in the same form LogDecomHeldOnceAsync and ApproveDecom
        // write into Details, which are matched by substring.
        string key = exp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string id = vm.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var entries = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.ObjectType == "VM" && a.ObjectId == id && a.Details != null && a.Details.Contains(key)
                        && (a.Action == OwnerNoticeAction || a.Action == DecomApprovedAction || a.Action == "ExpiryNoticeAdminsOnly"))
            .Select(a => new { a.Action, a.AtUtc })
            .ToListAsync(ct);
        // The earliest qualifying notice wins, so a later repeat mail does not push the Decom date
        // back.
        var noticeAt = entries.Where(a => a.Action is OwnerNoticeAction or DecomApprovedAction).Select(a => (DateTime?)a.AtUtc).Min();
        if (noticeAt != null) return noticeAt; // proof from the audit log above all
        // Notifications from before this policy rule have no per-expiry audit entry. Their cached
        // delivered-mail marker counts only while no later all-admin notice shows the owner mail
        // never arrived; ExpiryNoticeSentUtc alone is no proof and a failed mail is none either.
        if (entries.Count == 0 && vm.ExpiryNoticeForDate == exp && vm.ExpiryNoticeSentUtc is { } sent && PortalMail.LooksLikeEmail(vm.OwnerEmail))
            return sent;
        return null;
    }

    /// <summary>Why Decom may not proceed for this VM right now (no owner notice), or null when it may.</summary>
    public async Task<string?> DecomHoldReasonAsync(VirtualMachine vm, CancellationToken ct)
    {
        // Null for every case in which ApplyDecomAsync would not hold the VM for a missing notice.
        if (!_settings.Current.RequireOwnerNoticeBeforeDecom || vm.IsRemoved || vm.IsDecom || vm.DeletionProtected) return null;
        if (vm.ExpirationDate is not { } exp) return null;
        if (DateOnly.FromDateTime(DateTime.UtcNow) < exp.AddDays(_settings.Current.DecomAfterExpiryDaysSafe)) return null;
        if (await OwnerWarnedAtAsync(vm, ct) != null) return null;
        if (!PortalMail.LooksLikeEmail(vm.OwnerEmail)) return "no valid Owner address in Notes";
        string id = vm.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Any earlier failed notice for this VM counts, not only one for the current expiry date.
        bool failed = await _db.AuditLogs.AnyAsync(a => a.ObjectType == "VM" && a.ObjectId == id && a.Action == "ExpiryNoticeFailed", ct);
        return failed ? "the expiry mail to the owner failed" : "the owner has not received an expiry mail yet";
    }

    /// <summary>Admin decision: proceed with Decom of this VM although its owner was never notified.</summary>
    public void ApproveDecom(VirtualMachine vm, string actor)
    {
        if (vm.ExpirationDate is not { } exp) return;
        VmLog.Add(_db, vm, actor, DecomApprovedAction,
            "Duration " + exp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            + ": removal approved by an admin without owner notice.");
    }

    // The blocked Decom gets exactly one audit entry per expiry date — the scheduler tick
    // must not flood the audit log every few seconds.
    private async Task LogDecomHeldOnceAsync(VirtualMachine vm, DateOnly exp, CancellationToken ct)
    {
        // Same key format as OwnerWarnedAtAsync, so one DecomHeld entry exists per expiry date.
        string key = exp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string id = vm.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        bool already = await _db.AuditLogs.AnyAsync(a => a.ObjectType == "VM" && a.ObjectId == id && a.Action == "DecomHeld" && a.Details != null && a.Details.Contains(key), ct);
        if (already) return;
        VmLog.Add(_db, vm, "portal", "DecomHeld",
            "Duration " + key + " passed, but the owner was never notified - Decom (shutdown, trash) is on hold until the owner gets the expiry mail or an admin approves.");
    }

    private async Task ApplyMissingAsync(VirtualMachine vm, CancellationToken ct)
    {
        if (vm.IsRemoved || vm.DeletionProtected) return;
        if (!vm.MissingFromHost && !string.Equals(vm.Status, VmStatus.Missing, StringComparison.OrdinalIgnoreCase)) return;
        // A Decom VM whose Decom grace is over is handled by the Decom purge.
        if (vm.IsDecom && DateTime.UtcNow - (vm.DecomAtUtc ?? DateTime.UtcNow) >= DecomGrace) return;

        // Falls back to the last sighting, so a VM found missing late is timed from when it was
        // last seen.
        vm.MissingSinceUtc ??= vm.LastSeenUtc ?? DateTime.UtcNow;
        var disks = VmDisks.Paths(vm.DisksJson);
        // Nothing is recorded to check, so the VM is removed without asking the host.
        if (disks.Count == 0) { MarkRemoved(vm, "Missing from Hyper-V and no disk path is recorded."); return; }

        if (vm.DiskPresent == false) { MarkRemoved(vm, "Missing from Hyper-V and disk file is gone."); return; }

        if (vm.DiskPresent == true)
        {
            // Disk survived: once the grace period is over, MOVE it to the host trash (restorable for
            // a while) instead of deleting it outright.
            var since = vm.MissingSinceUtc ?? DateTime.UtcNow;
            // Example: with 14 grace days, a VM missing since day 1 has its disk trashed from day
            // 15.
            if (DateTime.UtcNow - since >= MissingDiskGrace)
                await QueueAsync(vm, HostJob.TrashFiles, disks, ct);
            return;
        }

        // No check result yet: ask the host.
        await QueueAsync(vm, HostJob.CheckFiles, disks, ct);
    }

    private async Task ApplyDecomPurgeAsync(VirtualMachine vm, CancellationToken ct)
    {
        if (vm.IsRemoved || vm.DeletionProtected || !vm.IsDecom) return;
        // A null DecomAtUtc counts as zero elapsed, so such a VM is never purged here.
        var since = vm.DecomAtUtc ?? DateTime.UtcNow;
        if (DateTime.UtcNow - since < DecomGrace) return;

        var disks = VmDisks.Paths(vm.DisksJson);
        // Delete is used while the VM is still on the host. Its payload names the VM, not the
        // paths.
        if (!vm.MissingFromHost)
        {
            // Still on the host: free the disk space.
            await QueueAsync(vm, HostJob.Delete, disks, ct);
            return;
        }
        // Already gone from inventory (disk check kept it with the disks): move them to the trash
        // (restorable).
        if (disks.Count > 0) await QueueAsync(vm, HostJob.TrashFiles, disks, ct);
        else MarkRemoved(vm, "Decom grace ended — VM already gone and no disks left.");
    }

    private async Task QueueAsync(VirtualMachine vm, string type, List<string> paths, CancellationToken ct)
    {
        // At most one open job per type and VM, however many passes find it due.
        bool open = await HasOpenJobAsync(vm.Id, new[] { type }, ct);
        if (open) return;
        if (type == HostJob.TrashFiles)
        {
            var retryAfter = DateTime.UtcNow - TrashRetryDelay;
            // A trash attempt that failed (host kept the disks) waits TrashRetryDelay before the next one.
            var recentlyFailed = await _db.Jobs.AnyAsync(j => j.VirtualMachineId == vm.Id && j.Type == type
                                                  && j.Status == "Failed" && j.CompletedAtUtc != null && j.CompletedAtUtc > retryAfter, ct);
            if (recentlyFailed) return;
        }
        object payload = type == HostJob.Delete
            ? new { vmName = vm.VmName, hyperVId = vm.HyperVId }
            : new { vmName = vm.VmName, paths };
        _db.Jobs.Add(new Job { Type = type, Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id, PayloadJson = JsonSerializer.Serialize(payload) });
        VmLog.Add(_db, vm, "portal", VmLog.Job, type + " queued.");
    }

    /// <summary>Admin action: queue an immediate permanent purge of one VM's trashed disks. Returns a message.</summary>
    public async Task<string> QueuePurgeNowAsync(VirtualMachine vm, string actor, CancellationToken ct)
    {
        if (!vm.InTrash) throw new InvalidOperationException("This VM has nothing in the trash.");
        // Same guard as QueueRestoreAsync: a restore and a purge of one trash never run side by
        // side.
        bool open = await HasOpenJobAsync(vm.Id, new[] { HostJob.Restore, HostJob.PurgeTrash }, ct);
        if (open) throw new InvalidOperationException("A restore or purge job is already pending for this VM.");
        await QueuePurgeTrashAsync(vm, ct, manual: true);
        VmLog.Add(_db, vm, actor, VmLog.PurgeRequested, "Permanent deletion of the trashed disks requested by an admin.");
        await _db.SaveChangesAsync(ct);
        return $"Trash of {vm.VmName} will be deleted permanently by the host agent.";
    }

    private async Task QueuePurgeTrashAsync(VirtualMachine vm, CancellationToken ct, bool manual = false)
    {
        // Only the admin action reaches the trash of a protected VM.
        if (vm.DeletionProtected && !manual) return; // protected VMs keep their trash
        bool open = await HasOpenJobAsync(vm.Id, new[] { HostJob.Restore, HostJob.PurgeTrash }, ct);
        if (open) return;
        var files = ReadTrash(vm.TrashJson);
        // An empty or unreadable trash list is marked purged without a host job. This takes the VM
        // out of the expiry query.
        if (files.Count == 0) { vm.TrashPurgedAtUtc = DateTime.UtcNow; return; }
        _db.Jobs.Add(new Job { Type = HostJob.PurgeTrash, Status = "Queued", HostId = vm.HostId, VirtualMachineId = vm.Id, PayloadJson = JsonSerializer.Serialize(new { vmName = vm.VmName, trash = files.Select(f => f.Trash) }) });
        if (!manual) VmLog.Add(_db, vm, "portal", VmLog.Job, $"{HostJob.PurgeTrash} queued (trash older than {_settings.Current.TrashRetentionDaysSafe} days).");
    }

}
