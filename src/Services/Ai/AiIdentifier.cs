/*
 * Chooses a card identifier and holds the parsing that the identifiers share.
 * AiIdentifierFactory.Create picks an ICardIdentifier from AiOptions.Provider and hands it the
 * options and an HttpClient. The Claude and Gemini identifiers send their images together with
 * AiPrompt.Instruction, then pass the model's reply text to AiPrompt.ParseJson. ParseJson maps the
 * agreed JSON keys onto a CardIdentification and records parse problems in its Error field instead
 * of letting exceptions escape.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CardScanSeller.Services.Ai
{
    public static class AiIdentifierFactory
    {
        /// <summary>
        /// Claude and any enum value not listed here fall to the default arm. The Tellero arm
        /// ignores the options, because ValraVexIdentifier takes only the client.
        /// </summary>
        public static ICardIdentifier Create(AiOptions opt, HttpClient http) => opt.Provider switch
        {
            AiProvider.Gemini  => new GeminiCardIdentifier(opt, http),
            AiProvider.Ximilar => new XimilarCardIdentifier(opt, http),
            AiProvider.Tellero     => new ValraVexIdentifier(http),
            _                  => new ClaudeCardIdentifier(opt, http)
        };

        /// <summary>
        /// Pairs each provider with its display text. The Claude, Gemini and Tellero strings match
        /// the DisplayName of the identifiers that Create builds for them.
        /// </summary>
        public static IReadOnlyList<(AiProvider Provider, string Name)> All { get; } = new[]
        {
            (AiProvider.Claude, "Claude (Anthropic)"),
            (AiProvider.Gemini, "Gemini (Google)"),
            (AiProvider.Ximilar, "Ximilar (card recognition)"),
            (AiProvider.Tellero, "TELLERO (central AI)")
        };
    }

    public class AiOptions
    {
        /// <summary>
        /// New options start on Tellero, whose identifier reads no key from this class.
        /// </summary>
        public AiProvider Provider { get; set; } = AiProvider.Tellero;
        /// <summary>
        /// An empty or whitespace key leaves the matching Claude or Gemini identifier unconfigured,
        /// so it returns an error result without sending a request.
        /// </summary>
        public string ClaudeApiKey { get; set; } = "";
        public string ClaudeModel { get; set; } = "claude-opus-4-8";
        public string GeminiApiKey { get; set; } = "";
        public string GeminiModel { get; set; } = "gemini-2.0-flash";
        public string XimilarApiKey { get; set; } = "";
    }

    /// <summary>Shared prompt + JSON extraction used by all identifiers.</summary>
    internal static class AiPrompt
    {
        /// <summary>
        /// ParseJson reads these keys plus condition and serialNumber, which are not requested here
        /// and stay empty unless a reply includes them anyway.
        /// </summary>
        public const string Instruction =
            "You are an expert trading-card cataloguer. Look at the card image(s) (front, and back if provided) and identify the card. " +
            "Respond with ONLY a single minified JSON object, no markdown, no commentary, with EXACTLY these keys:\n" +
            "{\"category\":\"\",\"player\":\"\",\"team\":\"\",\"year\":\"\",\"set\":\"\",\"cardNumber\":\"\",\"manufacturer\":\"\"," +
            "\"parallel\":\"\",\"variation\":\"\",\"insert\":\"\",\"printRun\":\"\"," +
            "\"rookie\":false,\"autograph\":false,\"grade\":\"\",\"grader\":\"\",\"certNumber\":\"\",\"valueLow\":0,\"valueMed\":0,\"valueHigh\":0,\"confidence\":0.0}\n" +
            "category = the sport or card type (e.g. Baseball, Basketball, Pokemon). " +
            "parallel = the parallel/finish if any (e.g. Refractor, Gold, Prizm Silver). variation = a noted variation/short-print (e.g. SP, Photo Variation). " +
            "insert = the insert set name if it is an insert (not a base card). printRun = the serial print run number only if shown (e.g. 199 for /199). " +
            "If the card is in a professional grading slab (holder), read the label: grader = the grading company (e.g. PSA, BGS, CGC, SGC, ACE, TAG, HGA, GMA); grade = the numeric grade shown (e.g. 10, 9.5, 8) or 'Authentic'; certNumber = the certification/serial number printed on the label. If the card is raw (not in a grading slab), leave grader, grade and certNumber empty. " +
            "valueLow/valueMed/valueHigh = estimated raw market value in USD (low/typical/high). " +
            "Use an empty string for unreadable text fields and 0 for unknown values. confidence is 0..1.";

        /// <summary>
        /// Fills the fields one at a time. Any exception, such as unparseable text or a number
        /// outside decimal's range in the casts below, stops the filling, keeps the fields read so
        /// far and records the message in Error, so callers check Success instead of catching.
        /// </summary>
        public static CardIdentification ParseJson(string text, string provider)
        {
            var id = new CardIdentification { Provider = provider, Raw = text };
            try
            {
                // Tolerate code fences / leading prose.
                string json = ExtractJson(text);
                var node = JsonNode.Parse(json)!;
                id.Category = Str(node, "category");
                id.Player = Str(node, "player");
                id.Team = Str(node, "team");
                id.Year = Str(node, "year");
                id.SetName = Str(node, "set");
                id.CardNumber = Str(node, "cardNumber");
                id.Manufacturer = Str(node, "manufacturer");
                id.Parallel = Str(node, "parallel");
                id.Variation = Str(node, "variation");
                id.Insert = Str(node, "insert");
                id.PrintRun = Str(node, "printRun");
                { var pr = id.PrintRun.Trim(); if (pr == "0" || pr == "0.0" || pr == "/0") id.PrintRun = ""; }
                id.Condition = Str(node, "condition");
                id.SerialNumber = Str(node, "serialNumber");
                id.Grade = Str(node, "grade");
                id.Grader = Str(node, "grader");
                id.CertNumber = Str(node, "certNumber");
                id.Rookie = Bool(node, "rookie");
                id.Autograph = Bool(node, "autograph");
                id.Confidence = Num(node, "confidence");
                id.ValueLow = (decimal)Num(node, "valueLow");
                id.ValueMed = (decimal)Num(node, "valueMed");
                id.ValueHigh = (decimal)Num(node, "valueHigh");
            }
            catch (Exception ex)
            {
                id.Error = "Could not parse AI response: " + ex.Message;
            }
            return id;
        }

        private static string ExtractJson(string text)
        {
            // Keeps the span from the first '{' to the last '}', so a fenced reply like "```json
            // {...} ```" yields just the object. With no braces the text passes through unchanged,
            // and JsonNode.Parse then fails into Error.
            int a = text.IndexOf('{'), b = text.LastIndexOf('}');
            return (a >= 0 && b > a) ? text.Substring(a, b - a + 1) : text;
        }
        /// <summary>
        /// A missing key or a JSON null gives "". Any other value gives its ToString, so a year
        /// sent as the number 2020 becomes "2020".
        /// </summary>
        private static string Str(JsonNode n, string k) { var v = n[k]; return v?.GetValue<object>() is null ? "" : v.ToString(); }
        /// <summary>
        /// A real JSON boolean is read directly. Anything else falls back to a case-insensitive
        /// match with "true", so "TRUE" counts but 1 or "yes" give false.
        /// </summary>
        private static bool Bool(JsonNode n, string k) { try { return n[k]?.GetValue<bool>() ?? false; } catch { return string.Equals(n[k]?.ToString(), "true", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// A numeric string such as "12.5" is parsed with a dot decimal, whatever the machine's
        /// culture; anything else gives 0.
        /// </summary>
        private static double Num(JsonNode n, string k) { try { return n[k]?.GetValue<double>() ?? 0; } catch { return double.TryParse(n[k]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0; } }
    }
}
