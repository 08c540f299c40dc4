namespace LabPortal.Core;

/// <summary>Account name rules.</summary>
public static class VmNaming
{
    /// <summary>The account part of DOMAIN\user or user@domain, trimmed.</summary>
    public static string SamPart(string name)
    {
        var s = name.Trim();
        var slash = s.LastIndexOf('\\');
        if (slash >= 0) s = s[(slash + 1)..];
        var at = s.IndexOf('@');
        return (at >= 0 ? s[..at] : s).Trim();
    }
}
