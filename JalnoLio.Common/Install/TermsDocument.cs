/*
 * Holds one rendered legal document with its title and content hash; the accept and decline
 * callbacks are attached afterwards by whoever shows it.
 */
namespace JalnoLio.Common.Install;

public class TermsDocument
{
    public TermsDocument(string title, string htmlContent, string fileHash)
    {
        Title = title;
        HtmlContent = htmlContent;
        FileHash = fileHash;
    }

    public string Title { get; }

    public string HtmlContent { get; private set; }

    public Action OnAccept { get; set; }

    public Action OnDecline { get; set; }

    public string FileHash { get; }

    public bool CanBeAccepted()
    {
        // False while either callback is still unset.
        return this.OnAccept != null && this.OnDecline != null;
    }
}
