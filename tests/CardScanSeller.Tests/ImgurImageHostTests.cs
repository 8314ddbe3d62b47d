/*
 * Runs ImgurImageHost against a stub HttpClient. A successful upload posts the file as a Base64
 * form and returns data.link from the JSON answer. A missing client ID or a missing file returns
 * null before any request is sent. A non-success answer throws with the status and the body in the
 * message.
 */
using System.Net;
using CardScanSeller.Services.Hosting;

namespace CardScanSeller.Tests;

public class ImgurImageHostTests
{
    [Fact]
    public async Task PostsTheFileAsBase64FormAndReturnsDataLink()
    {
        var file = Path.Combine(TestData.Root, "imgur.jpg");
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        var stub = new StubHandler((_, _) => StubHandler.Json("{\"data\":{\"link\":\"https://i.imgur.com/a.jpg\"}}"));
        // The options carry only a client ID, which ends up in the "Client-ID" Authorization
        // header.
        var host = new ImgurImageHost(new ImageHostOptions { ImgurClientId = "cid" }, new HttpClient(stub));

        Assert.Equal("https://i.imgur.com/a.jpg", await host.UploadAsync(file));
        var (req, body) = Assert.Single(stub.Calls);
        Assert.Equal((HttpMethod.Post, "https://api.imgur.com/3/image"), (req.Method, req.RequestUri!.ToString()));
        Assert.Equal("Client-ID cid", req.Headers.GetValues("Authorization").Single());
        // The three bytes 1, 2, 3 encode in Base64 as AQID, sent form-encoded together with
        // type=base64.
        Assert.Equal("image=AQID&type=base64", body);
    }

    [Fact]
    public async Task NoClientIdOrNoFileSendsNothingAndAFailureThrows()
    {
        var stub = new StubHandler((_, _) => StubHandler.Json("{\"data\":{\"error\":\"no\"}}", HttpStatusCode.Forbidden));
        var file = Path.Combine(TestData.Root, "imgur2.jpg");
        File.WriteAllBytes(file, new byte[] { 1 });
        // Default options have no client ID, so the upload returns null without contacting the
        // stub, even though the stub would answer 403.
        Assert.Null(await new ImgurImageHost(new ImageHostOptions(), new HttpClient(stub)).UploadAsync(file));
        var host = new ImgurImageHost(new ImageHostOptions { ImgurClientId = "cid" }, new HttpClient(stub));
        Assert.Null(await host.UploadAsync(file + ".missing"));
        // Neither null case above produced a request; only the call below reaches the stub.
        Assert.Empty(stub.Calls);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => host.UploadAsync(file));
        // The message joins the service name, the numeric status (403 here) and the raw response
        // body.
        Assert.Equal("Imgur 403: {\"data\":{\"error\":\"no\"}}", ex.Message);
    }
}
