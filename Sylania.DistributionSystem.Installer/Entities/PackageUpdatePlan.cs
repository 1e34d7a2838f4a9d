using Sylania.DistributionSystem.Core.Domain;
using Zio;

namespace Sylania.DistributionSystem.Installer.Entities;

/// <summary>
/// Defines actions for diff algorithm that will then be applied after calculation has ended
/// </summary>
public class PackageUpdatePlan
{
	/// <summary>
	/// Target file of this plan. Each LocalCopyChunk carries its own Path, which can name a
	/// different source file.
	/// </summary>
	public UPath Path { get; set; }

	/// <summary>
	/// Request chunk from remote
	/// </summary>
	public List<ManifestChunk> RemoteChunks { get; set; } = new();

	/// <summary>
	/// Copy chunk from local
	/// </summary>
	public List<LocalCopyChunk> LocalCopyChunks { get; set; } = new();
}
