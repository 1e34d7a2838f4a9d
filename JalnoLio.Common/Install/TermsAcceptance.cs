namespace JalnoLio.Common.Install;

/// <summary>
/// When the user accepted each document, and the hash of the version they accepted.
/// </summary>
public record TermsAcceptance(DateTime TermsAndConditionsAcceptedAt, DateTime PrivacyNoticeAcceptedAt,
    string AcceptedTermsAndConditionsFileHash, string AcceptedPrivacyNoticeFileHash);
