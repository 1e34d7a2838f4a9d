/*
 * Groups ChunkRange entries under one bundle hash and a From/Until span; ChunkRanges starts as an
 * empty list.
 */
namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed record DownloadRequest
{
    public required ulong From { get; set; }
    public required ulong Until { get; set; }
    public required ulong BundleHash { get; set; }
    public List<ChunkRange> ChunkRanges { get; set; } = [];
}
