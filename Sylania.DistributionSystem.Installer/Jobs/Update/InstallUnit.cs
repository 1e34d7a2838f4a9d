/*
 * Groups a manifest, a depot Guid and a Zio install path, each of which must be set at object
 * initialization.
 */
using System;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed record InstallUnit
{
    public required Core.Domain.Manifest Manifest { get; set; }

    public required Guid DepotId { get; set; }

    public required UPath FullInstallPath { get; set; }
}
