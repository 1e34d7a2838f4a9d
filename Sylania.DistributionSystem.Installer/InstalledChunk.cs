/*
 * Records one chunk inside an installed file: its content hash, byte offset within that file, size
 * on disk, and owning file.
 */
using Zio;

namespace Sylania.DistributionSystem.Installer;

public class InstalledChunk
{
    public long Id { get; set; }
    public UPath FullPath { get; set; }
    public ulong Hash { get; set; }
    public ulong FileOffset { get; set; }
    public int SizeOnDisk { get; set; }

    public ulong InstalledFilePathId { get; set; }
    public virtual InstalledFile InstalledFile { get; set; } = null!;
}
