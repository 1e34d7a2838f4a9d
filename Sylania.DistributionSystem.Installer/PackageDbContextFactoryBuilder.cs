/*
 * Builds a context factory for one package, choosing EF InMemory, shared-cache in-memory SQLite or
 * a per-package SQLite file from the configured mode. Each branch runs CheckExistence, which
 * probes the InstalledFiles table and, on any failure, deletes and recreates the database. The
 * SQLite branches hand the returned factory an opened connection, which it keeps until disposed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Sylania.DistributionSystem.Installer;

public sealed class PackageDbContextFactoryBuilder : IPackageDbContextFactoryBuilder
{
    private readonly PackageDbMode _packageDbMode;
    private readonly string _packagesDbPath;
    private readonly ILogger<PackageDbContextFactoryBuilder> _logger;

    public PackageDbContextFactoryBuilder(PackageDbMode packageDbMode, string packagesDbPath, ILogger<PackageDbContextFactoryBuilder> logger)
    {
        _packageDbMode = packageDbMode;
        _packagesDbPath = packagesDbPath;
        _logger = logger;
    }

    public IPackageDbContextFactory CreateDbContextFactory(string packageId)
    {
        var optionsBuilder = new DbContextOptionsBuilder<PackageDbContext>();
        // The file name is the package id plus .db; for example, package abc maps to abc.db in the
        // packages folder.
        var databasePath = Path.Combine(_packagesDbPath, $"{packageId}.db");

        void CheckExistence()
        {
            using var context = new PackageDbContext(optionsBuilder.Options);
            try
            {
                // First throws when the table has no rows as well as when the schema is missing,
                // so an empty database also takes the reset path below.
                _ = context.InstalledFiles.First();
            }
            catch (Exception ex)
            {
                _logger.LogError("Unable to open database: {Error}. Initializing a new database", ex.Message);
                if (File.Exists(databasePath))
                    File.Delete(databasePath);

                // EnsureDeleted drops whatever the provider treats as the database, and
                // EnsureCreated then builds the schema from the model.
                context.Database.EnsureDeleted();
                try
                {
                    context.Database.EnsureCreated();
                }
                catch (SqliteException)
                {
                    if (File.Exists(databasePath))
                        File.Delete(databasePath);

                    context.Database.EnsureCreated();
                }
            }
        }

        if (_packageDbMode is PackageDbMode.InMemory)
        {
            // The InMemory store is named by package id, so later contexts for the same package
            // share its data.
            optionsBuilder.UseInMemoryDatabase(packageId);
            CheckExistence();
        }
        else if (_packageDbMode is PackageDbMode.SqliteInMemory)
        {
            // A shared-cache in-memory database exists only while a connection to it stays open,
            // so the factory holds this one open.
            var connection = new SqliteConnection("Data Source=file::memory:?cache=shared");
            connection.Open();
            // EF receives only the connection string, so each context opens its own connection,
            // reaching the database kept alive by this open one.
            optionsBuilder.UseSqlite(connection.ConnectionString);
            CheckExistence();
            return new PackageDbContextFactory(optionsBuilder, connection);
        }
        else
        {
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = "file:" + databasePath, // full path & filename
                Cache = SqliteCacheMode.Shared, // shared cache
                Pooling = false // <-- disable Ado.Net pooling
            };
            
            var connectionString = csb.ToString();
            var connection = new SqliteConnection(connectionString);
            optionsBuilder.UseSqlite(connectionString);
            CheckExistence();
            // The connection is opened only after CheckExistence, which may delete and recreate
            // the file; the factory then holds and disposes it.
            connection.Open();

            return new PackageDbContextFactory(optionsBuilder, connection);
        }


        // Reached only in InMemory mode, which needs no connection.
        return new PackageDbContextFactory(optionsBuilder);
    }
}
