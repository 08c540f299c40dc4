namespace LabPortal.Core;

/// <summary>One volume of a host, as HostDisks reads it from an inventory.</summary>
public sealed record HostVolume(string Name, string Label, double FreeGb, double SizeGb);
