/*
 * Test fixture that lays out content files under a temporary root, starts the stub distribution
 * server over them and records each request path. After StartAsync has set Address, it can fetch
 * protobuf manifests from the server, build installer service providers and package updates that
 * point at it, and compare two directory trees byte for byte. DisposeAsync stops the server and
 * deletes the whole root.
 */
using System.Collections.Concurrent;
using DistributionServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ProtoBuf;
using Sylania.DistributionSystem.Core.Domain;
using Sylania.DistributionSystem.Installer;
using Sylania.DistributionSystem.Installer.Jobs.Update;
using Zio;

namespace Sylania.Tests;

/// <summary>
/// A temp folder with content for the stub server, the server itself on a free port, and the
/// installer's services pointed at both.
/// </summary>
public sealed class StubHost : IAsyncDisposable
{
    private WebApplication? _app;

    public string Root { get; } = Directory.CreateTempSubdirectory("sylania-").FullName;
    public string Content => Path.Combine(Root, "content");
    public string PackagesPath => Path.Combine(Root, "packages");
    public Uri Address { get; private set; } = null!;
    public ConcurrentQueue<string> Requests { get; } = new();

    public void Write(string version, Guid depot, string relativePath, byte[] bytes)
    {
        // Content is laid out as version/depot/relative path, and the directories are created as
        // needed.
        var path = Path.Combine(Content, version, depot.ToString(), relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    public async Task StartAsync()
    {
        // Port 0 lets the OS pick a free port, and the real address is read from Urls after start.
        // The trailing slash makes relative paths such as manifests/... append to it instead of
        // replacing its last segment.
        _app = StubServer.Build(Content, ["--urls", "http://127.0.0.1:0"]);
        _app.Use((context, next) =>
        {
            // Records each request path, then passes the request on.
            Requests.Enqueue(context.Request.Path);
            return next();
        });
        await _app.StartAsync();
        Address = new Uri(_app.Urls.First() + "/");
    }

    public async Task<Manifest> GetManifestAsync(string version, Guid depot)
    {
        using var client = new HttpClient();
        await using var stream = await client.GetStreamAsync(new Uri(Address, $"manifests/{version}/{depot}"));
        return Serializer.Deserialize<Manifest>(stream);
    }

    /// <summary>
    /// Each call builds a new provider, which the caller owns and must dispose.
    /// </summary>
    public ServiceProvider CreateInstaller(PackageDbMode mode = PackageDbMode.SqliteFile) => new ServiceCollection().AddLogging()
        .RegisterInstallerServices(o =>
        {
            o.BundleBaseAddress = Address;
            o.PackagesConfigPath = PackagesPath;
            o.PackageDbMode = mode;
        }).BuildServiceProvider();

    public async Task<PackageUpdate> GetUpdateAsync(string version, params (Guid Depot, string InstallPath)[] depots)
    {
        var units = new List<InstallUnit>();
        // Builds one install unit per depot, in the given order, each with its manifest fetched
        // from the running server.
        foreach (var (depot, installPath) in depots)
            units.Add(new InstallUnit { Manifest = await GetManifestAsync(version, depot), DepotId = depot, FullInstallPath = (UPath)installPath });
        return new PackageUpdate { PackageId = "pkg", InstallUnits = units };
    }

    public static void AssertSameTree(string expected, string actual)
    {
        // Lists relative paths in ordinal order so both trees list the same way; only files are
        // compared, not empty directories.
        static string[] Files(string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f)).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(Files(expected), Files(actual));
        foreach (var file in Files(expected))
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file)), File.ReadAllBytes(Path.Combine(actual, file)));
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
        // The root is deleted even when the server was never started.
        Directory.Delete(Root, true);
    }
}
