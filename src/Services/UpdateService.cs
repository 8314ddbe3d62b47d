using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services;

/// <summary>Auto-update: polls the site's /api/app-version and hands back a newer published
/// release for the "new version ready — restart" banner. Silent Inno updater.
/// Contract: GET {api-root}/api/app-version → {version, url, sha256, notes}, either at the
/// root or wrapped in {data:{...}}. Null/failed fetch = keep current.</summary>
public class UpdateService
{
    private readonly HttpClient _http;
    public UpdateService(HttpClient? http = null) { _http = http ?? new HttpClient(); }

    public static string CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>Semantic compare — "2.2.0" > "2.1.0". Pads to 3 parts so "3.3" == "3.3.0".</summary>
    public static bool IsNewer(string remote, string local)
    {
        static string Pad(string v)
        {
            // A leading v is stripped and missing parts are padded: "v2.1" becomes "2.1.0".
            v = (v ?? "").Trim().TrimStart('v', 'V');
            var parts = v.Count(c => c == '.');
            // Four-part strings pass through as they are, and Version then compares the revision
            // too.
            return parts == 0 ? v + ".0.0" : parts == 1 ? v + ".0" : v;
        }
        // If either side fails to parse, the result is false, so a malformed version never offers
        // an update.
        return Version.TryParse(Pad(remote), out var r) && Version.TryParse(Pad(local), out var l) && r > l;
    }

    /// <summary>Poll for a newer published version. Returns null when there is none, the
    /// payload is incomplete, the download URL is not HTTPS, or anything fails.</summary>
    public async Task<UpdateInfo?> CheckAsync(string siteRoot, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(siteRoot)) return null;
            var resp = await _http.GetAsync(siteRoot.TrimEnd('/') + "/api/app-version", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            var d = root?["data"] ?? root; // Grading wraps {success,data:{...}}; root-level payload still reads
            var ver = d?["version"]?.ToString() ?? "";
            var url = d?["url"]?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(ver) || string.IsNullOrWhiteSpace(url)) return null;
            // Only an https download URL is accepted; anything else means no update.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null; // never install off-scheme
            if (!IsNewer(ver, CurrentVersion)) return null;

            return new UpdateInfo
            {
                Version = ver,
                Url = url,
                Sha256 = d?["sha256"]?.ToString() ?? "",
                Notes = d?["notes"]?.ToString() ?? ""
            };
        }
        catch { return null; } // update check must never crash launch / menu
    }

    /// <summary>Download the Inno installer to temp, verify sha256 when the server sent one.</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // The file name is keyed by version, so re-downloading the same version overwrites the
        // earlier file.
        var dest = Path.Combine(Path.GetTempPath(), $"TELLERO-Grading-List-Setup-{info.Version}.exe");
        using (var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            // Without a Content-Length, total is 0 and no progress is reported.
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(dest);
            var buf = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, read), ct);
                done += read;
                // The percentage is computed in long before the cast: 2,500,000 of 10,000,000
                // bytes reports 25.
                if (total > 0) progress?.Report((int)(done * 100 / total));
            }
        }
        // The hash is optional. An empty Sha256 skips verification entirely.
        if (!string.IsNullOrWhiteSpace(info.Sha256))
        {
            await using var fs = File.OpenRead(dest);
            // ToHexString yields uppercase hex. The comparison ignores case, so the server may
            // send either case.
            var got = Convert.ToHexString(await SHA256.Create().ComputeHashAsync(fs, ct));
            if (!got.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                // The file is deleted so a mismatched installer isn't left behind. A failed delete
                // is ignored and the exception is still thrown.
                try { File.Delete(dest); } catch { }
                throw new InvalidOperationException("sha256 mismatch — download corrupted");
            }
        }
        return dest;
    }

    /// <summary>Launch the silent Inno update. Caller MUST shut the app down after this returns
    /// (the installer refuses to replace a live exe). Relaunch via the shortcut afterward.</summary>
    public void Apply(string setupPath)
    {
        // /SILENT (not /VERYSILENT): the Inno progress page is the ONLY feedback on the
        // production floor — a blind VERYSILENT window is indistinguishable from a crash.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupPath, "/SILENT /NORESTART")
        {
            UseShellExecute = true
        });
    }

    /// <summary>Fetch the current home banner from {apiRoot}/api/app-banner.
    /// null = silent fence: failed fetch, no data, enabled:false, or a non-HTTPS URL.
    /// Same self-gating as CheckAsync — a session can never crash on banner failure.</summary>
    public async Task<BannerInfo?> FetchBannerAsync(string siteRoot, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(siteRoot)) return null;
            var resp = await _http.GetAsync(siteRoot.TrimEnd('/') + "/api/app-banner", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var root = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            var d = root?["data"] ?? root;
            // Only the literal values false, False or 0 disable the banner. Any other value, or a
            // missing key, counts as enabled.
            if (d?["enabled"] is JsonNode en && (en.ToString() is "false" or "False" or "0")) return null;
            var img = d?["imageUrl"]?.ToString() ?? "";
            // A missing imageUrl becomes an empty string and also yields null.
            if (!img.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null; // never fetch off-scheme
            return new BannerInfo
            {
                ImageUrl = img,
                LinkUrl = d?["linkUrl"]?.ToString() ?? ""
            };
        }
        catch { return null; } // banner fetch must never crash the session
    }

    /// <summary>Download a banner image. null on any failure (silent fence) or on an
    /// oversized/empty payload (>5 MB) — the caller keeps its current banner.</summary>
    public async Task<byte[]?> DownloadBannerAsync(string imageUrl, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // 5,242,880 bytes is 5 × 1024 × 1024. The header check rejects early; the body is
            // rechecked below because Content-Length may be absent.
            if (resp.Content.Headers.ContentLength is long len && len > 5_242_880) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return bytes.Length > 0 && bytes.Length <= 5_242_880 ? bytes : null;
        }
        catch { return null; }
    }

    public class UpdateInfo
    {
        public string Version { get; init; } = "";
        public string Url { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public string Notes { get; init; } = "";
    }

    /// <summary>A home-banner payload from the website's app-banner endpoint.</summary>
    public class BannerInfo
    {
        public string ImageUrl { get; init; } = "";
        public string LinkUrl { get; init; } = "";
    }
}
