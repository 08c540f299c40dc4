namespace LabPortal.Core;

/// <summary>The values of Job.Status.</summary>
public static class JobStatus
{
    public const string Queued = "Queued";
    public const string Failed = "Failed";
}
