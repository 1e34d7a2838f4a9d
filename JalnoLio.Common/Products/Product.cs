using JalnoLio.Common.Install;
using JalnoLio.Common.Products.Entities;

namespace JalnoLio.Common.Products;

/// <summary>
/// Each <see cref="Product"/> must have an install state.
/// </summary>
public abstract class Product
{
    private InstallState _state = new NotOwnedState();

    /// <summary>
    /// The distribution system server ID.
    /// </summary>
    public abstract int ServerId { get; }

    /// <summary>
    /// The slug used to build the route path that links to this product.
    /// </summary>
    public abstract string Slug { get; }

    /// <summary>
    /// Short display name.
    /// </summary>
    public abstract string ShortName { get; }

    /// <summary>
    /// Full display name.
    /// </summary>
    public abstract string LongName { get; }

    /// <summary>
    /// Slug of the parent product.
    /// </summary>
    public abstract string ParentSlug { get; }

    public InstallState State
    {
        get => _state;
        set
        {
            var oldState = _state;
            _state = value;

            // Raised on every assignment, even of the same state; oldState is read before the
            // field changes.
            StateChanged?.Invoke(this, new ProductStateChangedEventArgs(oldState, value));
        }
    }

    public event EventHandler<ProductStateChangedEventArgs>? StateChanged;

    public abstract void FindInstance();

    public ProductInstance? Instance { get; protected set; }

    public void Uninstall()
    {
        // Cleared before the state change so StateChanged handlers already see no instance.
        Instance = null;
        State = new ScanningState();
    }

    /// <summary>
    /// A slug "abc" gives "product/abc".
    /// </summary>
    public string InternalRoute => "product/" + Slug;

    /// <summary>
    /// The or pattern applies only to State; Instance must also be set.
    /// </summary>
    public bool CanUninstall => Instance != null && State is InstalledState or PackageAvailableState;

    /// <summary>
    /// A list of known depots this product can be found in.
    /// </summary>
    public List<DepotPath> Depots { get; } = [];
}
