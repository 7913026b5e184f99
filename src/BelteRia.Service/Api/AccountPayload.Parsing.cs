using System.Text.Json;

namespace BelteRia.Service.Api;

public sealed partial class AccountPayload
{
    /// <summary>
    /// Parses an account request as <see cref="LoginPayload"/> parses a login: the passwords are copied
    /// straight into character arrays and never become strings; unknown properties are read past.
    /// </summary>
    /// <returns><c>null</c> when the body is not an object, is malformed, or carries a password that is not a string.</returns>
    private static AccountPayload? Parse(ReadOnlySpan<byte> json)
    {
        string? code = null;
        char[]? current = null, replacement = null;
        int currentLength = 0, replacementLength = 0;

        try
        {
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
                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    return null;
                }

                var isCode = reader.ValueTextEquals("code");
                var isCurrent = reader.ValueTextEquals("currentPassword");
                var isNew = reader.ValueTextEquals("newPassword");

                if (!reader.Read())
                {
                    return null;
                }

                if (isCurrent || isNew)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        return null;
                    }

                    if (isCurrent)
                    {
                        currentLength = CopySecret(ref reader, ref current);
                    }
                    else
                    {
                        replacementLength = CopySecret(ref reader, ref replacement);
                    }
                }
                else if (isCode)
                {
                    code = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                }
                else
                {
                    reader.Skip();
                }
            }

            var result = new AccountPayload(
                string.IsNullOrWhiteSpace(code) ? null : code,
                current,
                currentLength,
                replacement,
                replacementLength);

            // Ownership of both arrays passed to the payload.
            current = replacement = null;

            return result;
        }
        catch (JsonException)
        {
            return null;
        }
        finally
        {
            if (current is not null)
            {
                Array.Clear(current);
            }

            if (replacement is not null)
            {
                Array.Clear(replacement);
            }
        }
    }

    /// <summary>Copies the current string token into a fresh array, erasing any earlier copy first.</summary>
    private static int CopySecret(ref Utf8JsonReader reader, ref char[]? target)
    {
        if (target is not null)
        {
            Array.Clear(target);
        }

        // The encoded length bounds the decoded one; a multi-segment token has an empty ValueSpan.
        target = new char[reader.HasValueSequence ? checked((int)reader.ValueSequence.Length) : reader.ValueSpan.Length];

        return reader.CopyString(target);
    }
}
