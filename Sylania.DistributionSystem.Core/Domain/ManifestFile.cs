using ProtoBuf;

namespace Sylania.DistributionSystem.Core.Domain;

/// <summary>
/// One file of a manifest; RelativePath uses '/' separators and FileHash is the XxHash64 of the
/// whole file.
/// </summary>
[ProtoContract]
public class ManifestFile
{
    [ProtoMember(1)]
    public string RelativePath { get; set; } = string.Empty;

    [ProtoMember(2)]
    public ulong FileHash { get; set; }

    [ProtoMember(3)]
    public ulong FileSize { get; set; }

    /// <summary>
    /// A protobuf Timestamp, read back as UTC.
    /// </summary>
    [ProtoMember(4), CompatibilityLevel(CompatibilityLevel.Level240)]
    public DateTime LastModifiedTime { get; set; }

    [ProtoMember(5)]
    public List<ManifestChunk> Chunks { get; set; } = [];
}
