namespace Catalog.Dashboard;

/// <summary>
/// Writes plain, level-tagged log lines to standard output, such as
/// "2026-01-01 10:00:00 [INFO] Recorder event handler started".
/// </summary>
public class CatalogLogger
{
    private static readonly object Sync = new();

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        // One lock keeps lines from different threads from interleaving.
        lock (Sync)
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}");
    }
}
