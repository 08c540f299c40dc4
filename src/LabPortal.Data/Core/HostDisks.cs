using System.Text.Json;

namespace LabPortal.Core;

/// <summary>
/// The host volumes an inventory reports ("volumes": name or wmiPath, label, freeGb/freeGB,
/// sizeGb/totalGB) and the normalised form kept in Host.VolumesJson.
/// </summary>
public static class HostDisks
{
    public static IReadOnlyList<HostVolume> Parse(string? json)
    {
        var list = new List<HostVolume>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : [root];
            foreach (var v in items.Where(v => v.ValueKind == JsonValueKind.Object))
            {
                var name = Text(v, "name") ?? Text(v, "wmiPath");
                var free = Number(v, "freeGb");
                var size = Number(v, "sizeGb") ?? Number(v, "totalGb");
                if (string.IsNullOrWhiteSpace(name) || free is null) continue;
                list.Add(new HostVolume(name.Trim(), Text(v, "label") ?? "", free.Value, size ?? 0));
            }
        }
        catch (JsonException)
        {
        }
        return list;
    }

    public static string ToJson(IEnumerable<HostVolume> volumes)
        => JsonSerializer.Serialize(volumes.Select(v => new { name = v.Name, label = v.Label, freeGb = v.FreeGb, sizeGb = v.SizeGb }));

    /// <summary>Volumes with less free space than the threshold.</summary>
    public static IReadOnlyList<HostVolume> Low(IEnumerable<HostVolume> volumes, double thresholdGb)
        => volumes.Where(v => v.FreeGb < thresholdGb).ToList();

    /// <summary>The volume names joined by '|', sorted, so the same set gives the same text.</summary>
    public static string Signature(IEnumerable<HostVolume> volumes)
        => string.Join("|", volumes.Select(v => v.Name).Order(StringComparer.OrdinalIgnoreCase));

    private static JsonElement? Property(JsonElement el, string name)
    {
        foreach (var p in el.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    private static string? Text(JsonElement el, string name)
        => Property(el, name) is { ValueKind: JsonValueKind.String } p ? p.GetString() : null;

    private static double? Number(JsonElement el, string name) => Property(el, name) switch
    {
        { ValueKind: JsonValueKind.Number } p => p.GetDouble(),
        { ValueKind: JsonValueKind.String } p when double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };
}
