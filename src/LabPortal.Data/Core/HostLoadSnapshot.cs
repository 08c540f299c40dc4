namespace LabPortal.Core;

/// <summary>The load overview across all hosts, as the calling host sees it (answered as JSON).</summary>
public sealed class HostLoadSnapshot
{
    public DateTime GeneratedUtc { get; init; }
    public string CurrentHost { get; init; } = "";
    public List<HostEntry> Hosts { get; init; } = new();

    public sealed record HostEntry(
        string Hostname, bool IsCurrent, bool Fresh, DateTime? LastHeartbeatUtc, bool Enabled, bool Maintenance,
        int Vms, int Running, int? FreeMemoryMb, List<VolumeEntry> Volumes);

    public sealed record VolumeEntry(string Name, double FreeGb, double SizeGb, bool Low, bool RoomForVm);
}
