/*
 * Relays recorder events from the event bus to WebSocket clients and, for some events, updates the
 * worker database or queues upload work first. StartAsync attaches HandleEvent to the bus and
 * StopAsync detaches it. Each event is handed to HandleEventAsync on a detached task, which
 * matches the event type, runs any database or upload step and then broadcasts an anonymous
 * payload. Database work uses a fresh service scope per event. Every handler finds the TaskSession
 * row whose RecorderSessionId matches the event's session before it passes task session id and
 * recorder chunk id to UploadManager.
 */
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RecorderLib.Events;
using RecorderLib.Recording;
using RecorderLib.Services;
using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Upload;
using WorkerService.WebSocket;

namespace WorkerService.Recorder;

/// <summary>
/// Subscribes to RecorderEventBus events and:
/// 1. Broadcasts relevant state to connected Web UI clients via WebSocket
/// 2. Triggers upload actions when chunks are processed
/// </summary>
public class RecorderEventHandler : IHostedService
{
    private readonly RecorderEventBus _eventBus;
    /// <summary>
    /// Opens a short-lived scope per event, so WorkerDbContext and SessionService are resolved for
    /// that event alone and disposed when each handler method returns.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly UploadManager _uploadManager;
    private readonly WebSocketBroadcaster _broadcaster;
    private readonly CatalogLogger _log;

