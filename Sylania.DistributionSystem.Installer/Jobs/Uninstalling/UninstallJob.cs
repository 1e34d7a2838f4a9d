/*
 * Holds a package id and the list of depot ids to uninstall.
 */
namespace Sylania.DistributionSystem.Installer.Jobs.Uninstalling;

public sealed record UninstallJob
{
    public List<Guid> DepotIds { get; init; } = [];
    public required string PackageId { get; init; }
}
