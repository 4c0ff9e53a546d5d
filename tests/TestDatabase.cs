using Catalog.DatabaseSetup;
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data;
using RecorderLib.Sources;

// Test classes set up the catalog role at once otherwise, and on a cluster without it one of them fails.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Catalog.Tests;

/// <summary>Fresh databases on the local PostgreSQL cluster, and test media made with FFmpeg.</summary>
public static class TestDatabase
{
    /// <summary>Sets up the catalog user and an empty database of this name; returns its connection string.</summary>
    public static async Task<string> RecreateAsync(string name)
    {
        var setup = await new DatabaseInitializer().TryAutoSetupAsync(name);
        Assert.True(setup.Success, setup.Error);
        var connectionString = DatabaseInitializer.BuildConnectionString(name);
        await using var db = Recorder(connectionString);
        await db.Database.EnsureDeletedAsync();
        return connectionString;
    }

    public static RecorderDbContext Recorder(string connectionString) =>
        new(new DbContextOptionsBuilder<RecorderDbContext>().UseNpgsql(connectionString).Options);

    /// <summary>Makes a media file from an FFmpeg lavfi source, such as "testsrc=duration=2".</summary>
    public static string MakeMedia(string dir, string fileName, string lavfi)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        var result = ProcessHelper.Run("ffmpeg", $"-y -f lavfi -i {lavfi} \"{path}\"", 60000);
        Assert.True(result.Success, result.Stderr);
        return path;
    }

    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int timeoutSeconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition");
            await Task.Delay(200);
        }
    }
}
