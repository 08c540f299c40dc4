namespace LabPortal.Web.Services;

/// <summary>
/// Converts stored UTC instants to the zone for display and form round-trip.
/// Default: Central European Standard Time. Configured from the settings on every load and save.
/// </summary>
public static class PortalTime
{
    public const string DefaultZoneId = "Central European Standard Time";

    public static TimeZoneInfo Zone => _zone;

    public static void Configure(string? zoneId)
        => _zone = Resolve(zoneId);

    public static TimeZoneInfo? TryFind(string? zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId)) return null;
        try { return TimeZoneInfo.FindSystemTimeZoneById(zoneId.Trim()); }
        catch { return null; }
    }

    /// <summary>
    /// The chain is the given id, then the default id, then the server's local zone, so it always
    /// yields a zone.
    /// </summary>
    private static TimeZoneInfo Resolve(string? zoneId)
        => TryFind(zoneId)
            ?? TryFind(DefaultZoneId)
            ?? TimeZoneInfo.Local;

    public static DateTime ToPortalTime(this DateTime value)
    {
        // Unspecified kind is treated as already UTC. Local values are converted first.
        var utc = value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utc, _zone);
    }

    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _zone);

    /// <summary>
    /// Set when the type loads, so Zone works before Configure is called.
    /// </summary>
    private static TimeZoneInfo _zone = Resolve(DefaultZoneId);
}
