/*
 * Runs queued package updates one at a time in the background, reading items from the update
 * service's queue until the host stops. For each item it creates a fresh DI scope for the update
 * pipeline. It also starts a side task that, once a second, turns the stats reporter's snapshot
 * into a combined percentage and the product's installing state. It then runs the pipeline and the
 * depot install configuration. The progress task shares a linked cancellation source with that
 * work, and every exit path cancels it and waits for it before the next item is read.
 */
using Sylania.DistributionSystem.Installer.Jobs.Update;
using JalnoLio.Common.Install.Configuration;
using JalnoLio.Common.Products.Interfaces;
using Humanizer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace JalnoLio.Common.Install;

public class UpdateRunnerHostedService : BackgroundService
{
  private readonly IServiceScopeFactory _serviceScopeFactory;
  private readonly ILogger<UpdateRunnerHostedService> _logger;
  private readonly IProductService _productService;
  private readonly IUpdateService _updateService;
  private readonly DepotConfiguration _depotConfiguration;

  public UpdateRunnerHostedService(
    IServiceScopeFactory serviceScopeFactory,
    ILogger<UpdateRunnerHostedService> logger,
    IProductService productService,
    IUpdateService updateService,
    DepotConfiguration depotConfiguration)
  {
    _serviceScopeFactory = serviceScopeFactory;
    _logger = logger;
    _productService = productService;
    _updateService = updateService;
    _depotConfiguration = depotConfiguration;
  }

  protected override async Task ExecuteAsync(CancellationToken stoppingToken)
  {
    // One timer serves every queue item. A PeriodicTimer allows only one pending
    // WaitForNextTickAsync, so each item's progress task must end before the next item's task
    // starts.
    var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
    await foreach (var queueItem in _updateService.UpdateQueueItems.ReadAllAsync(stoppingToken))
    {
      // Each update gets its own pipeline instance from a per-item scope, which is disposed when
      // the iteration ends, after the finally block.
      await using var scope = _serviceScopeFactory.CreateAsyncScope();
      var updatePipeline = scope.ServiceProvider.GetRequiredService<UpdatePipeline>();

      _logger.LogInformation("Update Plan");
      _logger.LogInformation("Files To Update: {Count}", queueItem.UpdatePlan.UpdateFiles.Count);
      _logger.LogInformation("Files To Remove: {Count}", queueItem.UpdatePlan.RemoveFiles.Count);
      _logger.LogInformation("Bytes To Download: {Bytes}", queueItem.UpdatePlan.BytesToDownload.Bytes());

      var statsReporter = new StatsReporter();
      statsReporter.SetPlan(queueItem.UpdatePlan);
      // Because it is linked, host shutdown stops both the pipeline and the progress loop, while
      // cancelling this source stops only the current item's work.
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);

      var progressTask = Task.Run(async () =>
      {
        while (await timer.WaitForNextTickAsync(cts.Token))
        {
          var progressSnapshot = statsReporter.Report();

          // A part with a zero total has nothing left to do, so it counts as complete.
          var downloadPercentage = progressSnapshot.TotalBytesToDownload == 0 ? 1 :
                                   (double)progressSnapshot.CurrentBytesDownloaded /
                                   progressSnapshot.TotalBytesToDownload;

          var writingPercentage = progressSnapshot.TotalFilesToWrite == 0 ? 1 :
                                  (double)progressSnapshot.CurrentFilesWritten /
                                  progressSnapshot.TotalFilesToWrite;

          // Download and writing carry equal weight whatever their sizes. For example, half the
          // bytes downloaded and 0 of 4 files written gives (0.5 + 0) / 2 = 25%.
          var totalPercentage = (downloadPercentage + writingPercentage) / 2;

          queueItem.Product.State = new PackageInstallingState(totalPercentage, progressSnapshot);

          _logger.LogInformation(
            "{BytesDownload}/{TotalBytes} ({Speed}/s) :: Files {CurrentFiles}/{TotalFiles} :: Percentage {Percentage:P}",
            progressSnapshot.CurrentBytesDownloaded.Bytes(),
            progressSnapshot.TotalBytesToDownload.Bytes(),
            progressSnapshot.AverageDownloadSpeed.Bytes(),
            progressSnapshot.CurrentFilesWritten,
            progressSnapshot.TotalFilesToWrite,
            totalPercentage);

          _logger.LogDebug(
            "{ArraysRented} Arrays Rented for size of, {BufferSize}",
            ChunkStore.BuffersRented,
            ChunkStore.BuffersRentedSize);
        }
      }, cts.Token);

      try
      {
        _logger.LogInformation("Starting update for {PackageId}...", queueItem.UpdatePlan.PackageId);
        await updatePipeline.Update(queueItem.UpdatePlan, statsReporter, cts.Token);


        // Distinct drops a depot listed under more than one product.
        var depots = _productService.Products
          .SelectMany(product => product.Depots)
          .Where(depot => queueItem.UpdatePlan.DepotIds.Contains(depot.Id))
          .Distinct()
          .ToList();
  
        // The last argument is true when the product already has an instance.
        await _depotConfiguration.RunInstallConfigurationAsync(depots, queueItem.Version, queueItem.Product.Instance != null);

        _logger.LogInformation("Update completed for {PackageId}", queueItem.UpdatePlan.PackageId);
        // Products are reinitialised only on success, after depot configuration has finished.
        _productService.InitialiseProducts();
        await cts.CancelAsync();
        // The loop ends by its cancellation, which is not an error here.
        await progressTask.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
      }
      catch (OperationCanceledException)
      {
        // Cancellation from the pipeline or depot configuration, including host shutdown, lands
        // here and is logged, not rethrown.
        _logger.LogInformation("OCE update cancelled for {PackageId}", queueItem.UpdatePlan.PackageId);
        await cts.CancelAsync();
        try
        {
          // The cancelled loop ends with an OperationCanceledException from WaitForNextTickAsync,
          // and the empty catch absorbs it.
          await progressTask;
        }
        catch
        {
          // ignored
        }
      }
      catch (Exception e)
      {
        // Any other failure is logged, and the loop continues with the next queue item instead of
        // stopping the service.
        _logger.LogInformation("E update cancelled for {PackageId}", queueItem.UpdatePlan.PackageId);
        await cts.CancelAsync();
        try
        {
          await progressTask;
        }
        catch
        {
          // ignored
        }

        _logger.LogError(e, "Update failed for {PackageId} ", queueItem.UpdatePlan.PackageId);
        _logger.LogError("{E}", e.ToString());
      }
      finally
      {
        // Runs on every path, including success. Cancelling again does nothing, and awaiting the
        // finished task returns or throws at once into the empty catch.
        _logger.LogInformation("F update cancelled for {PackageId}", queueItem.UpdatePlan.PackageId);
        await cts.CancelAsync();
        try
        {
          await progressTask;
        }
        catch
        {
          // ignored
        }
        _logger.LogInformation("Waiting for next update...");
      }
    }
  }
}
