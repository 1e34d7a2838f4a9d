/*
 * Defines one product whose only depot, the A32X binaries, installs into an A32X subfolder of the
 * given folder. The product finds its installed version in the version file that
 * A32XBinariesConfiguration writes there.
 */
using JalnoLio.Common.Install.Configuration.Depots;
using JalnoLio.Common.Products;
using JalnoLio.Common.Products.Entities;
using JalnoLio.Common.Simulators.Entities;

namespace Example;

/// <summary>
/// The A32X, installed from the A32X binaries depot into a folder of its own.
/// </summary>
public class ExampleProduct : Product
{
    public ExampleProduct(string installFolder)
    {
        Depots.Add(new DepotPath(DepotId.A32XBinaries, Path.Combine(installFolder, "A32X"), new Simulator()));
    }

    public override int ServerId => 32;
    public override string Slug => "a32x";
    public override string ShortName => "A32X";
    public override string LongName => "A32X Airliner";
    public override string ParentSlug => null!;

    public override void FindInstance()
    {
        var version = A32XBinariesConfiguration.ReadInstalledVersion(Depots[0]);
        // With no version file the product counts as not installed, so Instance is cleared rather
        // than kept from an earlier look.
        Instance = version is null ? null : new ProductInstance(version);
    }
}
