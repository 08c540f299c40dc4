namespace LabPortal.Core;

/// <summary>The values of VirtualMachine.Status.</summary>
public static class VmStatus
{
    public const string Running = "Running";
    public const string Off = "Off";
    public const string Saved = "Saved";
    public const string Paused = "Paused";
    public const string Missing = "Missing";
    public const string Decom = "Decom";
    public const string Removed = "Removed";
}
