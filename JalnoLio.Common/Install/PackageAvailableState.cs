using Sylania.DistributionSystem.Installer.UpdatePlanning;

namespace JalnoLio.Common.Install;

/// <summary>
/// A version can be installed with this plan.
/// </summary>
public record PackageAvailableState(Version Version, UpdatePlan UpdatePlan) : InstallState;
