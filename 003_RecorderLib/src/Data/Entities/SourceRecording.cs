namespace RecorderLib.Data.Entities;

/// <summary>
/// One capture source (monitor, camera or audio device) recorded in a session.
/// </summary>
public class SourceRecording
{
    public int Id { get; set; }
    public int SessionId { get; set; }
    /// <summary>"monitor", "camera" or "audio".</summary>
    public string SourceType { get; set; } = "";
    public string SourceName { get; set; } = "";
}
