/*
 * Unit tests for the installer's planning and chunk rules: slice planning over chunk lists,
 * merging bundle byte ranges into download requests, checking downloaded chunks, and waking chunk
 * waiters. Inputs come from the Chunk helper or from bytes compressed and hashed in place, with no
 * server involved.
 */
using System.IO.Hashing;
using Microsoft.Extensions.Logging.Abstractions;
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer.Jobs.Update;
using Sylania.DistributionSystem.Installer.Jobs.Update.Stages;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Zio;
using ZstdSharp;

namespace Sylania.Tests;

public class InstallerRuleTests
{
    /// <summary>
    /// Builds a chunk whose hash comes from its file offset and bundle, so chunks in one test stay
    /// distinct; for example, fileOffset 10 in bundle 1 gives hash 311. The raw and compressed
    /// sizes are equal.
    /// </summary>
    private static ManifestChunk Chunk(ulong fileOffset, ulong bundleOffset, ulong bundle = 1, ulong size = 10) => new()
    {
        ChunkHash = fileOffset * 31 + bundle, FileOffset = fileOffset, ChunkRawSize = size,
        ChunkCompressedSize = size, BundleHash = bundle, BundleOffset = bundleOffset
    };

    [Fact]
    public void SlicePlanner_JoinsAdjacentChunksAndSplitsOnGapBundleChangeAndCap()
    {
        // The chunks are listed out of order on purpose. File offsets 0 and 10 join into (0,20),
        // 30 starts a new slice after the gap from 20 to 30, and 40 is adjacent to 30 but sits in
        // bundle 2.
        var slices = SlicePlanner.Plan((UPath)"/f", Guid.Empty, [Chunk(10, 0), Chunk(0, 10), Chunk(30, 20), Chunk(40, 0, bundle: 2)]);
        Assert.Equal([(0UL, 20UL), (30UL, 10UL), (40UL, 10UL)], slices.Select(s => (s.FileOffset, s.Size)));
        Assert.Equal([0, 10], slices[0].Chunks.Select(c => c.SliceOffset));

        // Sixty-five adjacent chunks in one bundle split into slices of 64 and 1, so a slice holds
        // at most 64 chunks.
        var capped = SlicePlanner.Plan((UPath)"/f", Guid.Empty, Enumerable.Range(0, 65).Select(i => Chunk((ulong)i * 10, (ulong)i * 10)).ToList());
        Assert.Equal([64, 1], capped.Select(s => s.Chunks.Count));
    }

    [Fact]
    public void DownloadRequestAggregator_MergesAdjacentRangesSplitsGapsAndAsksARepeatOnce()
    {
        // The bundle ranges are 0-10, 10-20, 10-20 again and 25-35. The first three merge into one
        // request with two ranges, not three, and the gap before 25 starts a second request.
        var requests = new DownloadRequestAggregator().Aggregate([Chunk(0, 0), Chunk(10, 10), Chunk(20, 10), Chunk(30, 25)]);

        Assert.Equal([(0UL, 20UL), (25UL, 35UL)], requests.Select(r => (r.From, r.Until)));
        Assert.Equal([0, 10], requests[0].ChunkRanges.Select(c => c.RequestDataOffset));
    }

    [Fact]
    public void ChunkProcessor_RejectsAWrongHashOrSize()
    {
        var raw = "chunk bytes"u8.ToArray();
        var compressed = new Compressor().Wrap(raw).ToArray();
        var hash = XxHash64.HashToUInt64(raw);
        List<ulong> Process(ulong expectedHash, ulong rawSize) => new ChunkProcessor(NullLogger.Instance).ReadAndPartitionIntoChunksStream(
            new MemoryStream(compressed),
            [new ChunkRange { RequestDataOffset = 0, ExpectedHash = expectedHash, CompressedSize = (ulong)compressed.Length, RawSize = rawSize }],
            new ChunkStore([]));

        Assert.Equal([hash], Process(hash, (ulong)raw.Length));
        Assert.Throws<Exception>(() => Process(hash + 1, (ulong)raw.Length));
        Assert.Throws<Exception>(() => Process(hash, (ulong)raw.Length + 5));
    }

    [Fact]
    public async Task ChunkStore_WakesEveryWaiterOnTheSameChunks()
    {
        var store = new ChunkStore([]);
        var first = store.WaitForChunksAsync([1, 2]);
        // The second waiter asks for the same chunks in another order.
        var second = store.WaitForChunksAsync([2, 1]);

        store.Add(1, new ArrayChunkData(ChunkStore.GetChunkBuffer(1), 1));
        store.Add(2, new ArrayChunkData(ChunkStore.GetChunkBuffer(1), 1));

        // The five-second limit makes a missed wake-up fail the test instead of hanging it.
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
    }
}
