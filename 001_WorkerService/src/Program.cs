/*
 * Startup for the worker service. It checks that the worker and recorder databases can be reached
 * and tries to set up any that cannot, exiting with code 1 if either is still unavailable. Next it
 * registers the services and creates any missing tables, then maps the /ws endpoint for Web UI
 * clients. Once the host has started, it starts the chunk processor, works through the backlog and
 * blocks until shutdown. The local PrepareDatabaseAsync reads port and log, so both must be
 * assigned before its first call.
 */
using Catalog.Dashboard;
using Catalog.DatabaseSetup;
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data;
using RecorderLib.Recording;
using RecorderLib.Services;
using WorkerService.Data;
using WorkerService.Recorder;
using WorkerService.Services;
using WorkerService.Upload;
using WorkerService.WebSocket;

var builder = WebApplication.CreateBuilder(args);
var log = new CatalogLogger();
var config = builder.Configuration;
// When the setting is absent, this is null, and null is passed unchanged to BuildConnectionString
// and TryAutoSetupAsync.
var port = config.GetValue<int?>("Database:Port");

// The two settings are database names. Both must resolve before any service is registered, because
// the DbContext registrations below capture the connection strings returned here.
var workerConnection = await PrepareDatabaseAsync(config["Database:Worker"]!);
var recorderConnection = await PrepareDatabaseAsync(config["Database:Recorder"]!);
// The reason has already been logged by PrepareDatabaseAsync, so this only ends the process.
if (workerConnection == null || recorderConnection == null)
    return 1;

builder.Services.AddSingleton(log);
builder.Services.AddSingleton<RecorderEventBus>();
builder.Services.AddDbContext<WorkerDbContext>(o => o.UseNpgsql(workerConnection));
builder.Services.AddDbContext<RecorderDbContext>(o => o.UseNpgsql(recorderConnection));
// Scoped services get a fresh DbContext per scope. Singletons such as UploadManager open their own
// scopes to use them.
builder.Services.AddScoped<ChunkService>();
builder.Services.AddScoped<SessionService>();
builder.Services.AddSingleton<FfmpegHelper>();
builder.Services.AddSingleton<ChunkProcessor>();
builder.Services.AddSingleton<UploadManager>();
builder.Services.AddSingleton<WebSocketBroadcaster>();
builder.Services.AddSingleton(new ApiSettings(config.GetValue<bool>("Api:DevMode")) { BaseUrl = config["Api:BaseUrl"] });
builder.Services.AddHostedService<RecorderEventHandler>();

// Disposing the app at the end disposes the ChunkProcessor with the other services.
await using var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated only creates tables in a database that has none. An existing schema is left as
    // it is, so entity changes are not applied to it.
    await scope.ServiceProvider.GetRequiredService<WorkerDbContext>().Database.EnsureCreatedAsync();
    await scope.ServiceProvider.GetRequiredService<RecorderDbContext>().Database.EnsureCreatedAsync();
}

app.UseWebSockets();
// Web UI clients connect here, optionally for one session: /ws?sessionId=N.
app.Map("/ws", async (HttpContext context, WebSocketBroadcaster broadcaster) =>
{
    // Plain HTTP requests to /ws get 400 and no connection.
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    // A missing or non-numeric sessionId gives null. The broadcaster's filter then lets that
    // client hear every event.
    int? sessionId = int.TryParse(context.Request.Query["sessionId"], out var id) ? id : null;
    // The socket is disposed once HandleClientAsync returns, after the client closes or the
    // request is aborted.
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await broadcaster.HandleClientAsync(socket, sessionId, context.RequestAborted);
});

// RecorderEventHandler is subscribed once the app has started, so the events of chunks left
// unprocessed by earlier sessions reach it.
await app.StartAsync();
var processor = app.Services.GetRequiredService<ChunkProcessor>();
processor.Start();
// The backlog is awaited before the host is left to wait for shutdown, so these steps run strictly
// in this order.
await processor.ProcessPendingChunksAsync();
await app.WaitForShutdownAsync();
return 0;

// Returns the connection string when a connection succeeds, either at once or after auto-setup. On
// failure it logs the error and returns null. The string is built once and is not rebuilt after
// setup.
async Task<string?> PrepareDatabaseAsync(string name)
{
    var initializer = new DatabaseInitializer();
    var connectionString = DatabaseInitializer.BuildConnectionString(name, port);
    if (await initializer.TryConnectAsync(connectionString))
        return connectionString;

    var setup = await initializer.TryAutoSetupAsync(name, port);
    if (setup.Success)
    {
        // A setup result without its own message is logged with a generic line naming the
        // database.
        log.Info(setup.Message ?? $"Database '{name}' set up");
        return connectionString;
    }
    log.Error($"Database '{name}' is not ready: {setup.Error}");
    return null;
}
