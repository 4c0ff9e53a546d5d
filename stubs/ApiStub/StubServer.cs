// Stand-in for the API server that the worker uploads to, for local runs and tests; it is not
// the real server. It needs a bearer token on every request, keeps sessions, files and records
// in memory, and checks only that what a record refers to is known.
using System.Collections.Concurrent;

namespace ApiStub;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var sessions = new ConcurrentDictionary<long, long>();
        var files = new ConcurrentDictionary<string, byte[]>();
        var records = new ConcurrentDictionary<long, long>();
        long lastId = 0;

        app.Use(async (context, next) =>
        {
            string? auth = context.Request.Headers.Authorization;
            if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == "Bearer ".Length)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            app.Logger.LogInformation("{Method} {Path}", context.Request.Method, context.Request.Path);
            await next();
        });

        var api = app.MapGroup("/mail1/TaskTime");

        api.MapPost("CreateSession", (CreateSession request) =>
        {
            var id = Interlocked.Increment(ref lastId);
            sessions[id] = request.TaskID;
            return Results.Ok(new { SessionID = id });
        });

        api.MapPost("UploadFile", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.Count != 1)
                return Results.BadRequest("Send one file");
            using var content = new MemoryStream();
            await form.Files[0].CopyToAsync(content);
            var fileId = $"file-{Interlocked.Increment(ref lastId)}";
            files[fileId] = content.ToArray();
            return Results.Ok(new { FileId = fileId });
        });

        api.MapPost("UploadProcessedRecordChunked", (ProcessedRecord record) =>
        {
            if (!sessions.ContainsKey(record.SessionID))
                return Results.NotFound($"Unknown session {record.SessionID}");
            string?[] fileIds = [record.RawFileId, record.OneFpsFileId, record.SpeedupFileId, record.ThumbnailFileId, record.WaveformFileId];
            var unknown = fileIds.Where(f => f != null && !files.ContainsKey(f)).ToList();
            if (unknown.Count > 0)
                return Results.BadRequest($"Unknown files {string.Join(", ", unknown)}");
            var id = Interlocked.Increment(ref lastId);
            records[id] = record.SessionID;
            return Results.Ok(new { TaskTimeRecordID = id });
        });

        api.MapPost("UploadMergedRecordChunked", (MergedRecord merged) =>
        {
            if (!records.ContainsKey(merged.TaskTimeID))
                return Results.NotFound($"Unknown record {merged.TaskTimeID}");
            string?[] fileIds = [merged.MergedFileId, merged.MergedSpeedupFileId];
            if (fileIds.Any(f => f != null && !files.ContainsKey(f)))
                return Results.BadRequest("Unknown merged file");
            return Results.Ok();
        });

        return app;
    }

    public record CreateSession(long TaskID);
    public record ProcessedRecord(long SessionID, string? RawFileId, string? OneFpsFileId, string? SpeedupFileId, string? ThumbnailFileId, string? WaveformFileId);
    public record MergedRecord(long TaskTimeID, string? MergedFileId, string? MergedSpeedupFileId);
}
