/*
 * Runs ChunkProcessor against a freshly recreated PostgreSQL database and media made with FFmpeg,
 * then checks the chunk rows it leaves and the events it raises on the RecorderEventBus.
 * ProcessAsync stores the chunks and builds a service provider that gives RecorderDbContext and
 * ChunkService per scope. It subscribes the event queue, runs the processor and polls until every
 * chunk is finished or has failed once. The tests cover a video chunk, an audio chunk, a
 * compressed session, a missing file, and a database that cannot be reached while the first chunk
 * is handled.
 */
using System.Collections.Concurrent;
using Catalog.DatabaseSetup;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Recording;
using RecorderLib.Services;

namespace Catalog.Tests;

public class ChunkProcessorTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test writes its media into its own
    /// folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "catalog-tests", Guid.NewGuid().ToString("N"));
    private readonly RecorderEventBus _bus = new();
    /// <summary>
    /// Collects every event the bus raises, so the asserts can search them once processing is over.
    /// </summary>
    private readonly ConcurrentQueue<RecorderEvent> _events = new();

    /// <summary>Stores the chunks, then runs a processor over the pending ones until each is done or has failed once.</summary>
    private async Task<List<Chunk>> ProcessAsync(string database, params Chunk[] chunks)
    {
        var connectionString = await TestDatabase.RecreateAsync(database);
        await using (var db = TestDatabase.Recorder(connectionString))
        {
            // RecreateAsync ends by deleting the database, so this creates it and its tables from
            // the model before the chunks go in.
            await db.Database.EnsureCreatedAsync();
            db.Chunks.AddRange(chunks);
            await db.SaveChangesAsync();
        }

        var services = new ServiceCollection()
            .AddDbContext<RecorderDbContext>(o => o.UseNpgsql(connectionString))
            .AddScoped<ChunkService>()
            .BuildServiceProvider();
        // Subscribed before processing starts, so the first ChunkProcessingStarted event is not
        // lost.
        _bus.OnEvent += _events.Enqueue;
        using var processor = new ChunkProcessor(services.GetRequiredService<IServiceScopeFactory>(), _bus, new FfmpegHelper(), new CatalogLogger());
        await processor.ProcessPendingChunksAsync();
        processor.Start();

        await using var check = TestDatabase.Recorder(connectionString);
        // A separate context with no tracking rereads the stored rows on each poll. A failed chunk
        // counts as settled once RetryCount is above zero, so the wait ends after its first
        // attempt instead of running into the timeout.
        await TestDatabase.WaitUntilAsync(async () =>
            await check.Chunks.AsNoTracking().AllAsync(c => c.ProcessingComplete || c.RetryCount > 0));
        return await check.Chunks.AsNoTracking().OrderBy(c => c.Id).ToListAsync();
    }

    /// <summary>
    /// Each chunk gets its own SourceRecording named from its type, for example "monitor-1". Chunks
    /// given the same Session object share one session row when they are saved.
    /// </summary>
    private Chunk NewChunk(Session session, string sourceType, string? path) => new()
    {
        Session = session,
        SourceRecording = new SourceRecording { SourceType = sourceType, SourceName = sourceType + "-1" },
        Sequence = 1,
        OriginalPath = path,
    };

    [Fact]
    public async Task VideoChunkGetsItsFilesAndEvents()
    {
        var video = TestDatabase.MakeMedia(_dir, "screen.ts", "testsrc=duration=3:size=320x240:rate=10");
        var session = new Session { StartedAt = DateTime.UtcNow };

        var chunk = (await ProcessAsync("catalog_test_chunk_video", NewChunk(session, "monitor", video))).Single();

        Assert.True(chunk.ProcessingComplete);
        Assert.True(File.Exists(chunk.Proc1FpsPath));
        Assert.True(File.Exists(chunk.Speedup32xPath));
        Assert.True(File.Exists(chunk.ThumbnailPath));
        // The clip is made 3 seconds long, and the stored duration may differ from that by up to
        // 0.5 s.
        Assert.Equal(3, chunk.Duration!.Value, 0.5);
        // Without compression the processed size equals the original file's size, and IsProcessed
        // stays false.
        Assert.Equal(new FileInfo(video).Length, chunk.ProcessedFileSize);
        Assert.False(chunk.IsProcessed);

        Assert.Contains(_events, e => e is RecorderEvent.ChunkProcessingStarted s && s.ChunkId == chunk.Id && s.SourceType == "monitor");
        var processed = Assert.Single(_events.OfType<RecorderEvent.ChunkProcessed>());
        // The event carries the original path and the three derived paths; the three other slots
        // stay null for this video chunk.
        Assert.Equal(new ChunkFiles(video, null, chunk.Proc1FpsPath, chunk.Speedup32xPath, chunk.ThumbnailPath, null, null), processed.Files);
    }

    [Fact]
    public async Task AudioCompressionAndMissingFileBranches()
    {
        var audio = TestDatabase.MakeMedia(_dir, "mic.wav", "sine=duration=3");
        var video = TestDatabase.MakeMedia(_dir, "camera.ts", "testsrc=duration=2:size=320x240:rate=10");
        var plain = new Session { StartedAt = DateTime.UtcNow };
        var compressed = new Session
        {
            StartedAt = DateTime.UtcNow, CompressRecording = true, StoreOriginal = false,
            CreateOneFpsVersion = false, Create32xSpeedup = false,
        };

        // ProcessAsync orders the rows by Id, so the indices 0, 1 and 2 below follow this
        // insertion order.
        var chunks = await ProcessAsync("catalog_test_chunk_branches",
            NewChunk(plain, "audio", audio),
            NewChunk(compressed, "camera", video),
            NewChunk(plain, "monitor", Path.Combine(_dir, "gone.ts")));

        var audioChunk = chunks[0];
        Assert.True(audioChunk.ProcessingComplete);
        Assert.True(File.Exists(audioChunk.WaveformPath));
        Assert.EndsWith("_32x.mp3", audioChunk.Speedup32xAudioPath);
        Assert.True(File.Exists(audioChunk.Speedup32xAudioPath));
        Assert.Null(audioChunk.ThumbnailPath);

        var compressedChunk = chunks[1];
        Assert.True(compressedChunk.ProcessingComplete);
        Assert.True(compressedChunk.IsProcessed);
        Assert.Equal(new FileInfo(compressedChunk.ProcessedPath!).Length, compressedChunk.ProcessedFileSize);
        Assert.Null(compressedChunk.Proc1FpsPath);
        var compressedEvent = _events.OfType<RecorderEvent.ChunkProcessed>().Single(e => e.ChunkId == compressedChunk.Id);
        // With StoreOriginal off, the event reports no original path.
        Assert.Null(compressedEvent.Files.OriginalPath);

        var missing = chunks[2];
        Assert.False(missing.ProcessingComplete);
        // Exactly one failed attempt is counted; ProcessAsync stops waiting as soon as it is
        // stored.
        Assert.Equal(1, missing.RetryCount);
        Assert.Contains("File not found", missing.ErrorMessage);
    }

    [Fact]
    public async Task QueueGoesOnAfterTheDatabaseWasUnavailable()
    {
        var video = TestDatabase.MakeMedia(_dir, "screen.ts", "testsrc=duration=1:size=320x240:rate=10");
        var session = new Session { StartedAt = DateTime.UtcNow };
        var connectionString = await TestDatabase.RecreateAsync("catalog_test_chunk_outage");
        await using (var db = TestDatabase.Recorder(connectionString))
        {
            await db.Database.EnsureCreatedAsync();
            db.Chunks.AddRange(NewChunk(session, "monitor", video), NewChunk(session, "monitor", video));
            await db.SaveChangesAsync();
        }

        // No server answers while the first chunk is read and then marked failed.
        var current = DatabaseInitializer.BuildConnectionString("postgres", 1);
        // The options lambda runs when a scope's context options are built, so scopes counts how
        // many scopes have reached for the database. It reads current at that moment, which lets
        // the test switch servers midway.
        var scopes = 0;
        var services = new ServiceCollection()
            .AddDbContext<RecorderDbContext>(o => { Interlocked.Increment(ref scopes); o.UseNpgsql(current); })
            .AddScoped<ChunkService>()
            .BuildServiceProvider();
        using var processor = new ChunkProcessor(services.GetRequiredService<IServiceScopeFactory>(), _bus, new FfmpegHelper(), new CatalogLogger());
        processor.Start();
        processor.TriggerProcessing(1);
        // Two scopes are the read of chunk 1 and the attempt to mark it failed. Both go to the
        // port with no server.
        await TestDatabase.WaitUntilAsync(() => Task.FromResult(Volatile.Read(ref scopes) >= 2));
        // Scopes created from here on reach the real test database.
        current = connectionString;
        processor.TriggerProcessing(2);

        await using var check = TestDatabase.Recorder(connectionString);
        await TestDatabase.WaitUntilAsync(async () => (await check.Chunks.AsNoTracking().SingleAsync(c => c.Id == 2)).ProcessingComplete);
        // Chunk 1's failure was written against the dead server and never stored, so its
        // RetryCount is still 0. Chunk 2 completing shows the queue kept going after that failure.
        Assert.Equal(0, (await check.Chunks.AsNoTracking().SingleAsync(c => c.Id == 1)).RetryCount);
    }
}
