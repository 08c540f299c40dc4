namespace LabPortal.Core;

/// <summary>A VM size preset a request refers to.</summary>
public class Preset
{
    public int Id { get; set; }
}
