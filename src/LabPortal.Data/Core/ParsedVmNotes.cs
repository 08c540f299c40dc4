namespace LabPortal.Core;

/// <summary>What the Owner / Duration / Description lines of a VM's Hyper-V Notes say.</summary>
public sealed record ParsedVmNotes(DateOnly? Duration, string? OwnerEmail, string? Description, string? Error)
{
    /// <summary>All three lines are there and usable.</summary>
    public bool IsValid => Error is null;
}
