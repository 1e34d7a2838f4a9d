/*
 * Locally persisted data; a null TermsAcceptance means the current terms still need accepting.
 */
using JalnoLio.Common.Install;
namespace JalnoLio.Common.Persistence;

public class LocalData
{
    public TermsAcceptance? TermsAcceptance { get; set; }
}
