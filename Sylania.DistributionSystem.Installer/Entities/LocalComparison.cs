namespace Sylania.DistributionSystem.Installer.Entities;

/// <param name="Offset">Offset where to compare</param>
/// <param name="Size">Number of bytes to read to do comparison</param>
public record LocalComparison(ulong Offset, ulong Size, ulong Hash);
