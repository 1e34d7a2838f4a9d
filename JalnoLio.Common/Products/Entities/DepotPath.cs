using JalnoLio.Common.Simulators.Entities;

namespace JalnoLio.Common.Products.Entities;

/// <summary>
/// A location of a <see cref="Product"/> on disk for a given simulator.
/// </summary>
public record DepotPath(Guid Id, string Path, Simulator Simulator);
