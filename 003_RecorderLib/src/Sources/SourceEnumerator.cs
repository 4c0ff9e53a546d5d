/*
 * Discovers the monitors, cameras and audio inputs that a recorder can capture on Linux, macOS or
 * Windows. It runs external command-line tools and parses their text output, mostly with regular
 * expressions. Both public methods go through EnumerateSources, which queries monitors, then
 * cameras, then audio; each stage picks a platform method from the running OS, and any other OS
 * gets an empty array. The FFmpeg path found by the constructor is used by most platform methods,
 * while the rest call xrandr, system_profiler, PowerShell, v4l2-ctl, arecord or pactl. The result
 * is held in one cache field until RefreshSources replaces it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Catalog.Dashboard;

namespace RecorderLib.Sources;

/// <summary>
/// Enumerates available video and audio sources using OS-native tools.
/// </summary>
public class SourceEnumerator
{
	/// <summary>
	/// Null until the first successful enumeration; after that, GetAvailableSources returns this
	/// same instance.
	/// </summary>
	private LocalSources? _cachedSources;
	private readonly string _ffmpegPath;
	private readonly CatalogLogger _log;

	/// <summary>
	/// Fails fast with InvalidOperationException when FFmpeg cannot be located, so every
	/// constructed instance has a non-null _ffmpegPath.
	/// </summary>
	public SourceEnumerator(CatalogLogger log)
	{
		_log = log;
		string? ffmpeg = ProcessHelper.FindFfmpegExecutable("ffmpeg");
		if (ffmpeg is null)
		{
			throw new InvalidOperationException(
				OperatingSystem.IsWindows()
					? "FFmpeg not found. Ensure the dashboard has downloaded FFmpeg."
					: "FFmpeg not found in PATH. FFmpeg is required for source enumeration and recording.");
		}
		_ffmpegPath = ffmpeg;
	}

	/// <summary>Gets or caches available sources.</summary>
	public LocalSources GetAvailableSources()
	{
		// The ??= runs EnumerateSources only while the cache is null, so new devices stay unseen
		// until RefreshSources. If enumeration throws, nothing is stored and the next call tries
		// again.
		return _cachedSources ??= EnumerateSources();
	}

	/// <summary>Forces re-enumeration of sources.</summary>
	public LocalSources RefreshSources()
	{
		// If EnumerateSources throws, this assignment never happens and the previously cached
		// sources stay in place.
		_cachedSources = EnumerateSources();
		return _cachedSources;
	}

	/// <summary>
	/// Monitors are queried first, so an exception from a monitor method stops enumeration before
	/// any camera or audio tool is run.
	/// </summary>
	private LocalSources EnumerateSources()
	{
		_log.Debug("Enumerating sources...");
		var monitors = GetMonitors();
		var cameras = GetCameras();
		var audio = GetAudioDevices();
		_log.Debug($"Found {monitors.Length} monitors, {cameras.Length} cameras, {audio.Length} audio devices");
		return new LocalSources
		{
			Monitors = monitors,
			Cameras = cameras,
			AudioDevices = audio,
		};
	}

	private MonitorInfo[] GetMonitors()
	{
		if (OperatingSystem.IsLinux()) return GetMonitorsLinux();
		if (OperatingSystem.IsMacOS()) return GetMonitorsMacOS();
		if (OperatingSystem.IsWindows()) return GetMonitorsWindows();
		return [];
	}

	private MonitorInfo[] GetMonitorsLinux()
	{
		var monitors = new List<MonitorInfo>();

		ProcessHelper.EnsureLinuxDisplay();

		var result = ProcessHelper.Run("xrandr", "--query");
		if (!result.Success)
		{
			_log.Error($"xrandr failed: {result.Stderr}");
			throw new InvalidOperationException($"Failed to enumerate monitors: xrandr failed with exit code {result.ExitCode}");
		}

		// Pattern: "DP-3 connected primary 3840x2160+0+0 ..."
		var regex = new Regex(@"^(?<name>\S+)\s+connected\s+(?<primary>primary\s+)?(?<w>\d+)x(?<h>\d+)\+(?<x>\d+)\+(?<y>\d+)", RegexOptions.Multiline);
		// Multiline makes ^ match at each output line. For example, "DP-3 connected primary
		// 3840x2160+0+0" gives name DP-3, 3840x2160 at (0,0), primary. "disconnected" lines and
		// connected outputs with no WxH+X+Y geometry do not match and are skipped.
		var matches = regex.Matches(result.Stdout);
		// Id is the zero-based order of matched lines, not the xrandr output name.
		int idx = 0;

		foreach (Match m in matches)
		{
			monitors.Add(new MonitorInfo
			{
				Id = $"{idx}",
				Name = m.Groups["name"].Value,
				Width = int.Parse(m.Groups["w"].Value),
				Height = int.Parse(m.Groups["h"].Value),
				X = int.Parse(m.Groups["x"].Value),
				Y = int.Parse(m.Groups["y"].Value),
				IsPrimary = m.Groups["primary"].Success,
			});
			idx++;
		}

		return [.. monitors];
	}

	private MonitorInfo[] GetMonitorsMacOS()
	{
		var monitors = new List<MonitorInfo>();

		// The exit status is not checked here; only the stderr text is parsed.
		var result = ProcessHelper.Run(_ffmpegPath, "-f avfoundation -list_devices true -i \"\"");
		// Extract "Capture screen N" entries from avfoundation output
		var regex = new Regex(@"\[AVFoundation.*?\]\s+\[(?<idx>\d+)\]\s+Capture screen\s*(?<num>\d+)?");
		// In each matching line, the bracketed index becomes the monitor Id, which is the
		// avfoundation device index.
		var matches = regex.Matches(result.Stderr);
		
		if (matches.Count == 0)
			throw new InvalidOperationException("Failed to enumerate monitors: No capture screens found via AVFoundation");

		var resolutions = GetMacOSScreenResolutions();
		// Screens and resolutions are paired by position: the i-th capture screen takes the i-th
		// Resolution line. Extra resolutions are ignored, and fewer resolutions than screens
		// throws. Position is always (0,0), and only the first screen is marked primary.
		if (resolutions.Count < matches.Count)
			throw new InvalidOperationException($"Failed to enumerate monitors: Found {matches.Count} screens but only {resolutions.Count} resolutions from system_profiler");
			
		int i = 0;

		foreach (Match m in matches)
		{
			var res = resolutions[i];
			monitors.Add(new MonitorInfo
			{
				Id = m.Groups["idx"].Value,
				Name = $"Display {i + 1}",
				Width = res.width,
				Height = res.height,
				X = 0,
				Y = 0,
				IsPrimary = i == 0,
			});
			i++;
		}

		return [.. monitors];
	}

	private List<(int width, int height)> GetMacOSScreenResolutions()
	{
		var result = ProcessHelper.Run("system_profiler", "SPDisplaysDataType");
		if (!result.Success)
			throw new InvalidOperationException($"Failed to get screen resolutions: system_profiler failed with exit code {result.ExitCode}. Error: {result.Stderr}");
			
		var resolutions = new List<(int width, int height)>();
		// Spaces around the x are optional, so "Resolution: 2560 x 1600" yields (2560, 1600).
		var regex = new Regex(@"Resolution:\s+(?<w>\d+)\s*x\s*(?<h>\d+)");
		var matches = regex.Matches(result.Stdout);
		
		foreach (Match m in matches)
		{
			resolutions.Add((int.Parse(m.Groups["w"].Value), int.Parse(m.Groups["h"].Value)));
		}
		
		if (resolutions.Count == 0)
			throw new InvalidOperationException("Failed to get screen resolutions: No resolutions found in system_profiler output");
			
		return resolutions;
	}

	private MonitorInfo[] GetMonitorsWindows()
	{
		var monitors = new List<MonitorInfo>();
		// For each screen from Screen.AllScreens, the script calls EnumDisplaySettingsA with
		// ENUM_CURRENT_SETTINGS to read the current mode. dmSize is set first, as that API
		// requires. It emits index, device name, pixel width and height, desktop position and the
		// primary flag as JSON.
		const string psScript = @"
Add-Type -TypeDefinition @'
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct DEVMODE {
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string dmDeviceName;
    public short dmSpecVersion;
    public short dmDriverVersion;
    public short dmSize;
    public short dmDriverExtra;
    public int dmFields;
    public int dmPositionX;
    public int dmPositionY;
    public int dmDisplayOrientation;
    public int dmDisplayFixedOutput;
    public short dmColor;
    public short dmDuplex;
    public short dmYResolution;
    public short dmTTOption;
    public short dmCollate;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string dmFormName;
    public short dmLogPixels;
    public int dmBitsPerPel;
    public int dmPelsWidth;
    public int dmPelsHeight;
    public int dmDisplayFlags;
    public int dmDisplayFrequency;
    public int dmICMMethod;
    public int dmICMIntent;
    public int dmMediaType;
    public int dmDitherType;
    public int dmReserved1;
    public int dmReserved2;
    public int dmPanningWidth;
    public int dmPanningHeight;
}

public class DisplaySettings {
    [DllImport(""user32.dll"", CharSet = CharSet.Ansi)]
    public static extern bool EnumDisplaySettingsA(string deviceName, int modeNum, ref DEVMODE devMode);
    public const int ENUM_CURRENT_SETTINGS = -1;
}
'@
Add-Type -AssemblyName System.Windows.Forms
[System.Windows.Forms.Screen]::AllScreens | ForEach-Object -Begin { $i = 0 } -Process {
    $dm = New-Object DEVMODE
    $dm.dmSize = [System.Runtime.InteropServices.Marshal]::SizeOf($dm)
    [DisplaySettings]::EnumDisplaySettingsA($_.DeviceName, [DisplaySettings]::ENUM_CURRENT_SETTINGS, [ref]$dm) | Out-Null
    [PSCustomObject]@{
        Index = $i
        DeviceName = $_.DeviceName
        Width = $dm.dmPelsWidth
        Height = $dm.dmPelsHeight
        X = $dm.dmPositionX
        Y = $dm.dmPositionY
        Primary = $_.Primary
    }
    $i++
} | ConvertTo-Json
";
		// -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
		// multi-line script needs no command-line quoting.
		var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
		var result = ProcessHelper.Run("powershell", "-NoProfile -EncodedCommand " + encodedScript);

		if (!result.Success)
			throw new InvalidOperationException($"Failed to enumerate monitors: PowerShell command failed with exit code {result.ExitCode}. Error: {result.Stderr}");
		if (string.IsNullOrWhiteSpace(result.Stdout))
			throw new InvalidOperationException("Failed to enumerate monitors: PowerShell returned empty output");

		var json = result.Stdout.Trim();
		// ConvertTo-Json emits a bare object instead of an array when only one screen goes through
		// the pipeline. Wrapping it keeps the array loop below uniform.
		if (!json.StartsWith('['))
			json = "[" + json + "]";

		using var doc = System.Text.Json.JsonDocument.Parse(json);
		var root = doc.RootElement;
		// GetProperty throws if a field is absent. The name falls back to "Display N" only when
		// DeviceName is JSON null.
		for (int i = 0; i < root.GetArrayLength(); i++)
		{
			var item = root[i];
			monitors.Add(new MonitorInfo
			{
				Id = item.GetProperty("Index").GetInt32().ToString(),
				Name = item.GetProperty("DeviceName").GetString() ?? $"Display {i + 1}",
				Width = item.GetProperty("Width").GetInt32(),
				Height = item.GetProperty("Height").GetInt32(),
				X = item.GetProperty("X").GetInt32(),
				Y = item.GetProperty("Y").GetInt32(),
				IsPrimary = item.GetProperty("Primary").GetBoolean(),
			});
		}

		if (monitors.Count == 0)
			throw new InvalidOperationException("Failed to enumerate monitors: No displays found");

		return [.. monitors];
	}

	private CameraInfo[] GetCameras()
	{
		if (OperatingSystem.IsLinux()) return GetCamerasLinux();
		if (OperatingSystem.IsMacOS()) return GetCamerasMacOS();
		if (OperatingSystem.IsWindows()) return GetCamerasWindows();
		return [];
	}

	private CameraInfo[] GetCamerasLinux()
	{
		var cameras = new List<CameraInfo>();
		// Built before listing devices so that each /dev/videoN can be swapped for its by-id link
		// as the camera Id.
		var byIdMap = BuildV4lByIdMap();

		var result = ProcessHelper.Run("v4l2-ctl", "--list-devices");
		if (!result.Success)
		{
			// v4l2-ctl missing or no devices — not fatal for recording (cameras optional)
			_log.Info($"v4l2-ctl failed (no cameras?): {result.Stderr}");
			return [];
		}

		// In v4l2-ctl output, an unindented line is a camera name ending in a colon, and the
		// indented lines below it are its nodes. For "HD Cam:" followed by "\t/dev/video0" and
		// "\t/dev/video1", only /dev/video0 produces a CameraInfo.
		var lines = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		string? currentDevice = null;
		foreach (var line in lines)
		{
			if (!line.StartsWith('\t') && !line.StartsWith(' '))
			{
				currentDevice = line.TrimEnd(':').Trim();
			}
			else if (line.Contains("/dev/video") && currentDevice != null)
			{
				var devicePath = line.Trim();
				var resolutions = GetLinuxCameraResolutions(devicePath);
				// Use stable /dev/v4l/by-id/ path as ID to avoid device index reshuffling
				var id = byIdMap.TryGetValue(devicePath, out var stableId) ? stableId : devicePath;
				cameras.Add(new CameraInfo
				{
					Id = id,
					DevicePath = devicePath,
					Name = currentDevice,
					Resolutions = resolutions,
				});
				currentDevice = null; // Reset so we only take the first /dev/videoN per camera
			}
		}

		return [.. cameras];
	}

	/// <summary>Maps actual /dev/videoN paths to stable /dev/v4l/by-id/ paths.</summary>
	private static Dictionary<string, string> BuildV4lByIdMap()
	{
		var map = new Dictionary<string, string>();
		var byIdDir = "/dev/v4l/by-id";
		if (!Directory.Exists(byIdDir))
			return map;

		foreach (var entry in Directory.GetFiles(byIdDir))
		{
			// Only "-video-index0" links are kept, matching the first node per camera that
			// GetCamerasLinux takes.
			if (!entry.EndsWith("-video-index0"))
				continue;
			var fi = new FileInfo(entry);
			if (fi.LinkTarget != null)
			{
				// Target is often relative like ../../video1, resolve it
				var target = fi.LinkTarget;
				if (!Path.IsPathRooted(target))
				{
					// A relative target is resolved against the link's directory, for example
					// /dev/v4l/by-id plus ../../video1 gives /dev/video1. That matches the path
					// text v4l2-ctl prints, so the devicePath lookup succeeds. If two links share
					// a target, the later one wins.
					target = Path.GetFullPath(Path.Combine(fi.DirectoryName!, target));
				}
				map[target] = entry;
			}
		}
		return map;
	}

	private CameraResolution[] GetLinuxCameraResolutions(string devicePath)
	{
		var resolutions = new List<CameraResolution>();

		// The exit status is ignored, and every WxH substring in stdout and stderr counts, not
		// only format lines.
		var result = ProcessHelper.Run(_ffmpegPath, $"-f v4l2 -list_formats all -i {devicePath}");
		// Parse lines like "  MJPG: 1920x1080 @ [1, 5, 10, 15, 20, 25, 30]fps" or similar
		var regex = new Regex(@"(\d+)x(\d+)");
		var seen = new HashSet<(int w, int h)>();

		foreach (Match m in regex.Matches(result.AllOutput))
		{
			int w = int.Parse(m.Groups[1].Value);
			int h = int.Parse(m.Groups[2].Value);
			// Skip duplicates and tiny resolutions
			if (w < 320 || h < 240) continue;
			// The HashSet drops sizes that repeat across pixel formats.
			seen.Add((w, h));
		}

		// Largest pixel area comes first, for example 1920x1080 (2,073,600) before 1280x720
		// (921,600).
		foreach (var (w, h) in seen.OrderByDescending(r => r.w * r.h))
		{
			resolutions.Add(new CameraResolution
			{
				Width = w,
				Height = h,
				AvailableFps = [30, 25, 15],
			});
		}

		return [.. resolutions];
	}

	private CameraInfo[] GetCamerasMacOS()
	{
		var cameras = new List<CameraInfo>();

		var result = ProcessHelper.Run(_ffmpegPath, "-f avfoundation -list_devices true -i \"\"");
		var lines = result.Stderr.Split('\n');
		// Only lines between the video-devices header and the audio-devices header are considered.
		// Capture-screen entries are skipped because GetMonitorsMacOS reports those.
		bool inVideo = false;
		var regex = new Regex(@"\[(?<idx>\d+)\]\s+(?<name>.+)");

		foreach (var line in lines)
		{
			if (line.Contains("AVFoundation video devices:"))
			{
				inVideo = true;
				continue;
			}
			if (line.Contains("AVFoundation audio devices:"))
				break;
			if (!inVideo) continue;

			var m = regex.Match(line);
			if (m.Success)
			{
				var name = m.Groups["name"].Value.Trim();
				// Skip screen capture devices
				if (name.Contains("Capture screen", StringComparison.OrdinalIgnoreCase))
					continue;
				var id = m.Groups["idx"].Value;
				var resolutions = GetMacOSCameraResolutions(id);
				cameras.Add(new CameraInfo { Id = id, Name = name, Resolutions = resolutions });
			}
		}

		return [.. cameras];
	}

	private CameraResolution[] GetMacOSCameraResolutions(string deviceId)
	{
		var resolutions = new List<CameraResolution>();

		// Modes are read from the output of opening the device at size 1x1. The "id:" form names a
		// video index with no audio input.
		var result = ProcessHelper.Run(_ffmpegPath, $"-f avfoundation -s 1x1 -i \"{deviceId}:\"");
		var regex = new Regex(@"(?<w>\d+)x(?<h>\d+)@\[(?<fps>[\d\s\.]+)\]fps");

		foreach (Match m in regex.Matches(result.AllOutput))
		{
			int w = int.Parse(m.Groups["w"].Value);
			int h = int.Parse(m.Groups["h"].Value);
			var fpsStr = m.Groups["fps"].Value;
			// For example, "1280x720@[15.000000 30.000000]fps" gives fps [15, 30]. Unparsable
			// tokens become 0 and are filtered out, and an empty list falls back to [30]. Each
			// match adds its own entry, with no deduplication.
			var fpsList = fpsStr.Split(' ', StringSplitOptions.RemoveEmptyEntries)
				.Select(f => float.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv) ? fv : 0)
				.Where(f => f > 0)
				.ToArray();
			resolutions.Add(new CameraResolution
			{
				Width = w,
				Height = h,
				AvailableFps = fpsList.Length > 0 ? fpsList : [30],
			});
		}

		return [.. resolutions];
	}

	private CameraInfo[] GetCamerasWindows()
	{
		var cameras = new List<CameraInfo>();

		// The camera and audio device lists are read from the combined output of this dshow
		// listing.
		var result = ProcessHelper.Run(_ffmpegPath, "-list_devices true -f dshow -i dummy");
		var regexName = new Regex(@"\[dshow.*?\]\s+""(?<name>.+)""\s+\(video\)");
		var regexAlt = new Regex(@"\[dshow.*?\]\s+Alternative name ""(?<alt>.+)""");

		var lines = result.AllOutput.Split('\n');
		for (int i = 0; i < lines.Length; i++)
		{
			var mName = regexName.Match(lines[i]);
			if (mName.Success)
			{
				var name = mName.Groups["name"].Value;
				string? altName = null;
				// An alternative name is taken only from the line directly after the device line.
				if (i + 1 < lines.Length)
				{
					var mAlt = regexAlt.Match(lines[i + 1]);
					if (mAlt.Success)
						altName = mAlt.Groups["alt"].Value;
				}

				// Build a stable Windows camera ID. The PnP instance path (e.g.
				// @device:pnp:\\?\USB#VID_1BCF&PID_2C99&MI_00#...&0000#{...}) is
				// preferable because it survives reboots. We fall back to the
				// user-visible name if dshow didn't include an alt name.
				string id;
				if (altName != null)
				{
					// Convert device instance path to something parseable by
					// the native camera enumerator (e.g. usb-VID_PID-Serial).
					var mPath = Regex.Match(altName, @"usb#vid_(?<vid>[0-9a-f]+)&pid_(?<pid>[0-9a-f]+).*?#(?<serial>[^#]+)#", RegexOptions.IgnoreCase);
					if (mPath.Success)
					{
						var vid = mPath.Groups["vid"].Value;
						var pid = mPath.Groups["pid"].Value;
						var serial = mPath.Groups["serial"].Value;
						// For an alt name containing "USB#VID_1BCF&PID_2C99&MI_00#X&0000#{...}",
						// the lazy .*? skips "&MI_00", giving id "usb-1BCF_2C99-X&0000" with the
						// input's letter case.
						id = $"usb-{vid}_{pid}-{serial}";
					}
					else
					{
						id = altName;
					}
				}
				else
				{
					id = name;
				}

				// Modes are looked up by friendly name through video=..., while Id keeps the
				// PnP-derived form.
				var resolutions = GetWindowsCameraResolutions(name);
				cameras.Add(new CameraInfo { Id = id, Name = name, Resolutions = resolutions });
			}
		}

		return [.. cameras];
	}

	private CameraResolution[] GetWindowsCameraResolutions(string deviceName)
	{
		var resolutions = new List<CameraResolution>();

		// Escape quotes for the command line
		var escapedName = deviceName.Replace("\"", "\\\"");
		var result = ProcessHelper.Run(_ffmpegPath, $"-f dshow -list_options true -i \"video={escapedName}\"");
		// Lines look like: "  pixel_format=yuyv422  min s=1280x720 fps=2 max s=1920x1080 fps=60"
		var regex = new Regex(@"max s=(?<w>\d+)x(?<h>\d+) fps=(?<fps>\d+)");
		// Only each line's max size and max fps are captured, and min values are ignored. The
		// example line above yields (1920, 1080, 60). The set drops identical triples.
		var seen = new HashSet<(int w, int h, int fps)>();

		foreach (Match m in regex.Matches(result.AllOutput))
		{
			int w = int.Parse(m.Groups["w"].Value);
			int h = int.Parse(m.Groups["h"].Value);
			int fps = int.Parse(m.Groups["fps"].Value);
			seen.Add((w, h, fps));
		}

		// Group by resolution
		foreach (var g in seen.GroupBy(r => (r.w, r.h)).OrderByDescending(g => g.Key.w * g.Key.h))
		{
			// For example, (1920,1080,60) and (1920,1080,30) from two pixel formats become one
			// 1920x1080 entry with fps [60, 30].
			resolutions.Add(new CameraResolution
			{
				Width = g.Key.w,
				Height = g.Key.h,
				AvailableFps = g.Select(r => (float)r.fps).Distinct().OrderByDescending(f => f).ToArray(),
			});
		}

		return [.. resolutions];
	}

	private AudioDeviceInfo[] GetAudioDevices()
	{
		if (OperatingSystem.IsLinux()) return GetAudioDevicesLinux();
		if (OperatingSystem.IsMacOS()) return GetAudioDevicesMacOS();
		if (OperatingSystem.IsWindows()) return GetAudioDevicesWindows();
		return [];
	}

	private AudioDeviceInfo[] GetAudioDevicesLinux()
	{
		var devices = new List<AudioDeviceInfo>();
		// Always listed first, even when arecord fails.
		devices.Add(new AudioDeviceInfo { Id = "default", Name = "Default", IsOutput = false });

		// Use arecord -L for more descriptive names
		var result = ProcessHelper.Run("arecord", "-L");
		if (result.Success)
		{
			var lines = result.Stdout.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				var line = lines[i];
				// Only PCM names starting with "hw:" are kept. The following line, trimmed,
				// becomes the display name, or the id itself when there is no next line.
				if (line.StartsWith("hw:"))
				{
					var id = line.Trim();
					var name = i + 1 < lines.Length ? lines[i + 1].Trim() : id;
					devices.Add(new AudioDeviceInfo { Id = id, Name = name, IsOutput = false });
				}
			}
		}
		else
		{
			_log.Warn($"arecord -L failed: {result.Stderr}");
		}

		// Also list PipeWire/PulseAudio sinks as possible monitor sources
		var pwResult = ProcessHelper.Run("pactl", "list sinks short");
		if (pwResult.Success)
		{
			foreach (var line in pwResult.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
			{
				var parts = line.Split('\t');
				if (parts.Length >= 2)
				{
					var id = parts[1];
					devices.Add(new AudioDeviceInfo { Id = id, Name = id, IsOutput = true });
				}
			}
		}

		return [.. devices];
	}

	private AudioDeviceInfo[] GetAudioDevicesMacOS()
	{
		var devices = new List<AudioDeviceInfo>();

		var result = ProcessHelper.Run(_ffmpegPath, "-f avfoundation -list_devices true -i \"\"");
		var lines = result.Stderr.Split('\n');
		bool inAudio = false;
		var regex = new Regex(@"\[(?<idx>\d+)\]\s+(?<name>.+)");

		foreach (var line in lines)
		{
			// Unlike the camera scan, there is no end marker, so every indexed line after this
			// header is read. IsOutput is set when the name contains "Output".
			if (line.Contains("AVFoundation audio devices:"))
			{
				inAudio = true;
				continue;
			}
			if (!inAudio) continue;

			var m = regex.Match(line);
			if (m.Success)
			{
				var name = m.Groups["name"].Value.Trim();
				var id = m.Groups["idx"].Value;
				devices.Add(new AudioDeviceInfo
				{
					Id = id,
					Name = name,
					IsOutput = name.Contains("Output", StringComparison.OrdinalIgnoreCase),
				});
			}
		}

		return [.. devices];
	}

	private AudioDeviceInfo[] GetAudioDevicesWindows()
	{
		var devices = new List<AudioDeviceInfo>();

		// This uses the same listing as the cameras. Id is the raw alternative name when present,
		// without the USB reduction used for cameras, and IsOutput is always false.
		var result = ProcessHelper.Run(_ffmpegPath, "-list_devices true -f dshow -i dummy");
		var regexName = new Regex(@"\[dshow.*?\]\s+""(?<name>.+)""\s+\(audio\)");
		var regexAlt = new Regex(@"\[dshow.*?\]\s+Alternative name ""(?<alt>.+)""");

		var lines = result.AllOutput.Split('\n');
		for (int i = 0; i < lines.Length; i++)
		{
			var mName = regexName.Match(lines[i]);
			if (mName.Success)
			{
				var name = mName.Groups["name"].Value;
				string? altName = null;
				if (i + 1 < lines.Length)
				{
					var mAlt = regexAlt.Match(lines[i + 1]);
					if (mAlt.Success)
						altName = mAlt.Groups["alt"].Value;
				}
				devices.Add(new AudioDeviceInfo
				{
					Id = altName ?? name,
					Name = name,
					IsOutput = false,
				});
			}
		}

		return [.. devices];
	}
}
