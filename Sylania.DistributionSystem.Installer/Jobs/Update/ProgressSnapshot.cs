/*
 * Carries one reading of download and write progress: bytes downloaded, bytes written and files
 * written, each beside its total, plus an average download speed.
 */
namespace Sylania.DistributionSystem.Installer.Jobs.Update;

/// <summary>
/// Each property is required, so an object initializer must set all seven; record equality compares
/// them all.
/// </summary>
public sealed record ProgressSnapshot
{
    public required long CurrentBytesDownloaded { get; set; }
    public required long TotalBytesToDownload { get; set; }
    public required double AverageDownloadSpeed { get; set; }
    public required long CurrentBytesWritten { get; set; }
    public required long TotalBytesToWrite { get; set; }
    public required long CurrentFilesWritten { get; set; }
    public required long TotalFilesToWrite { get; set; }
}
