/*
 * Records one directory path belonging to a depot.
 */
using Zio;

namespace Sylania.DistributionSystem.Installer;

public class InstalledDir
{
    public int Id { get; set; }
    public required Guid DepotId { get; set; }
    public UPath FullPath { get; set; }
}
