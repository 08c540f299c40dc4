namespace LabPortal.Core;

/// <summary>A golden image, keyed by its unique code.</summary>
public class GoldenImage
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
}
