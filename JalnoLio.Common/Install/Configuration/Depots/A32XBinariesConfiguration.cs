using JalnoLio.Common.Products.Entities;

namespace JalnoLio.Common.Install.Configuration.Depots;

/// <summary>
/// Records the installed version of the A32X binaries in the depot's folder, where a product finds
/// it again.
/// </summary>
public class A32XBinariesConfiguration : IDepotConfig
{
    public const string VersionFileName = "installed.version";

    public async Task RunInstallConfigurationAsync(DepotPath depotPath, Version version, bool isUpdate)
    {
        Directory.CreateDirectory(depotPath.Path);
        await File.WriteAllTextAsync(GetVersionFilePath(depotPath), version.ToString());
    }

    public Task RunUninstallConfigurationAsync(DepotPath depotPath)
    {
        File.Delete(GetVersionFilePath(depotPath));
        // The uninstaller's folder clean-up ran while the version file was still here.
        if (Directory.Exists(depotPath.Path) && !Directory.EnumerateFileSystemEntries(depotPath.Path).Any())
            Directory.Delete(depotPath.Path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The version that the install step recorded, or null when there is none.
    /// </summary>
    public static Version? ReadInstalledVersion(DepotPath depotPath)
    {
        var path = GetVersionFilePath(depotPath);
        return File.Exists(path) ? Version.Parse(File.ReadAllText(path)) : null;
    }

    private static string GetVersionFilePath(DepotPath depotPath) => Path.Combine(depotPath.Path, VersionFileName);
}
