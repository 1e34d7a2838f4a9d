/*
 * Hands out PackageDbContext instances; the factory is disposable synchronously or asynchronously.
 */
namespace Sylania.DistributionSystem.Installer;

public interface IPackageDbContextFactory : IAsyncDisposable, IDisposable
{
	PackageDbContext CreateDbContext();
}
