/*
 * Sends the front image, the optional back image and the shared instruction as one user message to
 * the Anthropic Messages API. It then passes the text of the first reply block to
 * AiPrompt.ParseJson. A missing key, a non-success status, a transport error or a cancellation
 * during the request comes back as a CardIdentification with Error set, not as an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services.Ai
{
    /// <summary>Identifies a card using Anthropic's Claude vision API.</summary>
    public class ClaudeCardIdentifier : ICardIdentifier
    {
        private readonly AiOptions _opt;
        private readonly HttpClient _http;
        public ClaudeCardIdentifier(AiOptions opt, HttpClient http) { _opt = opt; _http = http; }

        public AiProvider Provider => AiProvider.Claude;
        public string DisplayName => "Claude (Anthropic)";
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_opt.ClaudeApiKey);

        public async Task<CardIdentification> IdentifyAsync(byte[] frontJpeg, byte[] backJpeg, CancellationToken ct = default)
        {
            if (!IsConfigured) return new CardIdentification { Provider = DisplayName, Error = "No Claude API key set." };

            var content = new JsonArray();
            content.Add(ImageBlock(frontJpeg));
            // A null back image means only the front is sent. The images go before the instruction
            // text in the content array.
            if (backJpeg is not null) content.Add(ImageBlock(backJpeg));
            content.Add(new JsonObject { ["type"] = "text", ["text"] = AiPrompt.Instruction });

            // The 600-token cap bounds the reply; a reply cut off before its closing brace fails
            // to parse and ends up in Error.
            var body = new JsonObject
            {
                ["model"] = _opt.ClaudeModel,
                ["max_tokens"] = 600,
                ["messages"] = new JsonArray { new JsonObject { ["role"] = "user", ["content"] = content } }
            };

            var req = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            req.Headers.TryAddWithoutValidation("x-api-key", _opt.ClaudeApiKey);
            // The Messages API expects this version header alongside the key.
            req.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            try
            {
                var resp = await _http.SendAsync(req, ct);
                var respJson = await resp.Content.ReadAsStringAsync(ct);
                // The error keeps the status code and response body, for example "Claude 401:
                // {...}".
                if (!resp.IsSuccessStatusCode)
                    return new CardIdentification { Provider = DisplayName, Error = $"Claude {(int)resp.StatusCode}: {respJson}" };

                var node = JsonNode.Parse(respJson)!;
                // A reply without this text block gives null, which is passed on as "". ParseJson
                // cannot parse "" and so reports it as an Error.
                string? text = node["content"]?[0]?["text"]?.GetValue<string>();
                return AiPrompt.ParseJson(text ?? "", DisplayName);
            }
            catch (Exception ex)
            {
                return new CardIdentification { Provider = DisplayName, Error = ex.Message };
            }
        }

        private static JsonObject ImageBlock(byte[] jpeg) => new JsonObject
        {
            ["type"] = "image",
            ["source"] = new JsonObject
            {
                ["type"] = "base64",
                ["media_type"] = "image/jpeg",
                ["data"] = Convert.ToBase64String(jpeg)
            }
        };
    }
}
