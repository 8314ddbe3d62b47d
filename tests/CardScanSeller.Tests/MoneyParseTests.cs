using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class MoneyParseTests
{
    [Theory]
    [InlineData("$3,099.99", 3099.99)]   // the pasted Price-Charting figure
    [InlineData(" 12,50 ", 12.50)]       // comma as the decimal separator
    [InlineData("1,234", 1234)]          // one type, 3-digit tail: thousands
    [InlineData("1.234.567", 1234567)]
    [InlineData("1.234,56", 1234.56)]    // mixed: the rightmost is the decimal point
    [InlineData("$1,234,567.50", 1234567.50)]
    [InlineData("12.", 12)]
    [InlineData("-$5.00", -5)]
    [InlineData("$-5", -5)]
    [InlineData("5-3", 53)]              // only a leading minus negates
    public void ReadsSeparatorsAndSign(string raw, double expected) =>
        Assert.Equal((decimal)expected, MoneyParse.Parse(raw));

    [Fact]
    public void NoDigitsGiveTheFallback()
    {
        Assert.Equal(7m, MoneyParse.Parse(null, 7m));
        Assert.Equal(7m, MoneyParse.Parse("  ", 7m));
        Assert.Equal(7m, MoneyParse.Parse("$,.", 7m));
        Assert.Equal(0m, MoneyParse.Parse("n/a"));
    }
}
