using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CardScanSeller.Localization;
using Microsoft.Win32;

namespace CardScanSeller.Services.Website;

/// <summary>One-click Desktop sign-in through the user's browser, using
/// native APIs — Win32 registry, <see cref="Process.Start"/>,
/// <see cref="HttpListener"/>.
/// <para>
/// Flow: pick a free loopback port, bind it, open the browser at
/// /{locale}/connect-desktop?port=…, wait for the redirect with state+token,
/// verify state integrity, reply with a small in-browser confirmation page,
/// and return the raw token.
/// </para>
/// </summary>
public static class DeviceLogin
{
    /// <summary>Strip the <c>/api</c> suffix used by the import API and
    /// return the marketing-site root that serves <c>/connect-desktop</c>.</summary>
    public static string SiteRoot(string baseUrl)
    {
        var b = (baseUrl ?? "").TrimEnd('/');
        if (b.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) b = b[..^4];
        return b;
    }

    // Locale segments the site actually serves — anything else 404s.
    private static readonly HashSet<string> WebsiteLocales =
        new(StringComparer.Ordinal)
        {
            "en", "th", "ja", "zh", "zh-Hant", "ko", "es", "de", "ms", "id", "vi",
            "fr", "hi", "pt",
        };

    /// <summary>Locale tag → website locale segment. "jp" maps to "ja";
    /// unknown values fall back to English.</summary>
    public static string WebLocale(string lang)
    {
        // The set lookup is case-sensitive, so "EN" or "zh-hant" fall back to "en"; only "jp" is
        // matched ignoring case.
        var tag = (lang ?? "").Trim('/');
        if (string.Equals(tag, "jp", StringComparison.OrdinalIgnoreCase))
            return "ja";
        return WebsiteLocales.Contains(tag) ? tag : "en";
    }

