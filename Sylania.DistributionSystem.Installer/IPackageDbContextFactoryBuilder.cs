/*
 * Builds an IPackageDbContextFactory for the package identified by the given packageId.
 */
namespace Sylania.DistributionSystem.Installer;

public interface IPackageDbContextFactoryBuilder
{
	IPackageDbContextFactory CreateDbContextFactory(string packageId);
}
