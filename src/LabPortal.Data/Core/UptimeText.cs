namespace LabPortal.Core;

/// <summary>Uptime as shown on the Dashboard and the Hosts page.</summary>
public static class UptimeText
{
    /// <summary>"3d 4h", "5h 12m" or "7m" since boot; a dash when the boot time is unknown.</summary>
    public static string Display(DateTime? bootUtc)
    {
        if (bootUtc is not { } boot) return "—";
        var up = DateTime.UtcNow - boot;
        if (up < TimeSpan.Zero) up = TimeSpan.Zero;
        return up.TotalDays >= 1 ? $"{(int)up.TotalDays}d {up.Hours}h"
            : up.TotalHours >= 1 ? $"{up.Hours}h {up.Minutes}m"
            : $"{up.Minutes}m";
    }
}
