using Sylania.DistributionSystem.Installer.Jobs.Update;

namespace JalnoLio.Common.Install;

/// <summary>
/// An update is running; Percentage is a fraction from 0 to 1.
/// </summary>
public record PackageInstallingState(double Percentage, ProgressSnapshot Progress) : InstallState;
