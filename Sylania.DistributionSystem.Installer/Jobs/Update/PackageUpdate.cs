/*
 * Pairs a package id with its list of install units, both required at initialization.
 */
using Sylania.DistributionSystem.Core.Domain;
using System.Collections.Generic;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed record PackageUpdate
{
    public required string PackageId { get; set; }

    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    public required IList<InstallUnit> InstallUnits { get; set; }
}
