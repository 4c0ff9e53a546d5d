namespace WorkerService.Data.Entities;

/// <summary>
/// A task's recording session: the recorder's session and, once created, the server's.
/// </summary>
public class TaskSession
{
    public int Id { get; set; }
    public int TaskId { get; set; }
    public int RecorderSessionId { get; set; }
    public long? ServerSessionId { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int? TotalDurationSeconds { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
