namespace Sylania.DistributionSystem.Installer;

/// <summary>
/// Storage for per-package databases; an unset value defaults to InMemory, the first member.
/// </summary>
public enum PackageDbMode
{
	/// <summary>
	/// Uses system memory to store, no need to worry about cleanup
	/// </summary>
	InMemory,
	SqliteInMemory,
	SqliteFile
}
