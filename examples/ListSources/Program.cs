// Lists the capture sources that RecorderLib finds on this machine.
using Catalog.Dashboard;
using RecorderLib.Sources;

// Enumerates the monitors, cameras and audio devices once and prints each group below.
var sources = new SourceEnumerator(new CatalogLogger()).GetAvailableSources();

// The +X+Y part is the monitor's position, as in "1920x1080+1920+0".
foreach (var m in sources.Monitors)
    Console.WriteLine($"Monitor {m.Id}: {m.Name} {m.Width}x{m.Height}+{m.X}+{m.Y}{(m.IsPrimary ? " (primary)" : "")}");
// A camera with no listed resolutions prints empty parentheses.
foreach (var c in sources.Cameras)
    Console.WriteLine($"Camera {c.Id}: {c.Name} ({string.Join(", ", c.Resolutions.Select(r => $"{r.Width}x{r.Height}"))})");
foreach (var a in sources.AudioDevices)
    Console.WriteLine($"Audio {a.Id}: {a.Name}{(a.IsOutput ? " (output)" : "")}");
