/*
 * Keeps a client WebSocket open to the recorder and reconnects whenever it drops, reading JSON
 * event messages one at a time. Each message is routed by its "event" field: chunk and
 * session-stop events first update the database or the upload manager, and then the event is
 * rebroadcast to connected clients. Recorder session ids are mapped to local task sessions, and
 * events for unknown sessions are skipped. The current socket lives in _webSocket, which the
 * receive loop creates and clears and which StopAsync and Dispose also use to close it.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using WorkerService.Data;
using WorkerService.Services;
using WorkerService.Upload;
using WorkerService.WebSocket;

namespace WorkerService.Recorder;

public class RecorderEventListener : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly UploadManager _uploadManager;
    private readonly WebSocketBroadcaster _broadcaster;
    private readonly RecorderClient _recorderClient;
    private readonly RecorderSettings _recorderSettings;
    private readonly ILogger<RecorderEventListener> _logger;
    private readonly CatalogLogger _log;

    private const int ReconnectDelayMs = 5000;

    /// <summary>
    /// Set only while ConnectAndListenAsync is running and reset to null in its finally block, so
    /// StopAsync and Dispose see null between connections.
    /// </summary>
    private ClientWebSocket? _webSocket;

    public RecorderEventListener(
        IServiceScopeFactory scopeFactory,
        UploadManager uploadManager,
        WebSocketBroadcaster broadcaster,
        RecorderClient recorderClient,
        RecorderSettings recorderSettings,
        ILogger<RecorderEventListener> logger,
        CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _uploadManager = uploadManager;
        _broadcaster = broadcaster;
        _recorderClient = recorderClient;
        _recorderSettings = recorderSettings;
        _logger = logger;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.Debug("Recorder event listener started");

        // When the server closes normally, ConnectAndListenAsync returns without an exception and
        // this loop reconnects at once, with no delay.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ConnectAndListenAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "WebSocket connection failed, reconnecting in {Delay}ms", ReconnectDelayMs);
                // If stopping is requested during this delay, Task.Delay throws out of the catch
                // block and ends ExecuteAsync without logging the stopped message.
                await Task.Delay(ReconnectDelayMs, stoppingToken);
            }
        }

        _log.Debug("Recorder event listener stopped");
    }

    private async Task ConnectAndListenAsync(CancellationToken ct)
    {
        _webSocket = new ClientWebSocket();

        try
        {
            _log.Debug($"Connecting to recorder WebSocket at {_recorderSettings.WebSocketUrl}...");
            await _webSocket.ConnectAsync(new Uri(_recorderSettings.WebSocketUrl), ct);
            _log.Info("Connected to recorder WebSocket");

            // A message longer than 4096 bytes arrives over several receives, and its text is
            // collected in messageBuilder until EndOfMessage is set.
            var buffer = new byte[4096];
            var messageBuilder = new StringBuilder();

            while (_webSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    _log.Debug("Recorder WebSocket closed by server");
                    break;
                }

                // Binary frames are read and then ignored.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    messageBuilder.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));

                    if (result.EndOfMessage)
                    {
                        var message = messageBuilder.ToString();
                        // Cleared before processing so the next message starts empty, whatever
                        // ProcessMessageAsync does.
                        messageBuilder.Clear();

                        await ProcessMessageAsync(message, ct);
                    }
                }
            }
        }
        finally
        {
            // Closes only if still open; after StopAsync has already closed the socket, the state
            // is no longer Open, so no second close is sent.
            if (_webSocket.State == WebSocketState.Open)
            {
                try
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Shutting down", CancellationToken.None);
                }
                catch
                {
                    // Ignore close errors
                }
            }
            _webSocket.Dispose();
            _webSocket = null;
        }
    }

    private async Task ProcessMessageAsync(string message, CancellationToken ct)
    {
        try
        {
            // Any failure here, such as bad JSON or a non-numeric sessionId, is caught below and
            // logged, so one bad message drops only itself and never the connection.
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;

            if (!root.TryGetProperty("event", out var eventProp))
                return;

            var eventType = eventProp.GetString();
            int? sessionId = root.TryGetProperty("sessionId", out var sid) ? sid.GetInt32() : null;

            // Unrecognised event names fall through and do nothing. For the handled events the
            // database or queue work runs before the broadcast, so if a handler throws, the
            // broadcast for that event is skipped.
            switch (eventType)
            {
                case "sessionStarted":
                    await BroadcastSessionStartedAsync(root, sessionId);
                    break;

                case "sessionPaused":
                    await BroadcastSessionEventAsync("sessionPaused", sessionId);
                    break;

                case "sessionResumed":
                    await BroadcastSessionEventAsync("sessionResumed", sessionId);
                    break;

                case "sessionStopped":
                    await HandleSessionEndedAsync(root, ct);
                    await BroadcastSessionEventAsync("sessionStopped", sessionId);
                    break;

                case "chunkReady":
                    await HandleChunkReadyAsync(root, ct);
                    await BroadcastChunkEventAsync("chunkReady", root, sessionId);
                    break;

                case "chunkProcessed":
                    await HandleChunkProcessedAsync(root, ct);
                    await BroadcastChunkEventAsync("chunkProcessed", root, sessionId);
                    break;

                case "chunkMerged":
                    await HandleChunkMergedAsync(root, ct);
                    await BroadcastChunkEventAsync("chunkMerged", root, sessionId);
                    break;

                case "status":
                    await BroadcastStatusAsync(root);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to process WebSocket message: {Message}", message);
        }
    }

    private async Task BroadcastSessionStartedAsync(JsonElement root, int? sessionId)
    {
        var data = new
        {
            sessionId,
            startedAt = root.TryGetProperty("startedAt", out var sa) ? sa.GetString() : null,
        };
        await _broadcaster.BroadcastAsync(new WsEvent("sessionStarted", data), sessionId);
    }

    private async Task BroadcastSessionEventAsync(string eventType, int? sessionId)
    {
        await _broadcaster.BroadcastAsync(new WsEvent(eventType, new { sessionId }), sessionId);
    }

    private async Task BroadcastChunkEventAsync(string eventType, JsonElement root, int? sessionId)
    {
        var chunkId = root.TryGetProperty("chunkId", out var c) ? c.GetInt32() : (int?)null;
        var data = new { sessionId, chunkId };
        await _broadcaster.BroadcastAsync(new WsEvent(eventType, data), sessionId);
    }

    /// <summary>
    /// Unlike the other events, this one reads its fields from a nested "data" object and sends to
    /// every client rather than to one session.
    /// </summary>
    private async Task BroadcastStatusAsync(JsonElement root)
    {
        if (!root.TryGetProperty("data", out var statusData))
            return;

        // The ValueKind checks turn missing or wrongly typed fields into false or null instead of
        // throwing, so a partial status still gets broadcast.
        var isRecording = statusData.TryGetProperty("isRecording", out var ir) && ir.ValueKind == JsonValueKind.True;
        var isPaused = statusData.TryGetProperty("isPaused", out var ip) && ip.ValueKind == JsonValueKind.True;
        int? sessionId = statusData.TryGetProperty("sessionId", out var sid) && sid.ValueKind == JsonValueKind.Number ? sid.GetInt32() : null;
        var startedAt = statusData.TryGetProperty("startedAt", out var sa) && sa.ValueKind == JsonValueKind.String ? sa.GetString() : null;
        double? durationSeconds = statusData.TryGetProperty("durationSeconds", out var ds) && ds.ValueKind == JsonValueKind.Number ? ds.GetDouble() : null;

        var data = new { isRecording, isPaused, sessionId, startedAt, durationSeconds };
        await _broadcaster.BroadcastToAllAsync(new WsEvent("status", data));
    }

    private async Task HandleChunkReadyAsync(JsonElement root, CancellationToken ct)
    {
        if (!root.TryGetProperty("sessionId", out var sid) || !root.TryGetProperty("chunkId", out var cid))
            return;

        var recorderSessionId = sid.GetInt32();
        var chunkId = cid.GetInt32();

        _log.Debug($"Chunk ready: session={recorderSessionId}, chunk={chunkId}");

        // A new scope is created for each message because this listener runs as a long-lived
        // hosted service while the DbContext is scoped.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == recorderSessionId, ct);

        if (taskSession == null)
            return;

        // A chunk that is ready but not yet processed is left alone here; it is queued later when
        // its chunkProcessed event arrives. GetBoolean throws if isProcessed is not a boolean.
        if (root.TryGetProperty("isProcessed", out var isProcessed) && isProcessed.GetBoolean())
        {
            _uploadManager.QueueChunk(taskSession.Id, chunkId);
        }
    }

    private async Task HandleChunkProcessedAsync(JsonElement root, CancellationToken ct)
    {
        if (!root.TryGetProperty("sessionId", out var sid) || !root.TryGetProperty("chunkId", out var cid))
            return;

        var recorderSessionId = sid.GetInt32();
        var chunkId = cid.GetInt32();

        _log.Debug($"Chunk processed: session={recorderSessionId}, chunk={chunkId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == recorderSessionId, ct);

        if (taskSession == null)
            return;

        // Queued unconditionally, since a processed chunk for a known task session is ready to
        // upload.
        _uploadManager.QueueChunk(taskSession.Id, chunkId);
    }

    private async Task HandleChunkMergedAsync(JsonElement root, CancellationToken ct)
    {
        if (!root.TryGetProperty("sessionId", out var sid) || !root.TryGetProperty("chunkId", out var cid))
            return;

        var recorderSessionId = sid.GetInt32();
        var chunkId = cid.GetInt32();

        _log.Debug($"Chunk merged: session={recorderSessionId}, chunk={chunkId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == recorderSessionId, ct);

        if (taskSession == null)
            return;

        var chunkUpload = await db.ChunkUploads
            .FirstOrDefaultAsync(cu => cu.TaskSessionId == taskSession.Id &&
                                      cu.RecorderChunkId == chunkId, ct);

        // A merge event for a chunk with no ChunkUploads row is dropped; nothing records it for
        // later.
        if (chunkUpload == null)
        {
            _log.Debug($"No chunk record found for chunk {chunkId}, ignoring merge event");
            return;
        }

        // Only a chunk with no merge state or a failed one is reset to pending with its retry
        // count and error cleared. A chunk already pending or in another state keeps its current
        // values.
        if (chunkUpload.MergeStatus == null || chunkUpload.MergeStatus == "failed")
        {
            chunkUpload.MergeStatus = "pending";
            chunkUpload.MergeRetryCount = 0;
            chunkUpload.MergeErrorMessage = null;
            await db.SaveChangesAsync(ct);
        }

        // A merge is queued only after the chunk has a server id. Without one, the record is left
        // pending and nothing else is queued here.
        if (chunkUpload.ServerChunkId.HasValue)
        {
            _uploadManager.QueueMergeChunk(taskSession.Id, chunkId);
        }
        else
        {
            _log.Debug($"Chunk {chunkId} merge pending, will upload after chunk is uploaded to server");
        }
    }

    private async Task HandleSessionEndedAsync(JsonElement root, CancellationToken ct)
    {
        if (!root.TryGetProperty("sessionId", out var sid))
            return;

        var recorderSessionId = sid.GetInt32();

        _log.Debug($"Recorder session ended: {recorderSessionId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == recorderSessionId, ct);

        if (taskSession == null)
            return;

        var recorderSession = await _recorderClient.GetSessionAsync(recorderSessionId);
        if (recorderSession != null)
        {
            // EndedAt is copied even when it is null, which overwrites any earlier value; the
            // duration is then recomputed only when an end time exists.
            taskSession.EndedAt = recorderSession.EndedAt;
            if (recorderSession.EndedAt.HasValue)
            {
                // Elapsed whole seconds minus paused seconds; for example, 330 s elapsed with 30 s
                // paused gives 300. If the paused time exceeds the elapsed time, Math.Max clamps
                // the result to 0.
                var duration = (int)(recorderSession.EndedAt.Value - recorderSession.StartedAt).TotalSeconds
                             - recorderSession.TotalPausedSeconds;
                taskSession.TotalDurationSeconds = Math.Max(0, duration);
            }

            // Saved even when only EndedAt changed, or when it was set to null.
            await db.SaveChangesAsync(ct);
            _log.Info($"Task session {taskSession.Id} updated: EndedAt={taskSession.EndedAt}, Duration={taskSession.TotalDurationSeconds}s");
        }
        else
        {
            _log.Warn($"Failed to fetch session {recorderSessionId} details from recorder");
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _log.Debug("Stopping recorder event listener...");

        // Closes the socket before base.StopAsync cancels ExecuteAsync, so the recorder sees a
        // normal closure; the 2-second timeout keeps shutdown from waiting on an unresponsive
        // server.
        if (_webSocket is { State: WebSocketState.Open })
        {
            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Worker shutting down", timeoutCts.Token);
            }
            catch
            {
                // Abort is the fallback when the graceful close fails or times out, and any error
                // it raises is ignored so shutdown continues.
                try { _webSocket.Abort(); } catch { }
            }
        }

        await base.StopAsync(cancellationToken);
    }

    public override void Dispose()
    {
        // Covers a socket that is still set if the receive loop's finally block has not run.
        _webSocket?.Dispose();
        base.Dispose();
    }
}
