namespace LabPortal.Core;

/// <summary>A portal account; IsAdmin opens the admin pages when Windows auth is off.</summary>
public class PortalUser
{
    public string SamAccountName { get; set; } = "";
    public bool IsAdmin { get; set; }
}
