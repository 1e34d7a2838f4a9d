/*
 * Completes an updated file. It sets the file to its expected length and last-write time, checks
 * its XxHash64 against the expected hash, and then queues a database write that marks it
 * installed. The stream must be writable and seekable, because it is resized, flushed, rewound and
 * read in full. A hash mismatch throws before anything is queued, so the file's row keeps its
 * earlier status. The queued write deletes the rows of the replaced chunks by id and updates the
 * InstalledFile found by path id with the verified hash, size and time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sylania.DistributionSystem.Core.Utilities;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public sealed class FileFinalizer {
    private readonly IFileSystem               _fileSystem;
    private readonly ILogger<FileFinalizer> _logger;

    public FileFinalizer(IFileSystem                fileSystem,
                         ILogger<FileFinalizer> logger) {
        _fileSystem = fileSystem;
        _logger     = logger;
    }

    public async Task FinalizeFileAsync(Stream          file,
                                        FileUpdate      fileUpdate,
                                        DbWriter        dbWriter,
                                        StatsReporter   statsReporter,
                                        CancellationToken cancellationToken = default) {
        XxHash64 hasher = new();
        // Truncates bytes left over from a longer previous version, or extends the file to the
        // full expected size.
        file.SetLength((long)fileUpdate.ExpectedSize);
        await file.FlushAsync(cancellationToken);
        _fileSystem.SetLastWriteTime(fileUpdate.FullPath, fileUpdate.LastModifiedTime);
        // Completion is reported before the hash check, so a file that then fails verification is
        // still counted.
        statsReporter.ReportFileCompleted();

        // Hashing reads from the start, after the flush, so the digest covers the whole file as
        // resized.
        file.Seek(0, SeekOrigin.Begin);
        byte[] fileHash = hasher.ComputeHash(file, null);
        // The 8-byte digest is read as a big-endian ulong to compare with ExpectedHash.
        ulong hash = BinaryPrimitives.ReadUInt64BigEndian(fileHash);
        if (hash != fileUpdate.ExpectedHash) {
            throw new Exception($"File doesn't match expected hash after update. File: {fileUpdate.FullPath}. Expected: {fileUpdate.ExpectedHash}. Actual: {hash}");
        }

        _logger.LogDebug("File Complete: {Path}", _fileSystem.ConvertPathToInternal(fileUpdate.FullPath));
        await dbWriter.QueueWriteAsync(async (dbContext, token) => {
            ulong                                pathId           = IdGenerator.GeneratePathId(fileUpdate.FullPath);
            List<long>                           chunkIdsToRemove = fileUpdate.RemovedChunks.Select(x => x.Id).ToList();
            // Chunk rows are matched by the ids of the removed chunks from the update plan.
            IQueryable<InstalledChunk> oldChunksQuery     = dbContext.InstalledChunks.Where(f => chunkIdsToRemove.Contains(f.Id));
            dbContext.RemoveRange(oldChunksQuery);
            // FirstAsync throws if no file row has this path id, and the save below is then
            // skipped.
            InstalledFile installedFile = await dbContext.InstalledFiles.FirstAsync(f => f.PathId == pathId, token);
            installedFile.Status           = InstalledFileStatus.Installed;
            installedFile.FileHash         = hash;
            installedFile.FileSize         = (long)fileUpdate.ExpectedSize;
            installedFile.LastModifiedTime = fileUpdate.LastModifiedTime;
            await dbContext.SaveChangesAsync(token);
        });
    }
}
