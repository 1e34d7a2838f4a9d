/*
 * Carries a product's previous and new install state to StateChanged handlers, such as the logger
 * in Program.
 */
using JalnoLio.Common.Install;

namespace JalnoLio.Common.Products;

public class ProductStateChangedEventArgs : EventArgs
{
    public ProductStateChangedEventArgs(InstallState oldState, InstallState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public InstallState OldState { get; }

    public InstallState NewState { get; }
}
