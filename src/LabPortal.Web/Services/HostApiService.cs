/*
 * Handles calls from the Hyper-V host agent. Job calls (log, progress, complete, fail) first pass
 * RequireJob, which loads the job with its host and rejects callers whose hostname does not match;
 * they then update the job and, where there is one, the VM row. InventoryAsync updates the host
 * record, upserts each reported VM through UpsertVmAsync and marks vanished rows Missing, unless
 * HoldMassMissingAsync is holding a large disappearance. It then merges rename leftovers, logs new
 * rows once they have Ids, and queues SetNotes jobs for defaulted Notes. The static dictionaries
 * outlive each service instance, while _discovered lives only within one inventory call.
 */
using System.Collections.Concurrent;
using LabPortal.Core;
using LabPortal.Data;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text.Json;
using Host = LabPortal.Core.Host;

namespace LabPortal.Web.Services;

/// <summary>Implements the Hyper-V agent contract: discovery, claim, heartbeat, progress, completion.</summary>
public sealed partial class HostApiService
{
    // Last raw VM Notes seen. Static so it survives this service being recreated per request.
    private static readonly ConcurrentDictionary<int, string> LastRawNotes = new();

    // Mass-missing holds, per host (in-memory). An inventory that would mark many VMs Missing at once is
    // held for a window; only a set that is still gone after the hold window becomes Missing.
    private static readonly ConcurrentDictionary<int, MassMissingHold> MassMissing = new();

    /// <summary>
    /// Signature is the sorted, lowercased names of the gone VMs joined with '|', so the same set
    /// always yields the same string. Being a record, `with` makes the updated copy that TryUpdate
    /// swaps in.
    /// </summary>
    private sealed record MassMissingHold(
        string Signature,
        DateTime SinceUtc,
        bool Mailed,
        string Hostname = "",
        IReadOnlyList<string>? Names = null,
        int Active = 0,
        int Seen = 0,
        DateTime UntilUtc = default);

    /// <summary>Portal-side view of the held mass-missing sets for /health on the portal.</summary>
    public static IReadOnlyList<(int HostId, DateTime SinceUtc, int Gone)> MassMissingHolds =>
        MassMissing.Select(kv => (kv.Key, kv.Value.SinceUtc, kv.Value.Signature.Split('|').Length)).ToList();

    /// <summary>Holds not yet reported by mail; atomically flipped to mailed so the sweep's catch-up cannot send twice.</summary>
    public static IReadOnlyList<PortalMails.MissingRow> TakeUnmailedHolds()
    {
        var rows = new List<PortalMails.MissingRow>();
        // ToArray takes a snapshot, so the loop is not disturbed by inventories that add or remove
        // holds at the same moment.
        foreach (var (hostId, hold) in MassMissing.ToArray())
        {
            if (hold.Mailed) continue;
            // TryUpdate succeeds only if the entry still equals the snapshot just read. When two
            // callers race, only one flips Mailed and reports the row. A hold that inventory has
            // meanwhile replaced is skipped here.
            if (MassMissing.TryUpdate(hostId, hold with { Mailed = true }, hold))
            {
                var names = hold.Names ?? Array.Empty<string>();
                rows.Add(new PortalMails.MissingRow(hold.Hostname, names, hold.Active, hold.Seen, hold.UntilUtc));
            }
        }
        return rows;
    }

    /// <summary>Same-machine comparison — NetBIOS or FQDN is accepted; hosts may send either.</summary>
    public static bool SameHost(string stored, string incoming)
    {
        // A blank name on either side never matches, so an empty stored hostname cannot match any
        // caller.
        if (string.IsNullOrWhiteSpace(stored) || string.IsNullOrWhiteSpace(incoming))
            return false;

        var a = stored.Trim();
        var b = incoming.Trim();
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            return true;

        // NetBIOS vs FQDN: compare the first label (DNS label comparison is case-insensitive).
        var shortA = a.Split('.')[0];
        // Only the part before the first dot is compared: "hv01.lab.local" and "HV01" match, and
        // so do "hv01.a" and "hv01.b".
        var shortB = b.Split('.')[0];
        return string.Equals(shortA, shortB, StringComparison.OrdinalIgnoreCase);
    }

    private readonly LabPortalDbContext _db;
    private readonly AppSettings _settings;
    private readonly VmLifecycle _lifecycle;
    private readonly PortalNotifier _notifier;
    private readonly ILogger<HostApiService> _log;
    /// <summary>
    /// New VirtualMachine rows created during one InventoryAsync call, each paired with the agent's
    /// createdBy value. They are logged only after SaveChanges has given them Ids.
    /// </summary>
    private readonly List<(VirtualMachine Vm, string CreatedBy)> _discovered = new();

    public HostApiService(
        LabPortalDbContext db, AppSettings settings, IEmailSender mail, VmLifecycle lifecycle,
        PortalNotifier notifier, ILogger<HostApiService> log)
    {
        _db = db;
        _settings = settings;
        _lifecycle = lifecycle;
        _notifier = notifier;
        _log = log;
    }

