/*
 * Builds an update plan for a package update, logs how many files it will update and remove and
 * how many bytes it will download, then runs the plan through the update pipeline. The planner's
 * output feeds the pipeline directly, and a fresh stats reporter is created for each call.
 */
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Humanizer;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Zio;
using Zio.FileSystems;

namespace Sylania.DistributionSystem.Installer.Jobs.Update;

public sealed class InstallerUpdateHandler(
        UpdatePlanner updatePlanner,
        UpdatePipeline updatePipeline,
        ILogger<InstallerUpdateHandler> logger)
{
    private readonly ILogger<InstallerUpdateHandler> _logger = logger;
    private readonly UpdatePipeline _updatePipeline = updatePipeline;
    private readonly UpdatePlanner _updatePlanner = updatePlanner;

    public async Task Handle(
        PackageUpdate packageUpdate, CancellationToken cancellationToken = default)
    {
        var updatePlan = await _updatePlanner.Plan(packageUpdate, cancellationToken);

        _logger.LogInformation("Update Plan");
        _logger.LogInformation("Files To Update: {Count}", updatePlan.UpdateFiles.Count);
        _logger.LogInformation("Files To Remove: {Count}", updatePlan.RemoveFiles.Count);
        // Bytes() and the log formatting show the byte count in a readable unit.
        _logger.LogInformation("Bytes To Download: {Bytes}", updatePlan.BytesToDownload.Bytes());

        // The reporter lives only for this call; the pipeline fills it and logs from it.
        StatsReporter statsReporter = new();
        await _updatePipeline.Update(updatePlan, statsReporter, cancellationToken);
    }
}
