/*
 * Tests UpdateService against a stub server: version comparison, the update check, the banner
 * fetch, and the hash-checked download. CheckAsync accepts a payload either wrapped in data or at
 * the root. It returns null for a non-https URL, a version that is not newer, non-JSON, an empty
 * base URL, or a server error. DownloadAsync keeps the file only when its SHA-256 matches.
 */
using System.Net;
using System.Security.Cryptography;
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class UpdateServiceTests
{
    /// <summary>
    /// The stub ignores request bodies, and the out parameter exposes it so tests can read the
    /// recorded requests.
    /// </summary>
    private static UpdateService With(Func<HttpRequestMessage, HttpResponseMessage> answer, out StubHandler stub)
    {
        stub = new StubHandler((r, _) => answer(r));
        return new UpdateService(new HttpClient(stub));
    }

    /// <summary>
    /// "v3.3" equals "3.3.0" once the v is dropped and the version is padded. "3.10" beats "3.9.9"
    /// because parts compare as numbers. An unparsable remote version is never newer.
    /// </summary>
    [Theory]
    [InlineData("2.2.0", "2.1.0", true)]
    [InlineData("v3.3", "3.3.0", false)]
    [InlineData("3.10", "3.9.9", true)]
    [InlineData("2.0.0", "2.0.1", false)]
    [InlineData("garbage", "1.0.0", false)]
    public void IsNewerComparesPaddedVersions(string remote, string local, bool newer) =>
        Assert.Equal(newer, UpdateService.IsNewer(remote, local));

    [Fact]
    public async Task CheckAsyncReadsWrappedOrRootPayloadsAndRefusesTheRest()
    {
        // The lambda reads body when each request arrives, so reassigning it changes the next
        // answer without building a new service.
        var body = "";
        var svc = With(_ => StubHandler.Json(body), out var stub);

        body = """{"success":true,"data":{"version":"99.0.0","url":"https://x.test/s.exe","sha256":"AB","notes":"n"}}""";
        var info = await svc.CheckAsync("https://shop.test/");
        Assert.Equal(("99.0.0", "https://x.test/s.exe", "AB", "n"), (info!.Version, info.Url, info.Sha256, info.Notes));
        // The trailing slash of the base URL does not double before api/app-version.
        Assert.Equal("https://shop.test/api/app-version", stub.Calls[0].Request.RequestUri!.ToString());

        body = """{"version":"99.0.0","url":"https://x.test/s.exe"}""";
        // A root-level payload without sha256 or notes is still accepted.
        Assert.NotNull(await svc.CheckAsync("https://shop.test"));
        body = """{"version":"99.0.0","url":"http://x.test/s.exe"}""";
        // An http download URL is refused.
        Assert.Null(await svc.CheckAsync("https://shop.test"));
        body = """{"version":"0.0.1","url":"https://x.test/s.exe"}""";
        // A remote version older than the running one gives null.
        Assert.Null(await svc.CheckAsync("https://shop.test"));
        body = "not json";
        Assert.Null(await svc.CheckAsync("https://shop.test"));
        Assert.Null(await svc.CheckAsync(""));
        // A 500 answer gives null rather than throwing.
        Assert.Null(await With(_ => StubHandler.Json("{}", HttpStatusCode.InternalServerError), out _).CheckAsync("https://shop.test"));
    }

    [Fact]
    public async Task FetchBannerAsyncNeedsAnEnabledHttpsImage()
    {
        var body = "";
        var svc = With(_ => StubHandler.Json(body), out _);
        // A banner without an enabled flag counts as enabled. The link URL is read alongside the
        // image.
        body = """{"data":{"imageUrl":"https://x.test/b.png","linkUrl":"https://x.test/"}}""";
        var b = await svc.FetchBannerAsync("https://shop.test");
        Assert.Equal(("https://x.test/b.png", "https://x.test/"), (b!.ImageUrl, b.LinkUrl));
        body = """{"enabled":false,"imageUrl":"https://x.test/b.png"}""";
        Assert.Null(await svc.FetchBannerAsync("https://shop.test"));
        body = """{"imageUrl":"http://x.test/b.png"}""";
        // The image must be https.
        Assert.Null(await svc.FetchBannerAsync("https://shop.test"));
    }

    [Fact]
    public async Task DownloadAsyncKeepsAMatchingFileAndDeletesAMismatch()
    {
        var bytes = new byte[] { 1, 2, 3, 4 };
        var svc = With(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }, out _);
        // The expected hash is lowercase hex of SHA-256 over the served bytes.
        var good = new UpdateService.UpdateInfo { Version = "t-ok", Url = "https://x.test/s.exe", Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() };
        var path = await svc.DownloadAsync(good);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        File.Delete(path);

        var bad = new UpdateService.UpdateInfo { Version = "t-bad", Url = "https://x.test/s.exe", Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.DownloadAsync(bad));
        // On a mismatch, the download throws and the temp file named after the version is deleted.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TELLERO-Grading-List-Setup-t-bad.exe")));
    }
}
