using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services.Ai
{
    /// <summary>Identifies a sports card with Ximilar's card-recognition REST API (best match of the
    /// first detected card).</summary>
    public class XimilarCardIdentifier : ICardIdentifier
    {
        public const string Endpoint = "https://api.ximilar.com/collectibles/v2/sport_id";
        private readonly AiOptions _opt;
        private readonly HttpClient _http;
        public XimilarCardIdentifier(AiOptions opt, HttpClient http) { _opt = opt; _http = http; }

        public AiProvider Provider => AiProvider.Ximilar;
        public string DisplayName => "Ximilar (card recognition)";
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.XimilarApiKey);

        public async Task<CardIdentification> IdentifyAsync(byte[] frontJpeg, byte[] backJpeg, CancellationToken ct = default)
        {
            if (!IsConfigured) return new CardIdentification { Provider = DisplayName, Error = "No Ximilar API key set." };

            var body = new JsonObject
            {
                ["records"] = new JsonArray { new JsonObject { ["_base64"] = Convert.ToBase64String(frontJpeg) } }
            };
            var req = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
            req.Headers.TryAddWithoutValidation("Authorization", "Token " + _opt.XimilarApiKey);

            try
            {
                var resp = await _http.SendAsync(req, ct);
                var respJson = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                    return new CardIdentification { Provider = DisplayName, Error = $"Ximilar {(int)resp.StatusCode}: {respJson}" };

                // FirstOrDefault, not [0]: a reply with no detected card has an empty "_objects" list.
                var obj = JsonNode.Parse(respJson)?["records"]?.AsArray().FirstOrDefault()?["_objects"]?.AsArray().FirstOrDefault();
                var best = obj?["_identification"]?["best_match"];
                if (best == null)
                    return new CardIdentification { Provider = DisplayName, Raw = respJson, Error = "Ximilar found no matching card." };
                return new CardIdentification
                {
                    Provider = DisplayName,
                    Raw = respJson,
                    Category = Str(best, "sport"),
                    Player = Str(best, "name"),
                    Team = Str(best, "team"),
                    Year = Str(best, "year"),
                    SetName = Str(best, "set_name"),
                    CardNumber = Str(best, "card_number"),
                    Manufacturer = Str(best, "company"),
                    Parallel = Str(best, "sub_set"),
                    Rookie = Str(best, "rookie").Equals("true", StringComparison.OrdinalIgnoreCase),
                    Autograph = Str(best, "autograph").Equals("true", StringComparison.OrdinalIgnoreCase),
                    Confidence = double.TryParse(Str(obj!, "prob"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0,
                };
            }
            catch (Exception ex)
            {
                return new CardIdentification { Provider = DisplayName, Error = ex.Message };
            }
        }

        private static string Str(JsonNode n, string k) => n[k]?.ToString() ?? "";
    }
}
