namespace JalnoLio.Common.Install;

/// <summary>
/// The user does not own the product.
/// </summary>
public record NotOwnedState : InstallState;
