/*
 * Exception carrying only a message, raised to signal a failed update.
 */
namespace JalnoLio.Common.Install;

public class UpdateFailedException : Exception
{
    public UpdateFailedException(string message) : base(message)
    {
    }
}
