/*
 * Runs the worker program in process against a loopback HTTP stub of the mail API and two fresh
 * databases. Each test drives it by emitting RecorderEvents on the app's bus and reading back
 * worker and recorder rows. WorkerFixture is built once for the test class. It starts the stub,
 * seeds one unprocessed chunk with its task session and a credential, starts the app, and waits
 * until that chunk's upload has left "pending". The tests share that app and those databases. Each
 * test adds its own sessions and chunks, changes the stored credential as it needs, and polls
 * until the worker has written the expected state.
 */
using System.Net.WebSockets;
using System.Text.Json;
using ApiStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Recording;
using RecorderLib.Services;
using WorkerService.Data;
using WorkerService.Data.Entities;

namespace Catalog.Tests;

/// <summary>
/// Starts the API stand-in on loopback and the worker program with its own wiring on fresh
/// databases, with one chunk left pending by an earlier session.
/// </summary>
public sealed class WorkerFixture : IAsyncLifetime
{
    /// <summary>
    /// Holds the media and dummy files this fixture and its tests create.
    /// </summary>
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "catalog-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the OS choose a free port. Once the stub has started, Stub.Urls gives the real
    /// address used for Api:BaseUrl.
    /// </summary>
    public WebApplication Stub { get; } = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
    public WebApplicationFactory<Program> App { get; private set; } = null!;
    public int PendingChunkId { get; private set; }

    public async Task InitializeAsync()
    {
        // The stub has to be listening before the app starts, because the app's start-up upload
        // calls it.
        await Stub.StartAsync();
        var workerConnection = await TestDatabase.RecreateAsync("catalog_test_worker");
        var recorderConnection = await TestDatabase.RecreateAsync("catalog_test_worker_recorder");

        // The chunk is left unprocessed; the first test expects the worker to process and upload
        // it.
        var chunk = new Chunk
        {
            Session = new Session { StartedAt = DateTime.UtcNow },
            SourceRecording = new SourceRecording { SourceType = "monitor", SourceName = "screen" },
            OriginalPath = TestDatabase.MakeMedia(Dir, "pending.ts", "testsrc=duration=2:size=320x240:rate=10"),
        };
        await using (var recorder = TestDatabase.Recorder(recorderConnection))
        {
            await recorder.Database.EnsureCreatedAsync();
            recorder.Chunks.Add(chunk);
            await recorder.SaveChangesAsync();
        }
        await using (var worker = new WorkerDbContext(new DbContextOptionsBuilder<WorkerDbContext>().UseNpgsql(workerConnection).Options))
        {
            await worker.Database.EnsureCreatedAsync();
            // chunk.SessionId is only known after the recorder save above, which is why the worker
            // rows are written second.
            worker.TaskSessions.Add(new TaskSession { TaskId = 1, RecorderSessionId = chunk.SessionId });
            worker.Credentials.Add(new Credential { DatacenterCode = "nl", AccessToken = "test-token" });
            await worker.SaveChangesAsync();
        }
        PendingChunkId = chunk.Id;

        // The database settings name the two databases created above. Api:BaseUrl points the mail
        // API at the stub, since a set BaseUrl is used as the mail API base.
        App = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("Database:Worker", "catalog_test_worker")
            .UseSetting("Database:Recorder", "catalog_test_worker_recorder")
            .UseSetting("Api:BaseUrl", Stub.Urls.Single() + "/mail1/"));
        // Reading Server makes the factory build and start the host, so the worker's start-up work
        // begins here.
        _ = App.Server;

        // The tests below change the stored credential, so the start's upload has to be over first.
        await TestDatabase.WaitUntilAsync(async () =>
        {
            // A new scope on each poll gives a fresh context that sees the latest stored rows.
            using var scope = App.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().ChunkUploads
                .AnyAsync(cu => cu.RecorderChunkId == PendingChunkId && cu.UploadStatus != "pending");
        });
    }

    public async Task DisposeAsync()
    {
        // The app is stopped before the stub it calls.
        await App.DisposeAsync();
        await Stub.DisposeAsync();
    }
}

public class WorkerTests : IClassFixture<WorkerFixture>
{
    private readonly WorkerFixture _fixture;

    public WorkerTests(WorkerFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Puts the event straight onto the RecorderEventBus registered in the app, just as the
    /// recorder would raise it.
    /// </summary>
    private void Emit(RecorderEvent e) => _fixture.App.Services.GetRequiredService<RecorderEventBus>().Emit(e);

    /// <summary>
    /// Both contexts come from one scope, and that scope is disposed when the query finishes.
    /// </summary>
    private async Task<T> QueryAsync<T>(Func<WorkerDbContext, RecorderDbContext, Task<T>> query)
    {
        using var scope = _fixture.App.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<WorkerDbContext>(), scope.ServiceProvider.GetRequiredService<RecorderDbContext>());
    }

    private Task<ChunkUpload?> UploadOfAsync(int chunkId) =>
        QueryAsync((db, _) => db.ChunkUploads.AsNoTracking().FirstOrDefaultAsync(cu => cu.RecorderChunkId == chunkId));

