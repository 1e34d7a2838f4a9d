// Stand-in for the launcher's sign-in service, which is not part of this project and is not
// rebuilt: Login() succeeds at once and the user owns nothing. Ownership is a purchase check, so
// only a test's own call to Grant gives a product.
using JalnoLio.Common.Authentication;

namespace SignIn;

public class StandInAuthService : IAuthService
{
    private readonly List<int> _ownedProducts = [];

    public event EventHandler? OnLoginSuccess;

    public IReadOnlyCollection<int> OwnedProducts => _ownedProducts;

    public void Login()
    {
        OnLoginSuccess?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For tests only: records a purchase of the product with this server id.
    /// </summary>
    public void Grant(int serverId)
    {
        _ownedProducts.Add(serverId);
    }
}
