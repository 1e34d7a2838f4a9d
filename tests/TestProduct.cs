/*
 * A minimal launcher product for tests, with a given server id and one depot folder. Its names all
 * come from the id, for example product-1, and FindInstance sets Instance from the version
 * recorded in that depot, or to null when none is recorded.
 */
using JalnoLio.Common.Install.Configuration.Depots;
using JalnoLio.Common.Products;
using JalnoLio.Common.Products.Entities;
using JalnoLio.Common.Simulators.Entities;

namespace Sylania.Tests;

/// <summary>
/// A launcher product with one depot; installed when the depot holds a recorded version.
/// </summary>
public class TestProduct : Product
{
    public TestProduct(int serverId, Guid depotId, string depotFolder)
    {
        ServerId = serverId;
        Depots.Add(new DepotPath(depotId, depotFolder, new Simulator()));
    }

    public override int ServerId { get; }
    public override string Slug => $"product-{ServerId}";
    public override string ShortName => Slug;
    public override string LongName => Slug;
    public override string ParentSlug => null!;

    public override void FindInstance()
    {
        var version = A32XBinariesConfiguration.ReadInstalledVersion(Depots[0]);
        Instance = version is null ? null : new ProductInstance(version);
    }
}
