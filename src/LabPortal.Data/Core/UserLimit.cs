namespace LabPortal.Core;

/// <summary>Per-user VM quota.</summary>
public class UserLimit
{
    public string SamAccountName { get; set; } = "";
}
