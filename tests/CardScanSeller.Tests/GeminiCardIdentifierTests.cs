/*
 * Tests the Gemini identifier against a recording stub. The model and API key go in the
 * generateContent URL, and the body holds inline JPEG parts followed by the prompt text. The first
 * candidate's text is parsed even when it is wrapped in a ```json fence. A missing key returns an
 * error without any request, and a non-success status comes back as "Gemini" plus the code and the
 * body.
 */
using System.Net;
using System.Text.Json.Nodes;
using CardScanSeller.Services.Ai;

namespace CardScanSeller.Tests;

public class GeminiCardIdentifierTests
{
    [Fact]
    public async Task SendsImagesThenPromptAndParsesTheFirstCandidate()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json(
            "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"```json {\\\"player\\\":\\\"Tom Brady\\\"} ```\"}]}}]}"));
        var ai = new GeminiCardIdentifier(new AiOptions { GeminiApiKey = "k1", GeminiModel = "g1" }, new HttpClient(stub));
        var id = await ai.IdentifyAsync(new byte[] { 1 }, null!);

        Assert.True(id.Success, id.Error);
        Assert.Equal(("Tom Brady", "Gemini (Google)"), (id.Player, id.Provider));
        var (req, body) = Assert.Single(stub.Calls);
        Assert.Equal("https://generativelanguage.googleapis.com/v1beta/models/g1:generateContent?key=k1", req.RequestUri!.ToString());
        var parts = JsonNode.Parse(body)!["contents"]![0]!["parts"]!.AsArray();
        // With a null back image only the front part and the prompt are sent.
        Assert.Equal(2, parts.Count);
        Assert.Equal(("image/jpeg", "AQ=="), ((string)parts[0]!["inline_data"]!["mime_type"]!, (string)parts[0]!["inline_data"]!["data"]!));
        Assert.Equal(AiPrompt.Instruction, (string)parts[1]!["text"]!);
    }

    [Fact]
    public async Task NoKeyAndErrorStatusComeBackAsErrors()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json("quota", HttpStatusCode.TooManyRequests));
        Assert.Equal("No Gemini API key set.", (await new GeminiCardIdentifier(new AiOptions(), new HttpClient(stub)).IdentifyAsync(new byte[] { 1 }, null!)).Error);
        Assert.Empty(stub.Calls);
        var ai = new GeminiCardIdentifier(new AiOptions { GeminiApiKey = "k" }, new HttpClient(stub));
        Assert.Equal("Gemini 429: quota", (await ai.IdentifyAsync(new byte[] { 1 }, new byte[] { 2 })).Error);
        // With both images present the parts are front, back and prompt, three in all.
        Assert.Equal(3, JsonNode.Parse(stub.Calls[0].Body)!["contents"]![0]!["parts"]!.AsArray().Count);
    }
}
