namespace JalnoLio.Common.Products;

/// <summary>
/// A product found installed on this machine.
/// </summary>
public record ProductInstance(Version Version);
