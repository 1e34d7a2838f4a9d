/*
 * Records one chunk inside a download request; UpdatePlan.BytesToDownload sums the CompressedSize
 * of every range.
 */
namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed record ChunkRange
{
    public required int RequestDataOffset { get; set; }
    public required ulong ExpectedHash { get; set; }
    public required ulong CompressedSize { get; set; }
    public required ulong RawSize { get; set; }
}
