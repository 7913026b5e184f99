namespace BelteRia.Windows.Imaging;

/// <summary>
/// A branding image was refused; the message says why and is shown to the operator.
/// </summary>
public sealed class BrandingImageException : Exception
{
    /// <summary>Creates the exception with an operator-facing message.</summary>
    public BrandingImageException(string message)
        : base(message)
    {
    }
}
