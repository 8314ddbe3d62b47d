/*
 * Checks that AiIdentifierFactory.Create builds the matching identifier class for each provider,
 * and that an undefined provider value such as 9 falls back to the Claude identifier.
 */
using CardScanSeller.Services.Ai;

namespace CardScanSeller.Tests;

public class AiIdentifierFactoryTests
{
    [Theory]
    [InlineData(AiProvider.Claude, typeof(ClaudeCardIdentifier))]
    [InlineData(AiProvider.Gemini, typeof(GeminiCardIdentifier))]
    [InlineData(AiProvider.Ximilar, typeof(XimilarCardIdentifier))]
    [InlineData(AiProvider.Tellero, typeof(ValraVexIdentifier))]   // its constructor does not touch App
    [InlineData((AiProvider)9, typeof(ClaudeCardIdentifier))]
    public void MapsEachProvider(AiProvider p, Type expected) =>
        Assert.IsType(expected, AiIdentifierFactory.Create(new AiOptions { Provider = p }, new HttpClient()));
}
