using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelteRia.Service.Api;

/// <summary>
/// The body of a login request: what turns a password into a session.
///
/// <para>This owns its own reader so that the body is capped before anything is parsed, and
/// the cap is a named number rather than a property of a buffer.</para>
///
/// <para>The password is kept as characters in a buffer that is erased on
/// <see cref="Dispose"/>, rather than in a managed string, which cannot be erased.</para>
/// </summary>
public sealed class LoginPayload : IDisposable
{
    /// <summary>
    /// The maximum size of a login body, as it arrived.
    ///
    /// <para>Raising it raises what a hostile client may force buffered per request; that is
    /// what this number is <i>for</i>, and it is why there is one named place to discuss it.</para>
    /// </summary>
    public const int MaxBodyBytes = 4096;

    /// <summary>The buffer the password was read into; disposed by zeroing, not returning.</summary>
    private char[]? password;

    /// <summary>
    /// Characters actually written into password; the array can be longer, because it is sized from
    /// the encoded byte length.
    /// </summary>
    private int passwordLength;

    private LoginPayload(string userName, string? domain, string? code, char[] password, int passwordLength)
    {
        UserName = userName;
        Domain = domain;
        Code = code;

        this.password = password;
        this.passwordLength = passwordLength;
    }

    /// <summary>The account name, exactly as sent.</summary>
    public string UserName { get; }

    /// <summary>The NetBIOS or DNS name of the account's domain, if the client scoped the request to one.</summary>
    public string? Domain { get; }

    /// <summary>The second-factor code, if the caller supplied one.</summary>
    public string? Code { get; }

    /// <summary>
    /// The password, as characters, for logon.
    ///
    /// <para>A span rather than a string because there is no way to erase one: a managed
    /// string cannot be zeroed, and not holding one is the point. It is
    /// valid only until <see cref="Dispose"/>.</para>
    /// </summary>
    public ReadOnlySpan<char> Password =>
        password is not null
            ? password.AsSpan(0, passwordLength)
            : throw new ObjectDisposedException(nameof(LoginPayload));

    /// <summary>
    /// Reads a login request from the body, into a buffer that can later be erased.
    ///
    /// <para><b>Why this buffers the body ourselves rather than letting
    /// <c>ReadFromJsonAsync</c> do it.</b> The framework decodes the body to a string before
    /// you ever get it; walking a <see cref="Utf8JsonReader"/> over our own buffer does not.</para>
    ///
    /// <para><b>Returns <c>null</c> for any shape the request is not</b> — no body, a body
    /// over the cap, not an object, a <see cref="JsonTokenType"/> in place of a string, a
    /// missing user name or password.</para>
    ///
    /// <para><b>Does not inspect properties it does not know</b> — they are read past.</para>
    /// </summary>
    public static async Task<LoginPayload?> ReadAsync(Stream body, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Rented rather than allocated, and cleared before it goes back: this buffer holds a
        // password.
        var buffer = ArrayPool<byte>.Shared.Rent(MaxBodyBytes + 1);
        var read = 0;

        try
        {
            // One byte past the cap, not exactly it: a body of exactly the cap is allowed and one
            // a byte longer is refused.
            while (read < buffer.Length)
            {
                var received = await body
                    .ReadAsync(buffer.AsMemory(read), cancellationToken)
                    .ConfigureAwait(false);

                if (received == 0)
                {
                    break;
                }

                read += received;
            }

            // Anything longer than MaxBodyBytes is refused here, including bodies cut off where
            // the array ended; for example 4097 bytes read means too long.
            if (read == 0 || read > MaxBodyBytes)
            {
                return null;
            }

            return Parse(buffer.AsSpan(0, read));
        }
        finally
        {
            // Cleared on the success path as well as the failure one. The caller only ever sees
            // the password, and it is a copy of only the password.
            Array.Clear(buffer, 0, read);

            // Always returned; the payload holds its own copy of the password.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Parses the body directly into a caller-owned character buffer.
    ///
    /// <para>The password is copied straight into a character array and never becomes a
    /// string. The user name, domain and code are read as strings; they are not secrets.</para>
    /// </summary>
    /// <returns><c>null</c> for any shape the request is not — see <see cref="ReadAsync"/>.</returns>
    private static LoginPayload? Parse(ReadOnlySpan<byte> json)
    {
        string? userName = null, domain = null, code = null;
        char[]? password = null;
        var passwordLength = 0;

        try
        {
            // Comments and trailing commas are accepted so that a looser body still parses. Any
            // other malformed input throws JsonException, which becomes null.
            var reader = new Utf8JsonReader(json, new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });

            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                return null;
            }

            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                // Once the object is open, anything but a property name means the shape is wrong,
                // so the whole body is rejected.
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return null;
                }

                // Compared against the encoded bytes, not `GetString()` — which would allocate
                // a managed string for every property name.
                var isUserName = reader.ValueTextEquals("userName");
                var isDomain = reader.ValueTextEquals("domain");
                var isPassword = reader.ValueTextEquals("password");
                var isCode = reader.ValueTextEquals("code");

                if (!reader.Read())
                {
                    return null; // truncated body — the caller cannot have meant this
                }

                // A password that is not a string fails the whole request, while a non-string user
                // name, domain or code only becomes null, and Skip passes over it if it is an object
                // or array.
                if (isPassword)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return null;
                    }

                    // Erased before being replaced, so a password sent twice does not leave the
                    // first copy behind on the heap.
                    if (password is not null)
                    {
                        Array.Clear(password);
                    }

                    // The sequence length rather than `ValueSpan.Length` when the token is
                    // multi-segment: `ValueSpan` is empty then, and would give a buffer too small
                    // for the password.
                    var maxChars = reader.HasValueSequence
                        ? checked((int)reader.ValueSequence.Length)
                        : reader.ValueSpan.Length;

                    password = new char[maxChars];

                    passwordLength = reader.CopyString(password);
                }
                else if (isUserName)
                {
                    userName = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                    reader.Skip();
                }
                else if (isDomain)
                {
                    domain = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                    reader.Skip();
                }
                else if (isCode)
                {
                    code = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                    reader.Skip();
                }
                else
                {
                    // Skip passes over the value, including a nested object or array, so the next
                    // Read lands on the next property name.
                    reader.Skip();
                }
            }

            // `userName` and `password` are the two the request cannot do without. A body that
            // lacks either, or carries a blank user name, is not a request the browser made.
            if (string.IsNullOrWhiteSpace(userName) || password is null)
            {
                return null;
            }

            // `domain` and `code` are empty strings from the browser when the field is unused,
            // so the empty case is normalised to `null` here once, rather than at each use.
            var result = new LoginPayload(
                userName,
                string.IsNullOrWhiteSpace(domain) ? null : domain,
                string.IsNullOrWhiteSpace(code) ? null : code,
                password,
                passwordLength);

            // The local is nulled so the finally block below does not clear the array the payload
            // now owns.
            password = null; // ownership passed to the payload — the caller must not clear it here

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            // Erased if ownership never passed to a payload.
            if (password is not null)
            {
                Array.Clear(password);
            }
        }
    }

    // Zeroes the password; safe to call more than once. There is no finalizer: the span is
    // only valid until here anyway.
    public void Dispose()
    {
        // A second Dispose returns here. After the first one, Password throws
        // ObjectDisposedException.
        if (password is null)
        {
            return;
        }

        Array.Clear(password);
        password = null;
        passwordLength = 0;
    }
}
