using System.Text.Json;

namespace LabPortal.Core;

/// <summary>The disks recorded for a VM (VirtualMachine.DisksJson).</summary>
public static class VmDisks
{
    private static readonly string[] DiskExtensions = [".vhdx", ".vhd", ".avhdx", ".avhd"];

    /// <summary>The non-blank "path" of every recorded disk.</summary>
    public static List<string> Paths(string? disksJson)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(disksJson)) return list;
        try
        {
            using var doc = JsonDocument.Parse(disksJson);
            var root = doc.RootElement;
            var items = root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : [root];
            foreach (var d in items)
            {
                if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("path", out var p)
                    && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
                    list.Add(p.GetString()!);
            }
        }
        catch (JsonException)
        {
        }
        return list;
    }

    /// <summary>A virtual hard disk file (VHD/VHDX or a checkpoint of one), not an ISO or other media.</summary>
    public static bool IsDiskFile(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && DiskExtensions.Contains(Path.GetExtension(path.Trim()), StringComparer.OrdinalIgnoreCase);
}
