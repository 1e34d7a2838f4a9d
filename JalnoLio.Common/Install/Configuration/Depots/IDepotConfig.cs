using JalnoLio.Common.Products.Entities;

namespace JalnoLio.Common.Install.Configuration.Depots;

/// <summary>
/// Extra steps for one depot, run after its files are installed and after they are removed.
/// </summary>
public interface IDepotConfig
{
    Task RunInstallConfigurationAsync(DepotPath depotPath, Version version, bool isUpdate);

    Task RunUninstallConfigurationAsync(DepotPath depotPath);
}
