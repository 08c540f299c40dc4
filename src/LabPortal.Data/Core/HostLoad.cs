namespace LabPortal.Core;

/// <summary>Builds the HostLoadSnapshot that /api/host/load and /inventory answer.</summary>
public static class HostLoad
{
    public static HostLoadSnapshot Build(IEnumerable<Host> hosts, IEnumerable<VirtualMachine> vms, string currentHostname,
        DateTime nowUtc, double warnGb, TimeSpan stale, double minVmDiskFreeGb)
    {
        var live = vms.Where(v => !v.IsRemoved && !v.MissingFromHost).ToList();
        return new HostLoadSnapshot
        {
            GeneratedUtc = nowUtc,
            CurrentHost = currentHostname,
            Hosts = hosts.Select(h => new HostLoadSnapshot.HostEntry(
                h.Hostname,
                IsCurrent(h.Hostname, currentHostname),
                h.LastHeartbeatUtc is { } hb && nowUtc - hb <= stale,
                h.LastHeartbeatUtc,
                h.Enabled,
                h.Maintenance,
                live.Count(v => v.HostId == h.Id),
                live.Count(v => v.HostId == h.Id && v.Status == VmStatus.Running),
                h.FreeMemoryMb,
                h.Volumes.Select(v => new HostLoadSnapshot.VolumeEntry(v.Name, v.FreeGb, v.SizeGb,
                    v.FreeGb < warnGb, v.FreeGb >= minVmDiskFreeGb)).ToList())).ToList(),
        };
    }

    /// <summary>NetBIOS name or FQDN of the same machine.</summary>
    private static bool IsCurrent(string stored, string incoming)
        => !string.IsNullOrWhiteSpace(stored) && !string.IsNullOrWhiteSpace(incoming)
           && string.Equals(stored.Trim().Split('.')[0], incoming.Trim().Split('.')[0], StringComparison.OrdinalIgnoreCase);
}
