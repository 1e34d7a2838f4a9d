/*
 * Uninstalls a package's depots by deleting each recorded file, then the empty directories, and
 * finally the package database file once no file records remain. A per-package context is opened
 * through the factory builder, and the InstalledFiles rows for the job's depots are loaded. Each
 * file is deleted if present, and its row is marked for removal under a retry policy, with one
 * save afterwards. The same context is then handed to DirectoryCleaner. Remaining rows are
 * counted, the context and factory are disposed, and the .db file is deleted when the count is
 * zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Zio;

namespace Sylania.DistributionSystem.Installer.Jobs.Uninstalling;

public sealed class Uninstaller {
    private readonly IFileSystem                   _fileSystem;
    private readonly InstallationOptions            _installationOptions;
    private readonly ILogger<Uninstaller>       _logger;
    private readonly IPackageDbContextFactoryBuilder _packageDbContextFactoryBuilder;

    public Uninstaller(IPackageDbContextFactoryBuilder packageDbContextFactoryBuilder, IFileSystem fileSystem, ILogger<Uninstaller> logger, InstallationOptions installationOptions) {
        _packageDbContextFactoryBuilder = packageDbContextFactoryBuilder;
        _fileSystem                     = fileSystem;
        _logger                         = logger;
        _installationOptions            = installationOptions;
    }

    public async Task UninstallAsync(UninstallJob job) {
        
        Stopwatch uninstallStopwatch = Stopwatch.StartNew();
        string     depotIds            = string.Join(',', job.DepotIds);
        _logger.LogInformation("Starting uninstall for package {PackageId} ({Depots})", job.PackageId, depotIds);
        
        // Synchronous retry: any exception is retried up to three times, so there are four
        // attempts per file, and each retry is logged with its count. After the last attempt
        // fails, the exception leaves UninstallAsync.
        RetryPolicy policy = Policy.Handle<Exception>()
                                   .Retry(3, (exception, retryCount) => {
                                       _logger.LogError("Retry {RetryCount} encountered an exception: {Message}", retryCount, exception.Message);
                                   });

        await using IPackageDbContextFactory packageDbContextFactory = _packageDbContextFactoryBuilder.CreateDbContextFactory(job.PackageId);
        await using PackageDbContext         dbContext               = packageDbContextFactory.CreateDbContext();
        var files = await dbContext.InstalledFiles.Where(s => job.DepotIds.Contains(s.DepotId))
                                   .ToListAsync();

        _logger.LogInformation("Uninstall to remove {Count} files", files.Count);
        foreach (var file in files) {
            policy.Execute(() => {
                UPath fullPath = file.FullPath;
                if (_fileSystem.FileExists(fullPath)) {
                    _fileSystem.DeleteFile(fullPath);
                    _logger.LogDebug("Removed file:  {FilePath}", _fileSystem.ConvertPathToInternal(fullPath));
                }

                // Remove only marks the row. Nothing reaches the database until the
                // SaveChangesAsync below, so an exception escaping the loop leaves every earlier
                // removal in this run unsaved.
                dbContext.InstalledFiles.Remove(file);
            });
        }

        await dbContext.SaveChangesAsync();

        var directoryCleaner = new DirectoryCleaner(dbContext, _fileSystem, _logger);
        // DirectoryCleaner shares this context, so its directory-row removals are saved on the
        // same connection.
        await directoryCleaner.CleanEmptyDirectoriesAsync(job);



        // Counts file rows of every depot in the package, not only the job's depots. Files left by
        // other depots therefore keep the database.
        var remainingFiles = await dbContext.InstalledFiles.CountAsync();
        // The context and factory are released here, before the database file they point at is
        // deleted.
        await dbContext.DisposeAsync();
        await packageDbContextFactory.DisposeAsync();
        if (remainingFiles == 0) {
            string packageFileName = job.PackageId + ".db";
            // For PackageId "abc" this gives PackagesConfigPath combined with "abc.db".
            string dbFilePath      = Path.Combine(_installationOptions.PackagesConfigPath, packageFileName);
            try {
                File.Delete(dbFilePath);
                _logger.LogInformation("Removed package DB: {FilePath}", dbFilePath);
            } catch (IOException ioEx) {
                _logger.LogError("Failed to remove package DB: {FilePath} ({Error})", dbFilePath, ioEx.Message);
            }
        } else {
            _logger.LogInformation("Retaining package DB as there are {RemainingFiles} files remaining", remainingFiles);
        }

        _logger.LogInformation("Uninstall complete. Took {UninstallTime:c}", uninstallStopwatch.Elapsed);
    }
}
