using Sylania.DistributionSystem.Core.Domain;
using Zio;

namespace Sylania.DistributionSystem.Installer.Entities;

/// <summary>
/// Defines a place to copy from the source data to the destionation
/// </summary>
public record LocalCopyChunk(UPath Path, LocalComparison SourceData, ManifestChunk RemoteData);
