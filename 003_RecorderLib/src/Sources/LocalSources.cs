namespace RecorderLib.Sources;

/// <summary>
/// Represents enumerated video and audio sources available for capture.
/// </summary>
public class LocalSources
{
	/// <summary>
	/// These arrays are never null unless a caller assigns null. Unsupported platforms yield empty
	/// arrays.
	/// </summary>
	public MonitorInfo[] Monitors { get; set; } = Array.Empty<MonitorInfo>();
	public CameraInfo[] Cameras { get; set; } = Array.Empty<CameraInfo>();
	public AudioDeviceInfo[] AudioDevices { get; set; } = Array.Empty<AudioDeviceInfo>();
}

/// <summary>
/// On macOS, Id is the AVFoundation index and X and Y are always 0. On Linux and Windows, Id is the
/// enumeration position.
/// </summary>
public class MonitorInfo
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	public int Width { get; set; }
	public int Height { get; set; }
	public int X { get; set; }
	public int Y { get; set; }
	public bool IsPrimary { get; set; }
}

public class CameraInfo
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	/// <summary>Linux device path (e.g. /dev/video0).</summary>
	public string? DevicePath { get; set; }
	/// <summary>Supported resolutions and frame rates.</summary>
	public CameraResolution[] Resolutions { get; set; } = Array.Empty<CameraResolution>();
}

public class CameraResolution
{
	public int Width { get; set; }
	public int Height { get; set; }
	public float[] AvailableFps { get; set; } = Array.Empty<float>();
}

/// <summary>
/// Id is the string handed to the capture backend.
/// </summary>
public class AudioDeviceInfo
{
	public string Id { get; set; } = "";
	public string Name { get; set; } = "";
	/// <summary>Whether this device is an output (loopback) device.</summary>
	public bool IsOutput { get; set; }
}
