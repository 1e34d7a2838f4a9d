namespace JalnoLio.Common.Products.Entities;

/// <summary>
/// The distribution server's ids of the depots the launcher knows.
/// </summary>
public static class DepotId
{
    public static readonly Guid A32XBinaries = new("6b1f3c2a-8d4e-4f7a-9c5b-0e2d1a3f4b5c");
}
