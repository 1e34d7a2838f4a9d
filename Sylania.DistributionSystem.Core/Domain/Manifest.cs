using ProtoBuf;

namespace Sylania.DistributionSystem.Core.Domain;

/// <summary>
/// The files of one depot at one version, as the server publishes them.
/// </summary>
[ProtoContract]
public class Manifest
{
    [ProtoMember(1)]
    public List<ManifestFile> Files { get; set; } = [];
}
