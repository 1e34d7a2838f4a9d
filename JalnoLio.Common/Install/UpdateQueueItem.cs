using JalnoLio.Common.Products;
using Sylania.DistributionSystem.Installer.UpdatePlanning;

namespace JalnoLio.Common.Install;

/// <summary>
/// A planned update of a product to a version, waiting for the update runner.
/// </summary>
public record UpdateQueueItem(Product Product, UpdatePlan UpdatePlan, Version Version);
