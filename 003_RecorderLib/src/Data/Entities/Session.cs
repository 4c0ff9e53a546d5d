namespace RecorderLib.Data.Entities;

/// <summary>
/// One recording session; the flags say which files post-processing makes for its chunks.
/// </summary>
public class Session
{
    public int Id { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int TotalPausedSeconds { get; set; }
    public bool CreateOneFpsVersion { get; set; } = true;
    public bool Create32xSpeedup { get; set; } = true;
    public bool CreateWaveform { get; set; } = true;
    public bool StoreOriginal { get; set; } = true;
    public bool CompressRecording { get; set; }
}
