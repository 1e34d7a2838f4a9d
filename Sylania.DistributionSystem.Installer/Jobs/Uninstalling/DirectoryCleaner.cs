/*
 * Removes empty directory trees below the recorded install directories of a job's depots, then
 * deletes those directory records. CleanEmptyDirectoriesAsync loads the tracked InstalledDir rows
 * for the job's depots and walks each path that still exists depth-first.
 * RemoveEmptyDirectoriesRecursively deletes a directory only when every entry in it is a
 * subdirectory that was itself removed, so a file anywhere below keeps all of its ancestors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Uninstalling;

public sealed class DirectoryCleaner {
    private readonly PackageDbContext   _dbContext;
    private readonly IFileSystem             _fileSystem;
    private readonly ILogger<Uninstaller> _logger;

    public DirectoryCleaner(PackageDbContext   dbContext,
                            IFileSystem             fileSystem,
                            ILogger<Uninstaller> logger) {
        _dbContext  = dbContext;
        _fileSystem = fileSystem;
        _logger     = logger;
    }

    public async Task CleanEmptyDirectoriesAsync(UninstallJob job) {
        List<InstalledDir> dbDirectories = await _dbContext.InstalledDirs.AsTracking()
                                                            .Where(s => job.DepotIds.Contains(s.DepotId))
                                                            .ToListAsync();

        IEnumerable<UPath> parentDirs = dbDirectories
                                       .Select(x => x.FullPath);

        foreach (UPath parentDir in parentDirs) {
            if (_fileSystem.DirectoryExists(parentDir)) {
                RemoveEmptyDirectoriesRecursively(parentDir);
            }
        }

        // The rows are dropped whether or not their directories were deleted or even existed, and
        // are written in a single save.
        _dbContext.InstalledDirs.RemoveRange(dbDirectories);
        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Returns true only when dir was deleted. For example, with a/b/c empty and a/b/file.txt
    /// present, c is removed, b returns false because of the file, and a is kept because b was not
    /// removed.
    /// </summary>
    private bool RemoveEmptyDirectoriesRecursively(UPath dir) {
        List<FileSystemEntry> entries = _fileSystem.EnumerateFileSystemEntries(dir).ToList();
        bool removeParent = true;
        foreach (FileSystemEntry entry in entries) {
            if (_fileSystem.DirectoryExists(entry.Path)) {
                if (!RemoveEmptyDirectoriesRecursively(entry.Path)) {
                    removeParent = false;
                }
            } else {
                removeParent = false;
            }
        }

        if (removeParent) {
            // A non-recursive delete is enough here, because every child directory has already
            // been removed.
            _fileSystem.DeleteDirectory(dir, false);
            _logger.LogDebug("Removing Directory: {Path}", _fileSystem.ConvertPathToInternal(dir.FullName));
        }
        return removeParent;
    }
}
