/*
 * Accepts only text of exactly 64 characters drawn from 0-9 and a-f. Null, any other length, or
 * any uppercase digit such as 'A' returns false.
 */
namespace BelteRia.Licensing.Protocol;

/// <summary>
/// Integrity measurements: a lowercase 64-character hexadecimal SHA-256.
/// </summary>
public static class IntegrityMeasurement
{
    public const int HexLength = 64;

    public static bool IsValid(string? text)
    {
        if (text is null || text.Length != HexLength)
            return false;

        foreach (char c in text)
        {
            bool lowercaseHex = c is (>= 'a' and <= 'f') or (>= '0' and <= '9');

            if (!lowercaseHex)
                return false;
        }

        return true;
    }
}
