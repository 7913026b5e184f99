using System.Diagnostics.CodeAnalysis;

namespace BelteRia.Licensing.Protocol;

/// <summary>
/// A semantic version as the versioning contract defines it (<c>contracts/licensing/versioning.md</c>)
/// — only the shapes that produce a comparison result are accepted: major.minor.patch numerics, with
/// an optional pre-release and an optional build-metadata part.
/// </summary>
public sealed record SemanticVersion : IComparable<SemanticVersion>
{
	/// <summary>Gets the version's text exactly as supplied.</summary>
	public string Text { get; }

	/// <summary>Gets the major number.</summary>
	public uint Major { get; }

	/// <summary>Gets the minor number.</summary>
	public uint Minor { get; }

	/// <summary>Gets the patch number.</summary>
	public uint Patch { get; }

	/// <summary>Gets the dot-separated pre-release identifiers (empty for a release version).</summary>
	public IReadOnlyList<string> PrereleaseIdentifiers { get; }

	/// <summary>Gets a value indicating whether the version carries a pre-release part.</summary>
	public bool IsPrerelease => PrereleaseIdentifiers.Count > 0;

	/// <summary>Gets the build-metadata part, if any.</summary>
	public string? Build { get; }

	private SemanticVersion(uint major, uint minor, uint patch, string[] prerelease, string? build, string text)
	{
		Major = major;
		Minor = minor;
		Patch = patch;
		PrereleaseIdentifiers = prerelease;
		Build = build;
		Text = text;
	}

	/// <summary>Parses a version string; on failure <paramref name="version"/> is <see langword="null"/> and <paramref name="error"/> says why.</summary>
	public static bool TryParse(string? text, [NotNullWhen(true)] out SemanticVersion? version, out string? error)
	{
		version = null;
		if (string.IsNullOrEmpty(text))
		{
			error = "Version is missing or empty.";
			return false;
		}

		ReadOnlySpan<char> rest = text.AsSpan();
		string? build = null;
		// Build metadata is cut off first because its identifiers may contain '-'. Splitting on
		// '-' first would break "1.0.0+build-7" at the wrong place.
		int plus = rest.IndexOf('+');
		if (plus >= 0)
		{
			build = rest[(plus + 1)..].ToString();
			rest = rest[..plus];
			// Build identifiers may have leading zeros ("+001"), but pre-release numerics may not
			// ("-01" is rejected).
			if (!IsDotSeparatedAlphanumeric(build, allowLeadingZeroNumerics: true))
			{
				error = $"Version \"{text}\" has invalid build metadata.";
				return false;
			}
		}

		string[] prerelease = [];
		// The first '-' ends the numeric core, and any later hyphens stay inside the pre-release.
		// For example, "1.2.3-rc-1" gives the single identifier "rc-1".
		int dash = rest.IndexOf('-');
		if (dash >= 0)
		{
			string pre = rest[(dash + 1)..].ToString();
			rest = rest[..dash];
			if (!IsDotSeparatedAlphanumeric(pre, allowLeadingZeroNumerics: false))
			{
				error = $"Version \"{text}\" has an invalid pre-release part.";
				return false;
			}

			prerelease = pre.Split('.');
		}

		string[] parts = rest.ToString().Split('.');
		if (parts.Length != 3)
		{
			error = $"Version \"{text}\" does not have exactly three numeric parts.";
			return false;
		}

		uint[] numbers = new uint[3];
		for (int i = 0; i < 3; i++)
		{
			if (!TryParseNumericIdentifier(parts[i], out numbers[i]))
			{
				error = $"Version \"{text}\" has an invalid numeric part \"{parts[i]}\".";
				return false;
			}
		}

		version = new SemanticVersion(numbers[0], numbers[1], numbers[2], prerelease, build, text);
		error = null;
		return true;
	}

	/// <summary>Compares by precedence: major, minor, patch, then pre-release (build metadata ignored).</summary>
	public int CompareTo(SemanticVersion? other)
	{
		// Null sorts below every version.
		if (other is null)
		{
			return 1;
		}

		int comparison = Major.CompareTo(other.Major);
		if (comparison != 0)
		{
			return comparison;
		}

		comparison = Minor.CompareTo(other.Minor);
		if (comparison != 0)
		{
			return comparison;
		}

		comparison = Patch.CompareTo(other.Patch);
		if (comparison != 0)
		{
			return comparison;
		}

		if (!IsPrerelease && !other.IsPrerelease)
		{
			return 0;
		}

		// With equal cores, a release outranks any pre-release: 1.0.0 > 1.0.0-rc.1.
		if (!IsPrerelease)
		{
			return 1;
		}

		if (!other.IsPrerelease)
		{
			return -1;
		}

		int count = Math.Min(PrereleaseIdentifiers.Count, other.PrereleaseIdentifiers.Count);
		for (int i = 0; i < count; i++)
		{
			int identifierComparison = CompareIdentifiers(PrereleaseIdentifiers[i], other.PrereleaseIdentifiers[i]);
			if (identifierComparison != 0)
			{
				return identifierComparison;
			}
		}

		// When all shared identifiers are equal, the longer list wins: 1.0.0-alpha <
		// 1.0.0-alpha.1.
		return PrereleaseIdentifiers.Count.CompareTo(other.PrereleaseIdentifiers.Count);
	}

	public override string ToString() => Text;

	private static int CompareIdentifiers(string left, string right)
	{
		bool leftNumeric = TryParseNumericIdentifier(left, out uint leftValue);
		bool rightNumeric = TryParseNumericIdentifier(right, out uint rightValue);
		// Numeric identifiers always sort below alphanumeric ones, so "-1" < "-alpha". Two
		// numerics compare by value, so "2" < "10".
		return leftNumeric
			? rightNumeric
				? leftValue.CompareTo(rightValue)
				: -1
			: rightNumeric
				? 1
				: string.CompareOrdinal(left, right); // ASCII: the contract's byte comparison
	}

	/// <summary>A pure numeral with no leading zeros and no overflow.</summary>
	private static bool TryParseNumericIdentifier(string text, out uint value)
	{
		value = 0;
		// A lone "0" is accepted. "" and "01" are rejected.
		if (text.Length == 0 || (text.Length > 1 && text[0] == '0'))
		{
			return false;
		}

		foreach (char c in text)
		{
			if (c is < '0' or > '9')
			{
				return false;
			}
		}

		// The digit loop has already ruled out signs and spaces. TryParse still fails on values
		// above 4294967295, so an overflowing part is rejected rather than wrapped.
		return uint.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
	}

	private static bool IsDotSeparatedAlphanumeric(string text, bool allowLeadingZeroNumerics)
	{
		if (text.Length == 0)
		{
			return false;
		}

		foreach (string identifier in text.Split('.'))
		{
			if (identifier.Length == 0)
			{
				return false;
			}

			bool numeric = true;
			foreach (char c in identifier)
			{
				if (c is >= '0' and <= '9')
				{
					continue;
				}

				if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or '-')
				{
					numeric = false;
					continue;
				}

				return false;
			}

			if (numeric && !allowLeadingZeroNumerics && identifier.Length > 1 && identifier[0] == '0')
			{
				return false;
			}
		}

		return true;
	}
}
