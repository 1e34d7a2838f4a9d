// Part of the stand-in for the maker's distribution server (see Program.cs); not the real server.
namespace DistributionServer;

/// <summary>
/// Packs every version's depots of a content folder and maps the server's routes over them.
/// </summary>
public static class StubServer
{
    public static WebApplication Build(string contentFolder, string[] args)
    {
        var versions = Directory.GetDirectories(contentFolder).Order(StringComparer.Ordinal)
            .Select(dir => new DirectoryInfo(dir)).ToList();
        var packs = versions
            .SelectMany(v => Directory.GetDirectories(v.FullName).Select(depot => DepotPacker.Pack(v.Name, depot)))
            .ToList();
        var bundles = packs.GroupBy(p => p.BundleName).ToDictionary(g => g.Key, g => g.First().Bundle);

        var app = WebApplication.CreateBuilder(args).Build();

        app.MapGet("/versions", () => new
        {
            versions = versions.Select(v => new { versionId = v.Name, version = v.Name, date = v.LastWriteTimeUtc })
        });

        app.MapGet("/versions/{versionId}/depots", (string versionId, HttpRequest request) => new
        {
            depots = packs.Where(p => p.VersionId == versionId).Select(p => new
            {
                depotId = p.DepotId,
                manifestSignedUrl = $"{request.Scheme}://{request.Host}/manifests/{p.VersionId}/{p.DepotId}"
            })
        });

        app.MapGet("/manifests/{versionId}/{depotId:guid}", (string versionId, Guid depotId) =>
            packs.FirstOrDefault(p => p.VersionId == versionId && p.DepotId == depotId) is { } pack
                ? Results.Bytes(pack.Manifest, "application/x-protobuf")
                : Results.NotFound());

        // Range requests and the Accept-Ranges header come from the framework's range processing.
        app.MapMethods("/{hash}.bundle", [HttpMethods.Get, HttpMethods.Head], (string hash) =>
            bundles.TryGetValue(hash, out var bundle)
                ? Results.Bytes(bundle, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound());

        return app;
    }
}
