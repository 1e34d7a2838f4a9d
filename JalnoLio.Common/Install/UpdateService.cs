/*
 * Checks the server for released versions, compares them with each owned product's installed
 * version, and turns any gap into an update plan stored as product state. A successful login
 * starts a background scan. FetchLatestAndScan fetches the versions and marks up-to-date products
 * as installed. If any product lags, FetchManifestAndPlan downloads depot manifests and asks the
 * planner for file changes. EnqueueUpdate passes a chosen plan into a bounded channel, read
 * through UpdateQueueItems. UninstallProduct removes a product together with its installed child
 * products and then rescans.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using System.Threading.Tasks;
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer;
using Sylania.DistributionSystem.Installer.Jobs.Uninstalling;
using Sylania.DistributionSystem.Installer.Jobs.Update;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using JalnoLio.Common.Api;
using JalnoLio.Common.Authentication;
using JalnoLio.Common.Install.Configuration;
using JalnoLio.Common.Products;
using JalnoLio.Common.Products.Entities;
using JalnoLio.Common.Products.Interfaces;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using Zio.FileSystems;

namespace JalnoLio.Common.Install;

public class UpdateService : IUpdateService
{
    /// <summary>
    /// Package identifier placed on both the update descriptions and the uninstall jobs built here.
    /// </summary>
    private const string PackageId = "a32x";
    private readonly SylaniaApiClient _apiClient;
    private readonly IAuthService _authService;
    private readonly Uninstaller _uninstaller;
    private readonly DepotConfiguration _depotConfiguration;
    private readonly ILogger<UpdateService> _logger;
    private readonly IProductService _productService;
    private readonly UpdatePlanner _updatePlanner;
    /// <summary>
    /// Holds at most five queued updates. EnqueueUpdate writes to it, and consumers read through
    /// UpdateQueueItems.
    /// </summary>
    private readonly Channel<UpdateQueueItem> _updatePlanChannel = Channel.CreateBounded<UpdateQueueItem>(5);
    /// <summary>
    /// Stops FetchLatestAndScan from running twice at once. It is cleared on the early no-products
    /// return and in the finally block.
    /// </summary>
    private bool _isScanning;

    /// <summary>
    /// Ordered newest first after each fetch. It is cleared and refilled before VersionsChanged
    /// fires.
    /// </summary>
    public List<VersionDto> Versions { get; } = new();

    public event EventHandler? VersionsChanged;

    /// <summary>
    /// When set, picks the version with this VersionId instead of the newest. First throws if no
    /// entry matches.
    /// </summary>
    public string? VersionOverride { get; set; } = null;

    public UpdateService(UpdatePlanner updatePlanner, IProductService productService, IAuthService authService,
        Uninstaller uninstaller, DepotConfiguration depotConfiguration, ILogger<UpdateService> logger)
    {
        _updatePlanner = updatePlanner;
        _productService = productService;
        _authService = authService;
        _uninstaller = uninstaller;
        _depotConfiguration = depotConfiguration;
        _logger = logger;

        _apiClient = new SylaniaApiClient(new HttpClient(), _authService);
        // Started without awaiting; a failed scan after login is logged.
        _authService.OnLoginSuccess += (_, _) => { ScanInBackground(); };
    }

    /// <summary>
    /// Runs the scan on the thread pool without awaiting it. The continuation runs only on failure
    /// and logs the aggregate exception.
    /// </summary>
    private void ScanInBackground() =>
        Task.Run(FetchLatestAndScan).ContinueWith(t => _logger.LogError(t.Exception, "Scanning for updates failed"),
            TaskContinuationOptions.OnlyOnFaulted);

    public ChannelReader<UpdateQueueItem> UpdateQueueItems => _updatePlanChannel.Reader;

    public async Task FetchLatestAndScan()
    {
        // The flag is checked and set in one step, so two callers arriving together can't both pass
        // it; it is reset when the scan ends, also when the version fetch or planning throws.
        if (Interlocked.Exchange(ref _isScanning, true))
        {
            _logger.LogWarning("Already scanning, can't scan twice");
            return;
        }

        _logger.LogInformation("Checking for new versions");

        // Reset all states so we can start from a clean slate
        foreach (var product in _productService.Products)
            product.State = _authService.OwnedProducts.Contains(product.ServerId)
                ? new ScanningState()
                : new NotOwnedState();

        // Returns before any network call, and must clear the flag itself because the finally
        // block below does not cover this path.
        if (_productService.OwnedProducts.Count == 0)
        {
            _isScanning = false;
            _logger.LogInformation("User doesn't own any products, skipping version checks");
            return;
        }

        var versionStopwatch = Stopwatch.StartNew();
        try
        {
            var result = await _apiClient.GetVersionsAsync();
            Versions.Clear();
            // Sorting by Date descending makes First() the latest release.
            Versions.AddRange(result.Versions.OrderByDescending(q => q.Date));
            VersionsChanged?.Invoke(this, EventArgs.Empty);

            var latestVersion = VersionOverride != null
                ? Versions.First(q => q.VersionId == VersionOverride)
                : Versions.First();
            _logger.LogInformation("Latest version: {Version} ({VersionId})", latestVersion.Version,
                latestVersion.VersionId);

            // Starts true and flips for any owned product that is not yet installed, e.g. one with
            // no Instance, or one whose version differs, e.g. installed 1.4.0 against latest
            // 1.5.0.
            var isAllUpToDate = true;
            foreach (var ownedProduct in _productService.OwnedProducts)
            {
                var version = ownedProduct.Instance?.Version;
                // Matching products get InstalledState now; the rest stay in ScanningState until
                // planning sets their state.
                if (version != null && version == System.Version.Parse(latestVersion.Version))
                    ownedProduct.State = new InstalledState(version);
                else
                    isAllUpToDate = false;
            }

            _logger.LogInformation("Got new version information in {Time:c}", versionStopwatch.Elapsed);

            if (isAllUpToDate)
            {
                _logger.LogInformation("All products are up to date");
            }
            else
            {
                // Planning covers every owned product, including those just marked installed, and
                // overwrites their state from the plan.
                await FetchManifestAndPlan(latestVersion);
            }
        }
        finally
        {
            _isScanning = false;
        }
    }

    /// <summary>
    /// Fetches the depot list for one version, then for each owned product picks the depots it
    /// needs, builds install units from their manifests, and sets the product state from the
    /// planner's result.
    /// </summary>
    public async Task FetchManifestAndPlan(VersionDto version)
    {
        _logger.LogInformation("Fetching depots");
        var depots = await _apiClient.GetVersionDepotsAsync(version.VersionId);

        // Keyed by signed manifest URL, so a manifest fetched for one product is reused by later
        // products in this loop.
        var manifestCache = new ConcurrentDictionary<string, Manifest>();

        foreach (var product in _productService.OwnedProducts)
        {
            _logger.LogInformation("Starting product {Product}", product.Slug);
            // Collects the product's own depots, its parent's depots and those of installed child
            // products, without duplicates. Example: own {A}, parent {B}, installed child {C, A}
            // gives {A, B, C}. First throws if ParentSlug names no known product.
            var searchDepots = product.Depots
                .Select(q => q.Id)
                .Concat(product.ParentSlug != null
                    ? _productService.Products.First(q => q.Slug == product.ParentSlug).Depots
                        .Select(q => q.Id)
                        .ToList()
                    : [])
                .Concat(
                    _productService.Products
                        .Where(q => q.ParentSlug == product.Slug && q.Instance != null)
                        .SelectMany(q => q.Depots)
                        .Select(q => q.Id)
                        .ToList()
                )
                .Distinct();

            // Only depots listed for this version that the product needs become install units.
            var updateDepots = depots.Depots.Where(q => searchDepots.Contains(q.DepotId));

            var depotTimer = Stopwatch.StartNew();
            var updateDescription = new PackageUpdate
            {
                PackageId = PackageId,
                InstallUnits = await BuildInstallUnits(manifestCache, updateDepots)
            };
            _logger.LogInformation("Got depot manifests in {DepotTime:c}", depotTimer.Elapsed);

            // The product keeps whatever state the scan gave it, and the loop moves on to the next
            // product.
            if (updateDescription.InstallUnits.Count == 0)
            {
                _logger.LogError("No install units found for update, stopping");
                continue;
            }

            var updatePlan = await _updatePlanner.Plan(updateDescription);
            _logger.LogInformation(
                "Initial plan completed for {Product}. {UpdateFiles} files to update, {RemoveFiles} files to remove",
                product.Slug, updatePlan.UpdateFiles.Count, updatePlan.RemoveFiles.Count);
            // Only a plan with nothing to write or remove counts as installed here.
            product.State = updatePlan.UpdateFiles.Count == 0 && updatePlan.RemoveFiles.Count == 0
                ? new InstalledState(new System.Version(version.Version))
                : new PackageAvailableState(new System.Version(version.Version), updatePlan);
        }
    }

    /// <summary>
    /// Marks the product and its installed children as uninstalling and removes all their depots in
    /// one job. Afterwards it clears each product and runs depot uninstall configuration before
    /// rescanning.
    /// </summary>
    public async Task UninstallProduct(Product product)
    {
        var productAndSubProducts = new List<Product> { product };
        // find all subproducts and add them to the same uninstall step
        productAndSubProducts.AddRange(_productService.Products.Where(q =>
            q.ParentSlug == product.Slug && q.Instance != null));

        foreach (var p in productAndSubProducts) p.State = new UninstallingState();

        var uninstallation = new UninstallJob
        {
            PackageId = PackageId,
            DepotIds = productAndSubProducts.SelectMany(q => q.Depots).Select(q => q.Id).ToList()
        };
        await _uninstaller.UninstallAsync(uninstallation);

        // Runs only after the uninstaller has finished with every depot in the job.
        foreach (var p in productAndSubProducts)
        {
            p.Uninstall();
            await _depotConfiguration.RunUninstallConfigurationAsync(p.Depots);
        }

        // fetch latest to ensure the update button shows "Install X" and not "Update to X"
        ScanInBackground();
    }

    public void EnqueueUpdate(UpdateQueueItem item)
    {
        // The item is dropped without notice while any product is in PackageInstallingState.
        if (_productService.Products.Any(product => product.State is PackageInstallingState))
            return;

        // An empty plan skips the queue and goes straight to installed.
        if (item.UpdatePlan.UpdateFiles.Count == 0 && item.UpdatePlan.RemoveFiles.Count == 0)
        {
            _logger.LogWarning("No files to update or remove, fast-forwarding to installed state");
            item.Product.State = new InstalledState(item.Version);
            return;
        }

        // Throws UpdateFailedException before anything is queued if a listed process is running.
        ThrowIfForbiddenProcessesRunning(item);

        // TryWrite does not wait for space in the five-item channel.
        _updatePlanChannel.Writer.TryWrite(item);
    }

    /// <summary>
    /// Loads each depot's protobuf manifest in parallel, reusing cached ones, and pairs it with the
    /// on-disk path of the matching product depot. Depots with no local match are logged and left
    /// out, so the result can be shorter than the input, and its order follows completion rather
    /// than input.
    /// </summary>
    private async Task<List<InstallUnit>> BuildInstallUnits(ConcurrentDictionary<string, Manifest> manifestCache,
        IEnumerable<DepotDto> depots)
    {
        var installUnits = new ConcurrentBag<InstallUnit>();
        await Parallel.ForEachAsync(depots, async (depot, token) =>
        {
            // Two parallel depots with the same URL can both miss the cache. TryAdd keeps the
            // first, and the other depot still uses the manifest it downloaded.
            if (!manifestCache.TryGetValue(depot.ManifestSignedUrl, out var manifest))
            {
                using var client = new HttpClient();
                var stream = await client.GetStreamAsync(depot.ManifestSignedUrl, token);
                await using (stream)
                {
                    manifest = Serializer.Deserialize<Manifest>(stream);
                    manifestCache.TryAdd(depot.ManifestSignedUrl, manifest);
                }
            }

            // Takes the first product depot with the same ID across all products to find where it
            // is installed.
            var depotPath = _productService.Products
                .SelectMany(q => q.Depots)
                .FirstOrDefault(q => q.Id == depot.DepotId);
            if (depotPath == null)
            {
                _logger.LogError("Internal depot not found for depot {DepotId}", depot.DepotId);
                return;
            }

            installUnits.Add(new InstallUnit
            {
                Manifest = manifest,
                DepotId = depot.DepotId,
                FullInstallPath = new PhysicalFileSystem().ConvertPathFromInternal(depotPath.Path)
            });
        });

        return installUnits.ToList();
    }

    /// <summary>
    /// Compares each running process name case-insensitively against a fixed list and throws on the
    /// first match. Each Process it inspects is disposed as the loop passes it.
    /// </summary>
    private static void ThrowIfForbiddenProcessesRunning(UpdateQueueItem item)
    {
        var forbiddenProcessNames = new[]
        {
            "flightsimulator",
            "sylania",
            "fenixbootstrapper",
            "fenixcdu",
            "fenixdisplay",
            "fenixsystem",
            "fenixwizzard",
            "fenixliverymanager",
            "sylania.gqlgateway"
        };
        var runningProcesses = Process.GetProcesses();

        foreach (var process in runningProcesses)
            using (process)
                if (forbiddenProcessNames.Any(q => process.ProcessName.Equals(q, StringComparison.OrdinalIgnoreCase)))
                    throw new UpdateFailedException(process.ProcessName + ".exe is running. It must be closed before updating.");
    }
}
