/*
 * Tests the common layer in a temporary folder that is deleted on dispose. One test covers terms
 * acceptance kept through JsonDataStore, and the other covers the depot steps that record and
 * remove the A32X version file.
 */
using JalnoLio.Common.Install;
using JalnoLio.Common.Install.Configuration;
using JalnoLio.Common.Install.Configuration.Depots;
using JalnoLio.Common.Persistence;
using JalnoLio.Common.Products.Entities;
using JalnoLio.Common.Simulators.Entities;

namespace Sylania.Tests;

public class CommonTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("jalnolio-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Terms_AcceptanceIsStoredAndAChangedDocumentAsksAgain()
    {
        var file = Path.Combine(_root, "data", "local.json");
        var service = new TermsAndConditionsService(new JsonDataStore(file));
        var answers = new List<bool>();
        service.TermsClosed += (_, accepted) => answers.Add(accepted);

        Assert.False(await service.UserHasAccepted());
        await service.OnTermsClosed(false);
        Assert.False(await service.UserHasAccepted());
        await service.OnTermsClosed(true);
        Assert.Equal([false, true], answers);
        // A fresh store and service over the same file shows that the acceptance reached the disk
        // and was not only held in memory.
        Assert.True(await new TermsAndConditionsService(new JsonDataStore(file)).UserHasAccepted());

        var store = new JsonDataStore(file);
        // A stored hash that no longer matches the current notice must make the check fail.
        store.Data.TermsAcceptance = store.Data.TermsAcceptance! with { AcceptedPrivacyNoticeFileHash = "an older notice" };
        await store.SaveAsync();
        Assert.False(await new TermsAndConditionsService(new JsonDataStore(file)).UserHasAccepted());
        // The test also expects the outdated acceptance to have been cleared and saved back to the
        // file.
        Assert.Null(new JsonDataStore(file).Data.TermsAcceptance);
    }

    [Fact]
    public async Task DepotSteps_RecordTheVersionForTheA32XDepotOnly()
    {
        var product = new TestProduct(1, DepotId.A32XBinaries, Path.Combine(_root, "a32x"));
        var other = new DepotPath(Guid.NewGuid(), Path.Combine(_root, "other"), new Simulator());
        var configuration = new DepotConfiguration(new A32XBinariesConfiguration());

        // The unknown depot gets no configuration step, so its folder must never be created.
        await configuration.RunInstallConfigurationAsync([product.Depots[0], other], new Version(1, 2, 0), false);
        product.FindInstance();

        Assert.Equal(new Version(1, 2, 0), product.Instance?.Version);
        Assert.False(Directory.Exists(other.Path));

        // Uninstalling removes the version file, so FindInstance then reports no instance.
        await configuration.RunUninstallConfigurationAsync([product.Depots[0], other]);
        product.FindInstance();
        Assert.Null(product.Instance);
    }
}
