namespace Sylania.DistributionSystem.Installer;

/// <summary>
/// Explicit numbers keep stored statuses stable if members are reordered.
/// </summary>
public enum InstalledFileStatus
{
	/// <summary>
	/// All done
	/// </summary>
	Installed = 0,
	/// <summary>
	/// We are modifying the file
	/// Resume required, but if disk change is required, file needs to be discarded
	/// </summary>
	Updating = 1,
	/// <summary>
	/// Space is reserved on disk but no data is written yet
	/// </summary>
	Preallocated = 2,
}
