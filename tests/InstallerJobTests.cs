/*
 * Drives the installer's update, planning, uninstall and cache-validation jobs against a StubHost
 * that serves local content over HTTP. Most tests write version content, start the host and build
 * an installer provider. They then fetch an update that names depots and target folders and run
 * jobs in fresh DI scopes through the helpers. The checks compare installed trees with the
 * content, read plan counts and download bytes, and look for the package database file. An empty
 * second plan over the same update shows that the installed state was recorded.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Sylania.DistributionSystem.Installer;
using Sylania.DistributionSystem.Installer.Jobs.Uninstalling;
using Sylania.DistributionSystem.Installer.Jobs.Update;
using Sylania.DistributionSystem.Installer.UpdatePlanning;
using Zio;

namespace Sylania.Tests;

public class InstallerJobTests
{
    /// <summary>
    /// These ids are created once per run and shared by every test in this class.
    /// </summary>
    private static readonly Guid Depot = Guid.NewGuid();
    private static readonly Guid OtherDepot = Guid.NewGuid();
    /// <summary>
    /// 200,000 random bytes drawn from all 256 values. At DepotPacker's 65,536-byte chunk size,
    /// that makes three full chunks and one of 3,392 bytes.
    /// </summary>
    private static readonly byte[] Large = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 200_000);

    /// <summary>
    /// Version 1.0.0 has a small text file, a multi-chunk file in nested folders, an empty file,
    /// and a file that 2.0.0 drops.
    /// </summary>
    private static void WriteVersion1(StubHost host, Guid depot)
    {
        host.Write("1.0.0", depot, "readme.txt", "version one"u8.ToArray());
        host.Write("1.0.0", depot, "data/nested/large.bin", Large);
        host.Write("1.0.0", depot, "data/empty.txt", []);
        host.Write("1.0.0", depot, "data/old.txt", "to be removed"u8.ToArray());
    }

    private static async Task InstallAsync(ServiceProvider installer, PackageUpdate update)
    {
        // Each call gets its own scope, so nothing scoped is shared with the plans run between
        // installs. The 60-second token turns a hang into a test failure.
        using var scope = installer.CreateScope();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await scope.ServiceProvider.GetRequiredService<InstallerUpdateHandler>().Handle(update, timeout.Token);
    }

    private static async Task<UpdatePlan> PlanAsync(ServiceProvider installer, PackageUpdate update)
    {
        using var scope = installer.CreateScope();
        // Only planning runs here; the tests check the returned plan's file lists and byte count.
        return await scope.ServiceProvider.GetRequiredService<UpdatePlanner>().Plan(update);
    }

    [Fact]
    public async Task Install_WritesThePackageAndASecondRunPlansNothing()
    {
        await using var host = new StubHost();
        WriteVersion1(host, Depot);
        await host.StartAsync();
        await using var installer = host.CreateInstaller();
        var target = Path.Combine(host.Root, "install");
        var update = await host.GetUpdateAsync("1.0.0", (Depot, target));

        await InstallAsync(installer, update);

        StubHost.AssertSameTree(Path.Combine(host.Content, "1.0.0", Depot.ToString()), target);
        // Planning the same update again must find nothing to write or delete, which shows the
        // install recorded every file.
        var again = await PlanAsync(installer, update);
        Assert.Empty(again.UpdateFiles);
        Assert.Empty(again.RemoveFiles);
    }

    /// <summary>
    /// Runs once with a SQLite file and once in memory, so both package database modes must keep
    /// the same installed state.
    /// </summary>
    [Theory]
    [InlineData(PackageDbMode.SqliteFile)]
    [InlineData(PackageDbMode.InMemory)]
    public async Task Update_DownloadsOnlyChangedChunksAndRemovesDroppedFiles(PackageDbMode mode)
    {
        await using var host = new StubHost();
        WriteVersion1(host, Depot);
        var changed = (byte[])Large.Clone();
        // Flipping byte 70,000 changes only the second 65,536-byte chunk of large.bin.
        changed[70_000] ^= 0xFF;
        // Version 2.0.0 keeps the readme and the empty file, changes large.bin, adds added.txt and
        // leaves out old.txt.
        host.Write("2.0.0", Depot, "readme.txt", "version one"u8.ToArray());
        host.Write("2.0.0", Depot, "data/nested/large.bin", changed);
        host.Write("2.0.0", Depot, "data/empty.txt", []);
        host.Write("2.0.0", Depot, "data/added.txt", "new in two"u8.ToArray());
        await host.StartAsync();
        await using var installer = host.CreateInstaller(mode);
        var target = Path.Combine(host.Root, "install");
        await InstallAsync(installer, await host.GetUpdateAsync("1.0.0", (Depot, target)));

        var update = await host.GetUpdateAsync("2.0.0", (Depot, target));
        var plan = await PlanAsync(installer, update);
        var files = update.InstallUnits[0].Manifest.Files;
        // Only new compressed bytes count: the changed Chunks[1] and the single chunk of
        // added.txt. The three unchanged chunks of large.bin and the unchanged files add nothing.
        var expected = files.Single(f => f.RelativePath == "data/nested/large.bin").Chunks[1].ChunkCompressedSize
                       + files.Single(f => f.RelativePath == "data/added.txt").Chunks[0].ChunkCompressedSize;
        Assert.Equal((long)expected, plan.BytesToDownload);
        // large.bin and added.txt are the two files to write; old.txt is the one to remove.
        Assert.Equal(2, plan.UpdateFiles.Count);
        Assert.Single(plan.RemoveFiles);

        await InstallAsync(installer, update);

        Assert.False(File.Exists(Path.Combine(target, "data/old.txt")));
        StubHost.AssertSameTree(Path.Combine(host.Content, "2.0.0", Depot.ToString()), target);
        var again = await PlanAsync(installer, update);
        Assert.Empty(again.UpdateFiles);
        Assert.Empty(again.RemoveFiles);
    }

    [Fact]
    public async Task Install_FailsWhenABundleCannotBeDownloaded()
    {
        await using var host = new StubHost();
        await using var other = new StubHost();
        WriteVersion1(host, Depot);
        other.Write("1.0.0", OtherDepot, "other.txt", "on another server only"u8.ToArray());
        await host.StartAsync();
        await other.StartAsync();
        await using var installer = host.CreateInstaller();
        var update = await host.GetUpdateAsync("1.0.0", (Depot, Path.Combine(host.Root, "a")));
        // The added unit's manifest comes from the other server, so its chunks name a bundle that
        // the installer's own host does not serve.
        update.InstallUnits.Add(new InstallUnit { Manifest = await other.GetManifestAsync("1.0.0", OtherDepot), DepotId = OtherDepot, FullInstallPath = (UPath)Path.Combine(host.Root, "b") });

        var error = await Record.ExceptionAsync(() => InstallAsync(installer, update));

        // The test expects the whole install to fail, with the server's 404 surfacing as an
        // HttpRequestException.
        Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<HttpRequestException>(error).StatusCode);
    }

    [Fact]
    public async Task Uninstall_RemovesFilesAndFoldersAndKeepsTheDatabaseWhileAnotherDepotRemains()
    {
        await using var host = new StubHost();
        WriteVersion1(host, Depot);
        host.Write("1.0.0", OtherDepot, "other.txt", "other depot"u8.ToArray());
        await host.StartAsync();
        await using var installer = host.CreateInstaller();
        var target = Path.Combine(host.Root, "install", "main");
        var otherTarget = Path.Combine(host.Root, "other");
        // OtherDepot is installed alone first, so the package database already holds its files
        // before the record below is added.
        await InstallAsync(installer, await host.GetUpdateAsync("1.0.0", (OtherDepot, otherTarget)));
        // A folder an earlier run recorded under the id that "install" hashes to in this process.
        await using (var factory = installer.GetRequiredService<IPackageDbContextFactoryBuilder>().CreateDbContextFactory("pkg"))
        await using (var context = factory.CreateDbContext())
        {
            // The record belongs to OtherDepot and points at a folder that is never created, yet
            // uninstalling Depot must still remove the real install folder.
            context.InstalledDirs.Add(new InstalledDir { Id = ((UPath)Path.Combine(host.Root, "install")).GetHashCode(), DepotId = OtherDepot, FullPath = (UPath)Path.Combine(host.Root, "gone") });
            await context.SaveChangesAsync();
        }
        // Both depots share the package in one update, and its database file is pkg.db under the
        // packages path.
        await InstallAsync(installer, await host.GetUpdateAsync("1.0.0", (Depot, target), (OtherDepot, otherTarget)));
        var database = Path.Combine(host.PackagesPath, "pkg.db");

        // Removing Depot deletes its files together with the install folder above its target.
        // OtherDepot's file and the database stay.
        using (var scope = installer.CreateScope())
            await scope.ServiceProvider.GetRequiredService<Uninstaller>().UninstallAsync(new UninstallJob { PackageId = "pkg", DepotIds = [Depot] });

        Assert.False(Directory.Exists(Path.Combine(host.Root, "install")));
        Assert.True(File.Exists(Path.Combine(otherTarget, "other.txt")));
        Assert.True(File.Exists(database));

        using (var scope = installer.CreateScope())
            await scope.ServiceProvider.GetRequiredService<Uninstaller>().UninstallAsync(new UninstallJob { PackageId = "pkg", DepotIds = [OtherDepot] });

        // Removing the last depot takes its folder and the package database with it.
        Assert.False(Directory.Exists(otherTarget));
        Assert.False(File.Exists(database));
    }

    [Fact]
    public async Task CacheValidation_ReplansFilesChangedOnDisk()
    {
        await using var host = new StubHost();
        WriteVersion1(host, Depot);
        await host.StartAsync();
        await using var installer = host.CreateInstaller();
        var target = Path.Combine(host.Root, "install");
        var update = await host.GetUpdateAsync("1.0.0", (Depot, target));
        await InstallAsync(installer, update);

        var readme = Path.Combine(target, "readme.txt");
        // A changed size is enough for the next plan to list readme.txt again.
        File.WriteAllText(readme, "changed size");
        Assert.Equal(readme, (await PlanAsync(installer, update)).UpdateFiles.Single().FullPath.FullName);

        await InstallAsync(installer, update);
        var large = Path.Combine(target, "data/nested/large.bin");
        var time = File.GetLastWriteTimeUtc(large);
        var bytes = File.ReadAllBytes(large);
        // The size is unchanged and the write time is reset, so the planner's quick check sees no
        // change.
        bytes[10] ^= 0xFF;
        File.WriteAllBytes(large, bytes);
        File.SetLastWriteTimeUtc(large, time);
        Assert.Empty((await PlanAsync(installer, update)).UpdateFiles);

        // The test expects a full validation of the package cache to catch the edit the quick
        // check missed, so that the next plan lists large.bin.
        await using (var factory = installer.GetRequiredService<IPackageDbContextFactoryBuilder>().CreateDbContextFactory("pkg"))
        await using (var context = factory.CreateDbContext())
        using (var scope = installer.CreateScope())
            await scope.ServiceProvider.GetRequiredService<PackageCacheSynchronizer>().FullValidateAsync(context);

        Assert.Equal(large, (await PlanAsync(installer, update)).UpdateFiles.Single().FullPath.FullName);
    }

    [Fact]
    public async Task PackageDatabase_ADamagedFileIsRebuiltAndTheWorkingDirectoryIsLeftAloneAndAnInMemoryOneKeepsItsTables()
    {
        await using var host = new StubHost();
        await using var installer = host.CreateInstaller();
        // A fresh id per run keeps the working-directory file below from clashing with files left
        // by earlier runs.
        var packageId = $"pkg-{Guid.NewGuid():N}";
        // A non-database file at the package path must be replaced by a working, empty database.
        File.WriteAllText(Path.Combine(host.PackagesPath, packageId + ".db"), "not a database");
        // A file with the same name in the working directory must survive, which shows the
        // database is opened at the packages path.
        File.WriteAllText(packageId + ".db", "a file of someone else's");
        try
        {
            await using var factory = installer.GetRequiredService<IPackageDbContextFactoryBuilder>().CreateDbContextFactory(packageId);
            await using var context = factory.CreateDbContext();
            Assert.Empty(context.InstalledFiles);
            Assert.True(File.Exists(packageId + ".db"));
        }
        finally
        {
            File.Delete(packageId + ".db");
        }

        await using var memoryInstaller = host.CreateInstaller(PackageDbMode.SqliteInMemory);
        await using var memoryFactory = memoryInstaller.GetRequiredService<IPackageDbContextFactoryBuilder>().CreateDbContextFactory(packageId);
        // Clearing every pooled connection before the context opens checks that the in-memory
        // database's tables outlive that step; querying a missing table would throw.
        SqliteConnection.ClearAllPools();
        await using var memoryContext = memoryFactory.CreateDbContext();
        Assert.Empty(memoryContext.InstalledFiles);
    }
}
