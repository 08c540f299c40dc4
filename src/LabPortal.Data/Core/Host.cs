namespace LabPortal.Core;

/// <summary>A Hyper-V host the agent reports from.</summary>
public class Host
{
    public int Id { get; set; }
    public string Hostname { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Maintenance { get; set; }
    public string? SwitchName { get; set; }
    public string? VmRootPath { get; set; }
    public string? GoldenRootPath { get; set; }
    public string? DefaultVmPath { get; set; }
    public string? DefaultVhdPath { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public DateTime? BootTimeUtc { get; set; }
    public int? FreeMemoryMb { get; set; }
    public string? VolumesJson { get; set; }
    public string? DiskWarning { get; set; }
    public DateTime? DiskAlertSentUtc { get; set; }
    public string? DiskAlertSignature { get; set; }

    /// <summary>The volumes of the last inventory, read from VolumesJson.</summary>
    public IReadOnlyList<HostVolume> Volumes => HostDisks.Parse(VolumesJson);

    /// <summary>True while the last inventory left a low-disk warning.</summary>
    public bool HasDiskAlert => !string.IsNullOrWhiteSpace(DiskWarning);
}
