/*
 * Plain data record of one task recording session: local ids, an optional server session id,
 * optional start and end times, a status that starts as "pending", and chunk and merge upload
 * counters.
 */
namespace WorkerService.Services;

public class TaskSessionDto {
	public int Id { get; set; }
	public int TaskId { get; set; }
	public int RecorderSessionId { get; set; }
	public long? ServerSessionId { get; set; }
	public DateTime? StartedAt { get; set; }
	public DateTime? EndedAt { get; set; }
	public int? TotalDurationSeconds { get; set; }
	public DateTime CreatedAt { get; set; }
	public string Status { get; set; } = "pending";
	public int ChunkUploadCount { get; set; }
	public int ChunksUploaded { get; set; }
	public int ChunksSkipped { get; set; }
	public int MergesTotal { get; set; }
	public int MergesUploaded { get; set; }
	public int MergesFailed { get; set; }
}
