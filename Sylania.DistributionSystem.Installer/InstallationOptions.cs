/*
 * Mutable installer settings record whose defaults apply unless set: bundle base address, package
 * database mode, and packages config folder.
 */
namespace Sylania.DistributionSystem.Installer;

public sealed record InstallationOptions
{
    public Uri BundleBaseAddress { get; set; } = new("http://localhost:9000");

    public PackageDbMode PackageDbMode { get; set; } = PackageDbMode.SqliteFile;

    /// <summary>
    /// Default is Sylania/App under the machine-wide common application data folder, resolved each
    /// time a record is constructed.
    /// </summary>
    public string PackagesConfigPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Sylania",
        "App"
    );
}
