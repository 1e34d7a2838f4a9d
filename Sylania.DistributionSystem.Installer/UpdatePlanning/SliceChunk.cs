namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

/// <summary>
/// Describes a chunk as it exists on a slice. This is loaded from a raw slice
/// file and not through the database for speed sake.
/// </summary>
public record SliceChunk
{
    public required ulong ChunkHash { get; set; }

    public required int ChunkSize { get; set; }

    /// <summary>
    /// Offset within the slice data (after the header)
    /// </summary>
    public required int SliceOffset { get; set; }

    /// <summary>
    /// Position in the target file; ulong, unlike SliceOffset, so targets can exceed int range.
    /// </summary>
    public required ulong FileOffset { get; set; }

    public required ulong BundleHash { get; set; }
}
