namespace LabPortal.Core;

/// <summary>Path rules for where a VM's files should live.</summary>
public static class StoragePaths
{
    /// <summary>True when path is root or lies below it; letter case is ignored, \ and / are alike.</summary>
    public static bool IsUnder(string? root, string? path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
        var r = Normalize(root);
        var p = Normalize(path);
        return string.Equals(p, r, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string path) => path.Trim().Replace('/', '\\').TrimEnd('\\');
}
