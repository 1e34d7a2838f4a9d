/*
 * End-to-end tests of the launcher's update service, run in the example's host against a stub
 * server that serves two versions of one depot. InitializeAsync builds a fresh stub and host for
 * each test, and DisposeAsync tears them down. Tests sign in through the auth service when they
 * need ownership, then wait on the product's State or Instance, which change in the background.
 * Only the first product is ever granted, so the second stays unowned as a control.
 */
using System.Diagnostics;
using Example;
using JalnoLio.Common.Install;
using JalnoLio.Common.Products.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SignIn;
using Sylania.DistributionSystem.Installer.UpdatePlanning;

namespace Sylania.Tests;

/// <summary>
/// The update flow in the example's host against the stub server. One class, so its tests run one
/// at a time: the API client's server address is process-wide.
/// </summary>
public class LauncherFlowTests : IAsyncLifetime
{
    private readonly StubHost _stub = new();
    private TestProduct _owned = null!;
    private TestProduct _notOwned = null!;
    private IHost _host = null!;
    private IUpdateService _updates = null!;
    private StandInAuthService _auth = null!;

    private string InstallFolder => Path.Combine(_stub.Root, "install");

    public async Task InitializeAsync()
    {
        // Version 1.0.0 has one file and 2.0.0 has two, which is the file count the scan test
        // expects from the latest plan.
        _stub.Write("1.0.0", DepotId.A32XBinaries, "readme.txt", "one"u8.ToArray());
        _stub.Write("2.0.0", DepotId.A32XBinaries, "readme.txt", "two"u8.ToArray());
        _stub.Write("2.0.0", DepotId.A32XBinaries, "bin/a32x.dll", new byte[100_000]);
        // Backdates the 1.0.0 folder so it is the older of the two by write time; the scan test
        // expects 2.0.0 as the latest.
        Directory.SetLastWriteTimeUtc(Path.Combine(_stub.Content, "1.0.0"), DateTime.UtcNow.AddDays(-1));
        await _stub.StartAsync();
        _owned = new TestProduct(1, DepotId.A32XBinaries, InstallFolder);
        _notOwned = new TestProduct(2, Guid.NewGuid(), Path.Combine(_stub.Root, "other"));
        _host = LauncherHost.Build(_stub.Address, Path.Combine(_stub.Root, "data"), _owned, _notOwned);
        await _host.StartAsync();
        _updates = _host.Services.GetRequiredService<IUpdateService>();
        _auth = _host.Services.GetRequiredService<StandInAuthService>();
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        await _stub.DisposeAsync();
    }

    /// <summary>
    /// Polls up to 600 times with 100 ms between tries, about a minute, and returns the first
    /// non-null result. The delay sits in the loop's increment, so the first probe runs at once.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 600; i++, await Task.Delay(100))
            if (probe() is { } found)
                return found;
        throw new TimeoutException();
    }

    /// <summary>
    /// Grants ownership of the first product only, then waits for its state to become available
    /// rather than calling a scan itself.
    /// </summary>
    private async Task<PackageAvailableState> SignInAndScan()
    {
        _auth.Grant(_owned.ServerId);
        _auth.Login();
        return await WaitFor(() => _owned.State as PackageAvailableState);
    }

    private async Task InstallAsync(PackageAvailableState available)
    {
        _updates.EnqueueUpdate(new UpdateQueueItem(_owned, available.UpdatePlan, available.Version));
        // Instance is set once FindInstance sees a recorded version, so this waits until the
        // install has finished.
        await WaitFor(() => _owned.Instance);
    }

    [Fact]
    public async Task Scan_PlansOwnedProductsAtTheLatestOrOverriddenVersion()
    {
        // Before sign-in the product counts as not owned, and the scan sends no request to the
        // stub.
        await _updates.FetchLatestAndScan();
        Assert.IsType<NotOwnedState>(_owned.State);
        Assert.Empty(_stub.Requests);

        var available = await SignInAndScan();
        Assert.Equal(new Version(2, 0, 0), available.Version);
        Assert.Equal(2, available.UpdatePlan.UpdateFiles.Count);
        Assert.IsType<NotOwnedState>(_notOwned.State);

        // An override version that has no content makes the scan throw. Version 1.0.0 exists, so
        // the next scan targets it instead of the latest.
        _updates.VersionOverride = "9.9.9";
        await Assert.ThrowsAsync<InvalidOperationException>(_updates.FetchLatestAndScan);
        _updates.VersionOverride = "1.0.0";
        await _updates.FetchLatestAndScan();
        Assert.Equal(new Version(1, 0, 0), Assert.IsType<PackageAvailableState>(_owned.State).Version);
    }

    [Fact]
    public async Task Install_RunsTheQueuedPlanAndRecordsTheVersion()
    {
        var available = await SignInAndScan();
        var forbidden = Path.Combine(_stub.Root, "flightsimulator");
        // Runs a copy of sleep named flightsimulator for 30 seconds. While it runs, enqueueing
        // throws and nothing gets installed. This step needs /bin/sleep on the machine.
        File.Copy("/bin/sleep", forbidden);
        using (var process = Process.Start(forbidden, "30"))
        {
            var item = new UpdateQueueItem(_owned, available.UpdatePlan, available.Version);
            Assert.Throws<UpdateFailedException>(() => _updates.EnqueueUpdate(item));
            process.Kill();
        }
        Assert.Null(_owned.Instance);

        await InstallAsync(available);
        Assert.Equal(new Version(2, 0, 0), _owned.Instance!.Version);
        Assert.Equal("two", File.ReadAllText(Path.Combine(InstallFolder, "readme.txt")));
        await _updates.FetchLatestAndScan();
        Assert.Equal(new InstalledState(new Version(2, 0, 0)), _owned.State);

        // An empty plan for 3.0 is enqueued, and the state is checked right after EnqueueUpdate
        // returns, with no wait.
        _updates.EnqueueUpdate(new UpdateQueueItem(_owned, new UpdatePlan { PackageId = "a32x" }, new Version(3, 0)));
        Assert.Equal(new InstalledState(new Version(3, 0)), _owned.State);
    }

    [Fact]
    public async Task Uninstall_RemovesTheFilesAndTheRecordAndRescans()
    {
        await InstallAsync(await SignInAndScan());

        await _updates.UninstallProduct(_owned);

        Assert.Null(_owned.Instance);
        Assert.False(Directory.Exists(InstallFolder));
        // The rescan after uninstall runs in the background, so the test waits until the package
        // is offered again.
        await WaitFor(() => _owned.State as PackageAvailableState);
    }
}
