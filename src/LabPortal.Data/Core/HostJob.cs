namespace LabPortal.Core;

/// <summary>The job types the host agent runs.</summary>
public static class HostJob
{
    public const string Delete = "Delete";
    public const string ExpireShutdown = "ExpireShutdown";
    public const string CheckFiles = "CheckFiles";
    public const string TrashFiles = "TrashFiles";
    public const string Restore = "Restore";
    public const string PurgeTrash = "PurgeTrash";
}
