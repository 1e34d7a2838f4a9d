/*
 * Runs an update plan end to end. It starts a background database writer and a download speed
 * monitor, then connects the downloader and the compression manager through an unbounded channel;
 * both share the chunk store. Files are then written one at a time in plan order. Each slice waits
 * until its chunks are in the store or a stage fails, and each file is finalized after its slices.
 * Only after every file is written does it await the stages and remove the planned files. The
 * background tasks are stopped on every path, and statistics are logged and the store cleared only
 * on success.
 */
using Sylania.DistributionSystem.Core.Extensions;
using Sylania.DistributionSystem.Core.Utilities;
using Sylania.DistributionSystem.Installer.Jobs.Update.DTOs;
using Sylania.DistributionSystem.Installer.Jobs.Update.Stages;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Humanizer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Polly;
using System.Buffers;
using System.Diagnostics;
using System.Threading.Channels;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class UpdatePipeline(
        IPackageDbContextFactoryBuilder packageDbContextFactoryBuilder,
        BundleRangeDownloader bundleRangeDownloader,
        SliceWriter sliceWriter,
        FileFinalizer fileFinalizer,
        FileRemover fileRemover,
        CompressionManager compressionManager,
        IFileSystem fileSystem,
        ILogger<UpdatePipeline> logger)
{
    private readonly BundleRangeDownloader _bundleRangeDownloader = bundleRangeDownloader;
    private readonly CompressionManager _compressionManager = compressionManager;
    private readonly FileFinalizer _fileFinalizer = fileFinalizer;
    private readonly FileRemover _fileRemover = fileRemover;
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly ILogger<UpdatePipeline> _logger = logger;
    private readonly IPackageDbContextFactoryBuilder _packageDbContextFactoryBuilder = packageDbContextFactoryBuilder;
    private readonly SliceWriter _sliceWriter = sliceWriter;

    public async Task Update(UpdatePlan plan, StatsReporter statsReporter, CancellationToken cancellationToken = default)
    {
        var start = Stopwatch.GetTimestamp();
        _logger.LogInformation("{UpdateFilesCount} files to update. {FileRemoveCount} files to remove",
            plan.UpdateFiles.Count, plan.RemoveFiles.Count);

        statsReporter.SetPlan(plan);

        // Database changes are queued to this writer rather than made inline; it runs until Stop
        // in the finally below.
        DbWriter dbWriter = new(_packageDbContextFactoryBuilder, plan.PackageId);
        ChunkStore chunkStore = new(plan.UpdateFiles);

        var dbWriterTask = dbWriter.StartAsync(cancellationToken);
        DownloadSpeedCalculator downloadSpeedCalculator = new(statsReporter);
        var downloadSpeedMonitor = downloadSpeedCalculator.MonitorDownloadSpeed(cancellationToken);

        var downloaderChannel = Channel.CreateUnbounded<RequestData>();

        var decompressorChannel = Channel.CreateUnbounded<List<ulong>>();

        var downloader = _bundleRangeDownloader.StartAsync(plan.DownloadRequests, statsReporter, downloaderChannel.Writer,
            cancellationToken);

        // Reads the downloader's channel and receives the chunk store that the slice loop below
        // waits on.
        var compressorManagerTask = _compressionManager.StartAsync(downloaderChannel.Reader, decompressorChannel.Writer,
            statsReporter, downloadSpeedCalculator, chunkStore, 3, cancellationToken);
        // Combined task that lets a stage failure end a chunk wait instead of leaving it blocked.
        var stages = new[] { downloader, compressorManagerTask }.WhenAllOrFaulted();

        // Rent returns at least 64 MiB, and the same buffer is reused for every slice.
        using var sliceBuffer = MemoryPool<byte>.Shared.Rent(67108864);

        // Retries opening a file with a one-second delay, using the library's default attempt
        // count and stopping after 60 seconds in total.
        ResiliencePipeline fileRetryPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new()
            {
                Delay = TimeSpan.FromSeconds(1)
            }).AddTimeout(TimeSpan.FromSeconds(60))
            .Build();

        try
        {
            foreach (var fileUpdate in plan.UpdateFiles)
            {
                var directoryPath = fileUpdate.FullPath.GetDirectory();
                var createdDirs = CreateDirectoriesAndTrack(directoryPath);
                // Database work is queued only when directories were created. It runs on the
                // writer's background task, not before the file is written.
                if (createdDirs.Any())
                    await dbWriter.QueueWriteAsync(async (context, token) =>
                    {
                        foreach (var dir in createdDirs)
                        {
                            // Looked up by path, so directories already recorded, in this run or an
                            // earlier one, are skipped; the id is given by the database.
                            if (await context.InstalledDirs.AnyAsync(d => d.FullPath == dir, token))
                                continue;
                            InstalledDir installedDir = new()
                            {
                                DepotId = fileUpdate.DepotId,
                                FullPath = dir
                            };

                            context.InstalledDirs.Add(installedDir);
                            // Saving after each add makes the next lookup see the row just
                            // inserted.
                            await context.SaveChangesAsync(token);
                        }
                    });
                // OpenOrCreate does not truncate, so existing content stays except where slices
                // write over it.
                var file = fileRetryPipeline.Execute(() =>
                {
                    return _fileSystem.OpenFile(fileUpdate.FullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                        FileShare.ReadWrite);
                });

                try
                {
                    foreach (var slice in fileUpdate.Slices)
                    {
                        var chunkHashes = slice.Chunks.Select(x => x.ChunkHash).ToList();
                        // Writing blocks until every chunk of the slice is in the store, so files are
                        // written in plan order however downloads finish.
                        // A failed download or decompression ends the wait with its error.
                        var chunksReady = chunkStore.WaitForChunksAsync(chunkHashes, cancellationToken);
                        await await Task.WhenAny(chunksReady, stages);
                        // If the stages finish first without error, the inner await returns, and
                        // this line still waits for the chunks.
                        await chunksReady;
                        await _sliceWriter.WriteSliceAsync(file,
                            fileUpdate.FullPath,
                            slice,
                            sliceBuffer.Memory,
                            dbWriter,
                            statsReporter,
                            chunkStore,
                            cancellationToken);
                    }

                    await _fileFinalizer.FinalizeFileAsync(file, fileUpdate, dbWriter, statsReporter, cancellationToken);
                }
                finally
                {
                    // The file is closed even when a slice write or finalizing fails.
                    if (file is not null)
                        await file.DisposeAsync();
                }
            }

            // Waits for the download and decompression stages only after all files are written; their
            // errors surface here, or end a wait for chunks above.
            await stages;

            // Runs only after every file is written and both stages have succeeded.
            await _fileRemover.RemoveFilesAsync(statsReporter, plan.RemoveFiles, dbWriter);
        }
        finally
        {
            // Stopped on failure too, so neither background task outlives the update.
            dbWriter.Stop();
            downloadSpeedCalculator.Stop();
        }

        // Reached only on success. On failure these tasks are stopped in the finally but not
        // awaited.
        await dbWriterTask;
        await downloadSpeedMonitor;

        var duration = Stopwatch.GetElapsedTime(start);
        // Divides the planned download bytes by the whole update time; for example, 600 MB over 60
        // seconds logs about 10 MB/s.
        _logger.LogInformation("Average download speed: {AverageSpeed}",
            statsReporter.Report().TotalBytesToDownload.Bytes().Per(duration).Humanize());
        _logger.LogInformation("Maximum download speed: {MaximumSpeed}",
            statsReporter.MaximumDownloadSpeed.Bytes().Per(1.Seconds()).Humanize());

        foreach ((var service, var time) in statsReporter.GetCompletionTimes())
        {
            _logger.LogInformation("{Service} completed in {Time:c}", service, time);
        }

        _logger.LogInformation("Installation complete in {Time:c}", duration);

        // Cleared only after a successful run.
        chunkStore.Clear();
    }

    /// <summary>
    /// Walks up from the path, pushing each ancestor onto a stack, then pops them top-down and
    /// creates those that are missing. The return value lists only the directories created, parents
    /// first. For example, if /a exists, /a/b/c yields [/a/b, /a/b/c].
    /// </summary>
    public List<UPath> CreateDirectoriesAndTrack(UPath path)
    {
        // Skip if directory already exists
        if (_fileSystem.DirectoryExists(path))
        {
            // An existing directory yields an empty list, so the caller queues no database work.
            return new();
        }

        List<UPath> createdDirs = new();
        Stack<UPath> dirsToCheck = new();

        // Collect all missing directories first
        while (!path.IsEmpty && !path.IsNull)
        {
            dirsToCheck.Push(path);
            try
            {
                path = path.GetDirectory();
            }
            catch
            {
                // GetDirectory throwing at the top of the path ends the walk, and the directories
                // collected so far are still created.
                break; // Reached root or invalid path
            }
        }

        // Create missing directories in top-down order
        while (dirsToCheck.Count > 0)
        {
            UPath currentDir = dirsToCheck.Pop();
            if (!_fileSystem.DirectoryExists(currentDir))
            {
                _fileSystem.CreateDirectory(currentDir);
                createdDirs.Add(currentDir);
            }
        }

        return createdDirs;
    }
}
