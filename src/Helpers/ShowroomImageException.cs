using System;

namespace BRIREREL.Helpers;

/// <summary>A picture the Showroom could not use, carrying a message fit to show directly.</summary>
public class ShowroomImageException : Exception
{
    public ShowroomImageException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
