using ProtoBuf;

namespace Sylania.DistributionSystem.Core.Domain;

/// <summary>
/// A piece of a file: where it sits in the file and where its compressed bytes sit in a bundle.
/// </summary>
[ProtoContract]
public class ManifestChunk
{
    [ProtoMember(1)]
    public ulong ChunkHash { get; set; }

    [ProtoMember(2)]
    public ulong FileOffset { get; set; }

    [ProtoMember(3)]
    public ulong ChunkRawSize { get; set; }

    [ProtoMember(4)]
    public ulong ChunkCompressedSize { get; set; }

    [ProtoMember(5)]
    public ulong BundleHash { get; set; }

    [ProtoMember(6)]
    public ulong BundleOffset { get; set; }
}
