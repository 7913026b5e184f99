using System.Globalization;
using BelteRia.Contracts.Admin;

namespace BelteRia.AdminConsole.ViewModels;

/// <summary>One entry of the Windows certificate store listing (read-only).</summary>
public sealed class StoreCertificateRow
{
    /// <summary>The server's entry.</summary>
    public required StoreCertificateResponse Certificate { get; init; }

    public string Subject => Certificate.Subject;

    public string Issuer => Certificate.Issuer;

    public string Thumbprint => Certificate.Thumbprint;

    /// <summary>
    /// Converted to local time and formatted with the current culture, so the text depends on the
    /// viewing machine.
    /// </summary>
    public string ValidUntil =>
        Certificate.NotAfterUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public bool IsUsable => Certificate.IsUsable;

    /// <summary>Why the certificate cannot be used; empty if it can.</summary>
    public string Impediment => Certificate.Impediment ?? string.Empty;
}
