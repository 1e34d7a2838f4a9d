namespace JalnoLio.Common.Install;

/// <summary>
/// The terms and privacy documents and the user's acceptance of them.
/// </summary>
public interface ITermsAndConditionsService
{
    TermsDocument TermsAndConditions { get; }

    TermsDocument PrivacyNotice { get; }

    event EventHandler<bool>? TermsClosed;

    event Action? ShowTermsAndConditions;

    Task<bool> UserHasAccepted();

    Task OnTermsClosed(bool accepted);

    void ShowTermsAndConditionsDialog();
}
