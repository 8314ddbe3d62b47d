/*
 * Tests the Claude identifier against a stub HTTP handler whose Calls list holds each request with
 * its body. A good reply must come from one POST to the messages endpoint with the key and version
 * headers, a content list ordered as front image, back image and then the prompt, and the first
 * text block parsed as card JSON. The second test covers failures that come back through Error
 * instead of exceptions: no key sends nothing, a non-success status is echoed with its code and
 * body, and an empty content array or a non-JSON reply gives Success false.
 */
using System.Net;
using System.Text.Json.Nodes;
using CardScanSeller.Services.Ai;

namespace CardScanSeller.Tests;

public class ClaudeCardIdentifierTests
{
    [Fact]
    public async Task SendsImagesThenPromptAndParsesTheFirstTextBlock()
    {
        // The reply's text field is itself a JSON string, so the escapes nest two deep: the outer
        // envelope is parsed first and then the card object inside the text.
        var stub = new StubHandler((_, _) => StubHandler.Json("{\"content\":[{\"type\":\"text\",\"text\":\"{\\\"player\\\":\\\"Mike Trout\\\"}\"}]}"));
        var ai = new ClaudeCardIdentifier(new AiOptions { ClaudeApiKey = "k1", ClaudeModel = "m1" }, new HttpClient(stub));
        var id = await ai.IdentifyAsync(new byte[] { 1 }, new byte[] { 2 });

        Assert.True(id.Success, id.Error);
        Assert.Equal(("Mike Trout", "Claude (Anthropic)"), (id.Player, id.Provider));
        var (req, body) = Assert.Single(stub.Calls);
        Assert.Equal((HttpMethod.Post, "https://api.anthropic.com/v1/messages"), (req.Method, req.RequestUri!.ToString()));
        Assert.Equal("k1", req.Headers.GetValues("x-api-key").Single());
        Assert.Equal("2023-06-01", req.Headers.GetValues("anthropic-version").Single());
        var json = JsonNode.Parse(body)!;
        Assert.Equal("m1", (string)json["model"]!);
        var content = json["messages"]![0]!["content"]!.AsArray();
        Assert.Equal(new[] { "image", "image", "text" }, content.Select(b => (string)b!["type"]!));
        // "AQ==" is the base64 of the single front byte 1, so the first block must be the front
        // image, typed as JPEG.
        Assert.Equal(("image/jpeg", "AQ=="), ((string)content[0]!["source"]!["media_type"]!, (string)content[0]!["source"]!["data"]!));
        Assert.Equal(AiPrompt.Instruction, (string)content[2]!["text"]!);
    }

    [Fact]
    public async Task NoKeyErrorStatusAndOddRepliesComeBackAsErrors()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json("{\"error\":\"bad key\"}", HttpStatusCode.Unauthorized));
        // A null back image is accepted, and the key check runs before any request is made.
        var none = await new ClaudeCardIdentifier(new AiOptions(), new HttpClient(stub)).IdentifyAsync(new byte[] { 1 }, null!);
        Assert.Equal("No Claude API key set.", none.Error);
        Assert.Empty(stub.Calls);

        var ai = new ClaudeCardIdentifier(new AiOptions { ClaudeApiKey = "k" }, new HttpClient(stub));
        Assert.Equal("Claude 401: {\"error\":\"bad key\"}", (await ai.IdentifyAsync(new byte[] { 1 }, null!)).Error);
        // With no back image only the front image and the prompt are sent, so there are two blocks
        // instead of three.
        Assert.Equal(2, JsonNode.Parse(stub.Calls[0].Body)!["messages"]![0]!["content"]!.AsArray().Count); // no back image

        foreach (var reply in new[] { "{\"content\":[]}", "not json" })
        {
            var s = new StubHandler((_, _) => StubHandler.Json(reply));
            Assert.False((await new ClaudeCardIdentifier(new AiOptions { ClaudeApiKey = "k" }, new HttpClient(s)).IdentifyAsync(new byte[] { 1 }, null!)).Success);
        }
    }
}
