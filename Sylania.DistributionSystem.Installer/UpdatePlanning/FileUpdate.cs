/*
 * Describes one file an update writes: target path, expected hash and size, modification time, the
 * manifest chunks it needs and the installed chunks it drops. UpdatePlan.BytesToWrite sums
 * ExpectedSize across files.
 */
using Sylania.DistributionSystem.Core.Domain;
using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed record FileUpdate
{
    public FileUpdate(
        UPath fullPath,
        ulong expectedHash,
        ulong expectedSize,
        DateTime mtime,
        Guid depotId,
        List<ManifestChunk> requiredChunks,
        List<InstalledChunk> removedChunks)
    {
        FullPath = fullPath;
        ExpectedHash = expectedHash;
        ExpectedSize = expectedSize;
        RequiredChunks = requiredChunks;
        LastModifiedTime = mtime;
        RemovedChunks = removedChunks;
        // Slices is planned once here by SlicePlanner.Plan from the path, depot and required
        // chunks, and the property has no setter.
        Slices = SlicePlanner.Plan(fullPath, depotId, requiredChunks);
        DepotId = depotId;
    }

    public UPath FullPath { get; }
    public Guid DepotId { get; }
    public ulong ExpectedHash { get; }
    public ulong ExpectedSize { get; }
    public DateTime LastModifiedTime { get; }
    public List<ManifestChunk> RequiredChunks { get; }
    public List<InstalledChunk> RemovedChunks { get; }

    public IList<Slice> Slices { get; }
}
