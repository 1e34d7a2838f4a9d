/*
 * Writes one slice, a run of chunks, into a file. The bytes of each chunk are copied from the
 * ChunkStore into the caller's buffer at the chunk's slice offset, and the first slice.Size bytes
 * are written at the slice's file offset. A database write is then queued that ensures a row
 * exists for the file and adds one InstalledChunk row per chunk. The buffer must hold every
 * chunk's SliceOffset plus ChunkSize and at least slice.Size bytes; otherwise Memory.Slice throws
 * ArgumentOutOfRangeException. FileFinalizer later sets the file's final status, hash and size.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public sealed class SliceWriter
{
    private readonly IFileSystem           _fileSystem;
    private readonly ILogger<SliceWriter> _logger;

    public SliceWriter(IFileSystem            fileSystem,
                       ILogger<SliceWriter> logger)
    {
        _fileSystem = fileSystem;
        _logger     = logger;
    }

    public async Task WriteSliceAsync(Stream    fileStream,
                                      UPath     fullPath,
                                      Slice   slice,
                                      Memory<byte> sliceBuffer,
                                      DbWriter      dbWriter,
                                      StatsReporter statsReporter,
                                      ChunkStore    chunkStore, CancellationToken cancellationToken = default) {
        // Example: chunks of 4 and 6 bytes at slice offsets 0 and 4 fill buffer bytes 0 to 9, and
        // a Size of 10 returns exactly that range.
        ReadOnlyMemory<byte> BuildSliceBuffer() {
            foreach (SliceChunk sliceChunk in slice.Chunks) {
                ArrayChunkData chunkData = chunkStore.GetChunk(sliceChunk.ChunkHash);
                Memory<byte>     writeMemory = sliceBuffer.Slice(sliceChunk.SliceOffset, sliceChunk.ChunkSize);
                chunkData.Span.CopyTo(writeMemory.Span);
                // The store's reference count for the chunk is updated only after its bytes have
                // been copied out.
                chunkStore.UpdateReferenceCount(sliceChunk.ChunkHash);
            }
            return sliceBuffer.Slice(0, (int)slice.Size);
        }

        var sliceData = BuildSliceBuffer();
        // FileOffset is cast from ulong to long for Seek.
        fileStream.Seek((long)slice.FileOffset, SeekOrigin.Begin);
        await fileStream.WriteAsync(sliceData, cancellationToken);
        _logger.LogDebug("Wrote Slice({Count} chunks, {Size}) to {FileName} chunks", slice.Chunks.Count, slice.Size, _fileSystem.ConvertPathToInternal(fullPath));
        statsReporter.ReportBytesWritten(slice.Size);
        await dbWriter.QueueWriteAsync(async (dbContext, token) => {
            ulong              pathId   = IdGenerator.GeneratePathId(fullPath);
            // The row is looked up by the path id derived from fullPath.
            InstalledFile? installedFile = await dbContext.InstalledFiles.FirstOrDefaultAsync(f => f.PathId == pathId, token);
            if (installedFile == null) {
                // A new row starts in the Updating state with zero size and hash as placeholders,
                // which FileFinalizer overwrites once the file is verified.
                installedFile = new InstalledFile() {
                                                      PathId           = pathId,
                                                      DepotId          = slice.DepotId,
                                                      Status           = InstalledFileStatus.Updating,
                                                      FullPath         = fullPath,
                                                      LastModifiedTime = DateTime.Now,
                                                      FileSize         = 0,
                                                      FileHash         = 0
                                                  };
                dbContext.InstalledFiles.Add(installedFile);
            }

            // Only Preallocated moves to Updating; any other existing status is left unchanged.
            if (installedFile.Status == InstalledFileStatus.Preallocated) {
                installedFile.Status = InstalledFileStatus.Updating;
            }

            foreach (SliceChunk sliceChunk in slice.Chunks) {
                // Each chunk id is derived from the path, the chunk's file offset and its hash, so
                // the same chunk at the same offset of the same file always gets the same id.
                InstalledChunk installedChunk = new InstalledChunk() {
                                                                         Id                 = IdGenerator.Generate(fullPath, sliceChunk.FileOffset, sliceChunk.ChunkHash),
                                                                         FullPath           = fullPath,
                                                                         Hash               = sliceChunk.ChunkHash,
                                                                         FileOffset         = sliceChunk.FileOffset,
                                                                         SizeOnDisk         = sliceChunk.ChunkSize,
                                                                         InstalledFilePathId = pathId
                                                                     };
                dbContext.InstalledChunks.Add(installedChunk);
            }
            // All chunk rows of the slice, and a new file row if one was created, are saved
            // together.
            await dbContext.SaveChangesAsync(token);
        });
    }
}