    /// <summary>Appends an agent log line to a job.</summary>
    public async Task LogAsync(int jobId, string hostname, string level, string message, CancellationToken ct)
    {
        // RequireJob throws for an unknown job or a foreign host, so nothing is written in either
        // case.
        var job = await RequireJob(jobId, hostname, ct);
        _db.JobLogs.Add(new JobLog
        {
            JobId = job.Id,
            Level = string.IsNullOrWhiteSpace(level) ? "INFO" : level.ToUpperInvariant(),
            Message = message,
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Records a progress step; a claimed job becomes running.</summary>
    public async Task ProgressAsync(int jobId, string hostname, string step, int? percent, CancellationToken ct)
    {
        var job = await RequireJob(jobId, hostname, ct);
        // Only Claimed moves to Running; a job already Running, Succeeded or Failed keeps its
        // status while the line is still logged.
        if (job.Status == "Claimed")
            job.Status = "Running";

        // With percent 40 and step "Copying", the message is "40% — Copying"; without a percent it
        // is the step alone.
        _db.JobLogs.Add(new JobLog
        {
            JobId = job.Id,
            Level = "INFO",
            Message = percent is null ? step : $"{percent}% — {step}",
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Marks a job succeeded and applies its result to the VM row.</summary>
    public async Task CompleteAsync(int jobId, string hostname, JsonElement body, CancellationToken ct)
    {
        var job = await RequireJob(jobId, hostname, ct);
        job.Status = "Succeeded";
        job.CompletedAtUtc = DateTime.UtcNow;
        job.ResultJson = body.GetRawText();

        // Notifications are deferred until SaveChanges has run, so they describe committed state.
        // A notifier exception surfaces only after the job and VM are saved.
        Func<Task>? notify = null;
        // Prefers the stored hostname over the caller's spelling, which may be NetBIOS or FQDN.
        var hostLabel = job.Host?.Hostname ?? hostname;
        if (job.VirtualMachineId is { } vmId)
        {
            var vm = await _db.VirtualMachines.FindAsync(new object[] { vmId }, ct);
            if (vm is not null)
            {
                // A decommissioned or removed VM keeps its status even when a Start job succeeds.
                if (job.Type == "Start" && !vm.IsDecom && !vm.IsRemoved)
                    vm.Status = "Running";
                else if (job.Type is "Stop" or "ExpireShutdown")
                {
                    if (!vm.IsDecom && !vm.IsRemoved)
                        vm.Status = "Off";
                    // Boot time is cleared for every Stop or ExpireShutdown, including on decom or
                    // removed rows.
                    vm.BootTimeUtc = null;

                    if (job.Type == "ExpireShutdown")
                    {
                        // hard accepts true, a non-zero integer, "true", "1" or "yes" (see
                        // Truthy); a non-object body counts as not hard.
                        var hard = body.ValueKind == JsonValueKind.Object && Truthy(body, "hard");
                        var wasOff = body.ValueKind == JsonValueKind.Object
                            && string.Equals(Str(body, "wasState"), "Off", StringComparison.OrdinalIgnoreCase);
                        VmLog.Add(_db, vm, hostLabel, "TurnedOff",
                            wasOff ? "Decom: VM was already off."
                            : hard ? "Decom: guest did not shut down - powered off."
                            : "Decom: VM shut down.");
                        // Notifies only when this job actually powered the VM off and the VM is
                        // still marked decom.
                        if (!wasOff && vm.IsDecom)
                            notify = () => _notifier.VmTurnedOffAsync(vm, hostLabel, hard, ct);
                    }
                }
                else if (job.Type == "Delete")
                    _lifecycle.MarkMissing(vm);
                else if (job.Type == "CheckFiles")
                    _lifecycle.ApplyCheckFilesResult(vm, AnyFileExists(body));
                else if (job.Type == "DeleteFiles")
                    _lifecycle.ApplyDeleteFilesResult(vm);
                else if (job.Type == "TrashFiles")
                {
                    _lifecycle.ApplyTrashFilesResult(vm, body);
                    if (vm.InTrash)
                        notify = () => _notifier.VmTrashedAsync(vm, hostLabel, ct);
                }
                else if (job.Type == "Restore")
                {
                    // The row's Hyper-V Id is replaced only when the result carries a parseable,
                    // non-empty GUID; otherwise the old Id stays.
                    if (Guid.TryParse(Str(body, "hyperVId"), out var restoredId) && restoredId != Guid.Empty)
                        vm.HyperVId = restoredId;
                    _lifecycle.ApplyRestoreResult(vm, job);
                    notify = () => _notifier.VmRestoredAsync(vm, hostLabel, ct);
                }
                else if (job.Type == "PurgeTrash")
                    _lifecycle.ApplyPurgeTrashResult(vm);
            }
        }

        await _db.SaveChangesAsync(ct);

        if (notify is not null)
            await notify();
    }

    /// <summary>Marks a job failed; trash/restore failures are also logged on the VM.</summary>
    public async Task FailAsync(int jobId, string hostname, string code, string message, CancellationToken ct)
    {
        var job = await RequireJob(jobId, hostname, ct);
        job.Status = "Failed";
        job.CompletedAtUtc = DateTime.UtcNow;
        // Stored as a small JSON object, e.g. {"code":"TIMEOUT","message":"..."}, with the same
        // two fields as the ERROR log line.
        job.ResultJson = JsonSerializer.Serialize(new { code, message });
        _db.JobLogs.Add(new JobLog { JobId = job.Id, Level = "ERROR", Message = code + ": " + message });

        // Only these three job types add a VM history entry. Every failure still gets the job log
        // line above.
        if (job.VirtualMachineId is { } vmId && job.Type is "TrashFiles" or "Restore" or "PurgeTrash")
        {
            var vm = await _db.VirtualMachines.FindAsync(new object[] { vmId }, ct);
            if (vm is not null)
                VmLog.Add(_db, vm, hostname, job.Type + "Failed", code + ": " + message);
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Load overview across all hosts, seen from the calling host.</summary>
    public async Task<HostLoadSnapshot> GetLoadAsync(string currentHostname, CancellationToken ct)
    {
        // Both lists are read untracked because the snapshot is read-only; HostLoad.Build receives
        // the disk and staleness thresholds from settings.
        var hosts = await _db.Hosts.AsNoTracking().OrderBy(h => h.Hostname).ToListAsync(ct);
        var vms = await _db.VirtualMachines.AsNoTracking().ToListAsync(ct);
        var warnAt = _settings.Current.DiskAlertFreeGbSafe;
        return HostLoad.Build(hosts, vms, currentHostname, DateTime.UtcNow, warnAt,
            TimeSpan.FromMinutes(_settings.Current.HostStaleMinutesSafe), _settings.Current.MinVmDiskFreeGbSafe);
    }

    /// <summary>Persists a VM inventory: discovers new VMs, marks vanished ones missing, persists snapshots.</summary>
    public async Task InventoryAsync(string hostname, JsonElement body, CancellationToken ct)
    {
        // An unknown host returns without error, so nothing from its inventory is stored.
        var host = await FindHostAsync(hostname, ct);
        if (host is null)
            return;

        host.LastHeartbeatUtc = DateTime.UtcNow;
        // Overwritten on every inventory, so a body without any boot field clears the stored boot
        // time.
        host.BootTimeUtc = BootFrom(body);

        // Free memory is updated only when reported; otherwise the last value stays.
        if (Num(body, "freeMemoryMb") is { } free)
            host.FreeMemoryMb = free;

        // Self-reported paths from the agent; fall back to the host record.
        var defaultVm = Str(body, "defaultVmPath") ?? host.DefaultVmPath ?? host.VmRootPath;
        // The agent's reported path wins, then the stored default, then VmRootPath; the result is
        // saved back as the new default.
        var defaultVhd = Str(body, "defaultVhdPath") ?? host.DefaultVhdPath ?? host.VmRootPath;
        host.DefaultVmPath = defaultVm;
        host.DefaultVhdPath = defaultVhd;
        // Saved early so the heartbeat and paths persist even if a later step throws.
        await _db.SaveChangesAsync(ct);

        // A malformed volumes block must not block the sync itself — the disk numbers are a courtesy on
        // top of inventory.
        try
        {
            // Volume parsing runs on the host entity already saved above; its changes are written
            // by later SaveChanges calls.
            await ApplyVolumeAlertAsync(host, body, ct);
        }
        catch
        {
        }

        // Ids of VMs with an open SetNotes job. While such a job is pending, UpsertVmAsync leaves
        // their Notes alone, and no second default write-back is queued for them.
        var pendingNotes = (await _db.Jobs
                .Where(j => j.HostId == host.Id && j.Type == "SetNotes" && j.VirtualMachineId != null
                    && (j.Status == "Queued" || j.Status == "Claimed" || j.Status == "Running"))
                .Select(j => j.VirtualMachineId!.Value)
                .ToListAsync(ct))
            .ToHashSet();

        // Case-insensitive, so a VM reported as "Web01" still counts as seen for a row named
        // "web01".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var defaultNotesWrite = new List<VirtualMachine>();
        JsonElement vmsEl = default;
        // A missing or non-list 'vms' differs from an empty array. An empty array sets hasVms with
        // nothing seen, which HoldMassMissingAsync treats as a mass disappearance.
        var hasVms = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("vms", out vmsEl)
            && (vmsEl.ValueKind == JsonValueKind.Array || vmsEl.ValueKind == JsonValueKind.Object);
        if (hasVms)
        {
            foreach (var item in EnumerateArrayOrSingle(vmsEl))
            {
                var name = Str(item, "name");
                // Nameless entries are skipped and not counted as seen.
                if (string.IsNullOrWhiteSpace(name)) continue;
                seen.Add(name);
                try
                {
                    await UpsertVmAsync(host, item, name, defaultVm, defaultVhd, pendingNotes, defaultNotesWrite, ct);
                }
                catch
                {
                    // One odd payload must not drop the whole inventory.
                }
            }
        }

        // Mark VMs that have vanished from Hyper-V as Missing; a mass disappearance is held first.
        var dbVms = await _db.VirtualMachines
            .Where(v => v.HostId == host.Id && !v.MissingFromHost && v.Status != "Removed")
            .ToListAsync(ct);
        // The query returns the tracked instances, so names just changed by UpsertVmAsync renames
        // are already the ones compared here.
        var gone = dbVms.Where(v => !seen.Contains(v.VmName)).ToList();

        // Without a VM list nothing can be called gone, so Missing detection is skipped instead of
        // marking everything.
        if (!hasVms)
        {
            if (dbVms.Count > 0)
                _log.LogWarning("Inventory from {Host} has no 'vms' list; Missing detection skipped", host.Hostname);
        }
        else if (!await HoldMassMissingAsync(host, gone, dbVms.Count, seen.Count, ct))
        {
            foreach (var v in gone)
                _lifecycle.MarkMissing(v);
        }

        // Saving here gives newly discovered rows their Ids before the merge pass and the
        // discovery log need them.
        await _db.SaveChangesAsync(ct);

        try
        {
            // A failed merge is logged but does not undo the inventory already saved.
            await MergeRenameGhostsAsync(host, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Host {Host}: merging rename ghosts failed", host.Hostname);
        }

        // Rows without an Id were never saved and are not logged.
        if (_discovered.Count > 0)
        {
            // A row with Id 0 failed to save, e.g. because its upsert threw.
            foreach (var (vm, createdBy) in _discovered.Where(d => d.Vm.Id != 0))
            {
                VmLog.Add(_db, vm, $"Hyper-V@{host.Hostname}", "Discovered",
                    $"New VM found in Hyper-V ({vm.Status})" + (string.IsNullOrWhiteSpace(createdBy) ? "." : $", disk created by {createdBy}."));
            }

            // Cleared so the same entries are not logged twice if this instance runs another
            // inventory.
            _discovered.Clear();
            await _db.SaveChangesAsync(ct);
        }

        // Rows whose Notes got a default Duration or owner are written back to the VM.
        await QueueDefaultDurationNotesAsync(host, defaultNotesWrite, pendingNotes, ct);
    }

    /// <summary>Records first-seen of a mass-missing set — true while it is still inside the hold window.</summary>
    private async Task<bool> HoldMassMissingAsync(
        Host host, List<VirtualMachine> gone, int activeCount, int seenCount, CancellationToken ct)
    {
        // A set counts as mass-missing when nothing at all was seen, or when more than one and
        // over half of the active rows are gone. With 10 active: 6 gone gives 12 > 10, so it is
        // held; 5 gone gives 10 > 10 false, so they are marked at once. A single gone VM is held
        // only when nothing was seen.
        var massMissing = gone.Count > 0 && (seenCount == 0 || (gone.Count > 1 && gone.Count * 2 > activeCount));
        if (!massMissing)
        {
            // Any earlier hold is dropped as soon as the pattern clears, so a later mass
            // disappearance starts a fresh window.
            MassMissing.TryRemove(host.Id, out _);
            return false;
        }

        var now = DateTime.UtcNow;
        // Lowercased and sorted, so the same set in any order or casing gives the same signature.
        var signature = string.Join("|", gone.Select(v => v.VmName.ToLowerInvariant()).Order());
        var holdFor = TimeSpan.FromMinutes(_settings.Current.MassMissingHoldMinutesSafe);
        // The same signature keeps the existing hold, with its SinceUtc and Mailed flag. A
        // different set of names restarts the clock and the mail flag.
        var hold = MassMissing.AddOrUpdate(
            host.Id,
            _ => new MassMissingHold(
                signature,
                now,
                false,
                host.Hostname,
                gone.Select(v => v.VmName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                activeCount,
                seenCount,
                now + holdFor),
            (_, old) => old.Signature == signature
                ? old
                : new MassMissingHold(
                    signature,
                    now,
                    false,
                    host.Hostname,
                    gone.Select(v => v.VmName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    activeCount,
                    seenCount,
                    now + holdFor));
        // With a 30-minute hold first seen at 10:00, an inventory at 10:31 confirms the set.
        // Removing the hold and returning false makes the caller mark the VMs Missing.
        if (now - hold.SinceUtc >= holdFor)
        {
            _log.LogWarning("Host {Host}: {Count} VM(s) still missing after {Minutes} min hold — marking Missing",
                host.Hostname, gone.Count, (int)holdFor.TotalMinutes);
            MassMissing.TryRemove(host.Id, out _);
            foreach (var v in gone)
                VmLog.Add(_db, v, "portal", "MassMissingConfirmed",
                    $"{gone.Count} of {activeCount} VMs on {host.Hostname} missing for {(int)holdFor.TotalMinutes}+ minutes — accepted.");
            return false;
        }

        // Returning true tells InventoryAsync to leave the gone VMs untouched on this pass.
        _log.LogWarning("Host {Host}: inventory would mark {Gone} of {Active} VMs Missing (seen {Seen}) — holding until {Until:u}",
            host.Hostname, gone.Count, activeCount, seenCount, hold.SinceUtc + holdFor);
        await Task.CompletedTask;
        return true;
    }

    private async Task ApplyVolumeAlertAsync(Host host, JsonElement body, CancellationToken ct)
    {
        // A single volume object is wrapped in an array. If the block is absent, the stored
        // VolumesJson is kept and re-evaluated below.
        if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("volumes", out var volumes)
            && (volumes.ValueKind == JsonValueKind.Array || volumes.ValueKind == JsonValueKind.Object))
            host.VolumesJson = volumes.ValueKind == JsonValueKind.Array ? volumes.GetRawText() : "[" + volumes.GetRawText() + "]";

        // Warning threshold comes from AppSettings.
        var warnAt = _settings.Current.DiskAlertFreeGbSafe;
        // Re-serialising the parsed list keeps the stored form consistent; an empty parse result
        // clears the column.
        var all = HostDisks.Parse(host.VolumesJson).ToList();
        host.VolumesJson = all.Count == 0 ? null : HostDisks.ToJson(all);
        var low = HostDisks.Low(all, warnAt).ToList();
        // Each low volume becomes text like "D: 12.5 GB free (of 500 GB)"; the "0.#" format keeps
        // at most one decimal.
        host.DiskWarning = low.Count == 0 ? null : string.Join("; ",
            low.Select(d => $"{d.Name} {d.FreeGb:0.#} GB free (of {d.SizeGb:0.#} GB)"));

        await Task.CompletedTask;
    }

    /// <summary>Server-side default Notes written back to the VM — same payload shape as SetNotes.</summary>
    private async Task QueueDefaultDurationNotesAsync(
        Host host, List<VirtualMachine> vms, HashSet<int> pendingNotes, CancellationToken ct)
    {
        // Nothing to queue when no VM needed a default written back.
        if (vms.Count == 0) return;

        // Distinct drops repeats, so one VM gets at most one job per call.
        foreach (var v in vms.Distinct())
        {
            // Unsaved rows have no Id to attach a job to, and VMs with a pending SetNotes job
            // would get a conflicting write.
            if (v.Id == 0 || pendingNotes.Contains(v.Id)) continue;

            _db.Jobs.Add(new Job
            {
                Type = "SetNotes",
                Status = "Queued",
                HostId = v.HostId,
                VirtualMachineId = v.Id,
                PayloadJson = JsonSerializer.Serialize(new { vmName = v.VmName, hyperVId = v.HyperVId, notes = v.Notes }),
            });
            _db.AuditLogs.Add(new AuditLog
            {
                Actor = host.Hostname.Length <= 64 ? host.Hostname : host.Hostname[..64],
                Action = "DefaultNotes",
                ObjectType = "VM",
                ObjectId = v.Id.ToString(CultureInfo.InvariantCulture),
                Details = $"{v.VmName} Duration={v.ExpirationDate:yyyy-MM-dd} Owner={v.OwnerEmail ?? "—"} (empty Notes backfill)",
            });
            // Marking the VM as pending keeps later passes in this request from queueing it again.
            pendingNotes.Add(v.Id);
        }

        // A failed save drops the queued jobs and audit rows; the next inventory finds the VMs
        // again and retries.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch
        {
            // The default stamp simply waits for a later sweep.
        }
    }

    /// <summary>Folds rows left behind by a Hyper-V rename (same Hyper-V Id, now missing) into the live row.</summary>
    private async Task MergeRenameGhostsAsync(Host host, CancellationToken ct)
    {
        // Rows without a Hyper-V Id cannot be matched, and removed rows are already settled.
        var rows = await _db.VirtualMachines
            .Where(v => v.HostId == host.Id && v.HyperVId != null && v.Status != "Removed")
            .ToListAsync(ct);

        foreach (var group in rows.GroupBy(v => v.HyperVId))
        {
            var live = group.Where(v => !v.MissingFromHost).ToList();
            // Exactly one live row is needed as the merge target. With none or several the group
            // is ambiguous and left alone.
            if (live.Count != 1) continue;

            var target = live[0];
            // Trashed ghosts are excluded, so the trash flow keeps its rows.
            foreach (var ghost in group.Where(v => v.MissingFromHost && !v.InTrash))
            {
                // Only fields the live row lacks are filled from the ghost, but deletion
                // protection is ORed, so protection on either row survives.
                target.OwnerEmail ??= ghost.OwnerEmail;
                target.Description ??= ghost.Description;
                target.ExpirationDate ??= ghost.ExpirationDate;
                target.DeletionProtected |= ghost.DeletionProtected;
                // The expiry-notice state moves only if it was for the same date the target now
                // expires on, so a notice for another date is not treated as sent.
                if (target.ExpiryNoticeSentUtc is null && ghost.ExpiryNoticeForDate == target.ExpirationDate)
                {
                    target.ExpiryNoticeSentUtc = ghost.ExpiryNoticeSentUtc;
                    target.ExpiryNoticeForDate = ghost.ExpiryNoticeForDate;
                }
                // The earliest known creation time wins.
                if (ghost.CreatedAtUtc < target.CreatedAtUtc)
                    target.CreatedAtUtc = ghost.CreatedAtUtc;

                // The ghost's RequestId is held back and set on the target only after the ghost's
                // own RequestId is cleared and saved, so the two rows never carry it in the same
                // save.
                int? requestId = target.RequestId is null ? ghost.RequestId : null;

                var ghostKey = ghost.Id.ToString(CultureInfo.InvariantCulture);
                // History recorded against the ghost's Id is re-pointed to the surviving row.
                var audits = await _db.AuditLogs.Where(a => a.ObjectType == "VM" && a.ObjectId == ghostKey).ToListAsync(ct);
                foreach (var audit in audits)
                    audit.ObjectId = target.Id.ToString(CultureInfo.InvariantCulture);

                // Queued work aimed at the ghost would act on a row about to be removed, so it is
                // failed with code MERGED.
                var queued = await _db.Jobs.Where(j => j.VirtualMachineId == ghost.Id && j.Status == "Queued").ToListAsync(ct);
                foreach (var job in queued)
                {
                    job.Status = "Failed";
                    job.CompletedAtUtc = DateTime.UtcNow;
                    job.ResultJson = JsonSerializer.Serialize(new { code = "MERGED", message = "VM row merged into " + target.VmName + "." });
                }

                var oldName = ghost.VmName;
                // Clearing the Hyper-V Id keeps the ghost out of this grouping on later passes.
                ghost.HyperVId = null;
                ghost.RequestId = null;
                ghost.Status = "Removed";
                ghost.RemovedAtUtc = DateTime.UtcNow;
                ghost.RemovedReason = "Renamed in Hyper-V to " + target.VmName + " — merged into that VM (same Hyper-V Id).";
                ghost.BootTimeUtc = null;
                ghost.IpAddress = null;
                await _db.SaveChangesAsync(ct);

                if (requestId is not null)
                    target.RequestId = requestId;

                VmLog.Add(_db, ghost, "portal", "Merged", ghost.RemovedReason);
                VmLog.Add(_db, target, "portal", "Renamed",
                    $"Renamed in Hyper-V: {oldName} -> {target.VmName} (before the portal matched by Hyper-V Id); owner, Duration and history taken over from the old row #{ghost.Id}.");
                await _db.SaveChangesAsync(ct);

                _log.LogInformation("Host {Host}: merged ghost {Old} (#{GhostId}) into {New} (#{Id})",
                    host.Hostname, oldName, ghost.Id, target.VmName, target.Id);
            }
        }
    }

    private async Task UpsertVmAsync(
        Host host, JsonElement item, string name, string defaultVm, string defaultVhd,
        HashSet<int> pendingNotes, List<VirtualMachine> defaultNotesWrite, CancellationToken ct)
    {
        // A missing, unparseable or all-zero Id counts as no Id, and the VM is then matched by
        // name only.
        var hyperVId = Guid.TryParse(Str(item, "hyperVId"), out var gHv) && gHv != Guid.Empty ? gHv : (Guid?)null;
        VirtualMachine? vm = null;
        if (hyperVId is not null)
        {
            vm = await _db.VirtualMachines.FirstOrDefaultAsync(v => v.HostId == host.Id && v.HyperVId == hyperVId, ct);
            // Ordinal comparison, so a change in letter case alone also counts as a rename.
            if (vm is not null && !string.Equals(vm.VmName, name, StringComparison.Ordinal))
            {
                // One row per VM, not one per name: rename in place so the booking (owner, Duration,
                // description, history, protection) stays with it. If another row already holds the new
                // name, fall back to the name match; the merge pass collapses the leftover row.
                if (await _db.VirtualMachines.AnyAsync(v =>
                        v.HostId == host.Id && v.VmName == name && v.Id != vm.Id, ct))
                    vm = null;
                else
                {
                    // Logged before the assignment so the entry still shows the old name.
                    VmLog.Add(_db, vm, "portal", "Renamed", $"Renamed in Hyper-V: {vm.VmName} -> {name}.");
                    vm.VmName = name;
                }
            }
        }

        // If there is no Hyper-V Id match, or the new name was taken, the row is found by host and
        // name.
        vm ??= await _db.VirtualMachines.FirstOrDefaultAsync(v => v.HostId == host.Id && v.VmName == name, ct);

        // Captured before this inventory leaks into the row — lets one log line per change say exactly
        // what moved.
        var before = vm is null ? null : VmSnapshot.Of(vm);

        var existing = vm is not null && vm.Id != 0;
        // A pending SetNotes job means a Notes change in this inventory may be the portal's own
        // write arriving back.
        var hadOurNotes = existing && pendingNotes.Contains(vm!.Id);

        if (vm is null)
        {
            // ComputerName starts as the VM name, cut to 64 characters.
            vm = new VirtualMachine
            {
                HostId = host.Id,
                VmName = name,
                ComputerName = name.Length <= 64 ? name : name[..64],
                CreatedAtUtc = DateTime.UtcNow,
            };
            _db.VirtualMachines.Add(vm);
            // Queued for the "Discovered" history entry written after the save in InventoryAsync.
            _discovered.Add((vm, Str(item, "createdBy")));
        }

        // The "creationTime" field is tried first, then "creationTimeUtc".
        var created = Instant(item, "creationTime") ?? Instant(item, "creationTimeUtc");
        if (created is { } createdAt)
        {
            // A new row takes the reported creation time; later sightings may only pull it earlier.
            if (vm.Id == 0 || createdAt < vm.CreatedAtUtc)
                vm.CreatedAtUtc = createdAt;
        }

        vm.MissingFromHost = false;
        vm.LastSeenUtc = DateTime.UtcNow;
        var status = MapState(Str(item, "state"));
        // A removed or Missing row that shows up again is brought back through the lifecycle, not
        // by overwriting Status.
        if (vm.IsRemoved || string.Equals(vm.Status, "Missing", StringComparison.OrdinalIgnoreCase))
            _lifecycle.Resurrect(vm, status);
        else if (vm.IsDecom)
        {
            // A decom row whose Duration is today or later has been extended, so decom is cleared.
            // Only a row no longer in decom takes the reported state.
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (vm.ExpirationDate is { } de && de >= today)
                _lifecycle.ClearDecom(vm, "portal");
            if (!vm.IsDecom)
                vm.Status = status;
        }
        else
            vm.Status = status;

        // Boot time is kept only for running VMs; any other state clears it.
        vm.BootTimeUtc = string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase)
            ? BootFrom(item)
            : null;

        // A report without a Hyper-V Id keeps the stored one.
        if (hyperVId is not null)
            vm.HyperVId = hyperVId;

        // Hardware fields are overwritten on every pass; a value absent from the report becomes
        // null.
        vm.Generation = Num(item, "generation");
        vm.ProcessorCount = Num(item, "processorCount");
        vm.MemoryStartupMb = Num(item, "memoryStartupMb");
        vm.MemoryAssignedMb = Num(item, "memoryAssignedMb");
        vm.DynamicMemory = Flag(item, "dynamicMemory");
        vm.ConfigurationLocation = Str(item, "configurationLocation");
        vm.SnapshotFileLocation = Str(item, "snapshotFileLocation");
        vm.AutomaticStartAction = Str(item, "automaticStartAction");
        vm.AutomaticStopAction = Str(item, "automaticStopAction");
        vm.IpAddress = Str(item, "ipAddress");

        // When the property is absent, d and n stay default elements, which DiskPaths and FirstIp
        // treat as empty.
        var disks = item.TryGetProperty("disks", out var d) ? d.GetRawText() : "[]";
        var nics = item.TryGetProperty("nics", out var n) ? n.GetRawText() : "[]";
        vm.DisksJson = disks;
        vm.NicsJson = nics;

        // A reported ipAddress wins; otherwise the first address found on any NIC is used.
        if (string.IsNullOrWhiteSpace(vm.IpAddress))
            vm.IpAddress = FirstIp(n);

        // Skip while a SetNotes job for this VM is still pending.
        if (vm.Id == 0 || !pendingNotes.Contains(vm.Id))
        {
            vm.Notes = Str(item, "notes");
            var parsed = VmNotes.Parse(vm.Notes);
            var defaultedDuration = false;
            // Without a Duration in Notes, the row's existing ExpirationDate is stamped back in.
            // Failing that, a default is counted from the creation time.
            if (parsed.Duration is null && _settings.Current.AutoFillDurationEnabled)
            {
                var existingDuration = vm.ExpirationDate;
                var fallback = existingDuration ?? VmNotes.DefaultDurationFrom(created ?? vm.CreatedAtUtc, _settings.Current.DefaultDurationMonthsSafe);
                vm.Notes = VmNotes.WithDuration(vm.Notes, fallback);
                parsed = VmNotes.Parse(vm.Notes);
                // Only a newly invented Duration needs writing back to the VM; re-stamping a known
                // date does not queue a job here.
                if (existingDuration is null)
                    defaultedDuration = true;
            }
            if (!VmNotes.IsValidOwner(parsed.OwnerEmail) && _settings.Current.AutoFillOwnerEnabled)
            {
                var user = Str(item, "createdBy") ?? Str(item, "diskCreatedBy");
                if (!string.IsNullOrWhiteSpace(user))
                {
                    var opts = _settings.Current;
                    string? mail = null;
                    // A lab-domain account whose lookup fails leaves mail null, so no owner is
                    // filled in. A lookup that succeeds with an empty address falls back to the
                    // trimmed account name.
                    if (WindowsAccess.IsLabDomainAccount(opts, user))
                    {
                        if (WindowsAccess.TryLookupMail(opts, user, out var m))
                            mail = string.IsNullOrWhiteSpace(m) ? user.Trim() : m;
                    }
                    else
                    {
                        // Only lab-domain accounts are looked up in the directory; others are used as given.
                        mail = user.Trim();
                    }
                    // The flag is reused so a filled-in owner is also written back to the VM.
                    if (mail is not null && mail != parsed.OwnerEmail)
                    {
                        vm.Notes = VmNotes.WithOwner(vm.Notes, mail);
                        parsed = VmNotes.Parse(vm.Notes);
                        defaultedDuration = true;
                    }
                }
            }
            if (defaultedDuration)
                defaultNotesWrite.Add(vm);
            // The row's fields always follow the parsed Notes, so with autofill off a Notes
            // without a Duration clears ExpirationDate.
            vm.OwnerEmail = parsed.OwnerEmail;
            vm.ExpirationDate = parsed.Duration;
            vm.Description = parsed.Description;
            vm.NotesValid = parsed.IsValid;
            if (!parsed.IsValid)
                vm.LastError = parsed.Error;
            else if (vm.LastError is not null && vm.LastError.StartsWith("Notes template", StringComparison.OrdinalIgnoreCase))
                vm.LastError = null;
        }

        // Path compliance: config and disks should live under the host's default paths.
        vm.ConfigInDefault = StoragePaths.IsUnder(defaultVm, vm.ConfigurationLocation);
        // Disk paths come from the raw disks element.
        var disksList = DiskPaths(d);
        // A VM without disk paths counts as compliant.
        vm.DisksInDefault = disksList.Count == 0 || disksList.All(p => StoragePaths.IsUnder(defaultVhd, p));
        var pathIssues = new List<string>();
        if (!vm.ConfigInDefault)
            pathIssues.Add($"Config is outside default ({defaultVm}): {vm.ConfigurationLocation}");
        if (!vm.DisksInDefault)
            pathIssues.Add($"Disk(s) outside default ({defaultVhd}): {string.Join("; ", disksList.Where(p => !StoragePaths.IsUnder(defaultVhd, p)))}");
        // Both issues are joined with " | "; the warning is null when there are none.
        vm.PathWarning = pathIssues.Count == 0 ? null : string.Join(" | ", pathIssues);

        if (before is not null)
            LogHyperVChanges(host, vm, before, Str(item, "notes"), hadOurNotes);
    }

    /// <summary>
    /// Notes that differ only in CRLF versus LF or in outer whitespace normalise to the same
    /// string.
    /// </summary>
    private static string NormalizeNotes(string? notes) =>
        (notes ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Known states map case-insensitively to one spelling; any other state, e.g. "Starting", is
    /// stored as reported, and a blank one becomes "Other".
    /// </summary>
    private static string MapState(string? state)
    {
        if (string.IsNullOrWhiteSpace(state))
            return "Other";

        return state.ToLowerInvariant() switch
        {
            "running" => "Running",
            "off" => "Off",
            "saved" => "Saved",
            "paused" => "Paused",
            "missing" => "Missing",
            _ => state,
        };
    }

    /// <summary>
    /// Accepts an array of disks or a single disk object; entries without a path are ignored.
    /// </summary>
    private static List<string> DiskPaths(JsonElement disks)
    {
        var list = new List<string>();
        if (disks.ValueKind != JsonValueKind.Array && disks.ValueKind != JsonValueKind.Object) return list;
        foreach (var item in EnumerateArrayOrSingle(disks))
        {
            var path = Str(item, "path");
            if (!string.IsNullOrWhiteSpace(path)) list.Add(path);
        }
        return list;
    }

    /// <summary>
    /// Returns the first non-blank address, taking NICs in order and addresses in order within each
    /// NIC.
    /// </summary>
    private static string? FirstIp(JsonElement nics)
    {
        if (nics.ValueKind != JsonValueKind.Array && nics.ValueKind != JsonValueKind.Object) return null;
        foreach (var item in EnumerateArrayOrSingle(nics))
        {
            if (!item.TryGetProperty("ipAddresses", out var ips)) continue;
            foreach (var ip in EnumerateArrayOrSingle(ips))
            {
                var s = ip.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }
        return null;
    }

    /// <summary>Finds a host by NetBIOS name or FQDN.</summary>
    public async Task<Host?> FindHostAsync(string hostname, CancellationToken ct)
    {
        // A name that is blank after trimming matches no host.
        var incoming = hostname.Trim();
        if (incoming.Length == 0)
            return null;

        // Tiny table; the name comparison runs in memory.
        var hosts = await _db.Hosts.ToListAsync(ct);
        // The first host in table order whose name matches in full or by first label, so NetBIOS
        // and FQDN callers find the same row.
        return hosts.FirstOrDefault(h => SameHost(h.Hostname, incoming));
    }

    private async Task<Job> RequireJob(int jobId, string hostname, CancellationToken ct)
    {
        // Host is included because SameHost needs its name and CompleteAsync uses it for the
        // notification label.
        var job = await _db.Jobs.Include(j => j.Host).FirstOrDefaultAsync(j => j.Id == jobId, ct)
                  ?? throw new InvalidOperationException("Job not found.");
        // Throwing here stops a host from reporting on another host's jobs.
        if (!SameHost(job.Host!.Hostname, hostname))
            throw new UnauthorizedAccessException("Job does not belong to this host.");
        return job;
    }

    /// <summary>
    /// The payload is parsed into a JsonElement so it serialises as nested JSON instead of a quoted
    /// string; a blank payload becomes null.
    /// </summary>
    private static object ToAgentJob(Job job) => new
    {
        id = job.Id,
        type = job.Type,
        status = job.Status,
        payload = string.IsNullOrWhiteSpace(job.PayloadJson) ? null : (object)JsonSerializer.Deserialize<JsonElement>(job.PayloadJson!),
    };

    /// <summary>
    /// Accepts a files array or a single file object; true as soon as any entry has a truthy
    /// "exists".
    /// </summary>
    private static bool AnyFileExists(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("files", out var files)) return false;
        foreach (var f in EnumerateArrayOrSingle(files))
        {
            if (Truthy(f, "exists")) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts true, whole non-zero numbers, and the strings "true", "1" and "yes" in any case.
    /// Fractional numbers such as 1.5 fail TryGetInt64 and count as false.
    /// </summary>
    private static bool Truthy(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p)) return false;
        if (p.ValueKind == JsonValueKind.True) return true;
        if (p.ValueKind == JsonValueKind.False) return false;
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var n)) return n != 0;
        if (p.ValueKind == JsonValueKind.String)
        {
            var s = p.GetString();
            return bool.TryParse(s, out var b) ? b
                : string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s, "yes", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>Reads a string-valued JSON property; any other kind yields null.</summary>
    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p)) return null;
        return p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    }

    /// <summary>
    /// Tries int32, then int64 within int range, then a double rounded to nearest-even. So 2.5
    /// becomes 2, 3e9 becomes null, and the string "12" becomes 12.
    /// </summary>
    private static int? Num(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.Number)
        {
            if (p.TryGetInt32(out var i32))
                return i32;

            if (p.TryGetInt64(out var i64) && i64 is >= int.MinValue and <= int.MaxValue)
                return (int)i64;

            if (p.TryGetDouble(out var dbl) && !double.IsNaN(dbl) && dbl is >= int.MinValue and <= int.MaxValue)
                return (int)Math.Round(dbl);
        }
        if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>Reads a 64-bit integer given as a number or a numeric string.</summary>
    private static long? LongNum(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.Number)
        {
            if (p.TryGetInt64(out var i64)) return i64;
            if (p.TryGetDouble(out var dbl) && !double.IsNaN(dbl) && dbl >= 0 && dbl < long.MaxValue)
                return (long)Math.Round(dbl);
        }
        if (p.ValueKind == JsonValueKind.String && long.TryParse(p.GetString(), out var s)) return s;
        return null;
    }

    /// <summary>Parses ISO string (UTC) or Unix seconds (agent sends creationTimeUtc).</summary>
    private static DateTime? Instant(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var p)) return null;
        if (p.ValueKind == JsonValueKind.String)
        {
            var raw = p.GetString();
            // A string without zone information is taken as UTC; one with an offset or local kind
            // is converted to UTC.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                return dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
        }
        // Only whole seconds inside the open range are accepted; a millisecond timestamp such as
        // 1.7e12 is above the upper bound and yields null.
        if (p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var sec)
            && sec is > 1000000000 and < 4000000000)
            return DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime;
        return null;
    }

    /// <summary>
    /// Explicit boot times win. Otherwise a positive uptime under 315,360,000 seconds (3650 days)
    /// is subtracted from now, e.g. 3600 gives one hour ago.
    /// </summary>
    private static DateTime? BootFrom(JsonElement el)
        => Instant(el, "bootTimeUtc") ?? Instant(el, "lastBootUtc")
           ?? (LongNum(el, "uptimeSeconds") is { } up && up > 0 && up < 315_360_000
               ? DateTime.UtcNow.AddSeconds(-up)
               : null);

    /// <summary>
    /// Lets callers treat a single object like a one-item array; every other kind yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateArrayOrSingle(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
                yield return item;
        }
        else if (el.ValueKind == JsonValueKind.Object)
        {
            yield return el;
        }
    }

    /// <summary>
    /// Only a JSON true counts; unlike Truthy, strings and numbers are false.
    /// </summary>
    private static bool Flag(JsonElement el, string name)
    {
        return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    }

    /// <summary>Switch part of a snapshot NIC entry ("switch / mac").</summary>
    internal static string SwitchOf(string nic) =>
        nic[..Math.Max(0, nic.LastIndexOf(" / ", StringComparison.Ordinal))];

    /// <summary>Before-image of a VM row, used to describe what an inventory changed.</summary>
    private sealed record VmSnapshot(
        string Status,
        string? Notes,
        string? Owner,
        DateOnly? Duration,
        string? Description,
        int? Cpu,
        int? MemoryMb,
        bool DynamicMemory,
        IReadOnlyList<string> Disks,
        IReadOnlyList<string> Nics,
        string? StartAction,
        string? StopAction)
    {
        /// <summary>
        /// Disks reduce to their paths and NICs to "switch / mac" strings, with "(no switch)" when
        /// the switch name is missing.
        /// </summary>
        public static VmSnapshot Of(VirtualMachine v) => new(
            v.Status,
            v.Notes,
            v.OwnerEmail,
            v.ExpirationDate,
            v.Description,
            v.ProcessorCount,
            v.MemoryStartupMb,
            v.DynamicMemory,
            JsonList(v.DisksJson, el => Str(el, "path")),
            JsonList(v.NicsJson, el => (Str(el, "switchName") ?? "(no switch)") + " / " + Str(el, "mac")),
            v.AutomaticStartAction,
            v.AutomaticStopAction);

        /// <summary>
        /// Unparseable JSON gives an empty list instead of failing the inventory.
        /// </summary>
        private static List<string> JsonList(string? json, Func<JsonElement, string?> pick)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            try
            {
                using var doc = JsonDocument.Parse(json);
                foreach (var item in EnumerateArrayOrSingle(doc.RootElement))
                {
                    var s = pick(item);
                    if (!string.IsNullOrEmpty(s)) list.Add(s);
                }
            }
            catch
            {
                // leave empty
            }

            // Sorting makes the lists independent of the order the agent reports them in, so a
            // reorder alone does not look like a change.
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }
    }
}
