using BelteRia.Domain.Identity;

namespace BelteRia.Domain.Sessions;

/// <summary>
/// An account and its own copy of the password, held from sign-in until the engine connects.
/// The password is only lent, for the duration of a call, and is zeroed on <see cref="Dispose"/>.
/// </summary>
public sealed class RetainedCredential : IDisposable
{
    private readonly char[] password;
    private bool disposed;

    /// <summary>Copies <paramref name="password"/>; the caller may clear its span afterwards.</summary>
    public RetainedCredential(WindowsAccount account, ReadOnlySpan<char> password)
    {
        ArgumentNullException.ThrowIfNull(account);
        Account = account;
        this.password = password.ToArray();
    }

    public WindowsAccount Account { get; }

    /// <summary>Lends the password to <paramref name="consumer"/> for the duration of the call.</summary>
    /// <exception cref="ObjectDisposedException">The password has already been zeroed.</exception>
    public TResult Use<TResult>(CredentialConsumer<TResult> consumer)
    {
        ArgumentNullException.ThrowIfNull(consumer);
        lock (password)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return consumer(password);
        }
    }

    /// <summary>Zeroes the password. Safe to call more than once.</summary>
    public void Dispose()
    {
        lock (password)
        {
            Array.Clear(password);
            disposed = true;
        }
    }
}
