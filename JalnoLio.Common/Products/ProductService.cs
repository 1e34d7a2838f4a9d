using JalnoLio.Common.Authentication;
using JalnoLio.Common.Products.Interfaces;

namespace JalnoLio.Common.Products;

/// <summary>
/// The launcher's products, as registered in the container; owned are those the sign-in service
/// lists.
/// </summary>
public class ProductService : IProductService
{
    private readonly IAuthService _authService;

    public ProductService(IEnumerable<Product> products, IAuthService authService)
    {
        Products = products.ToList();
        _authService = authService;
    }

    public IReadOnlyList<Product> Products { get; }

    public IReadOnlyList<Product> OwnedProducts =>
        Products.Where(product => _authService.OwnedProducts.Contains(product.ServerId)).ToList();

    public void InitialiseProducts()
    {
        foreach (var product in Products)
            product.FindInstance();
    }
}
