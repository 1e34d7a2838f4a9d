namespace JalnoLio.Common.Products.Interfaces;

public interface IProductService
{
    IReadOnlyList<Product> Products { get; }

    /// <summary>
    /// The products that the signed-in user owns.
    /// </summary>
    IReadOnlyList<Product> OwnedProducts { get; }

    /// <summary>
    /// Looks for every product's installed instance again.
    /// </summary>
    void InitialiseProducts();
}
