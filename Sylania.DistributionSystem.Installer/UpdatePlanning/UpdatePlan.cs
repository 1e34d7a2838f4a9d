namespace Sylania.DistributionSystem.Installer.UpdatePlanning;

public sealed record UpdatePlan
{
    public required string PackageId { get; set; }
    
    public List<FileUpdate> UpdateFiles { get; } = [];
    public List<FileDelete> RemoveFiles { get; } = [];
    
    public List<DownloadRequest> DownloadRequests { get; } = [];

    /// <summary>
    /// The depots of the install units that this plan was made from.
    /// </summary>
    public List<Guid> DepotIds { get; } = [];

    /// <summary>
    /// Summing as decimal avoids ulong wraparound; the cast to long throws if the total exceeds
    /// long.MaxValue.
    /// </summary>
    public long BytesToDownload => (long)DownloadRequests.SelectMany(x => x.ChunkRanges).Sum(x => (decimal)x.CompressedSize);
    public long BytesToWrite => (long)UpdateFiles.Sum(x => (decimal)x.ExpectedSize);
}
