/*
 * Singleton that sends chunk files to the API server without blocking its callers. QueueChunk and
 * QueueMergeChunk write jobs into a channel, and a single loop started in the constructor drains
 * it. A chunk job makes sure a ChunkUpload row exists and creates the server session the first
 * time one is needed. It then uploads each existing file through UploadFile and posts a record
 * that refers to the returned file ids, storing the record id as ServerChunkId. A merge job needs
 * that id and posts the merged files against it, and a successful chunk upload re-queues a merge
 * already marked pending. Each job opens its own DI scope, and the outcome is persisted as status
 * strings on the row.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Channels;
using Catalog.Dashboard;
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data.Entities;
using RecorderLib.Services;
using WorkerService.Data;
using WorkerService.Data.Entities;
using WorkerService.Services;

namespace WorkerService.Upload;

/// <summary>
/// Uploads processed chunks and their merged files to the API server. Queued jobs run one at a
/// time on a background task, in the order they were queued.
/// </summary>
public class UploadManager
{
    /// <summary>
    /// UploadManager is a singleton, while WorkerDbContext and ChunkService are scoped, so each job
    /// creates a scope to resolve them.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ApiSettings _apiSettings;
    private readonly CatalogLogger _log;
    /// <summary>
    /// One client is shared by every request. No Timeout is set, so HttpClient's default of 100
    /// seconds applies.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Unbounded, so TryWrite succeeds without waiting. Nothing in this class completes the writer,
    /// so the reader loop runs for the life of the process.
    /// </summary>
    private readonly Channel<(int TaskSessionId, int RecorderChunkId, bool Merge)> _queue =
        Channel.CreateUnbounded<(int, int, bool)>();

    public UploadManager(IServiceScopeFactory scopeFactory, ApiSettings apiSettings, CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _apiSettings = apiSettings;
        _log = log;
        // Starts the consumer as soon as DI constructs the singleton. Its exceptions per job are
        // caught inside the loop.
        _ = Task.Run(ProcessQueueAsync);
    }

    public void QueueChunk(int taskSessionId, int recorderChunkId) =>
        _queue.Writer.TryWrite((taskSessionId, recorderChunkId, false));

    public void QueueMergeChunk(int taskSessionId, int recorderChunkId) =>
        _queue.Writer.TryWrite((taskSessionId, recorderChunkId, true));

    private async Task ProcessQueueAsync()
    {
        // Jobs come out in write order, and the next one is read only after the current upload has
        // been awaited.
        await foreach (var job in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // Exceptions outside the upload methods' own try blocks, such as database errors
                // while finding or saving the row, end up here. They are logged and the loop moves
                // on to the next job.
                if (job.Merge)
                    await UploadMergeAsync(job.TaskSessionId, job.RecorderChunkId);
                else
                    await UploadChunkAsync(job.TaskSessionId, job.RecorderChunkId);
            }
            catch (Exception ex)
            {
                _log.Error($"Upload job for chunk {job.RecorderChunkId} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Outcome is written to the ChunkUpload row: "uploaded" with the server record id, or "failed"
    /// with the exception message.
    /// </summary>
    private async Task UploadChunkAsync(int taskSessionId, int recorderChunkId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        // An existing row for the pair is reused, so a repeated upload updates it rather than
        // adding another.
        var upload = await FindUploadAsync(db, taskSessionId, recorderChunkId);
        if (upload == null)
        {
            upload = new ChunkUpload { TaskSessionId = taskSessionId, RecorderChunkId = recorderChunkId };
            db.ChunkUploads.Add(upload);
            // The row is saved as "pending" before any network call, so a later failure always has
            // a row to mark failed.
            await db.SaveChangesAsync();
        }

        try
        {
            var chunk = await GetChunkAsync(scope, recorderChunkId);
            // SingleAsync throws when the task session is missing. That happens inside the try, so
            // the chunk is marked failed.
            var taskSession = await db.TaskSessions.SingleAsync(ts => ts.Id == taskSessionId);
            var credential = await GetCredentialAsync(db);

            // The server session is created only once per task session. It is saved immediately,
            // so later chunks reuse it even if this chunk's record post fails.
            if (taskSession.ServerSessionId == null)
            {
                var created = await PostJsonAsync<CreateSessionResponse>(credential, "TaskTime/CreateSession", new CreateSessionRequest
                {
                    TaskID = taskSession.TaskId,
                    StartedAt = taskSession.StartedAt ?? taskSession.CreatedAt,
                    EndedAt = taskSession.EndedAt,
                    DurationSeconds = taskSession.TotalDurationSeconds ?? 0,
                });
                taskSession.ServerSessionId = created.SessionID;
                await db.SaveChangesAsync();
            }

            // Files are uploaded one after another before the record is posted, and a missing file
            // contributes a null id. Raw prefers the processed file over the original, and speedup
            // prefers the video over the audio version. The short casts are unchecked, so a
            // Sequence of 40000 arrives as -25536. A chunk without a source recording sends
            // RecordID 0.
            var record = await PostJsonAsync<UploadProcessedRecordResponse>(credential, "TaskTime/UploadProcessedRecordChunked", new UploadProcessedRecordChunkedRequest
            {
                SessionID = taskSession.ServerSessionId.Value,
                TaskID = taskSession.TaskId,
                Sequence = (short)chunk.Sequence,
                StartTime = chunk.Session?.StartedAt ?? taskSession.CreatedAt,
                RecordID = (short)(chunk.SourceRecordingId ?? 0),
                Duration = chunk.Duration,
                SourceName = chunk.SourceRecording?.SourceName ?? "",
                RawFileId = await UploadFileAsync(credential, chunk.ProcessedPath ?? chunk.OriginalPath),
                OneFpsFileId = await UploadFileAsync(credential, chunk.Proc1FpsPath),
                SpeedupFileId = await UploadFileAsync(credential, chunk.Speedup32xPath ?? chunk.Speedup32xAudioPath),
                ThumbnailFileId = await UploadFileAsync(credential, chunk.ThumbnailPath),
                WaveformFileId = await UploadFileAsync(credential, chunk.WaveformPath),
            });
            upload.ServerChunkId = record.TaskTimeRecordID;
            upload.UploadStatus = "uploaded";
            upload.UploadError = null;
            _log.Info($"Chunk {recorderChunkId} uploaded as record {record.TaskTimeRecordID}");
        }
        catch (Exception ex)
        {
            // ServerChunkId is left as it was, so a chunk that was uploaded earlier keeps its id
            // and can still have a pending merge queued below.
            upload.UploadStatus = "failed";
            upload.UploadError = ex.Message;
            _log.Error($"Upload of chunk {recorderChunkId} failed: {ex.Message}");
        }
        // A single save covers both the success and the failure branch.
        await db.SaveChangesAsync();

        // A merge reported before the chunk was on the server was left pending; it goes now. The
        // status is read anew, since RecorderEventHandler may have set it during the upload.
        if (upload.ServerChunkId.HasValue &&
            await db.ChunkUploads.AnyAsync(cu => cu.Id == upload.Id && cu.MergeStatus == "pending"))
            QueueMergeChunk(taskSessionId, recorderChunkId);
    }

    /// <summary>
    /// Returns without touching the row when there is no row or no server record yet. The merge
    /// status then stays as it was until a chunk upload re-queues it.
    /// </summary>
    private async Task UploadMergeAsync(int taskSessionId, int recorderChunkId)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkerDbContext>();
        var upload = await FindUploadAsync(db, taskSessionId, recorderChunkId);
        if (upload?.ServerChunkId == null)
            return;

        try
        {
            var chunk = await GetChunkAsync(scope, recorderChunkId);
            var credential = await GetCredentialAsync(db);
            // The response body is not read. Success means only that PostAsync did not throw, and
            // merged files missing on disk are sent as null ids.
            using var response = await PostAsync(credential, "TaskTime/UploadMergedRecordChunked", JsonContent.Create(new UploadMergedRecordChunkedRequest
            {
                TaskTimeID = upload.ServerChunkId.Value,
                MergedFileId = await UploadFileAsync(credential, chunk.MergedPath),
                MergedSpeedupFileId = await UploadFileAsync(credential, chunk.MergedSpeedupPath),
            }));
            upload.MergeStatus = "uploaded";
            upload.MergeErrorMessage = null;
            _log.Info($"Merged files of chunk {recorderChunkId} uploaded");
        }
        catch (Exception ex)
        {
            upload.MergeStatus = "failed";
            // The count grows only on failure. Nothing in this class re-queues a failed merge.
            upload.MergeRetryCount++;
            upload.MergeErrorMessage = ex.Message;
            _log.Error($"Merge upload of chunk {recorderChunkId} failed: {ex.Message}");
        }
        await db.SaveChangesAsync();
    }

    private static Task<ChunkUpload?> FindUploadAsync(WorkerDbContext db, int taskSessionId, int recorderChunkId) =>
        db.ChunkUploads.FirstOrDefaultAsync(cu => cu.TaskSessionId == taskSessionId && cu.RecorderChunkId == recorderChunkId);

    private static async Task<Chunk> GetChunkAsync(IServiceScope scope, int recorderChunkId) =>
        await scope.ServiceProvider.GetRequiredService<ChunkService>().GetAsync(recorderChunkId)
            ?? throw new InvalidOperationException($"Chunk {recorderChunkId} is not in the recorder database");

    /// <summary>
    /// The most recently updated credential is used. With none stored, the job fails with "Not
    /// signed in".
    /// </summary>
    private static async Task<Credential> GetCredentialAsync(WorkerDbContext db) =>
        await db.Credentials.OrderByDescending(c => c.UpdatedAt).FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("Not signed in: no stored credential");

    /// <summary>Uploads a file that exists and gives the server's id for it; otherwise null.</summary>
    private async Task<string?> UploadFileAsync(Credential credential, string? path)
    {
        // A missing file is skipped rather than failing the job, and the record is posted without
        // it.
        if (path == null || !File.Exists(path))
            return null;

        await using var stream = File.OpenRead(path);
        var form = new MultipartFormDataContent { { new StreamContent(stream), "file", Path.GetFileName(path) } };
        using var response = await PostAsync(credential, "TaskTime/UploadFile", form);
        // ReadFromJsonAsync uses web defaults, so the property name matches regardless of case.
        return (await response.Content.ReadFromJsonAsync<UploadFileResponse>())!.FileId;
    }

    private async Task<T> PostJsonAsync<T>(Credential credential, string path, object body)
    {
        using var response = await PostAsync(credential, path, JsonContent.Create(body));
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private async Task<HttpResponseMessage> PostAsync(Credential credential, string path, HttpContent content)
    {
        // The base depends on the credential's datacenter. Relative resolution follows Uri rules:
        // a base ending in .../mail1/ gives .../mail1/TaskTime/UploadFile, but .../mail1 without
        // the slash drops that last segment.
        var baseUrl = new Uri(_apiSettings.GetMailApiBaseUrl(credential.DatacenterCode));
        // Disposing the request also disposes its content, including a file's StreamContent, once
        // the send has finished.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, path)) { Content = content };
        // Without a token, the request goes out with no Authorization header.
        if (credential.AccessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.AccessToken);

        var response = await _http.SendAsync(request);
        // On a non-success status the body is read into the message, for example
        // "TaskTime/UploadFile failed with 401 Unauthorized: ...". On success the caller owns the
        // response and must dispose it.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            response.Dispose();
            throw new HttpRequestException($"{path} failed with {(int)response.StatusCode} {response.StatusCode}: {body}");
        }
        return response;
    }
}
