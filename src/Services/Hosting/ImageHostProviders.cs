/*
 * Implements IImageHost four ways, each taking a local file path and returning a hosted URL or
 * null. Each uploading host returns null without any network call when it is not configured or the
 * file is missing. On a non-success response it throws HttpRequestException carrying the status
 * code and body; otherwise it reads the URL from the JSON reply. The request body differs per
 * host: a JSON data URI after resizing, form-encoded base64, or a multipart file part.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services.Hosting;

/// <summary>Sends images to the TELLERO Card Listing backend's upload endpoint.</summary>
public class TelleroImageHost : IImageHost
{
    private readonly HttpClient _http;
    public TelleroImageHost(HttpClient http) => _http = http;
    /// <summary>
    /// Configured only while App.Website exists and reports auth, so this value can change at run
    /// time without rebuilding the host.
    /// </summary>
    public bool IsConfigured => (App.Website?.HasAuth ?? false);
    public string DisplayName => "TELLERO (central)";

    public async Task<string?> UploadAsync(string localPath, CancellationToken ct = default)
    {
        var web = App.Website;
        // Repeats the IsConfigured checks on a single read of App.Website, so the object used
        // below stays the same for the whole call.
        if (web is null || !web.HasAuth || !File.Exists(localPath)) return null;
        var original = await File.ReadAllBytesAsync(localPath, ct);
        // An image larger than the resizer's edge limit comes back as JPEG with a .jpg name. The
        // content type and filename that are sent follow the returned values.
        var (data, contentType, filename) = UploadResizer.Prepare(localPath, original);
        var body = new JsonObject { ["image"] = $"data:{contentType};base64,{Convert.ToBase64String(data)}", ["filename"] = filename };
        var req = new HttpRequestMessage(HttpMethod.Post, web.ApiBaseUrl + "/upload")
            { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + web.AuthToken);
        var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        // On a 401, the website object is notified first, so its handlers run before the exception
        // below reaches the caller.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) web.RaiseAuthExpired();
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"TELLERO upload {(int)resp.StatusCode}: {json}");
        var node = JsonNode.Parse(json);
        // Accepts the URL either nested under data or at the top level, and returns null when
        // neither is present. GetValue throws if the field exists but is not a string.
        return node?["data"]?["url"]?.GetValue<string>() ?? node?["url"]?.GetValue<string>();
    }
}

/// <summary>No hosting: uploads always return null.</summary>
public class NullImageHost : IImageHost
{
    public bool IsConfigured => false;
    public string DisplayName => "None (no hosting)";
    /// <summary>
    /// Completes at once with null and never reads the file.
    /// </summary>
    public Task<string?> UploadAsync(string localPath, CancellationToken ct = default) => Task.FromResult<string?>(null);
}

/// <summary>Imgur (api.imgur.com/3/image) with an app-registered Client-ID.</summary>
public class ImgurImageHost : IImageHost
{
    private readonly ImageHostOptions _opt;
    private readonly HttpClient _http;
    public ImgurImageHost(ImageHostOptions opt, HttpClient http) { _opt = opt; _http = http; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.ImgurClientId);
    public string DisplayName => "Imgur";

    public async Task<string?> UploadAsync(string localPath, CancellationToken ct = default)
    {
        if (!IsConfigured || !File.Exists(localPath)) return null;
        // The original file is sent unresized, as base64 in a form field.
        var b64 = Convert.ToBase64String(await File.ReadAllBytesAsync(localPath, ct));
        var req = new HttpRequestMessage(HttpMethod.Post, "https://api.imgur.com/3/image");
        req.Headers.TryAddWithoutValidation("Authorization", "Client-ID " + _opt.ImgurClientId);
        req.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["image"] = b64, ["type"] = "base64" });
        var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Imgur {(int)resp.StatusCode}: {json}");
        var node = JsonNode.Parse(json);
        // The link is read from data.link, and the result is null when it is absent.
        return node?["data"]?["link"]?.GetValue<string>();
    }
}

/// <summary>A user-configured upload endpoint: multipart POST, expects a JSON response containing "url".</summary>
public class CustomImageHost : IImageHost
{
    private readonly ImageHostOptions _opt;
    private readonly HttpClient _http;
    public CustomImageHost(ImageHostOptions opt, HttpClient http) { _opt = opt; _http = http; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.CustomUploadUrl);
    public string DisplayName => "Custom endpoint";

    public async Task<string?> UploadAsync(string localPath, CancellationToken ct = default)
    {
        if (!IsConfigured || !File.Exists(localPath)) return null;
        using var form = new MultipartFormDataContent();
        var fileContent = new ByteArrayContent(await File.ReadAllBytesAsync(localPath, ct));
        // The content type comes from the extension alone, and .gif is recognised here. Any other
        // extension is sent as image/jpeg.
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Path.GetExtension(localPath).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".webp" => "image/webp", ".gif" => "image/gif", _ => "image/jpeg",
        });
        // The file part is named image and keeps the local file name.
        form.Add(fileContent, "image", Path.GetFileName(localPath));
        var req = new HttpRequestMessage(HttpMethod.Post, _opt.CustomUploadUrl) { Content = form };
        // The header value is sent exactly as configured, so it must include any scheme prefix
        // such as Bearer.
        if (!string.IsNullOrWhiteSpace(_opt.CustomAuthHeader))
            req.Headers.TryAddWithoutValidation("Authorization", _opt.CustomAuthHeader);
        var resp = await _http.SendAsync(req, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Upload {(int)resp.StatusCode}: {json}");
        var node = JsonNode.Parse(json);
        // Only a top-level url string is accepted.
        return node?["url"]?.GetValue<string>();
    }
}
