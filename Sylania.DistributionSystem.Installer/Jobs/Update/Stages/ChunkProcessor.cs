/*
 * Reads zstd-compressed chunks laid end to end in a stream, in the order of the given ranges, so
 * the stream must start at the first range. Each chunk is decompressed into a buffer from the
 * chunk store, checked against its expected raw size and XxHash64, and added to the store. The
 * method returns the hashes in range order, and the progress callback receives the number of
 * compressed bytes read.
 */
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Microsoft.Extensions.Logging;
using System.IO.Hashing;
using ZstdSharp;

namespace Sylania.DistributionSystem.Installer.Jobs.Update.Stages;

public class ChunkProcessor(ILogger logger)
{
    private readonly ILogger _logger = logger;

    public List<ulong> ReadAndPartitionIntoChunksStream(Stream stream, IList<ChunkRange> chunkRanges,
            ChunkStore chunkStore, IProgress<int>? progress = null)
    {
        var allChunksHashes = new List<ulong>();

        void ProcessChunkRange(ChunkRange range)
        {
            using (var decompressor = new Decompressor())
            {
                // Sized from the range's compressed size, so the whole compressed chunk sits on
                // the stack at once.
                Span<byte> sourceBuffer = stackalloc byte[(int)range.CompressedSize];

                // Read directly into stack-allocated buffer
                int totalRead = 0;
                while (totalRead < (int)range.CompressedSize)
                {
                    int remainingBufferSize = (int)range.CompressedSize - totalRead;
                    // Reading at most 8192 bytes per call keeps progress reports at that
                    // granularity or finer.
                    int toRead = Math.Min(8192, remainingBufferSize);
                    var read = stream.Read(sourceBuffer.Slice(totalRead, toRead));
                    // Stream.Read may return fewer bytes than asked, so the loop continues. Zero
                    // means the stream ended, and only the bytes read go to the decompressor.
                    if (read == 0) break;
                    totalRead += read;

                    progress?.Report(read);
                }

                // Rent a buffer for the decompressed data
                var rawBuffer = ChunkStore.GetChunkBuffer((int)range.RawSize);

                // Perform decompression
                var written = 0;
                try
                {
                    written = decompressor
                        .Unwrap(sourceBuffer[..totalRead], rawBuffer);
                }
                catch
                {
                    Console.WriteLine();
                    throw;
                }

                var chunkData = new ArrayChunkData(rawBuffer, written);

                // On either mismatch the exception ends the whole call and this chunk is not added
                // to the store. Chunks added earlier remain.
                if (written != (int)range.RawSize)
                    throw new Exception("Sizes don't match");
                if (XxHash64.HashToUInt64(chunkData.Span) != range.ExpectedHash)
                    throw new Exception("Hashes don't match!");

                chunkStore.Add(range.ExpectedHash, chunkData);
                // A hash that appears in several ranges is added to the list once per range.
                allChunksHashes.Add(range.ExpectedHash);
            }
        }

        // Process chunk ranges sequentially (no parallelism)
        foreach (var chunkRange in chunkRanges)
        {
            ProcessChunkRange(chunkRange);
        }

        return allChunksHashes;
    }
}
