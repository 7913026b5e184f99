using System.Buffers;

namespace BelteRia.Service.Api;

/// <summary>
/// A decoded account request. Both passwords are kept as character arrays rather than strings; the caller
/// owns this and disposes it once the request is answered.
/// </summary>
public sealed partial class AccountPayload : IDisposable
{
    /// <summary>The largest body an account request may carry.</summary>
    public const int MaxBodyBytes = 4 * 1024;

    private char[]? currentPassword;
    private char[]? newPassword;
    private int currentLength;
    private int newLength;

    private AccountPayload(string? code, char[]? currentPassword, int currentLength, char[]? newPassword, int newLength)
    {
        this.Code = code;
        this.currentPassword = currentPassword;
        this.currentLength = currentLength;
        this.newPassword = newPassword;
        this.newLength = newLength;
    }

    /// <summary>The code of an enrolment confirmation; <c>null</c> on a password change.</summary>
    public string? Code { get; }

    /// <summary>The current password; empty on an enrolment call.</summary>
    public ReadOnlySpan<char> CurrentPassword => this.currentPassword is null ? default : this.currentPassword.AsSpan(0, this.currentLength);

    /// <summary>The new password; empty on an enrolment call.</summary>
    public ReadOnlySpan<char> NewPassword => this.newPassword is null ? default : this.newPassword.AsSpan(0, this.newLength);

    /// <summary>
    /// Reads at most <see cref="MaxBodyBytes"/> and decodes a request, or returns <c>null</c> when the body
    /// is empty, oversized, or cannot be decoded.
    /// </summary>
    public static async Task<AccountPayload?> ReadAsync(Stream body, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(body);

        // One byte more than the limit is rented so that an oversized body can be detected by
        // filling past MaxBodyBytes. The pool may return a larger array, so reading stops at
        // buffer.Length, not at MaxBodyBytes plus one.
        var buffer = ArrayPool<byte>.Shared.Rent(MaxBodyBytes + 1);
        var filled = 0;

        try
        {
            while (filled < buffer.Length)
            {
                var read = await body.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);

                if (read == 0)
                {
                    break;
                }

                filled += read;
            }

            // An empty body and any body longer than 4096 bytes are both rejected without parsing.
            if (filled == 0 || filled > MaxBodyBytes)
            {
                return null;
            }

            return Parse(buffer.AsSpan(0, filled));
        }
        finally
        {
            // Only the filled prefix is cleared before the array goes back to the shared pool,
            // because the bytes beyond it were never written by this read.
            Array.Clear(buffer, 0, filled);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Zeroes both passwords. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (this.currentPassword is not null)
        {
            Array.Clear(this.currentPassword);
            this.currentPassword = null;
            this.currentLength = 0;
        }

        if (this.newPassword is not null)
        {
            Array.Clear(this.newPassword);
            this.newPassword = null;
            this.newLength = 0;
        }
    }
}
