/*
 * Sends install and uninstall work for each depot to the handler registered for its depot ID. The
 * table is filled once in the constructor with a single entry. Both passes go through the given
 * depots in order and await each handler before moving to the next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalnoLio.Common.Install.Configuration.Depots;
using JalnoLio.Common.Products;
using JalnoLio.Common.Products.Entities;

namespace JalnoLio.Common.Install.Configuration;

public class DepotConfiguration
{
    private readonly Dictionary<Guid, IDepotConfig> _depotConfigs;

    public DepotConfiguration(A32XBinariesConfiguration a32XBinariesConfiguration)
    {
        _depotConfigs = new Dictionary<Guid, IDepotConfig>
        {
            { DepotId.A32XBinaries, a32XBinariesConfiguration },
        };
    }

    public async Task RunInstallConfigurationAsync(List<DepotPath> depots, Version version, bool isUpdate)
    {
        // Depots with no registered handler, or with a null entry, are skipped without error. For
        // example, only the depot whose ID equals DepotId.A32XBinaries reaches a handler.
        foreach (var depotPath in depots)
            if (_depotConfigs.TryGetValue(depotPath.Id, out var depotConfig) && depotConfig != null)
                await depotConfig.RunInstallConfigurationAsync(depotPath, version, isUpdate);
    }

    public async Task RunUninstallConfigurationAsync(List<DepotPath> depots)
    {
        foreach (var depotPath in depots)
            if (_depotConfigs.TryGetValue(depotPath.Id, out var depotConfig) && depotConfig != null)
                await depotConfig.RunUninstallConfigurationAsync(depotPath);
    }
}
