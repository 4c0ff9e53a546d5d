using RecorderLib.Sources;

namespace RecorderLib.Recording;

/// <summary>
/// Locates the FFmpeg executable that the post-processing steps run.
/// </summary>
public class FfmpegHelper
{
    /// <summary>Full path from PATH, or the bare name when FFmpeg is not found there.</summary>
    public string FfmpegPath { get; } = ProcessHelper.FindFfmpegExecutable("ffmpeg") ?? "ffmpeg";
}

/// <summary>
/// Encoder settings for the post-processed video files. MaxBitrate is in kbit/s.
/// </summary>
public record PostProcessingConfig(string Codec, string Preset, int Crf, int MaxBitrate)
{
    public static PostProcessingConfig Default { get; } = new("libx264", "veryfast", 28, 2500);
}

public record ChunkProcessingJob(int ChunkId);

/// <summary>
/// Changes to one chunk's processing state; null and false members leave the stored values alone.
/// </summary>
public record ChunkProcessingUpdate(
    string? ProcessedPath = null,
    string? Proc1FpsPath = null,
    string? ThumbnailPath = null,
    string? Speedup32xPath = null,
    string? WaveformPath = null,
    string? Speedup32xAudioPath = null,
    double? Duration = null,
    long? ProcessedFileSize = null,
    bool MarkAsProcessed = false,
    bool ProcessingComplete = false,
    bool IncrementRetryCount = false,
    string? ErrorMessage = null);

/// <summary>
/// Snapshot of the recorder's state, sent with RecorderEvent.StatusUpdate.
/// </summary>
public record RecordingStatus(bool IsRecording, bool IsPaused, int? SessionId, DateTime? StartedAt, double TotalSeconds);
