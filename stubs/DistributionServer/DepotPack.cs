namespace DistributionServer;

/// <summary>
/// One packed depot of one version: its manifest, serialized, and the bundle its chunks live in.
/// </summary>
public sealed record DepotPack(string VersionId, Guid DepotId, byte[] Manifest, string BundleName, byte[] Bundle);
