namespace LabPortal.Core;

/// <summary>A VM as the host agent reports it, with the portal's own booking (Notes) and lifecycle state.</summary>
public class VirtualMachine
{
    public int Id { get; set; }
    public int HostId { get; set; }
    public Host? Host { get; set; }
    public int? RequestId { get; set; }
    public Request? Request { get; set; }
    public List<Job> Jobs { get; set; } = new();

    public string VmName { get; set; } = "";
    public string? ComputerName { get; set; }
    public Guid? HyperVId { get; set; }
    public string Status { get; set; } = "Other";
    public string? IpAddress { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateOnly? ExpirationDate { get; set; }
    public string? LastError { get; set; }
    public bool DeletionProtected { get; set; }

    public string? Notes { get; set; }
    public string? OwnerEmail { get; set; }
    public string? Description { get; set; }
    public bool NotesValid { get; set; }

    public int? Generation { get; set; }
    public int? ProcessorCount { get; set; }
    public int? MemoryStartupMb { get; set; }
    public int? MemoryAssignedMb { get; set; }
    public bool DynamicMemory { get; set; }
    public string? ConfigurationLocation { get; set; }
    public string? SnapshotFileLocation { get; set; }
    public string? DisksJson { get; set; }
    public string? NicsJson { get; set; }
    public string? AutomaticStartAction { get; set; }
    public string? AutomaticStopAction { get; set; }
    public bool ConfigInDefault { get; set; } = true;
    public bool DisksInDefault { get; set; } = true;
    public string? PathWarning { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? BootTimeUtc { get; set; }

    public bool MissingFromHost { get; set; }
    public DateTime? MissingSinceUtc { get; set; }
    public DateTime? DecomAtUtc { get; set; }
    public DateTime? RemovedAtUtc { get; set; }
    public string? RemovedReason { get; set; }
    public bool? DiskPresent { get; set; }
    public string? TrashJson { get; set; }
    public DateTime? TrashedAtUtc { get; set; }
    public DateTime? TrashPurgedAtUtc { get; set; }

    public DateTime? ExpiryNoticeSentUtc { get; set; }
    public DateOnly? ExpiryNoticeForDate { get; set; }

    public bool IsDecom => string.Equals(Status, VmStatus.Decom, StringComparison.OrdinalIgnoreCase);
    public bool IsRemoved => string.Equals(Status, VmStatus.Removed, StringComparison.OrdinalIgnoreCase);
    /// <summary>Disks moved to the host trash and not purged yet.</summary>
    public bool InTrash => TrashedAtUtc != null && TrashPurgedAtUtc == null && !string.IsNullOrWhiteSpace(TrashJson);
    public bool HasPathWarning => !string.IsNullOrWhiteSpace(PathWarning);
    public bool HasNotesWarning => !NotesValid;
    public bool IsExpired => ExpirationDate is { } d && d < DateOnly.FromDateTime(DateTime.UtcNow);
    /// <summary>Days from today (UTC) to the Duration; negative once it passed, null without one.</summary>
    public int? DaysUntilExpiry => ExpirationDate is { } d ? d.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber : null;
    /// <summary>The guest's computer name carries a DNS domain.</summary>
    public bool DomainJoined => ComputerName?.Contains('.') == true;
}
