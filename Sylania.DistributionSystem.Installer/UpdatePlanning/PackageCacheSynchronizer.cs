/*
 * Reconciles the package database with the files on disk, removing chunk records of files that no
 * longer match. QuickValidateAsync checks each recorded file's existence, last write time and
 * length. FullValidateAsync first runs that pass, then reloads the records and compares an
 * XxHash64 of each file's content with the stored hash. Removals are only tracked inside the loops
 * and are written by one SaveChangesAsync per pass.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using Sylania.DistributionSystem.Core.Utilities;
using Microsoft.EntityFrameworkCore;
using Zio;

namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed class PackageCacheSynchronizer
{
    private readonly IFileSystem _fileSystem;

    public PackageCacheSynchronizer(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Compare existence, LastWriteTime and size of every file and remove expired chunks
    /// </summary>
    /// <param name="packageDbContext"></param>
    /// <param name="cancellationToken"></param>
    public async ValueTask QuickValidateAsync(PackageDbContext packageDbContext, CancellationToken cancellationToken = default)
    {
        // Chunks are included so they can be removed along with, or instead of, their file.
        var installedFiles = await packageDbContext.InstalledFiles.Include(x=>x.InstalledChunks).ToListAsync(cancellationToken);
        foreach (var installedFile in installedFiles)
        {
            if (!_fileSystem.FileExists(installedFile.FullPath))
            {
                // A missing file loses both its own row and its chunk rows.
                packageDbContext.InstalledFiles.Remove(installedFile);
                packageDbContext.InstalledChunks.RemoveRange(installedFile.InstalledChunks);
                continue;
            }
            
            // A changed file keeps its row but drops its chunks; the time comparison is exact, so
            // any tick difference counts as a change.
            if (_fileSystem.GetLastWriteTime(installedFile.FullPath) != installedFile.LastModifiedTime)
            {
                packageDbContext.InstalledChunks.RemoveRange(installedFile.InstalledChunks);
                continue;
            }
            if (_fileSystem.GetFileLength(installedFile.FullPath) != installedFile.FileSize)
            {
                packageDbContext.InstalledChunks.RemoveRange(installedFile.InstalledChunks);
                continue;
            }
        }

        await packageDbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Validate every file by calculating its hash and removes chunks of that file if hash is incorrect
    /// </summary>
    /// <param name="packageDbContext"></param>
    /// <param name="cancellationToken"></param>
    public async ValueTask FullValidateAsync(PackageDbContext packageDbContext, CancellationToken cancellationToken = default)
    {
        await QuickValidateAsync(packageDbContext, cancellationToken);
        
        // The records are reloaded after the quick pass has saved, so files it removed are no
        // longer listed.
        var installedFiles = await packageDbContext.InstalledFiles.Include(x=>x.InstalledChunks).ToListAsync(cancellationToken);
        // A single hasher is reused for every file and reset before each one.
        var hasher = new XxHash64();
        foreach (var installedFile in installedFiles)
        {
            // Files that have vanished since the quick pass are skipped rather than failing
            // the open.
            if (!_fileSystem.FileExists(installedFile.FullPath))
                continue;
            
            hasher.Reset();
            // FileShare.None makes the open fail if another handle already has the file open.
            await using var file = _fileSystem.GetFileEntry(installedFile.FullPath).Open(FileMode.Open, FileAccess.Read, FileShare.None);
            // The digest bytes are read as a big-endian ulong to compare with the stored FileHash.
            var fileHash = BinaryPrimitives.ReadUInt64BigEndian(hasher.ComputeHash(file, null));
            if (fileHash != installedFile.FileHash)
            {
                // On a hash mismatch only the chunks are dropped; the file row stays.
                packageDbContext.InstalledChunks.RemoveRange(installedFile.InstalledChunks);
            }
        }
        
        await packageDbContext.SaveChangesAsync(cancellationToken);
    }
}
