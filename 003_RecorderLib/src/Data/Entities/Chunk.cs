/*
 * Entity in the recorder database. ChunkService fills its paths and flags through partial updates,
 * and UploadManager reads it to choose which files to send.
 */
namespace RecorderLib.Data.Entities;

/// <summary>
/// One recorded file of a source recording and the files post-processing and merging made from it.
/// </summary>
public class Chunk
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    public Session? Session { get; set; }
    public int? SourceRecordingId { get; set; }
    public SourceRecording? SourceRecording { get; set; }
    public int Sequence { get; set; }
    public string? OriginalPath { get; set; }
    /// <summary>
    /// Set separately from ProcessingComplete, through MarkAsProcessed and ProcessingComplete in
    /// ChunkProcessingUpdate.
    /// </summary>
    public bool IsProcessed { get; set; }
    public string? ProcessedPath { get; set; }
    public string? Proc1FpsPath { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? Speedup32xPath { get; set; }
    public string? WaveformPath { get; set; }
    public string? Speedup32xAudioPath { get; set; }
    public double? Duration { get; set; }
    public long? ProcessedFileSize { get; set; }
    public bool ProcessingComplete { get; set; }
    /// <summary>
    /// Raised by one for each update that has IncrementRetryCount set.
    /// </summary>
    public int RetryCount { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Uploaded by the merge job against the chunk's server record.
    /// </summary>
    public string? MergedPath { get; set; }
    public string? MergedSpeedupPath { get; set; }
}
