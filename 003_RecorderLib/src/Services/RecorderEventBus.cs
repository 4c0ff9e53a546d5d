using RecorderLib.Events;

namespace RecorderLib.Services;

/// <summary>
/// In-process channel for recorder events. Handlers run synchronously on the emitting thread, in
/// the order they subscribed.
/// </summary>
public class RecorderEventBus
{
    public event Action<RecorderEvent>? OnEvent;

    public void Emit(RecorderEvent e) => OnEvent?.Invoke(e);

    public void EmitChunkProcessingStarted(int sessionId, int chunkId, int sequence, string sourceType) =>
        Emit(new RecorderEvent.ChunkProcessingStarted(sessionId, chunkId, sequence, sourceType));

    public void EmitChunkProcessed(int sessionId, int chunkId, ChunkFiles files) =>
        Emit(new RecorderEvent.ChunkProcessed(sessionId, chunkId, files));

    public void EmitChunkProcessingFailed(int sessionId, int chunkId, string reason) =>
        Emit(new RecorderEvent.ChunkProcessingFailed(sessionId, chunkId, reason));
}
