// Part of the stand-in for the maker's distribution server (see Program.cs); not the real server.
namespace DistributionServer;

/// <summary>
/// One packed depot of one version: its manifest, serialized, and the bundle its chunks live in.
/// </summary>
public sealed record DepotPack(string VersionId, Guid DepotId, byte[] Manifest, string BundleName, byte[] Bundle);
