namespace JalnoLio.Common.Api;

/// <summary>
/// A depot of a version and where its manifest can be downloaded.
/// </summary>
public record DepotDto(Guid DepotId, string ManifestSignedUrl);