    private async Task<ChunkUpload> WaitForUploadAsync(int chunkId, Func<ChunkUpload, bool> done)
    {
        // Waits until the row exists and the predicate holds on it, then reads it once more,
        // because WaitUntilAsync returns no value.
        await TestDatabase.WaitUntilAsync(async () => await UploadOfAsync(chunkId) is { } u && done(u));
        return (await UploadOfAsync(chunkId))!;
    }

    /// <summary>A recorder session with its task session; returns the recorder session id.</summary>
    private Task<int> NewSessionAsync(Session session) => QueryAsync(async (db, recorder) =>
    {
        recorder.Sessions.Add(session);
        await recorder.SaveChangesAsync();
        // TaskId 7 keeps these sessions apart from the fixture's task 1.
        db.TaskSessions.Add(new TaskSession { TaskId = 7, RecorderSessionId = session.Id });
        await db.SaveChangesAsync();
        return session.Id;
    });

    /// <summary>A processed chunk whose original, thumbnail and merged files exist.</summary>
    private Task<int> NewChunkAsync(int sessionId) => QueryAsync(async (_, recorder) =>
    {
        // Writes the suffix as file content under a unique name in the fixture folder.
        // System.IO.File is spelled out because this local function hides the File type.
        string File(string name)
        {
            var path = Path.Combine(_fixture.Dir, Guid.NewGuid().ToString("N") + name);
            System.IO.File.WriteAllText(path, name);
            return path;
        }
        // The chunk is already complete and has its merged files, so processed and merged events
        // can be emitted for it directly.
        var chunk = new Chunk
        {
            SessionId = sessionId, Sequence = 3, OriginalPath = File(".ts"), ThumbnailPath = File(".jpg"),
            Duration = 30, ProcessingComplete = true, MergedPath = File("_merged.ts"), MergedSpeedupPath = File("_merged_32x.ts"),
        };
        recorder.Chunks.Add(chunk);
        await recorder.SaveChangesAsync();
        return chunk.Id;
    });

