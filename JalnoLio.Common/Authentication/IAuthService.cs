namespace JalnoLio.Common.Authentication;

/// <summary>
/// The user's sign-in and what they own.
/// </summary>
public interface IAuthService
{
    event EventHandler? OnLoginSuccess;

    /// <summary>
    /// Server ids of the products the signed-in user owns.
    /// </summary>
    IReadOnlyCollection<int> OwnedProducts { get; }
}
