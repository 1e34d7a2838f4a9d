namespace JalnoLio.Common.Install;

/// <summary>
/// The product is installed and up to date at this version.
/// </summary>
public record InstalledState(Version Version) : InstallState;
