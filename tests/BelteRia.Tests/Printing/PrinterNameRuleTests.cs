/*
 * Checks PrinterNameRule.Evaluate and IsAcceptable against accented text, punctuation, null,
 * blank, control-character and over-length names. IsAcceptable must be true exactly when Evaluate
 * returns None.
 */
using BelteRia.Printing.Protocol;

namespace BelteRia.Tests.Printing;

public sealed class PrinterNameRuleTests
{
    [Theory]
    [InlineData("HP LaserJet 4 (Floor 2)", PrinterNameRejection.None)]
    [InlineData("Étiquettes – Zebra", PrinterNameRejection.None)]
    [InlineData(null, PrinterNameRejection.Missing)]
    [InlineData("   ", PrinterNameRejection.Missing)]
    [InlineData("Office\nInjected", PrinterNameRejection.ControlCharacter)]
    [InlineData("Nul\0", PrinterNameRejection.ControlCharacter)]
    public void Evaluates(string? name, PrinterNameRejection expected)
    {
        Assert.Equal(expected, PrinterNameRule.Evaluate(name));
        // IsAcceptable must agree with Evaluate for every row.
        Assert.Equal(expected == PrinterNameRejection.None, PrinterNameRule.IsAcceptable(name));
    }

    [Theory]
    [InlineData(200, PrinterNameRejection.None)]
    [InlineData(201, PrinterNameRejection.TooLong)]
    public void RefusesNamesOverTwoHundredCharacters(int length, PrinterNameRejection expected) =>
        Assert.Equal(expected, PrinterNameRule.Evaluate(new string('P', length)));
}
