/*
 * Update contract: the fetched versions with a change event, an optional version override,
 * planning for one version, uninstalling a product, and a channel reader of queued update items
 * alongside EnqueueUpdate.
 */
using System.Threading.Channels;
using JalnoLio.Common.Api;
using JalnoLio.Common.Products;

namespace JalnoLio.Common.Install;

public interface IUpdateService
{
    List<VersionDto> Versions { get; }

    event EventHandler? VersionsChanged;

    string? VersionOverride { get; set; }

    ChannelReader<UpdateQueueItem> UpdateQueueItems { get; }

    Task FetchLatestAndScan();

    Task FetchManifestAndPlan(VersionDto version);

    Task UninstallProduct(Product product);

    void EnqueueUpdate(UpdateQueueItem item);
}
