/*
 * Scoped data access for chunks over the recorder DbContext. It loads one chunk with its related
 * rows, applies partial processing updates, and lists the chunks whose processing has not
 * completed.
 */
using Microsoft.EntityFrameworkCore;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Recording;

namespace RecorderLib.Services;

public class ChunkService
{
    /// <summary>
    /// Comes from the caller's DI scope, so this service shares the tracked entities of that scope.
    /// </summary>
    private readonly RecorderDbContext _db;

    public ChunkService(RecorderDbContext db)
    {
        _db = db;
    }

    /// <summary>The chunk with its session and source recording, or null.</summary>
    public Task<Chunk?> GetAsync(int chunkId) =>
        _db.Chunks.Include(c => c.Session).Include(c => c.SourceRecording)
            .FirstOrDefaultAsync(c => c.Id == chunkId);

    /// <summary>
    /// Does nothing, without saving, when the chunk does not exist. Null members keep the stored
    /// value, so a path or ErrorMessage cannot be cleared back to null here, and flags can only be
    /// turned on. For example, ProcessedPath "a.mp4" with IncrementRetryCount on a chunk whose
    /// RetryCount is 2 sets the path, keeps the other paths and leaves RetryCount at 3.
    /// </summary>
    public async Task UpdateProcessingStatusAsync(int chunkId, ChunkProcessingUpdate update)
    {
        // FindAsync returns the already tracked instance if this context has loaded the chunk
        // before.
        var chunk = await _db.Chunks.FindAsync(chunkId);
        if (chunk == null)
            return;

        chunk.ProcessedPath = update.ProcessedPath ?? chunk.ProcessedPath;
        chunk.Proc1FpsPath = update.Proc1FpsPath ?? chunk.Proc1FpsPath;
        chunk.ThumbnailPath = update.ThumbnailPath ?? chunk.ThumbnailPath;
        chunk.Speedup32xPath = update.Speedup32xPath ?? chunk.Speedup32xPath;
        chunk.WaveformPath = update.WaveformPath ?? chunk.WaveformPath;
        chunk.Speedup32xAudioPath = update.Speedup32xAudioPath ?? chunk.Speedup32xAudioPath;
        chunk.Duration = update.Duration ?? chunk.Duration;
        chunk.ProcessedFileSize = update.ProcessedFileSize ?? chunk.ProcessedFileSize;
        chunk.ErrorMessage = update.ErrorMessage ?? chunk.ErrorMessage;
        if (update.MarkAsProcessed) chunk.IsProcessed = true;
        if (update.ProcessingComplete) chunk.ProcessingComplete = true;
        if (update.IncrementRetryCount) chunk.RetryCount++;

        // Saves once per call, so all the changed fields are written together.
        await _db.SaveChangesAsync();
    }

    /// <summary>Chunks whose processing has not completed, oldest first.</summary>
    public Task<List<Chunk>> GetPendingProcessingAsync() =>
        _db.Chunks.Where(c => !c.ProcessingComplete).OrderBy(c => c.Id).ToListAsync();
}
