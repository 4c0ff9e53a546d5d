/*
 * Models the events raised during a recording session as records nested inside one abstract base
 * record. Each nested record passes its own fixed camelCase EventType string and its SessionId to
 * the base, along with DateTime.UtcNow read when the event is constructed. Consumers can match on
 * the nested type or read EventType, and the two always agree. Because Timestamp is a record
 * member, it takes part in equality, so two events with identical data created at different
 * moments are not equal.
 */
using RecorderLib.Recording;

namespace RecorderLib.Events;

/// <summary>
/// Base class for every event emitted during a recording session.
/// Use C# switch expressions with pattern matching to handle events safely.
/// </summary>
public abstract record RecorderEvent(string EventType, int SessionId, DateTime Timestamp)
{
    /// <summary>
    /// The session lifecycle events carry only the session id; their meaning lies entirely in the
    /// type and its EventType string.
    /// </summary>
    public record SessionStarted(int SessionId)
        : RecorderEvent("sessionStarted", SessionId, DateTime.UtcNow);

    public record SessionPaused(int SessionId)
        : RecorderEvent("sessionPaused", SessionId, DateTime.UtcNow);

    public record SessionResumed(int SessionId)
        : RecorderEvent("sessionResumed", SessionId, DateTime.UtcNow);

    public record SessionStopped(int SessionId)
        : RecorderEvent("sessionStopped", SessionId, DateTime.UtcNow);

    /// <summary>
    /// Reason holds the failure text for the whole session, unlike SourceRecordingFailed, which
    /// names the single source that failed.
    /// </summary>
    public record SessionFailed(int SessionId, string Reason)
        : RecorderEvent("sessionFailed", SessionId, DateTime.UtcNow);

    public record SourceRecordingFailed(int SessionId, int SourceRecordingId, string SourceName)
        : RecorderEvent("sourceRecordingFailed", SessionId, DateTime.UtcNow);

    /// <summary>
    /// Unlike ChunkProcessingStarted, this carries the chunk's ChunkFiles; ChunkProcessed carries
    /// ChunkFiles again without Sequence or SourceType.
    /// </summary>
    public record ChunkReady(int SessionId, int ChunkId, int Sequence, string SourceType, ChunkFiles Files)
        : RecorderEvent("chunkReady", SessionId, DateTime.UtcNow);

    public record ChunkProcessingStarted(
        int SessionId, int ChunkId, int Sequence, string SourceType)
        : RecorderEvent("chunkProcessingStarted", SessionId, DateTime.UtcNow);

    public record ChunkProcessed(int SessionId, int ChunkId, ChunkFiles Files)
        : RecorderEvent("chunkProcessed", SessionId, DateTime.UtcNow);

    public record ChunkProcessingFailed(int SessionId, int ChunkId, string Reason)
        : RecorderEvent("chunkProcessingFailed", SessionId, DateTime.UtcNow);

    public record SessionPostProcessingStarted(int SessionId)
        : RecorderEvent("sessionPostProcessingStarted", SessionId, DateTime.UtcNow);

    public record SessionPostProcessingCompleted(int SessionId)
        : RecorderEvent("sessionPostProcessingCompleted", SessionId, DateTime.UtcNow);

    public record SessionPostProcessingFailed(int SessionId, string Reason)
        : RecorderEvent("sessionPostProcessingFailed", SessionId, DateTime.UtcNow);

    /// <summary>
    /// Merge success reports both the normal and the sped-up output path, and the audio merge below
    /// does the same.
    /// </summary>
    public record ChunkMerged(int SessionId, int ChunkId, string MergedPath, string MergedSpeedupPath)
        : RecorderEvent("chunkMerged", SessionId, DateTime.UtcNow);

    public record ChunkMergeFailed(int SessionId, int ChunkId, string Reason)
        : RecorderEvent("chunkMergeFailed", SessionId, DateTime.UtcNow);

    public record ChunkAudioMerged(int SessionId, int ChunkId, string WithAudioPath, string WithAudioSpeedupPath)
        : RecorderEvent("chunkAudioMerged", SessionId, DateTime.UtcNow);

    public record ChunkAudioMergeFailed(int SessionId, int ChunkId, string Reason)
        : RecorderEvent("chunkAudioMergeFailed", SessionId, DateTime.UtcNow);

    public record StatusUpdate(int SessionId, RecordingStatus Status)
        : RecorderEvent("statusUpdate", SessionId, DateTime.UtcNow);

    /// <summary>
    /// ChunkId is nullable, so an error can be reported for the session as a whole with no chunk
    /// attached.
    /// </summary>
    public record Error(int SessionId, int? ChunkId, string ErrorMessage)
        : RecorderEvent("error", SessionId, DateTime.UtcNow);
}
