/*
 * Pins down how AiPrompt.ParseJson turns an AI reply into a card identification. The JSON may sit
 * in a fenced block after prose. A null team reads as empty, numbers become text where the field
 * is text, and a zero print run is blank. Loose strings fall back for booleans and numbers. An
 * unparseable reply gives Success false with a prefixed error, not an exception.
 */
using CardScanSeller.Services.Ai;

namespace CardScanSeller.Tests;

public class AiPromptTests
{
    [Fact]
    public void ReadsAFencedReplyWithEveryKey()
    {
        const string reply = "Here you go:\n```json\n{\"category\":\"Baseball\",\"player\":\"Mike Trout\",\"team\":null,\"year\":2011,\"set\":\"Topps Update\","
            + "\"cardNumber\":\"US175\",\"printRun\":199,\"rookie\":true,\"autograph\":false,\"grader\":\"PSA\",\"grade\":\"10\",\"certNumber\":\"42\","
            + "\"valueLow\":100,\"valueMed\":150.5,\"valueHigh\":200,\"confidence\":0.9}\n```";
        var id = AiPrompt.ParseJson(reply, "P");
        Assert.True(id.Success, id.Error);
        // Year 2011 and print run 199 arrive as JSON numbers but are expected back as strings.
        Assert.Equal(("Baseball", "Mike Trout", "", "2011", "Topps Update", "US175", "199"),
            (id.Category, id.Player, id.Team, id.Year, id.SetName, id.CardNumber, id.PrintRun));
        Assert.Equal(("PSA", "10", "42", true, false), (id.Grader, id.Grade, id.CertNumber, id.Rookie, id.Autograph));
        Assert.Equal((100m, 150.5m, 200m, 0.9), (id.ValueLow, id.ValueMed, id.ValueHigh, id.Confidence));
        Assert.Equal(("P", reply), (id.Provider, id.Raw));
    }

    /// <summary>
    /// Zero as a number, as a decimal string or in the "/0" form all read as no print run.
    /// </summary>
    [Theory]
    [InlineData("0")]
    [InlineData("\"0.0\"")]
    [InlineData("\"/0\"")]
    public void APrintRunOfZeroIsBlank(string printRun) =>
        Assert.Equal("", AiPrompt.ParseJson("{\"printRun\":" + printRun + "}", "P").PrintRun);

    [Fact]
    public void StringBooleansAndNumbersFallBack()
    {
        // "TRUE" counts as true but "yes" does not; "12" parses as 12, while "n/a" and an array
        // both give zero.
        var id = AiPrompt.ParseJson("{\"rookie\":\"TRUE\",\"autograph\":\"yes\",\"valueMed\":\"12\",\"valueLow\":\"n/a\",\"confidence\":[1]}", "P");
        Assert.True(id.Success, id.Error);
        Assert.Equal((true, false, 12m, 0m, 0.0), (id.Rookie, id.Autograph, id.ValueMed, id.ValueLow, id.Confidence));
    }

    /// <summary>
    /// 1e300 is valid JSON but too large for a decimal, so it must also come back as a parse error,
    /// not an overflow.
    /// </summary>
    [Theory]
    [InlineData("no json here")]
    [InlineData("{\"player\":\"Trout\",}")]
    [InlineData("null")]
    [InlineData("{\"valueHigh\":1e300}")]
    public void BadRepliesBecomeAnErrorNotAnException(string reply)
    {
        var id = AiPrompt.ParseJson(reply, "P");
        Assert.False(id.Success);
        Assert.StartsWith("Could not parse AI response: ", id.Error);
        Assert.Equal(reply, id.Raw);
    }
}
