namespace WorkerService.Data.Entities;

/// <summary>
/// Upload state of one recorder chunk. UploadStatus is "pending", "uploaded" or "failed";
/// MergeStatus is null until a merge is reported, then "pending", "uploaded" or "failed".
/// </summary>
public class ChunkUpload
{
    public int Id { get; set; }
    public int TaskSessionId { get; set; }
    public int RecorderChunkId { get; set; }
    public string UploadStatus { get; set; } = "pending";
    public string? UploadError { get; set; }
    public long? ServerChunkId { get; set; }
    public string? MergeStatus { get; set; }
    public int MergeRetryCount { get; set; }
    public string? MergeErrorMessage { get; set; }
}
