/*
 * Runs post-processing for recorded chunks on one long-running background task that drains a
 * blocking queue of chunk ids. Callers queue ids through TriggerProcessing or
 * ProcessPendingChunksAsync, and an id already seen by this instance is not queued again. For each
 * job, the chunk is loaded in a fresh DI scope. Audio chunks get a waveform image and a 32x MP3,
 * while video chunks are optionally compressed and get 1 fps, 32x and thumbnail outputs. Paths and
 * duration are then written back through ChunkService and announced on the event bus. Start must
 * be called for queued jobs to run, and Dispose stops the loop.
 */
using Catalog.Dashboard;
using Microsoft.Extensions.DependencyInjection;
using RecorderLib.Data;
using RecorderLib.Data.Entities;
using RecorderLib.Events;
using RecorderLib.Services;
using RecorderLib.Sources;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RecorderLib.Recording;

/// <summary>
/// Processes video chunks in the background
/// </summary>
public class ChunkProcessor : IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly RecorderEventBus _eventBus;
    private readonly FfmpegHelper _ffmpegHelper;
    private readonly CatalogLogger _log;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Unbounded FIFO queue shared by the producers (TriggerProcessing) and the single consumer
    /// (ProcessingLoop); it also serves as the lock object for _knownChunkIds.
    /// </summary>
    private readonly BlockingCollection<ChunkProcessingJob> _queue;
    /// <summary>
    /// Null until Start runs; Start uses it to avoid launching a second loop, and Dispose waits on
    /// it.
    /// </summary>
    private Task? _processingTask;
    /// <summary>
    /// Ids are added when queued and never removed, so a chunk id is queued at most once per
    /// instance, even after it succeeds or fails.
    /// </summary>
    private readonly HashSet<int> _knownChunkIds = new();

    /// <summary>
    /// Read by ProcessingLoop to hold jobs back, and by CompressVideoAsync to limit FFmpeg threads
    /// while a recording runs.
    /// </summary>
    public bool IsRecordingActive { get; set; }

    /// <summary>
    /// When true, process chunks while recording is still active
    /// </summary>
    public bool ProcessWhileRecording { get; set; }

    public ChunkProcessor(
        IServiceScopeFactory scopeFactory,
        RecorderEventBus eventBus,
        FfmpegHelper ffmpegHelper,
        CatalogLogger log)
    {
        _scopeFactory = scopeFactory;
        _eventBus = eventBus;
        _ffmpegHelper = ffmpegHelper;
        _log = log;
        _cts = new CancellationTokenSource();
        _queue = new BlockingCollection<ChunkProcessingJob>(new ConcurrentQueue<ChunkProcessingJob>());
    }

    /// <summary>
    /// Jobs added before Start stay buffered in the queue and run once the loop starts.
    /// </summary>
    public void Start()
    {
        if (_processingTask != null)
            return;

        _log.Debug("Starting background processing task");
        // LongRunning gives the loop its own thread, since it blocks on the queue, on Thread.Sleep
        // and on synchronous FFmpeg runs.
        _processingTask = Task.Factory.StartNew(ProcessingLoop, TaskCreationOptions.LongRunning);
    }

    private void ProcessingLoop()
    {
        // Blocks until a job arrives, and ends only after CompleteAdding is called and the queue
        // is empty.
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            // Cancellation is checked only after a job has been taken, so once Dispose cancels,
            // the next dequeued job ends the loop and any jobs still queued are dropped.
            if (_cts.Token.IsCancellationRequested)
                break;

            try
            {
                // Polls once per second: while recording is active and ProcessWhileRecording is
                // false, the job is held until recording stops.
                while (IsRecordingActive && !ProcessWhileRecording)
                    Thread.Sleep(1000);

                // Runs the async pipeline synchronously on this dedicated thread, so jobs are
                // processed strictly one at a time in queue order.
                ProcessChunkAsync(job).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.Error($"Error processing chunk {job.ChunkId}: {ex.Message}");
                // This catch runs only for errors that escape ProcessChunkAsync, such as a failed
                // database read, so the loop keeps running and the retry count still goes up; when
                // the database cannot store that either, the failure is only logged.
                try
                {
                    MarkChunkFailed(job.ChunkId, ex.Message).GetAwaiter().GetResult();
                }
                catch (Exception markEx)
                {
                    _log.Error($"Could not mark chunk {job.ChunkId} as failed: {markEx.Message}");
                }
            }
        }
    }

    private async Task ProcessChunkAsync(ChunkProcessingJob job)
    {
        // Each job gets its own scope, disposed when the method returns, so scoped services such
        // as ChunkService are not shared between jobs.
        using var scope = _scopeFactory.CreateScope();
        var chunkService = scope.ServiceProvider.GetRequiredService<ChunkService>();

        var chunk = await chunkService.GetAsync(job.ChunkId);
        // A missing database row is only logged; no failure is recorded and no event is emitted.
        if (chunk == null)
        {
            _log.Error($"Chunk {job.ChunkId} not found");
            return;
        }

        // A missing file is marked as failed (retry count incremented), but no started or failed
        // event is emitted.
        if (string.IsNullOrEmpty(chunk.OriginalPath) || !File.Exists(chunk.OriginalPath))
        {
            _log.Error($"Chunk file not found: {chunk.OriginalPath}");
            await MarkChunkFailed(job.ChunkId, $"File not found: {chunk.OriginalPath}");
            return;
        }

        // Only a SourceType equal to "audio", ignoring case, selects the audio branch; a null
        // recording or type falls through to video processing.
        var isAudio = chunk.SourceRecording?.SourceType?.Equals("audio", StringComparison.OrdinalIgnoreCase) ?? false;
        var sourceType = chunk.SourceRecording?.SourceType ?? "unknown";
        _eventBus.EmitChunkProcessingStarted(chunk.SessionId, chunk.Id, chunk.Sequence, sourceType);

        try
        {
            // With no session loaded, every optional output is produced, the original is kept, and
            // compression is off.
            var session = chunk.Session;
            var createOneFps = session?.CreateOneFpsVersion ?? true;
            var create32xSpeedup = session?.Create32xSpeedup ?? true;
            var createWaveform = session?.CreateWaveform ?? true;
            var storeOriginal = session?.StoreOriginal ?? true;
            var compressRecording = session?.CompressRecording ?? false;

            var dir = Path.GetDirectoryName(chunk.OriginalPath)!;
            var baseName = Path.GetFileNameWithoutExtension(chunk.OriginalPath);

            // Each output path stays null unless its file exists after generation, so the database
            // update and event carry only files that were actually produced.
            string? processedPath = null;
            string? proc1FpsPath = null;
            string? thumbnailPath = null;
            string? speedup32xPath = null;
            string? waveformPath = null;
            string? speedup32xAudioPath = null;
            double? duration = null;
            long? processedFileSize = null;

            if (isAudio)
            {
                // Audio chunk: generate waveform and 32x audio speedup only
                if (createWaveform)
                {
                    waveformPath = Path.Combine(dir, $"{baseName}_waveform.jpg");
                    await GenerateAudioWaveformAsync(chunk.OriginalPath!, waveformPath);
                    // The generators log FFmpeg errors instead of throwing, so the existence check
                    // is how a failed step is detected.
                    if (!File.Exists(waveformPath)) waveformPath = null;
                }

                if (create32xSpeedup)
                {
                    speedup32xAudioPath = Path.Combine(dir, $"{baseName}_32x.mp3");
                    await Generate32xAudioSpeedupAsync(chunk.OriginalPath!, speedup32xAudioPath);
                    if (!File.Exists(speedup32xAudioPath)) speedup32xAudioPath = null;
                }

                duration = await GetVideoDurationAsync(chunk.OriginalPath!);
            }
            else
            {
                // 1. Compress original if requested
                if (compressRecording && !chunk.IsProcessed)
                {
                    processedPath = Path.Combine(dir, $"{baseName}_processed.ts");
                    await CompressVideoAsync(chunk.OriginalPath!, processedPath);
                    processedFileSize = new FileInfo(processedPath).Length;
                }

                // 2. Get the actual start time of the video
                var startTime = await GetVideoStartTimeAsync(chunk.OriginalPath!) ?? 0;

                // 3. Generate 1fps version
                if (createOneFps)
                {
                    proc1FpsPath = Path.Combine(dir, $"{baseName}_1fps.ts");
                    await Generate1FpsVersionAsync(chunk.OriginalPath!, proc1FpsPath, startTime);
                    if (!File.Exists(proc1FpsPath)) proc1FpsPath = null;
                }

                // 4. Generate 32x speedup
                if (create32xSpeedup)
                {
                    // The 32x output is built from the 1 fps file when that exists, and otherwise
                    // from the original.
                    speedup32xPath = Path.Combine(dir, $"{baseName}_32x.ts");
                    // Use 1fps version as input for 32x speedup (much faster processing)
                    var input32x = proc1FpsPath ?? chunk.OriginalPath!;
                    // Calculate timestamp offset: startTime / 32
                    var timestampOffset = startTime / 32.0;
                    // The offset is scaled to the sped-up timeline, e.g. a chunk starting at 64 s
                    // gets an offset of 64 / 32 = 2.0 s.
                    await Generate32xSpeedupAsync(input32x, speedup32xPath, timestampOffset);
                    if (!File.Exists(speedup32xPath)) speedup32xPath = null;
                }

                // 5. Generate thumbnail
                thumbnailPath = Path.Combine(dir, $"{baseName}_thumb.jpg");
                // The thumbnail is always attempted for video chunks; no session flag turns it
                // off.
                await GenerateThumbnailAsync(chunk.OriginalPath!, thumbnailPath);
                if (!File.Exists(thumbnailPath)) thumbnailPath = null;

                // 6. Get duration
                duration = await GetVideoDurationAsync(chunk.OriginalPath!);
            }

            // Update chunk in database
            await chunkService.UpdateProcessingStatusAsync(chunk.Id, new ChunkProcessingUpdate(
                ProcessedPath: processedPath,
                Proc1FpsPath: proc1FpsPath,
                ThumbnailPath: thumbnailPath,
                Speedup32xPath: speedup32xPath,
                WaveformPath: waveformPath,
                Speedup32xAudioPath: speedup32xAudioPath,
                Duration: duration,
                ProcessedFileSize: processedFileSize ?? new FileInfo(chunk.OriginalPath!).Length,
                MarkAsProcessed: compressRecording && !storeOriginal && processedPath != null,
                ProcessingComplete: true));

            // The success event reports OriginalPath as null when the session does not store
            // originals.
            _log.Debug($"Chunk {chunk.Id} processed successfully");
            _eventBus.EmitChunkProcessed(chunk.SessionId, chunk.Id, new ChunkFiles(
                OriginalPath: storeOriginal ? chunk.OriginalPath : null,
                ProcessedPath: processedPath,
                Proc1FpsPath: proc1FpsPath,
                Speedup32xPath: speedup32xPath,
                ThumbnailPath: thumbnailPath,
                WaveformPath: waveformPath,
                Speedup32xAudioPath: speedup32xAudioPath));
        }
        catch (Exception ex)
        {
            // Any exception from generation or the database update is recorded as a failure and
            // reported on the event bus; if marking the failure throws, the exception reaches
            // ProcessingLoop's catch.
            _log.Error($"Processing failed for chunk {chunk.Id}: {ex.Message}");
            await MarkChunkFailed(chunk.Id, ex.Message);
            _eventBus.EmitChunkProcessingFailed(chunk.SessionId, chunk.Id, ex.Message);
        }
    }

    /// <summary>
    /// Runs FFmpeg synchronously, and the trailing await completes at once. Unlike the other
    /// generators, it throws on a non-zero exit or a missing output.
    /// </summary>
    private async Task CompressVideoAsync(string inputPath, string outputPath)
    {
        // Delete existing file to avoid FFmpeg prompt
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // Build FFmpeg command for video compression
        int? threadCount = null;
        // Example: with 8 logical processors, 8 / 4 = 2 threads are used during recording; with 2
        // processors, 2 / 4 = 0, which Math.Max raises to 1. When not recording, no -threads
        // option is passed.
        if (IsRecordingActive)
        {
            // During recording, use fewer threads
            threadCount = Math.Max(1, Environment.ProcessorCount / 4);
        }

        var threadArg = threadCount.HasValue ? $"-threads {threadCount}" : "";
        var config = PostProcessingConfig.Default;

        // The rate-control buffer is four times the max bitrate, e.g. a MaxBitrate of 2000 gives
        // -maxrate 2000k -bufsize 8000k; -an drops audio from the output.
        var commandLine = $"-y -i \"{inputPath}\" {threadArg} " +
            $"-c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} -pix_fmt yuv420p -profile:v high " +
            $"-an -g 60 -maxrate {config.MaxBitrate}k -bufsize {config.MaxBitrate * 4}k " +
            $"-f mpegts \"{outputPath}\"";

        _log.Debug("Compressing video: ffmpeg " + commandLine);
        // The 300000 ms timeout allows up to five minutes per chunk.
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 300000, logOutput: true);

        if (result.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg compression failed. Exit code: {result.ExitCode}. Error: {result.Stderr}");

        if (!File.Exists(outputPath))
            throw new InvalidOperationException("FFmpeg compression failed - no output file produced");

        await Task.CompletedTask;
    }

    /// <summary>
    /// Failures are only logged here; the caller decides by checking whether the output file
    /// exists.
    /// </summary>
    private async Task Generate1FpsVersionAsync(string inputPath, string outputPath, double outputStartTime)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // Extract 1 frame per second using the fps filter, with output timestamps
        // offset by the chunk's start time.
        var config = PostProcessingConfig.Default;
        // The invariant culture and F6 format make the offset use a dot separator in any locale,
        // e.g. 12.5 becomes "12.500000".
        var offset = outputStartTime.ToString("F6", CultureInfo.InvariantCulture);

        var commandLine = $"-y -i \"{inputPath}\" " +
            $"-c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} -pix_fmt yuv420p " +
            $"-vf \"fps=1\" -an " +
            $"-output_ts_offset {offset} " +
            $"-f mpegts \"{outputPath}\"";

        _log.Debug("Generating 1fps version: ffmpeg " + commandLine);
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 300000, logOutput: true);

        if (result.ExitCode != 0)
            _log.Error("1fps generation failed: " + result.Stderr);

        await Task.CompletedTask;
    }

    /// <summary>
    /// setpts=PTS/32 shrinks timestamps by 32, and -r 32 fixes the output rate. With -g 320, a
    /// keyframe falls every 320 frames, i.e. every 10 s of output at 32 fps.
    /// </summary>
    private async Task Generate32xSpeedupAsync(string inputPath, string outputPath, double outputStartTime)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // Use setpts filter to speed up video, with output at 32 fps
        // and timestamps offset by the given start time.
        var config = PostProcessingConfig.Default;
        var offset = outputStartTime.ToString("F6", CultureInfo.InvariantCulture);

        // No -f option is given here, so FFmpeg picks the container from the output file's
        // extension.
        var commandLine = $"-y -analyzeduration 100M -i \"{inputPath}\" " +
            $"-r 32 -c:v {config.Codec} -preset {config.Preset} -crf {config.Crf} " +
            $"-pix_fmt yuv420p -profile:v high " +
            $"-filter:v \"setpts=PTS/32\" " +
            $"-maxrate 5M -bufsize 20M -g 320 " +
            $"-output_ts_offset {offset} " +
            $"-an \"{outputPath}\"";

        _log.Debug("Generating 32x speedup: ffmpeg " + commandLine);
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 300000, logOutput: true);

        if (result.ExitCode != 0)
            _log.Error("32x speedup generation failed: " + result.Stderr);

        await Task.CompletedTask;
    }

    /// <summary>
    /// The thumbnail filter selects a representative frame, and scale=320:-1 sets the width to 320
    /// while keeping the aspect ratio.
    /// </summary>
    private async Task GenerateThumbnailAsync(string inputPath, string outputPath)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var commandLine = $"-y -i \"{inputPath}\" " +
            $"-vf \"thumbnail,scale=320:-1\" -frames:v 1 " +
            $"\"{outputPath}\"";

        _log.Debug("Generating thumbnail: ffmpeg " + commandLine);
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 60000, logOutput: true);

        if (result.ExitCode != 0)
            _log.Error("Thumbnail generation failed: " + result.Stderr);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when ffprobe cannot be found, exits with an error, or prints something that is
    /// not a number; the caller stores that null duration unchanged.
    /// </summary>
    private async Task<double?> GetVideoDurationAsync(string inputPath)
    {
        // With nokey=1 and noprint_wrappers=1, ffprobe prints only the bare duration value, which
        // is parsed below.
        var args = "-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 \"" + inputPath + "\"";
        
        // Find the ffprobe executable
        var ffprobePath = ProcessHelper.FindFfmpegExecutable("ffprobe");
        if (ffprobePath == null)
        {
            _log.Error("ffprobe not found");
            return null;
        }

        var result = ProcessHelper.Run(ffprobePath, args, 30000, logOutput: false);

        if (result.ExitCode == 0)
        {
            var output = result.Stdout.Trim();
            // The value is parsed with the invariant culture because ffprobe always writes a dot
            // as the decimal separator.
            if (double.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out var duration))
                return duration;
            else
            {
                // Log parsing failure
                _log.Error($"Failed to parse duration from ffprobe output: '{output}'");
            }
        }
        else
        {
            _log.Error($"ffprobe failed with exit code {result.ExitCode}: {result.Stderr}");
        }

        return await Task.FromResult<double?>(null);
    }

    /// <summary>
    /// Same query and null rules as GetVideoDurationAsync, but reads the container's start_time;
    /// the video branch of ProcessChunkAsync turns a null result into 0.
    /// </summary>
    private async Task<double?> GetVideoStartTimeAsync(string inputPath)
    {
        var args = "-v error -show_entries format=start_time -of default=noprint_wrappers=1:nokey=1 \"" + inputPath + "\"";
        
        // Find the ffprobe executable
        var ffprobePath = ProcessHelper.FindFfmpegExecutable("ffprobe");
        if (ffprobePath == null)
        {
            _log.Error("ffprobe not found");
            return null;
        }

        var result = ProcessHelper.Run(ffprobePath, args, 30000, logOutput: false);

        if (result.ExitCode == 0)
        {
            var output = result.Stdout.Trim();
            if (double.TryParse(output, NumberStyles.Float, CultureInfo.InvariantCulture, out var startTime))
                return startTime;
            else
            {
                // Log parsing failure
                _log.Error($"Failed to parse start_time from ffprobe output: '{output}'");
            }
        }
        else
        {
            _log.Error($"ffprobe failed with exit code {result.ExitCode}: {result.Stderr}");
        }

        return await Task.FromResult<double?>(null);
    }

    /// <summary>
    /// showwavespic draws the whole input into a single 640x120 image, and -frames:v 1 writes just
    /// that one frame.
    /// </summary>
    private async Task GenerateAudioWaveformAsync(string inputPath, string outputPath)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        var commandLine = $"-y -i \"{inputPath}\" " +
            $"-filter_complex \"showwavespic=s=640x120:colors=blue\" " +
            $"-frames:v 1 \"{outputPath}\"";

        _log.Debug("Generating audio waveform: ffmpeg " + commandLine);
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 60000, logOutput: true);

        if (result.ExitCode != 0)
            _log.Error("Waveform generation failed: " + result.Stderr);

        await Task.CompletedTask;
    }

    private async Task Generate32xAudioSpeedupAsync(string inputPath, string outputPath)
    {
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        // atempo=32 plays the audio 32 times faster without changing its pitch, so it stays
        // aligned with the 32x video speed.
        var commandLine = $"-y -i \"{inputPath}\" " +
            $"-filter:a \"atempo=32\" " +
            $"-q:a 1 \"{outputPath}\"";

        _log.Debug("Generating 32x audio speedup: ffmpeg " + commandLine);
        var result = ProcessHelper.Run(_ffmpegHelper.FfmpegPath, commandLine, 300000, logOutput: true);

        if (result.ExitCode != 0)
            _log.Error("Audio speedup generation failed: " + result.Stderr);

        await Task.CompletedTask;
    }

    /// <summary>
    /// Uses its own scope so it still works when the job's scope or service has failed. It records
    /// only the retry increment and the reason, not the processing outputs.
    /// </summary>
    private async Task MarkChunkFailed(int chunkId, string reason)
    {
        using var scope = _scopeFactory.CreateScope();
        var chunkService = scope.ServiceProvider.GetRequiredService<ChunkService>();
        
        await chunkService.UpdateProcessingStatusAsync(chunkId, new ChunkProcessingUpdate(
            IncrementRetryCount: true,
            ErrorMessage: reason));
    }

    public void TriggerProcessing(int chunkId)
    {
        // HashSet is not thread-safe, and callers may arrive from several threads, so the check
        // and the enqueue run together under this lock.
        lock (_queue)
        {
            if (_knownChunkIds.Add(chunkId))
            {
                _log.Debug($"Queued chunk {chunkId} for processing");
                // After Dispose has called CompleteAdding, BlockingCollection.Add throws
                // InvalidOperationException.
                _queue.Add(new ChunkProcessingJob(chunkId));
            }
        }
    }

    /// <summary>
    /// Process any pending chunks from previous sessions or crashed recordings
    /// </summary>
    public async Task ProcessPendingChunksAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var chunkService = scope.ServiceProvider.GetRequiredService<ChunkService>();

        // Chunks that are already queued are skipped by TriggerProcessing's duplicate check, so
        // calling this again does not queue them twice.
        var pendingChunks = await chunkService.GetPendingProcessingAsync();
        if (pendingChunks.Count == 0)
            return;

        _log.Info($"Found {pendingChunks.Count} pending chunks from previous sessions");
        foreach (var chunk in pendingChunks)
            TriggerProcessing(chunk.Id);
    }

    public void Dispose()
    {
        // Cancel must come before CompleteAdding so the loop exits after its current job instead
        // of draining the remaining queue.
        _cts.Cancel();
        _queue.CompleteAdding();
        // Waits at most 5 s for the current job; an FFmpeg run still in progress can outlast this,
        // and Dispose returns anyway.
        _processingTask?.Wait(TimeSpan.FromSeconds(5));
        _cts.Dispose();
    }
}
