namespace LabPortal.Core;

/// <summary>Counter for generated machine names.</summary>
public class NameSequence
{
    public int Id { get; set; }
    public int NextValue { get; set; }
}
