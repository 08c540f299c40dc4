namespace LabPortal.Core;

/// <summary>The settings row: a JSON payload laid over the configuration file.</summary>
public class PortalSettings
{
    public int Id { get; set; }
    public string Payload { get; set; } = "{}";
    public DateTime UpdatedUtc { get; set; }
    public string? UpdatedBy { get; set; }
}
