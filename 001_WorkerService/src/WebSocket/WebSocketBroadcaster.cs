using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

namespace WorkerService.WebSocket;

/// <summary>One message to Web UI clients, sent as {"event": ..., "data": ...}.</summary>
public record WsEvent(string Event, object? Data);

/// <summary>
/// Keeps the Web UI clients connected at /ws and sends them events. A client that gave
/// ?sessionId=N hears only that session's events and those sent to all.
/// </summary>
public class WebSocketBroadcaster
{
    private sealed record Client(System.Net.WebSockets.WebSocket Socket, int? SessionId)
    {
        // A WebSocket takes one send at a time, and events are broadcast from several tasks.
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<Client, byte> _clients = new();

    /// <summary>Serves one client until it closes; clients only listen, so what they send is dropped.</summary>
    public async Task HandleClientAsync(System.Net.WebSockets.WebSocket socket, int? sessionId, CancellationToken ct)
    {
        var client = new Client(socket, sessionId);
        _clients.TryAdd(client, 0);
        try
        {
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            _clients.TryRemove(client, out _);
        }
    }

    public Task BroadcastAsync(WsEvent evt, int? sessionId) =>
        SendAsync(evt, c => c.SessionId == null || c.SessionId == sessionId);

    public Task BroadcastToAllAsync(WsEvent evt) => SendAsync(evt, _ => true);

    private async Task SendAsync(WsEvent evt, Func<Client, bool> receives)
    {
        var message = JsonSerializer.SerializeToUtf8Bytes(evt, JsonOptions);
        foreach (var client in _clients.Keys.Where(receives))
        {
            await client.SendLock.WaitAsync();
            try
            {
                await client.Socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // The client has closed or dropped the connection.
                _clients.TryRemove(client, out _);
            }
            finally
            {
                client.SendLock.Release();
            }
        }
    }
}
