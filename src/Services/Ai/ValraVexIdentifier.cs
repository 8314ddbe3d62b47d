using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CardScanSeller.Localization;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Services.Ai
{
    /// <summary>Identifies a card by sending the images (base64 JPEG) to the central TELLERO AI
    /// endpoint, using the signed-in user's account session, and parses the returned
    /// standard JSON schema with the shared <see cref="AiPrompt.ParseJson"/>.</summary>
    public class ValraVexIdentifier : ICardIdentifier
    {
        private readonly HttpClient _http;

        public ValraVexIdentifier(HttpClient http) { _http = http; }

        public AiProvider Provider => AiProvider.Tellero;
        public string DisplayName => "TELLERO (central AI)";

        /// <summary>Configured when there's an active TELLERO auth token to call the endpoint with.</summary>
        public bool IsConfigured => App.Website?.HasAuth == true;

        public async Task<CardIdentification> IdentifyAsync(byte[] frontJpeg, byte[] backJpeg, CancellationToken ct = default)
        {
            var web = App.Website;
            if (web is null || !web.HasAuth)
                return new CardIdentification { Provider = DisplayName, Error = "Not signed in to TELLERO." };

            var body = new JsonObject
            {
                ["front"] = Convert.ToBase64String(frontJpeg),
                ["back"] = backJpeg is null ? null : Convert.ToBase64String(backJpeg)
            };

            // Images go to this service's endpoint without the shared prompt; the server's reply
            // is expected to use the same JSON keys.
            var req = new HttpRequestMessage(HttpMethod.Post, web.ApiBaseUrl + "/ai/identify");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + web.AuthToken);
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            try
            {
                var resp = await _http.SendAsync(req, ct);
                var respJson = await resp.Content.ReadAsStringAsync(ct);
                // Signals the expired session but keeps going, so a 401 still comes back below as
                // an error with its status code.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    web.RaiseAuthExpired();

                if (resp.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    // Plan cap reached — use the server's upgrade link, or fall back to the dashboard.
                    string upgradeUrl = "";
                    // An unreadable body is ignored so that the fallback link is used.
                    try { upgradeUrl = JsonNode.Parse(respJson)?["upgradeUrl"]?.ToString() ?? ""; } catch { }
                    if (string.IsNullOrWhiteSpace(upgradeUrl)) upgradeUrl = web.ShopUrl + "/dashboard";
                    return new CardIdentification
                    {
                        Provider = DisplayName,
                        Error = string.Format(Loc.Instance["Tellero_AiQuotaExceeded"], upgradeUrl)
                    };
                }

                if (!resp.IsSuccessStatusCode)
                    return new CardIdentification { Provider = DisplayName, Error = $"TELLERO AI {(int)resp.StatusCode}: {respJson}" };

                // The AI fields may be wrapped in a data object; otherwise use the whole
                // document, and finally an empty object.
                var root = JsonNode.Parse(respJson);
                // Uses "data" when present, otherwise the whole document.
                var payload = root?["data"] ?? root;
                if (payload is null) payload = new JsonObject();
                // The response is serialized back to text so that the shared parser, and its error
                // handling, apply unchanged.
                return AiPrompt.ParseJson(payload.ToJsonString(), DisplayName);
            }
            catch (Exception ex)
            {
                return new CardIdentification { Provider = DisplayName, Error = ex.Message };
            }
        }
    }
}