    public static async Task<string?> LoginAsync(string siteRoot,
        string locale = "en", string? deviceId = null,
        CancellationToken ct = default)
    {
        // The probe socket is released before the listener binds, so another process could take
        // the port in between; Start would then throw.
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        try
        {
            string machine = Environment.MachineName;
            string loc = WebLocale(locale);
            // The state goes out with the URL and must come back unchanged; a request without it,
            // or with any other value, gets the failure page and yields null.
            string state = NewState();
            string url = $"{siteRoot.TrimEnd('/')}/{loc}/connect-desktop"
                       + $"?port={port}&name={Uri.EscapeDataString(machine)}"
                       + $"&state={Uri.EscapeDataString(state)}";
            if (!string.IsNullOrWhiteSpace(deviceId))
                url += "&deviceId=" + Uri.EscapeDataString(deviceId);
            // UseShellExecute is required on .NET 6 for a URL to open in the default browser
            // instead of being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            // Only the first request is served; whatever arrives first, even without a token,
            // decides the result.
            var getCtx = listener.GetContextAsync();
            // Cancelling ct ends the delay task, which also wins the race, so cancellation returns
            // null instead of throwing.
            var winner = await Task.WhenAny(getCtx, Task.Delay(TimeSpan.FromMinutes(3), ct));
            if (winner != getCtx) return null; // timed out / cancelled

            var ctx = await getCtx;
            string? token = ctx.Request.QueryString["token"];
            string? got = ctx.Request.QueryString["state"];
            bool ok = IsStateValid(state, got) && !string.IsNullOrWhiteSpace(token);

            // The confirmation page is written before returning so the browser shows a result
            // rather than a hung load.
            byte[] bin = Encoding.UTF8.GetBytes(ResultPageHtml(ok));
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = bin.Length;
            await ctx.Response.OutputStream.WriteAsync(bin, 0, bin.Length, ct);
            ctx.Response.Close();

            return ok ? token : null;
        }
        finally
        {
            // Stop may throw if the listener is already closed; it is swallowed so it cannot mask
            // the return value or an earlier exception.
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>True when the returned state is present and equals the
    /// state that was sent.</summary>
    public static bool IsStateValid(string? sent, string? got)
        => !string.IsNullOrEmpty(got)
           && string.Equals(got, sent, StringComparison.Ordinal);

    /// <summary>Result page shown in the loopback browser after the
    /// redirect lands. Title and body text come from the app's current
    /// localization.</summary>
    private static string ResultPageHtml(bool ok)
    {
        var loc = Loc.Instance;
        string lang = WebUtility.HtmlEncode(loc.CurrentLang);
        string title = WebUtility.HtmlEncode(loc[ok ? "Wel_BrowserOkTitle" : "Wel_BrowserFailTitle"]);
        string body = WebUtility.HtmlEncode(loc[ok ? "Wel_BrowserOkBody" : "Wel_BrowserFailBody"]);
        // Inline coloured circle badge with white icon inside.
        string iconSvg = ok
            ? "<svg viewBox='0 0 64 64' width='64' height='64'>" +
              "<circle cx='32' cy='32' r='30' fill='#16a34a'/>" +
              "<path d='M19 33l9 9 17-19' fill='none' stroke='#fff' stroke-width='5' " +
              "stroke-linecap='round' stroke-linejoin='round'/></svg>"
            : "<svg viewBox='0 0 64 64' width='64' height='64'>" +
              "<circle cx='32' cy='32' r='30' fill='#dc2626'/>" +
              "<path d='M22 22l20 20M42 22l-20 20' stroke='#fff' stroke-width='5' stroke-linecap='round'/></svg>";
        return "<!doctype html><html lang='" + lang + "'><head>" +
               "<meta charset='utf-8'>" +
               "<meta name='viewport' content='width=device-width,initial-scale=1'>" +
               "<title>QUADABEX Grading</title></head>" +
               "<body style=\"margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
               "font-family:'Segoe UI',system-ui,-apple-system,sans-serif;background:#f4f5f8\">" +
               "<div style=\"background:#fff;border:1px solid #e6e8ec;border-radius:16px;padding:44px 52px;" +
               "max-width:440px;text-align:center;box-shadow:0 10px 40px rgba(20,30,60,.08)\">" +
               "<div style='margin:0 auto 20px;width:64px;height:64px'>" + iconSvg + "</div>" +
               "<div style='font-size:21px;color:#1f2937;font-weight:700;margin-bottom:10px'>QUADABEX Grading</div>" +
               "<div style='font-size:16px;color:#374151;font-weight:600;margin-bottom:6px'>" + title + "</div>" +
               "<p style='font-size:14px;color:#6b7280;margin:0;line-height:1.5'>" + body + "</p>" +
               "</div></body></html>";
    }

    /// <summary>Stable Windows machine identity for the pairing code.
    /// SHA-256 prefix over <c>CardScanSeller|HKLM\Cryptography\MachineGuid</c>.
    /// The literal <c>CardScanSeller|</c> prefix is the app's salt.
    /// The result is the first 32 hex chars, lower-cased.
    /// </summary>
    public static string StableMachineId()
    {
        string id = "";
        try
        {
            using var k =
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value leaves id empty and triggers the fallback below.
            id = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { /* registry blocked — fall back to hostname+user */ }
        if (string.IsNullOrWhiteSpace(id))
        {
            // No Machine GUID — best-effort proxy.
            id = Environment.MachineName + "|" + Environment.UserName;
        }
        using var sha = SHA256.Create();
        // 32 hex chars keep 16 of the 32 hash bytes; ToHexString yields upper case, hence the
        // lower-casing.
        return Convert.ToHexString(sha.ComputeHash(
            Encoding.UTF8.GetBytes("CardScanSeller|" + id)))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// 24 random bytes give exactly 32 Base64 chars with no padding; the '-' and '_' swaps make it
    /// URL-safe.
    /// </summary>
    private static string NewState()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
              .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static int FreePort()
    {
        // Port 0 lets the OS choose an unused loopback port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }
}
