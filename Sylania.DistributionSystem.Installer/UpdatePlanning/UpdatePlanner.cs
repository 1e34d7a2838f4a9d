/*
 * Compares each install unit's manifest with the files and chunks recorded in the package database
 * and produces an UpdatePlan. After a quick validation of the package cache, it loads every
 * installed file with its chunks and matches each manifest file by full path. For each match it
 * decides which chunks to download and which recorded chunks to drop. Installed files that no
 * manifest file claims become deletions, and the chunks to fetch are finally grouped into download
 * requests.
 */
using Sylania.DistributionSystem.Core;
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer.Jobs.Update;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using System.Collections.Immutable;
using System.Diagnostics;
using System.Security.Cryptography;

using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public class UpdatePlanner
{
	private readonly IFileSystem _fileSystem;
	private readonly ILogger<UpdatePlanner> _logger;
	private readonly PackageCacheSynchronizer _packageCacheSynchronizer;
	private readonly IPackageDbContextFactoryBuilder _packageDbContextFactoryBuilder;

	public UpdatePlanner(
		IFileSystem fileSystem,
		ILogger<UpdatePlanner> logger,
		IPackageDbContextFactoryBuilder packageDbContextFactoryBuilder,
		PackageCacheSynchronizer packageCacheSynchronizer)
	{
		_fileSystem = fileSystem;
		_logger = logger;
		_packageDbContextFactoryBuilder = packageDbContextFactoryBuilder;
		_packageCacheSynchronizer = packageCacheSynchronizer;
	}

	public async Task<UpdatePlan> Plan(PackageUpdate packageUpdate, CancellationToken cancellationToken = default)
	{
		await using var dbContextFactory = _packageDbContextFactoryBuilder.CreateDbContextFactory(packageUpdate.PackageId);
		await using var packageContext = dbContextFactory.CreateDbContext();

		var updatePlan = new UpdatePlan
		{
			PackageId = packageUpdate.PackageId
		};
		// Adds one depot id per install unit, with duplicates kept.
		updatePlan.DepotIds.AddRange(packageUpdate.InstallUnits.Select(u => u.DepotId));

		_logger.LogInformation("Performing quick validation of the package cache");
		var quickValidateStopwatch = Stopwatch.StartNew();
		// Runs before installed files are loaded, so the plan is built from the validated records.
		await _packageCacheSynchronizer.QuickValidateAsync(packageContext, cancellationToken);
		_logger.LogInformation("Completed quick validation of the package cache. Took {Elapsed}", quickValidateStopwatch.Elapsed);

		var installedFiles = await packageContext.InstalledFiles.Include(x => x.InstalledChunks).ToListAsync(cancellationToken);
		foreach (var installUnit in packageUpdate.InstallUnits)
		{
			var manifest = installUnit.Manifest;
			var installUnitInstallPath = installUnit.FullInstallPath;
			foreach (var manifestFile in manifest.Files)
			{
				// Leading slashes are trimmed so the path combines under the install path, e.g.
				// "/bin/app.dll" under "/games/x" gives "/games/x/bin/app.dll".
				var filePath = UPath.Combine(installUnitInstallPath, manifestFile.RelativePath.TrimStart('/'));

				var installedFile = installedFiles.Find(f => f.FullPath == filePath);
				if (installedFile == null)
				{
					// The file is not installed yet, so every manifest chunk is downloaded and
					// nothing is removed.
					updatePlan.UpdateFiles.Add(new FileUpdate(filePath, manifestFile.FileHash, manifestFile.FileSize, manifestFile.LastModifiedTime,
						installUnit.DepotId, manifestFile.Chunks, []));
				}
				else
				{
					// Taken out of the list so that whatever is left at the end becomes deletions.
					// A later manifest file at the same path no longer finds it and is planned as
					// new.
					installedFiles.Remove(installedFile);
					var outdatedChunks = new List<ManifestChunk>();
					foreach (var manifestChunk in manifestFile.Chunks)
					{
						// A manifest chunk counts as present only when offset, hash and on-disk
						// size all match.
						var isMatchingInstalledChunk = installedFile.InstalledChunks.Any(installedChunk =>
							installedChunk.FileOffset == manifestChunk.FileOffset &&
							installedChunk.Hash == manifestChunk.ChunkHash &&
							installedChunk.SizeOnDisk == (int)manifestChunk.ChunkRawSize);

						if (!isMatchingInstalledChunk)
						{
							outdatedChunks.Add(manifestChunk);
						}
					}

					var chunksToRemove = new List<InstalledChunk>();
					// A recorded chunk is dropped when no manifest chunk shares its offset and
					// hash, and size is not compared here. E.g. manifest 0/A and 65536/B against
					// installed 0/A and 65536/C gives outdated [B] and removals [C].
					foreach (var installedChunk in installedFile.InstalledChunks)
					{
						var hasMatchingManifestChunk = false;
						foreach (var manifestChunk in manifestFile.Chunks)
						{
							if (manifestChunk.FileOffset == installedChunk.FileOffset && manifestChunk.ChunkHash == installedChunk.Hash)
							{
								hasMatchingManifestChunk = true;
								break;
							}
						}

						if (!hasMatchingManifestChunk)
						{
							chunksToRemove.Add(installedChunk);
						}
					}

					if (outdatedChunks.Count == 0)
					{
						// All chunks are present, so the file is listed only when its recorded
						// size or hash differs. It then has nothing to download, but its stale
						// chunks are still removed.
						if ((ulong)installedFile.FileSize != manifestFile.FileSize || installedFile.FileHash != manifestFile.FileHash)
						{
							updatePlan.UpdateFiles.Add(new FileUpdate(filePath, manifestFile.FileHash, manifestFile.FileSize, manifestFile.LastModifiedTime,
								installUnit.DepotId, [], chunksToRemove));
						}
					}
					else
					{
						updatePlan.UpdateFiles.Add(new FileUpdate(filePath, manifestFile.FileHash, manifestFile.FileSize, manifestFile.LastModifiedTime,
							installUnit.DepotId, outdatedChunks, chunksToRemove));
					}
				}
			}
		}

		updatePlan.RemoveFiles.AddRange(installedFiles.Select(f => new FileDelete
		{
			FullPath = f.FullPath
		}));

		// Built from the final UpdateFiles list, so it covers only the chunks planned for
		// download.
		var downloadRequests = new DownloadRequestAggregator().Aggregate(updatePlan.UpdateFiles);
		updatePlan.DownloadRequests.AddRange(downloadRequests);

		return updatePlan;
	}
}
