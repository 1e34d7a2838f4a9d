/*
 * Describes one installed file, keyed by a caller-assigned PathId; its stored write time, size and
 * hash are compared against the disk during validation.
 */
using Zio;

namespace Sylania.DistributionSystem.Installer;

public class InstalledFile
{
    public ulong PathId { get; set; }
    public required Guid DepotId { get; set; }
    public InstalledFileStatus Status { get; set; }
    public required UPath FullPath { get; set; }
    public required DateTime LastModifiedTime { get; set; }
    public required long FileSize { get; set; }
    public required ulong FileHash { get; set; }
    public virtual List<InstalledChunk> InstalledChunks { get; set; } = [];
}
