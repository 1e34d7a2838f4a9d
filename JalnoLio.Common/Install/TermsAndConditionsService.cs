/*
 * Loads two embedded Markdown documents, the terms and the privacy notice, once at construction.
 * Each is converted to HTML and fingerprinted by a SHA-256 hash of its raw bytes. Acceptance is
 * saved in the data store with both hashes, and UserHasAccepted compares them with the current
 * ones, wiping a stale record. UI code is driven by two events: ShowTermsAndConditions asks for
 * the dialog, and TermsClosed reports the user's choice after OnTermsClosed has saved it.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using JalnoLio.Common.Persistence;
using Markdig;

namespace JalnoLio.Common.Install;

public class TermsAndConditionsService : ITermsAndConditionsService
{
    private readonly IDataStore _db;
    public TermsAndConditionsService(IDataStore db)
    {
        _db = db;
        // Loading is eager and synchronous, so a missing resource makes the StreamReader throw
        // here rather than in a later call.
        TermsAndConditions = GetTermsAndConditions();
        PrivacyNotice = GetPrivacyNotice();
    }

    public TermsDocument TermsAndConditions { get; }

    public TermsDocument PrivacyNotice { get; }

    public event EventHandler<bool>? TermsClosed;

    public event Action? ShowTermsAndConditions;

    public async Task<bool> UserHasAccepted()
    {
        var storedTermsFileHash = _db.Data.TermsAcceptance?.AcceptedTermsAndConditionsFileHash;
        var storedPrivacyFileHash = _db.Data.TermsAcceptance?.AcceptedPrivacyNoticeFileHash;
        var currentTermsFileHash = TermsAndConditions.FileHash;
        var currentPrivacyFileHash = PrivacyNotice.FileHash;

        // With nothing stored, both stored hashes are null and never equal the 64-character
        // current hashes, so a first run falls through to false.
        if (storedTermsFileHash == currentTermsFileHash && storedPrivacyFileHash == currentPrivacyFileHash)
            return true;

        // Terms and conditions, or privacy notice have changed - user will need to accept again
        _db.Data.TermsAcceptance = null;
        // The cleared record is persisted, so the stale acceptance is gone even if the user never
        // answers the dialog.
        await _db.SaveAsync();
        return false;
    }

    public async Task OnTermsClosed(bool accepted)
    {
        if (accepted)
        {
            var agreementTime = DateTime.UtcNow;
            // Both timestamps get the same instant, and the current hashes are stored so
            // UserHasAccepted matches until either document changes.
            _db.Data.TermsAcceptance = new TermsAcceptance(agreementTime, agreementTime,
                TermsAndConditions.FileHash, PrivacyNotice.FileHash);
            await _db.SaveAsync();
        }

        // Raised after the save, and also on decline, so listeners learn the outcome either way.
        TermsClosed?.Invoke(this, accepted);
    }

    public void ShowTermsAndConditionsDialog()
    {
        ShowTermsAndConditions?.Invoke();
    }

    private TermsDocument GetTermsAndConditions()
    {
        var (html, fileHash) = GetMarkdownFileAsHtml("TermsAndConditions.md");
        return new TermsDocument("SelriRia Terms & Conditions", html, fileHash);
    }

    private TermsDocument GetPrivacyNotice()
    {
        var (html, fileHash) = GetMarkdownFileAsHtml("PrivacyNotice.md");
        return new TermsDocument("SelriRia Privacy Notice", html, fileHash);
    }

    private (string html, string fileHash) GetMarkdownFileAsHtml(string fileName)
    {
        // Builds "<assembly name>.Resources.<fileName>", the manifest name of a file embedded from
        // a Resources folder.
        var resourceName = string.Join('.', new [] { typeof(TermsAndConditionsService).Module.Assembly.GetName().Name, "Resources", fileName });
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        using var reader = new StreamReader(stream!);
        var markdown = reader.ReadToEnd();
        // The reader has consumed the stream, so ComputeFileHash rewinds it first; the hash covers
        // the raw bytes, not the decoded text.
        var fileHash = ComputeFileHash(stream!);
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var html = Markdown.ToHtml(markdown, pipeline);
        return (html, fileHash);
    }

    private string ComputeFileHash(Stream stream)
    {
        stream.Seek(0, SeekOrigin.Begin);

        using var sha256 = SHA256.Create();
        byte[] hashBytes = sha256.ComputeHash(stream);
        var hashBuilder = new StringBuilder();
        foreach (byte b in hashBytes)
        {
            // "x2" pads to two lowercase digits, e.g. 10 becomes "0a", giving 64 characters for 32
            // bytes.
            hashBuilder.Append(b.ToString("x2")); // Convert each byte to hex
        }
        return hashBuilder.ToString();
    }
}
