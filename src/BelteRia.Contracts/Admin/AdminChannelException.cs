using System.IO;

namespace BelteRia.Contracts.Admin;

/// <summary>
/// A frame on the admin channel that cannot be read: a bad length, a short frame, unknown type or bad JSON.
/// </summary>
public sealed class AdminChannelException : IOException
{
    public AdminChannelException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