    private Task SignInAsync(bool signedIn, string? token = "test-token") => QueryAsync(async (db, _) =>
    {
        // Clears every credential so at most one remains. Passing a null token stores a signed-in
        // row that has no token.
        db.Credentials.RemoveRange(db.Credentials);
        if (signedIn)
            db.Credentials.Add(new Credential { DatacenterCode = "nl", AccessToken = token });
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// All seven file slots are null; these tests only need the chunk and session ids.
    /// </summary>
    private static ChunkFiles NoFiles => new(null, null, null, null, null, null, null);

    [Fact]
    public async Task PendingChunkAtStartIsProcessedAndUploaded()
    {
        // The fixture already waited for this upload to leave "pending", so the row is present.
        var upload = (await UploadOfAsync(_fixture.PendingChunkId))!;

        Assert.Equal("uploaded", upload.UploadStatus);
        Assert.NotNull(upload.ServerChunkId);
        var taskSession = await QueryAsync((db, _) => db.TaskSessions.SingleAsync(ts => ts.Id == upload.TaskSessionId));
        Assert.NotNull(taskSession.ServerSessionId);
        Assert.True(await QueryAsync((_, recorder) => recorder.Chunks.AnyAsync(c => c.Id == _fixture.PendingChunkId && c.ProcessingComplete)));
    }

    [Fact]
    public async Task MergeIsUploadedOnceItsChunkIsOnTheServer()
    {
        var sessionId = await NewSessionAsync(new Session { StartedAt = DateTime.UtcNow });
        var early = await NewChunkAsync(sessionId);
        var late = await NewChunkAsync(sessionId);

        // Not signed in: the upload fails and the merge reported next has to wait.
        await SignInAsync(false);
        Emit(new RecorderEvent.ChunkProcessed(sessionId, early, NoFiles));
        var failed = await WaitForUploadAsync(early, u => u.UploadStatus == "failed");
        Assert.Contains("Not signed in", failed.UploadError);
        // The merge arrives while the upload has failed, so it is kept as pending.
        Emit(new RecorderEvent.ChunkMerged(sessionId, early, "", ""));
        await WaitForUploadAsync(early, u => u.MergeStatus == "pending");

        await SignInAsync(true);
        // Emitting ChunkProcessed again after signing in retries the upload, and the pending merge
        // is expected to go out after it.
        Emit(new RecorderEvent.ChunkProcessed(sessionId, early, NoFiles));
        var uploaded = await WaitForUploadAsync(early, u => u.MergeStatus != "pending");
        // A successful retry also clears the earlier UploadError.
        Assert.Equal(("uploaded", "uploaded", null), (uploaded.UploadStatus, uploaded.MergeStatus, uploaded.UploadError));

        // A merge reported after the upload goes at once.
        Emit(new RecorderEvent.ChunkProcessed(sessionId, late, NoFiles));
        // Waiting for ServerChunkId makes sure the merge below comes after the upload is done.
        await WaitForUploadAsync(late, u => u.ServerChunkId != null);
        Emit(new RecorderEvent.ChunkMerged(sessionId, late, "", ""));
        Assert.Equal("uploaded", (await WaitForUploadAsync(late, u => u.MergeStatus is "uploaded" or "failed")).MergeStatus);
    }

    [Fact]
    public async Task RefusedUploadsAndFailedMergesKeepWhy()
    {
        var sessionId = await NewSessionAsync(new Session { StartedAt = DateTime.UtcNow });
        var refused = await NewChunkAsync(sessionId);
        var unknownRecord = await NewChunkAsync(sessionId);

        // Signed in but without a token, so the stub refuses the upload and the stored error names
        // status 401.
        await SignInAsync(true, token: null);
        Emit(new RecorderEvent.ChunkProcessed(sessionId, refused, NoFiles));
        var upload = await WaitForUploadAsync(refused, u => u.UploadStatus != "pending");
        Assert.Equal("failed", upload.UploadStatus);
        Assert.Contains("401", upload.UploadError);

        await SignInAsync(true);
        await QueryAsync(async (db, _) =>
        {
            var taskSession = await db.TaskSessions.SingleAsync(ts => ts.RecorderSessionId == sessionId);
            // An upload already marked "uploaded" with a server id the stub does not know. The
            // merge call then fails with the stub's "Unknown record" message.
            db.ChunkUploads.Add(new ChunkUpload { TaskSessionId = taskSession.Id, RecorderChunkId = unknownRecord, UploadStatus = "uploaded", ServerChunkId = 999_999 });
            return await db.SaveChangesAsync();
        });
        Emit(new RecorderEvent.ChunkMerged(sessionId, unknownRecord, "", ""));
        var merge = await WaitForUploadAsync(unknownRecord, u => u.MergeStatus == "failed");
        // The single failed merge attempt is counted once.
        Assert.Equal(1, merge.MergeRetryCount);
        Assert.Contains("Unknown record 999999", merge.MergeErrorMessage);
    }

    [Fact]
    public async Task SessionEndStoresEndAndNetDuration()
    {
        var start = DateTime.UtcNow.AddHours(-1);
        // 1815.7 s between start and end, minus 300 s paused, is 1515.7 s, which is stored as
        // 1515.
        var stopped = await NewSessionAsync(new Session { StartedAt = start, EndedAt = start.AddSeconds(1815.7), TotalPausedSeconds = 300 });
        // 100 s minus 500 s paused would be -400 s; the assert below expects 0 to be stored
        // instead.
        var failed = await NewSessionAsync(new Session { StartedAt = start, EndedAt = start.AddSeconds(100), TotalPausedSeconds = 500 });

        Emit(new RecorderEvent.SessionStopped(stopped));
        Emit(new RecorderEvent.SessionFailed(failed, "disk full"));

        Task<TaskSession> TaskSessionOf(int id) => QueryAsync((db, _) => db.TaskSessions.AsNoTracking().SingleAsync(ts => ts.RecorderSessionId == id));
        await TestDatabase.WaitUntilAsync(async () => (await TaskSessionOf(stopped)).EndedAt != null && (await TaskSessionOf(failed)).EndedAt != null);
        Assert.Equal(1515, (await TaskSessionOf(stopped)).TotalDurationSeconds);
        Assert.Equal(0, (await TaskSessionOf(failed)).TotalDurationSeconds);
    }

    [Fact]
    public async Task WebSocketClientsGetTheirSessionsEventsAndStatus()
    {
        var client = _fixture.App.Server.CreateWebSocketClient();
        // Each socket names the session it follows in the query string.
        var one = await client.ConnectAsync(new Uri(_fixture.App.Server.BaseAddress, "ws?sessionId=101"), CancellationToken.None);
        var two = await client.ConnectAsync(new Uri(_fixture.App.Server.BaseAddress, "ws?sessionId=102"), CancellationToken.None);
        // Gives the server time to register both sockets before anything is emitted.
        await Task.Delay(500);

        // The next message on socket two is the status below, so this chunk event reaches only the
        // socket for session 101.
        Emit(new RecorderEvent.ChunkProcessingStarted(101, 5, 1, "monitor"));
        var chunkEvent = await ReceiveAsync(one);
        Assert.Equal("chunkProcessingStarted", chunkEvent.GetProperty("event").GetString());
        Assert.Equal(5, chunkEvent.GetProperty("data").GetProperty("chunkId").GetInt32());

        Emit(new RecorderEvent.StatusUpdate(101, new RecordingStatus(true, false, 101, DateTime.UtcNow, 12)));
        // The status update reaches socket two as well, although it belongs to session 101.
        Assert.Equal("status", (await ReceiveAsync(two)).GetProperty("event").GetString());
        var status = (await ReceiveAsync(one)).GetProperty("data");
        Assert.Equal((true, 101), (status.GetProperty("isRecording").GetBoolean(), status.GetProperty("sessionId").GetInt32()));
    }

    private static async Task<JsonElement> ReceiveAsync(System.Net.WebSockets.WebSocket socket)
    {
        // A message that never arrives fails the test after 10 s instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[4096];
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        Assert.Equal(WebSocketMessageType.Text, result.MessageType);
        // Parses only the bytes the receive returned, which are at most the 4096 the buffer holds.
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }
}
