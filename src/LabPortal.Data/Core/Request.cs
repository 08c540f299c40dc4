namespace LabPortal.Core;

/// <summary>A VM request, with the machine and the jobs it led to.</summary>
public class Request
{
    public int Id { get; set; }
    public Guid PublicId { get; set; } = Guid.NewGuid();
    public string? VmLabel { get; set; }
    public int? PresetId { get; set; }
    public Preset? Preset { get; set; }
    public VirtualMachine? VirtualMachine { get; set; }
    public List<Job> Jobs { get; set; } = new();
}
