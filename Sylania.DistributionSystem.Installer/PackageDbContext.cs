/*
 * Defines the Entity Framework Core model for one package's installed files, chunks and
 * directories. Each UPath is stored as its FullName string, and the modified time is stored as a
 * Windows file time, so both round-trip through plain columns.
 */
using Microsoft.EntityFrameworkCore;
using Zio;

namespace Sylania.DistributionSystem.Installer;

public class PackageDbContext : DbContext
{
    public PackageDbContext(DbContextOptions<PackageDbContext> options) : base(options)
    {
    }

    public DbSet<InstalledFile> InstalledFiles { get; set; }
    public DbSet<InstalledChunk> InstalledChunks { get; set; }
    public DbSet<InstalledDir> InstalledDirs { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<InstalledFile>(entity =>
        {
            entity.HasKey(f => f.PathId);
            // PathId is never generated by the database, so every insert must set it.
            entity.Property(f => f.PathId).ValueGeneratedNever();
            entity.HasIndex(f => f.FullPath);
            entity.Property(f => f.FullPath)
                .HasConversion(p => p.FullName, s => new UPath(s));
            entity.Property(f => f.LastModifiedTime)
                .HasConversion(t => t.ToFileTime(), f => DateTime.FromFileTime(f));
        });

        modelBuilder.Entity<InstalledChunk>(entity =>
        {
            entity.HasKey(c => c.Id);
            // The index on Hash supports looking up chunks by content hash.
            entity.HasIndex(c => c.Hash);
            entity.Property(f => f.FullPath)
                .HasConversion(p => p.FullName, s => new UPath(s));
        });

        modelBuilder.Entity<InstalledDir>(entity =>
        {
            entity.HasKey(c => c.Id);
            entity.HasIndex(c => c.FullPath);
            entity.Property(f => f.FullPath)
                .HasConversion(p => p.FullName, s => new UPath(s));
        });
    }
}
