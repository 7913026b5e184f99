using System.Security.Cryptography;
using System.Text;

namespace BelteRia.Printing.Enrollment;

/// <summary>
/// The print agent enrollment code: twelve characters handed out in groups of four, such as
/// "K7QD-9MXA-3RTF". The alphabet leaves out 0, 1, I and O, which are easily misread.
/// </summary>
public static class EnrollmentCode
{
    private const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const int Length = 12;
    private const int GroupLength = 4;

    /// <summary>Draws a new code from a cryptographic source, in its typed form.</summary>
    public static string Generate()
    {
        var characters = RandomNumberGenerator.GetItems<char>(Alphabet, Length);
        var typed = new StringBuilder();
        for (var i = 0; i < Length; i += GroupLength)
        {
            _ = typed.Append(i == 0 ? "" : "-").Append(characters, i, GroupLength);
        }
        return typed.ToString();
    }

    /// <summary>
    /// Reduces a typed code to its twelve upper-case characters, ignoring case, spaces and
    /// dashes. Anything else, or another count of characters, fails.
    /// </summary>
    public static bool TryNormalize(string? typed, out string normalized)
    {
        normalized = string.Empty;
        if (typed is null)
        {
            return false;
        }
        var characters = new StringBuilder(Length);
        foreach (var typedCharacter in typed)
        {
            if (typedCharacter is ' ' or '-')
            {
                continue;
            }
            var character = char.ToUpperInvariant(typedCharacter);
            if (!Alphabet.Contains(character) || characters.Length == Length)
            {
                return false;
            }
            _ = characters.Append(character);
        }
        if (characters.Length != Length)
        {
            return false;
        }
        normalized = characters.ToString();
        return true;
    }
}
