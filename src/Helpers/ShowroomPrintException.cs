namespace BRIREREL.Helpers;

/// <summary>A print could not be sent, carrying a message fit to show directly.</summary>
public class ShowroomPrintException : Exception
{
    /// <summary>
    /// Carries no inner exception, so only the message reaches the caller.
    /// </summary>
    public ShowroomPrintException(string message) : base(message)
    {
    }
}
