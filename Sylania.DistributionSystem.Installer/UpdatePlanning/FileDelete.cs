/*
 * Holds the full path of one file listed in UpdatePlan.RemoveFiles.
 */
using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed record FileDelete
{
    public required UPath FullPath { get; set; }
}
