/*
 * Checks that the identifier posts the front image with a token header and maps the best match,
 * and that failures come back as unsuccessful results instead of exceptions. Each case runs over a
 * StubHandler that records calls and returns a canned reply.
 */
using System.Net;
using System.Text.Json.Nodes;
using CardScanSeller.Services.Ai;

namespace CardScanSeller.Tests;

public class XimilarCardIdentifierTests
{
    /// <summary>
    /// Unless a key is given, it is "k1", so the header check expects "Token k1".
    /// </summary>
    private static XimilarCardIdentifier Make(StubHandler stub, string key = "k1") =>
        new(new AiOptions { XimilarApiKey = key }, new HttpClient(stub));

    [Fact]
    public async Task PostsTheFrontWithTheTokenAndMapsTheBestMatch()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json("""
            {"records":[{"_objects":[{"prob":0.93,"_identification":{"best_match":{"sport":"Baseball","name":"Ken Griffey Jr.",
            "team":"Mariners","year":1989,"set_name":"Upper Deck","card_number":"1","company":"Upper Deck","sub_set":"Base",
            "rookie":true,"autograph":false}}}]}]}
            """));
        // Only the front bytes are sent: [1, 2, 3] in Base64 is "AQID".
        var r = await Make(stub).IdentifyAsync([1, 2, 3], [9]);

        var (req, body) = Assert.Single(stub.Calls);
        Assert.Equal((HttpMethod.Post, XimilarCardIdentifier.Endpoint), (req.Method, req.RequestUri!.ToString()));
        Assert.Equal("Token k1", req.Headers.GetValues("Authorization").Single());
        Assert.Equal("AQID", JsonNode.Parse(body)!["records"]![0]!["_base64"]!.ToString());
        Assert.True(r.Success);
        // The numeric year 1989 is expected back as the string "1989".
        Assert.Equal(("Baseball", "Ken Griffey Jr.", "Mariners", "1989", "Upper Deck", "1", "Upper Deck", "Base"),
            (r.Category, r.Player, r.Team, r.Year, r.SetName, r.CardNumber, r.Manufacturer, r.Parallel));
        Assert.Equal((true, false, 0.93), (r.Rookie, r.Autograph, r.Confidence));
    }

    [Fact]
    public async Task FailuresComeBackAsResults()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json("{}"));
        // A blank key fails before any request, so no calls are recorded.
        Assert.False((await Make(stub, " ").IdentifyAsync([1], [])).Success);
        Assert.Empty(stub.Calls);

        var denied = await Make(new StubHandler((_, _) => StubHandler.Json("""{"detail":"bad token"}""", HttpStatusCode.Unauthorized))).IdentifyAsync([1], []);
        Assert.Contains("401", denied.Error);

        // No objects means failure, but the raw reply is kept.
        var none = await Make(new StubHandler((_, _) => StubHandler.Json("""{"records":[{"_objects":[]}]}"""))).IdentifyAsync([1], []);
        Assert.False(none.Success);
        Assert.NotNull(none.Raw);

        // A thrown HttpRequestException surfaces as its message in Error.
        var down = await Make(new StubHandler((_, _) => throw new HttpRequestException("down"))).IdentifyAsync([1], []);
        Assert.Equal("down", down.Error);
    }
}
