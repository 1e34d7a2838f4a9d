/*
 * Deletes the files planned for removal from disk and queues one database write that removes their
 * InstalledFile rows, then reports the elapsed time. Path ids come from
 * IdGenerator.GeneratePathId, the same derivation the other stages use to key file rows, so they
 * match the existing rows. All disk deletes finish before the single write is queued.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public sealed class FileRemover {
    private readonly IFileSystem             _fileSystem;
    private readonly ILogger<FileRemover> _logger;

    public FileRemover(IFileSystem              fileSystem,
                       ILogger<FileRemover> logger) {
        _fileSystem = fileSystem;
        _logger     = logger;
    }

    public async Task RemoveFilesAsync(StatsReporter        statsReporter,
                                       List<FileDelete> fileDeletes,
                                       DbWriter        dbWriter) {
        List<ulong> pathIds    = [];
        long        startTime  = Stopwatch.GetTimestamp();

        foreach (FileDelete fileDelete in fileDeletes) {
            ulong pathId = IdGenerator.GeneratePathId(fileDelete.FullPath);
            pathIds.Add(pathId);
            // Progress is reported before the delete; if DeleteFile throws, the method stops and
            // no rows are removed.
            statsReporter.ReportFileCompleted();
            _fileSystem.DeleteFile(fileDelete.FullPath);
        }

        await dbWriter.QueueWriteAsync(async (dbContext, token) => {
            IQueryable<InstalledFile> removed = dbContext.InstalledFiles.Where(f => pathIds.Contains(f.PathId));
            // The InMemory provider has no ExecuteDelete, so its rows are loaded and removed instead.
            if (dbContext.Database.IsInMemory()) {
                // Include loads each file's chunks along with it, so they are tracked together
                // with the removed files in the InMemory case.
                dbContext.InstalledFiles.RemoveRange(await removed.Include(f => f.InstalledChunks).ToListAsync(token));
                await dbContext.SaveChangesAsync(token);
            } else {
                // Runs a single DELETE in the database without loading or tracking the rows.
                await removed.ExecuteDeleteAsync(token);
            }
        });
        _logger.LogDebug("Files Deleted {Count}", fileDeletes.Count);
        // Measures from before the first delete until the write has been queued.
        TimeSpan deletionTime = Stopwatch.GetElapsedTime(startTime);
        statsReporter.ReportCompletionTime("File Remover", deletionTime);
        _logger.LogDebug("File Remover Finished in {Time:c}", deletionTime);
    }
}
