using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Sylania.DistributionSystem.Installer;

/// <summary>
/// Hands out contexts over shared options and, for SQLite databases, owns one open connection.
/// </summary>
public sealed class PackageDbContextFactory : IPackageDbContextFactory, IAsyncDisposable, IDisposable
{
    private readonly DbContextOptionsBuilder<PackageDbContext> _optionsBuilder;
    /// <summary>
    /// Null for the InMemory mode; when set, it is held open until this factory is disposed.
    /// </summary>
    private readonly SqliteConnection? _sqliteConnection;

    public PackageDbContextFactory(DbContextOptionsBuilder<PackageDbContext> optionsBuilder)
    {
        _optionsBuilder = optionsBuilder;
    }

    public PackageDbContextFactory(DbContextOptionsBuilder<PackageDbContext> optionsBuilder, SqliteConnection sqliteConnection)
    {
        _optionsBuilder = optionsBuilder;
        _sqliteConnection = sqliteConnection;
    }

    public async ValueTask DisposeAsync()
    {
        if (_sqliteConnection is not null)
        {
            await _sqliteConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Each call returns a new context that the caller must dispose.
    /// </summary>
    public PackageDbContext CreateDbContext()
    {
        return new PackageDbContext(_optionsBuilder.Options);
    }

    public void Dispose()
    {
        _sqliteConnection?.Dispose();
    }
}
