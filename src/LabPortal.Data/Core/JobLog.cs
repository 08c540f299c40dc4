namespace LabPortal.Core;

/// <summary>One line the agent (or the portal) wrote about a job.</summary>
public class JobLog
{
    public int Id { get; set; }
    public int JobId { get; set; }
    public Job? Job { get; set; }
    public string Level { get; set; } = "INFO";
    public string Message { get; set; } = "";
}