    public RecorderEventHandler(
        RecorderEventBus eventBus,
        IServiceScopeFactory scopeFactory,
        UploadManager uploadManager,
        WebSocketBroadcaster broadcaster,
        CatalogLogger log)
    {
        _eventBus = eventBus;
        _scopeFactory = scopeFactory;
        _uploadManager = uploadManager;
        _broadcaster = broadcaster;
        _log = log;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Events raised before this subscription, or after StopAsync removes it, never reach this
        // class.
        _eventBus.OnEvent += HandleEvent;
        _log.Debug("Recorder event handler started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing does not wait for event tasks that HandleEvent already started; those may
        // still finish after StopAsync returns.
        _eventBus.OnEvent -= HandleEvent;
        _log.Debug("Recorder event handler stopped");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Because the returned task is discarded, several events can be in progress at once. Their
    /// database and broadcast steps may interleave, so no order between events is kept beyond the
    /// order in which they started.
    /// </summary>
    private void HandleEvent(RecorderEvent e)
    {
        // Fire and forget - don't block the event bus
        _ = HandleEventAsync(e);
    }

    /// <summary>
    /// Any exception from a handler or broadcast is caught below and logged with the event type, so
    /// failures stay inside this method rather than on the discarded task. A failure skips only the
    /// remaining steps of that one event.
    /// </summary>
    private async Task HandleEventAsync(RecorderEvent e)
    {
        try
        {
            // Event types with no case here are ignored. Each case awaits its steps in sequence,
            // so a database step finishes, or throws and skips the broadcast, before clients are
            // told.
            switch (e)
            {
                case RecorderEvent.SessionStarted evt:
                    await BroadcastSessionStartedAsync(evt);
                    break;

                case RecorderEvent.SessionPaused evt:
                    await BroadcastSessionEventAsync("sessionPaused", evt.SessionId);
                    break;

                case RecorderEvent.SessionResumed evt:
                    await BroadcastSessionEventAsync("sessionResumed", evt.SessionId);
                    break;

                // The TaskSession end time and duration are saved before sessionStopped is
                // broadcast, so a read prompted by that event finds the updated row.
                case RecorderEvent.SessionStopped evt:
                    await HandleSessionEndedAsync(evt.SessionId);
                    await BroadcastSessionEventAsync("sessionStopped", evt.SessionId);
                    break;

                // Failed sessions take the same end-of-session path as stopped ones, so EndedAt
                // and the duration are recorded either way.
                case RecorderEvent.SessionFailed evt:
                    await HandleSessionEndedAsync(evt.SessionId);
                    await BroadcastSessionEventAsync("sessionFailed", evt.SessionId);
                    break;

                case RecorderEvent.ChunkReady evt:
                    await HandleChunkReadyAsync(evt);
                    await BroadcastChunkEventAsync("chunkReady", evt.SessionId, evt.ChunkId);
                    break;

                // The chunk is queued for upload before the broadcast. If no TaskSession matches
                // the recorder session, nothing is queued but the broadcast still goes out.
                case RecorderEvent.ChunkProcessed evt:
                    await HandleChunkProcessedAsync(evt);
                    await BroadcastChunkEventAsync("chunkProcessed", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.ChunkMerged evt:
                    await HandleChunkMergedAsync(evt); // Merge transcript to server first
                    await BroadcastChunkEventAsync("chunkMerged", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.ChunkAudioMerged evt:
                    // Convert to regular ChunkMerged for handling
                    await HandleChunkMergedAsync(new RecorderEvent.ChunkMerged(
                        evt.SessionId, evt.ChunkId, evt.WithAudioPath, evt.WithAudioSpeedupPath));
                    // Clients still receive the distinct chunkAudioMerged type, even though the
                    // handling above reuses the ChunkMerged path with WithAudioPath and
                    // WithAudioSpeedupPath in its two path slots.
                    await BroadcastChunkEventAsync("chunkAudioMerged", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.StatusUpdate evt:
                    await BroadcastStatusAsync(evt);
                    break;

                case RecorderEvent.ChunkProcessingStarted evt:
                    await BroadcastChunkEventAsync("chunkProcessingStarted", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.ChunkProcessingFailed evt:
                    await BroadcastChunkEventAsync("chunkProcessingFailed", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.SourceRecordingFailed evt:
                    await BroadcastSessionEventAsync("sourceRecordingFailed", evt.SessionId);
                    break;

                case RecorderEvent.SessionPostProcessingStarted evt:
                    await BroadcastSessionEventAsync("sessionPostProcessingStarted", evt.SessionId);
                    break;

                case RecorderEvent.SessionPostProcessingCompleted evt:
                    await BroadcastSessionEventAsync("sessionPostProcessingCompleted", evt.SessionId);
                    break;

                case RecorderEvent.SessionPostProcessingFailed evt:
                    await BroadcastSessionEventAsync("sessionPostProcessingFailed", evt.SessionId);
                    break;

                case RecorderEvent.ChunkMergeFailed evt:
                    await BroadcastChunkEventAsync("chunkMergeFailed", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.ChunkAudioMergeFailed evt:
                    await BroadcastChunkEventAsync("chunkAudioMergeFailed", evt.SessionId, evt.ChunkId);
                    break;

                case RecorderEvent.Error evt:
                    await BroadcastSessionEventAsync("error", evt.SessionId);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _log.Error($"Error handling recorder event {e.EventType}: {ex.Message}");
        }
    }

    private async Task BroadcastSessionStartedAsync(RecorderEvent.SessionStarted evt)
    {
        // Format "O" produces round-trip ISO 8601 text. The session id is passed as the
        // broadcast's second argument as well as in the payload, unlike status updates.
        await _broadcaster.BroadcastAsync(new WsEvent("sessionStarted", new
        {
            sessionId = evt.SessionId,
            timestamp = evt.Timestamp.ToString("O")
        }), evt.SessionId);
    }

    /// <summary>
    /// Shared by every session-level event that carries nothing but the id. The same id goes into
    /// the payload and is passed as the broadcast target argument.
    /// </summary>
    private async Task BroadcastSessionEventAsync(string eventType, int sessionId)
    {
        await _broadcaster.BroadcastAsync(new WsEvent(eventType, new
        {
            sessionId
        }), sessionId);
    }

    private async Task BroadcastChunkEventAsync(string eventType, int sessionId, int chunkId)
    {
        await _broadcaster.BroadcastAsync(new WsEvent(eventType, new
        {
            sessionId,
            chunkId
        }), sessionId);
    }

    private async Task BroadcastStatusAsync(RecorderEvent.StatusUpdate evt)
    {
        var s = evt.Status;
        // Status goes out through BroadcastToAllAsync with no session argument. startedAt is null
        // when StartedAt has no value.
        await _broadcaster.BroadcastToAllAsync(new WsEvent("status", new
        {
            isRecording = s.IsRecording,
            isPaused = s.IsPaused,
            sessionId = s.SessionId,
            startedAt = s.StartedAt?.ToString("O"),
            totalSeconds = s.TotalSeconds
        }));
    }

    private async Task HandleChunkReadyAsync(RecorderEvent.ChunkReady evt)
    {
        _log.Debug($"Chunk ready: session={evt.SessionId}, chunk={evt.ChunkId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        // Find corresponding task session
        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == evt.SessionId);
    }

    private async Task HandleChunkProcessedAsync(RecorderEvent.ChunkProcessed evt)
    {
        _log.Debug($"Chunk processed: session={evt.SessionId}, chunk={evt.ChunkId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        // Find corresponding task session
        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == evt.SessionId);

        // A recorder session with no linked TaskSession is ignored, and no upload is queued.
        if (taskSession == null) return;

        // Queue chunk for upload
        _uploadManager.QueueChunk(taskSession.Id, evt.ChunkId);
    }

    /// <summary>
    /// Handle chunk merged event - queue merge to server if chunk upload already completed.
    /// If chunk upload has not completed yet (ServerChunkId is null), the merge stays pending.
    /// </summary>
    private async Task HandleChunkMergedAsync(RecorderEvent.ChunkMerged evt)
    {
        _log.Debug($"Chunk merged: session={evt.SessionId}, chunk={evt.ChunkId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();

        // Find corresponding task session
        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == evt.SessionId);

        // Without a linked TaskSession there is no ChunkUpload row to look up, so the merge is
        // dropped here.
        if (taskSession == null) return;

        // Find the corresponding chunk upload record
        var chunkUpload = await db.ChunkUploads
            .FirstOrDefaultAsync(cu => cu.TaskSessionId == taskSession.Id &&
                                       cu.RecorderChunkId == evt.ChunkId);

        // Without a ChunkUpload row for this chunk there is nothing to hold the merge state, so
        // the event is dropped.
        if (chunkUpload == null)
        {
            _log.Debug($"No chunk record found for chunk {evt.ChunkId}, ignoring merge event");
            return;
        }

        // Set merge_status to pending
        if (chunkUpload.MergeStatus == null || chunkUpload.MergeStatus == "failed")
        {
            // Only mark as pending if not yet initialized or in failed state
            chunkUpload.MergeStatus = "pending";
            // The count and message are reset together with the status, so a merge retried after
            // "failed" starts clean. A row already "pending", or in any other state, keeps its
            // count, so a repeated merge event does not restart it.
            chunkUpload.MergeRetryCount = 0;
            chunkUpload.MergeErrorMessage = null;
            // Saved before any merge is queued below, so the pending state is stored first.
            await db.SaveChangesAsync();
        }

        // If chunk upload has completed (has ServerChunkId), queue merge immediately
        if (chunkUpload.ServerChunkId.HasValue)
        {
            // A ServerChunkId marks the chunk as already on the server, so the merge is queued
            // now. Otherwise only the pending status set above records it.
            _uploadManager.QueueMergeChunk(taskSession.Id, evt.ChunkId);
        }
        else
        {
            _log.Debug($"Chunk {evt.ChunkId} merge pending, will upload after chunk is uploaded to server");
        }
    }

    /// <summary>
    /// Handle recorder session ended - update TaskSession with EndedAt and TotalDurationSeconds.
    /// </summary>
    private async Task HandleSessionEndedAsync(int recorderSessionId)
    {
        _log.Debug($"Recorder session ended: {recorderSessionId}");

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // Resolved from the same scope as the DbContext. It supplies the recorder's own session
        // details: start, end and paused seconds.
        var recorderSessionService = scope.ServiceProvider.GetRequiredService<SessionService>();

        // Find corresponding task session
        var taskSession = await db.TaskSessions
            .FirstOrDefaultAsync(ts => ts.RecorderSessionId == recorderSessionId);

        if (taskSession == null) return;

        // Get details from recorder database
        var details = await recorderSessionService.GetDetailsAsync(recorderSessionId);
        // Null details leave the TaskSession unchanged, and only a warning is logged.
        if (details != null)
        {
            // EndedAt is copied even when null, so a null end time overwrites any earlier value.
            // In that case the duration below keeps its old value.
            taskSession.EndedAt = details.EndedAt;
            if (details.EndedAt.HasValue)
            {
                // The wall-clock span minus paused time, truncated to whole seconds. For example,
                // a start of 10:00:00 and an end of 10:30:00.8 give 1800 after the cast, and 300
                // paused seconds leave 1500.
                var totalDuration = (int)(details.EndedAt.Value - details.StartedAt).TotalSeconds - details.TotalPausedSeconds;
                // Clamped so that paused seconds larger than the elapsed span never store a
                // negative duration.
                taskSession.TotalDurationSeconds = Math.Max(0, totalDuration);
            }
            await db.SaveChangesAsync();
            // Logs the stored values, which are read back from the entity after saving.
            _log.Info($"Task session {taskSession.Id} updated: EndedAt={taskSession.EndedAt}, Duration={taskSession.TotalDurationSeconds}s");
        }
        else
        {
            _log.Warn($"Failed to fetch session {recorderSessionId} details from recorder DB");
        }
    }
}
