/*
 * Turns the chunks that file updates require into byte-range download requests per bundle. Chunks
 * are grouped by bundle hash, sorted by bundle offset and de-duplicated by offset. Runs of chunks
 * that sit end to start are merged into one request, and each ChunkRange records where that
 * chunk's compressed bytes begin inside the request's data.
 */
using Sylania.DistributionSystem.Core.Domain;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed class DownloadRequestAggregator
{
    public List<DownloadRequest> Aggregate(IList<FileUpdate> fileUpdates)
    {
        var chunks = fileUpdates
            .OrderBy(f => f.FullPath.FullName)
            .SelectMany(x => x.RequiredChunks)
            .ToList();

        return Aggregate(chunks);
    }

    public List<DownloadRequest> Aggregate(IList<ManifestChunk> manifestChunks)
    {
        var requests = new List<DownloadRequest>();
        
        foreach (var bundleChunks in manifestChunks.GroupBy(x => x.BundleHash))
        {
            var sortedBundleChunks = bundleChunks.OrderBy(b => b.BundleOffset);
            DownloadRequest? currentRequest = null;
            ulong currentOffset = 0;
            // A chunk needed by several files appears once per offset, so it is downloaded once.
            foreach (var chunk in sortedBundleChunks.DistinctBy(x => x.BundleOffset))
            {
                // Merge only when the chunk starts exactly where the request ends, since any gap
                // starts a new request. Example: request From 0 Until 100 plus a 50-byte chunk at
                // offset 100 gives Until 150, with the new range at RequestDataOffset 100.
                if (currentRequest is not null && currentRequest.Until == chunk.BundleOffset)
                {
                    currentRequest.Until += chunk.ChunkCompressedSize;
                    currentRequest.ChunkRanges.Add(new ChunkRange
                    {
                        RequestDataOffset = (int)currentOffset,
                        ExpectedHash = chunk.ChunkHash,
                        RawSize = chunk.ChunkRawSize,
                        CompressedSize = chunk.ChunkCompressedSize
                    });
                    currentOffset += chunk.ChunkCompressedSize;
                }
                else
                {
                    currentRequest = new DownloadRequest
                    {
                        From = chunk.BundleOffset,
                        Until = chunk.BundleOffset + chunk.ChunkCompressedSize,
                        BundleHash = chunk.BundleHash,
                        ChunkRanges =
                        [
                            new ChunkRange
                            {
                                RequestDataOffset = 0,
                                ExpectedHash = chunk.ChunkHash,
                                RawSize = chunk.ChunkRawSize,
                                CompressedSize = chunk.ChunkCompressedSize
                            }
                        ]
                    };
                    // currentOffset counts the bytes already in the request, so the next merged
                    // chunk's range starts after this one.
                    currentOffset = chunk.ChunkCompressedSize;
                    requests.Add(currentRequest);
                }
            }
        }

        return requests;
    }
}
