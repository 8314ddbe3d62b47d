/*
 * Tests the custom image host. An upload posts the file as a multipart "image" field to the
 * configured URL, adds the Authorization header only when one is set, and returns the "url" field
 * at the top level of the JSON reply. A blank upload URL or a missing file returns null without
 * sending anything, while a non-success status throws HttpRequestException with the code and the
 * body.
 */
using System.Net;
using CardScanSeller.Services.Hosting;

namespace CardScanSeller.Tests;

public class CustomImageHostTests
{
    [Fact]
    public async Task PostsMultipartImageFieldWithOptionalAuthAndReadsTopLevelUrl()
    {
        // The space in the file name checks that the filename is quoted in the part header.
        var file = Path.Combine(TestData.Root, "custom card.jpg");
        File.WriteAllBytes(file, "JPEG"u8.ToArray());
        var stub = new StubHandler((_, _) => StubHandler.Json("{\"url\":\"https://cdn/x.jpg\"}"));
        var opt = new ImageHostOptions { CustomUploadUrl = "https://up.example/img", CustomAuthHeader = "Bearer t" };

        Assert.Equal("https://cdn/x.jpg", await new CustomImageHost(opt, new HttpClient(stub)).UploadAsync(file));
        var (req, body) = stub.Calls[0];
        Assert.Equal((HttpMethod.Post, "https://up.example/img"), (req.Method, req.RequestUri!.ToString()));
        Assert.Equal("Bearer t", req.Headers.GetValues("Authorization").Single());
        Assert.Equal("multipart/form-data", req.Content!.Headers.ContentType!.MediaType);
        Assert.Contains("name=image; filename=\"custom card.jpg\"", body);
        Assert.Contains("Content-Type: image/jpeg", body);
        // The file bytes sit between the blank line that ends the part headers and the closing
        // CRLF, so they are sent unchanged.
        Assert.Contains("\r\n\r\nJPEG\r\n", body);

        // Only a top-level "url" counts.
        Assert.Null(await new CustomImageHost(opt, new HttpClient(new StubHandler((_, _) => StubHandler.Json("{\"data\":{\"url\":\"u\"}}")))).UploadAsync(file));
    }

    [Fact]
    public async Task NoUrlOrNoFileSendsNothingAndAFailureThrows()
    {
        var file = Path.Combine(TestData.Root, "custom2.jpg");
        File.WriteAllBytes(file, new byte[] { 1 });
        var stub = new StubHandler((_, _) => StubHandler.Json("down", HttpStatusCode.BadGateway));
        // A URL of only whitespace counts as unset.
        Assert.Null(await new CustomImageHost(new ImageHostOptions { CustomUploadUrl = " " }, new HttpClient(stub)).UploadAsync(file));
        var host = new CustomImageHost(new ImageHostOptions { CustomUploadUrl = "https://up.example/img" }, new HttpClient(stub));
        Assert.Null(await host.UploadAsync(file + ".missing"));
        Assert.Empty(stub.Calls);
        // Both early returns sent nothing, so Calls[0] is this failing upload; the host was built
        // without CustomAuthHeader, so no Authorization header is sent.
        Assert.Equal("Upload 502: down", (await Assert.ThrowsAsync<HttpRequestException>(() => host.UploadAsync(file))).Message);
        Assert.False(stub.Calls[0].Request.Headers.Contains("Authorization"));
    }
}
