namespace LabPortal.Core;

/// <summary>A host operation queued for the agent (see HostJob for the types, JobStatus for the states).</summary>
public class Job
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Status { get; set; } = JobStatus.Queued;
    public int HostId { get; set; }
    public Host? Host { get; set; }
    public int? RequestId { get; set; }
    public Request? Request { get; set; }
    public int? VirtualMachineId { get; set; }
    public VirtualMachine? VirtualMachine { get; set; }
    public string? PayloadJson { get; set; }
    public string? ResultJson { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public string? ClaimedBy { get; set; }
    public DateTime? ClaimedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int Attempts { get; set; }
    public List<JobLog> Logs { get; set; } = new();
}
