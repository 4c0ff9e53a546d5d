namespace RecorderLib.Events;

/// <summary>
/// The files of one chunk; a member is null when that file was not produced or not kept.
/// </summary>
public record ChunkFiles(
    string? OriginalPath,
    string? ProcessedPath,
    string? Proc1FpsPath,
    string? Speedup32xPath,
    string? ThumbnailPath,
    string? WaveformPath,
    string? Speedup32xAudioPath);
