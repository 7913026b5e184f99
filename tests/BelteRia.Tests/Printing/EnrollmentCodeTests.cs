using BelteRia.Printing.Enrollment;

namespace BelteRia.Tests.Printing;

public sealed class EnrollmentCodeTests
{
    [Fact]
    public void AGeneratedCodeReadsBackInAnyCase()
    {
        var typed = EnrollmentCode.Generate();

        Assert.Matches("^[2-9A-HJ-NP-Z]{4}-[2-9A-HJ-NP-Z]{4}-[2-9A-HJ-NP-Z]{4}$", typed);
        Assert.True(EnrollmentCode.TryNormalize(typed.ToLowerInvariant(), out var normalized));
        // The normalized form is the typed code with its dashes removed.
        Assert.Equal(typed.Replace("-", ""), normalized);
    }

    [Theory]
    [InlineData("K7QD-9MXA-3RTF", "K7QD9MXA3RTF")]
    [InlineData(" k7qd 9mxa-3rtf ", "K7QD9MXA3RTF")]
    [InlineData("K7QD9MXA3RTF", "K7QD9MXA3RTF")]
    [InlineData(null, null)]
    [InlineData("", null)]
    [InlineData("K7QD-9MXA-3RT", null)]        // one short
    [InlineData("K7QD-9MXA-3RTFA", null)]      // one over
    [InlineData("K7QD-9MXA-3RT0", null)]       // 0 is not in the alphabet
    [InlineData("K7QD_9MXA_3RTF", null)]
    public void Normalizes(string? typed, string? expected)
    {
        Assert.Equal(expected is not null, EnrollmentCode.TryNormalize(typed, out var normalized));
        // On failure the out value is an empty string, not null. Underscores do not count as
        // separators.
        Assert.Equal(expected ?? "", normalized);
    }
}
