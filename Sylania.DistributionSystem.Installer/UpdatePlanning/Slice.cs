/*
 * Describes a span of one file in one depot with its chunks; FileOffset is init-only, FileEnd and
 * Size stay settable.
 */
using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public record Slice
{
    public required UPath FullPath { get; init; }
    public required Guid DepotId { get; init; }
    public List<SliceChunk> Chunks { get; } = [];
    
    public ulong FileOffset { get; init; }
    public ulong FileEnd { get; set; }
    public ulong Size { get; set; }
}
