/*
 * Sends the images and the instruction as parts of one content entry to the Gemini generateContent
 * endpoint. It then parses the first candidate's first text part with AiPrompt.ParseJson. As in
 * the Claude identifier, HTTP, transport and parse failures come back in Error rather than as
 * exceptions.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services.Ai
{
    /// <summary>Identifies a card using Google Gemini vision API.</summary>
    public class GeminiCardIdentifier : ICardIdentifier
    {
        private readonly AiOptions _opt;
        private readonly HttpClient _http;
        public GeminiCardIdentifier(AiOptions opt, HttpClient http) { _opt = opt; _http = http; }

        public AiProvider Provider => AiProvider.Gemini;
        public string DisplayName => "Gemini (Google)";
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.GeminiApiKey);

        public async Task<CardIdentification> IdentifyAsync(byte[] frontJpeg, byte[] backJpeg, CancellationToken ct = default)
        {
            if (!IsConfigured) return new CardIdentification { Provider = DisplayName, Error = "No Gemini API key set." };

            var parts = new JsonArray();
            parts.Add(ImagePart(frontJpeg));
            // The parts go front image, optional back image, then the instruction text; a null
            // back image is simply left out.
            if (backJpeg is not null) parts.Add(ImagePart(backJpeg));
            parts.Add(new JsonObject { ["text"] = AiPrompt.Instruction });

            // A temperature of 0.1 keeps answers close to the same for the same image. The
            // 600-token output cap bounds reply length, and a cut-off reply fails JSON parsing.
            var body = new JsonObject
            {
                ["contents"] = new JsonArray { new JsonObject { ["parts"] = parts } },
                ["generationConfig"] = new JsonObject { ["temperature"] = 0.1, ["maxOutputTokens"] = 600 }
            };

            // Unlike the Claude request, the key goes in the query string, and the model name from
            // the options forms part of the path.
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{_opt.GeminiModel}:generateContent?key={_opt.GeminiApiKey}";
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

            try
            {
                var resp = await _http.SendAsync(req, ct);
                var respJson = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                    return new CardIdentification { Provider = DisplayName, Error = $"Gemini {(int)resp.StatusCode}: {respJson}" };

                var node = JsonNode.Parse(respJson)!;
                // A missing step anywhere in candidates[0].content.parts[0].text yields null,
                // which becomes "" and then a parse error in ParseJson.
                string? text = node["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.GetValue<string>();
                return AiPrompt.ParseJson(text ?? "", DisplayName);
            }
            catch (Exception ex)
            {
                return new CardIdentification { Provider = DisplayName, Error = ex.Message };
            }
        }

        private static JsonObject ImagePart(byte[] jpeg) => new JsonObject
        {
            ["inline_data"] = new JsonObject
            {
                ["mime_type"] = "image/jpeg",
                ["data"] = Convert.ToBase64String(jpeg)
            }
        };
    }
}
