using Catalog.Dashboard;
using RecorderLib.Sources;

namespace Catalog.Tests;

public class SourceEnumeratorTests
{
    [Fact]
    public void ListsTheXvfbScreenAndDefaultAudio()
    {
        // scripts/test.sh runs the tests on an Xvfb screen of 1280x720.
        var sources = new SourceEnumerator(new CatalogLogger()).GetAvailableSources();

        var monitor = Assert.Single(sources.Monitors);
        Assert.Equal((1280, 720, "0"), (monitor.Width, monitor.Height, monitor.Id));
        Assert.Equal("default", sources.AudioDevices[0].Id);
    }
}
