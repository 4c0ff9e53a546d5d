using System.Diagnostics;
using Catalog.Dashboard;

namespace RecorderLib.Sources;

/// <summary>
/// Outcome of one external program run. ExitCode is -1 when the program could not be started or
/// was killed after its timeout.
/// </summary>
public record ProcessResult(int ExitCode, string Stdout, string Stderr)
{
    public string AllOutput => Stdout + Stderr;
    public bool Success => ExitCode == 0;
}

/// <summary>
/// Runs external tools (FFmpeg, xrandr, v4l2-ctl, ...) and finds them on PATH.
/// </summary>
public static class ProcessHelper
{
    private static readonly CatalogLogger Log = new();

    /// <summary>
    /// Runs a program to its end and captures its output. A program that cannot be started or runs
    /// past timeoutMs gives a failed result instead of an exception.
    /// </summary>
    public static ProcessResult Run(string fileName, string arguments, int timeoutMs = 30000, bool logOutput = false)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // FFmpeg reads keys from standard input; a closed input keeps it from waiting on one.
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        Process process;
        try
        {
            process = Process.Start(psi)!;
        }
        catch (Exception ex)
        {
            return new ProcessResult(-1, "", $"Failed to start {fileName}: {ex.Message}");
        }

        using (process)
        {
            process.StandardInput.Close();
            // Both streams are read at once, so a full pipe on one cannot block the program.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                process.WaitForExit();
                return new ProcessResult(-1, stdout.Result, stderr.Result + $"\n{fileName} timed out after {timeoutMs} ms");
            }

            var result = new ProcessResult(process.ExitCode, stdout.Result, stderr.Result);
            if (logOutput)
                Log.Debug($"{Path.GetFileName(fileName)} exited with {result.ExitCode}: {result.AllOutput.Trim()}");
            return result;
        }
    }

    /// <summary>Full path of an FFmpeg tool (ffmpeg, ffprobe) found on PATH, or null.</summary>
    public static string? FindFfmpegExecutable(string name)
    {
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, fileName);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    /// <summary>Points X11 tools at the first local display when DISPLAY is unset.</summary>
    public static void EnsureLinuxDisplay()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Environment.SetEnvironmentVariable("DISPLAY", ":0");
    }
}
