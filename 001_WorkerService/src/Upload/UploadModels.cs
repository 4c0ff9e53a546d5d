/*
 * Data shapes for the upload flow. They cover progress statistics, overall and per session, and
 * the request and response bodies for creating and finishing a server session, uploading processed
 * record chunks and merged records, and uploading files. The types hold only properties and no
 * logic.
 */
using System.Text.Json.Serialization;

namespace WorkerService.Upload;

/// <summary>
/// Totals across all sessions, with one UploadSessionStats entry per session in Sessions; the list
/// starts empty rather than null.
/// </summary>
public class UploadStats {
	public bool IsUploading { get; set; }
	public int PendingChunks { get; set; }
	public int UploadingChunks { get; set; }
	public int UploadedChunks { get; set; }
	public int FailedChunks { get; set; }
	public int PendingMerges { get; set; }
	public int UploadedMerges { get; set; }
	public List<UploadSessionStats> Sessions { get; set; } = new();
}

public class UploadSessionStats {
	public int SessionId { get; set; }
	public string TaskName { get; set; } = "";
	public string Status { get; set; } = "";
	public int TotalChunks { get; set; }
	public int UploadedChunks { get; set; }
	public int SkippedChunks { get; set; }
	public int FailedChunks { get; set; }
	public int MergesTotal { get; set; }
	public int MergesUploaded { get; set; }
	public int MergesFailed { get; set; }
}

public class CreateSessionRequest {
	/// <summary>
	/// Ids here are long while TaskSessionDto uses int ids, so copying a TaskId from it widens the
	/// value and never loses it.
	/// </summary>
	public long TaskID { get; set; }
	public DateTime StartedAt { get; set; }
	public DateTime? EndedAt { get; set; }
	public int DurationSeconds { get; set; }
	public string? Description { get; set; }
}

public class CreateSessionResponse {
	public long SessionID { get; set; }
}

public class FinishSessionRequest {
	public long SessionID { get; set; }
	public DateTime? EndedAt { get; set; }
	public bool Failed { get; set; }
	public string? Description { get; set; }
}

public class UploadProcessedRecordResponse {
	public long TaskTimeRecordID { get; set; }
}

public class UploadProcessedRecordChunkedRequest {
	public long SessionID { get; set; }
	public long TaskID { get; set; }
	/// <summary>
	/// Sequence, RecordType and RecordID are short, so any value above 32767 won't fit in these
	/// fields.
	/// </summary>
	public short Sequence { get; set; }
	public short RecordType { get; set; }
	public DateTime StartTime { get; set; }
	public double Offset { get; set; }
	public short RecordID { get; set; }
	public int? Width { get; set; }
	public int? Height { get; set; }
	public bool IsRestricted { get; set; }
	public bool IsOverlay { get; set; }
	public bool IsPrimary { get; set; }
	public bool IsPrimaryAudio { get; set; }
	public double? Duration { get; set; }
	public bool ClientWillMerge { get; set; }
	public string SourceName { get; set; } = "";
	/// <summary>
	/// All five file ids are nullable, so a request may carry any subset of the raw, one-fps,
	/// speedup, thumbnail and waveform files.
	/// </summary>
	public string? RawFileId { get; set; }
	public string? OneFpsFileId { get; set; }
	public string? SpeedupFileId { get; set; }
	public string? ThumbnailFileId { get; set; }
	public string? WaveformFileId { get; set; }
}

public class UploadMergedRecordChunkedRequest {
	public long TaskTimeID { get; set; }
	public string? MergedFileId { get; set; }
	public string? MergedSpeedupFileId { get; set; }
}

public class UploadFileResponse {
	public string FileId { get; set; } = "";
}
