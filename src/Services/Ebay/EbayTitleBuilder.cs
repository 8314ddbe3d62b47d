/*
 * Turns a Card into an eBay listing title of at most 80 characters. Build maps each key of
 * o.TitleParts, in that order, to text from the card and skips the empty ones. It then removes
 * whole parts by DropPriority while the joined title is too long, word-truncates anything still
 * over the limit, and uppercases the result if UppercaseTitle is set.
 */
using CardScanSeller.Models;
namespace CardScanSeller.Services.Ebay
{
    public static class EbayTitleBuilder
    {
        public const int MaxLength = 80;

        /// <summary>
        /// Keys are the ones the Build switch and DropPriority recognise. A TitleParts key outside
        /// this list maps to "" and never reaches the title.
        /// </summary>
        public static readonly IReadOnlyList<(string Key, string Label)> AllParts = new[]
        {
            ("Year","Year"),("Set","Set / Product"),("Player","Player name"),("CardNumber","Card number"),
            ("Parallel","Parallel"),("Variation","Variation"),("Insert","Insert"),("Rookie","Rookie"),
            ("Auto","Autograph"),("Memorabilia","Memorabilia"),("Serial","Serial number"),("Grade","Grade"),("Team","Team")
        };

        /// <summary>Builds the eBay title by joining chosen parts and truncating to 80 chars, dropping
        /// the least-important parts (per DropPriority) until it fits.</summary>
        public static string Build(Card c, EbayOptions o)
        {
            // working list in chosen order
            var parts = new List<(string key, string text)>();
            foreach (var key in o.TitleParts)
            {
                // For example, CardNumber "12" gives "#12", SerialNumber "199" gives "/199", and
                // Grader "PSA" with Grade "10" gives "PSA 10". A blank SetName falls back to
                // Manufacturer.
                string val = key switch
                {
                    "Year"        => c.Year,
                    "Set"         => string.IsNullOrWhiteSpace(c.SetName) ? c.Manufacturer : c.SetName,
                    "Player"      => c.Player,
                    "CardNumber"  => string.IsNullOrWhiteSpace(c.CardNumber) ? "" : "#" + c.CardNumber,
                    "Parallel"    => c.Parallel,
                    "Variation"   => c.Variation,
                    "Insert"      => c.Insert,
                    "Rookie"      => c.Rookie ? (o.UseRcForRookie ? "RC" : "Rookie") : "",
                    "Auto"        => c.HandSigned ? "Auto" : "",
                    "Memorabilia" => c.Memorabilia,
                    "Serial"      => string.IsNullOrWhiteSpace(c.SerialNumber) ? "" : "/" + c.SerialNumber,
                    "Grade"       => string.IsNullOrWhiteSpace(c.Grade) ? "" : (c.Grader + " " + c.Grade).Trim(),
                    "Team"        => c.Team,
                    _ => ""
                };
                if (!string.IsNullOrWhiteSpace(val)) parts.Add((key, val.Trim()));
            }

            // With no parts to show, the card's DisplayTitle is used, or "Trading Card" when it is
            // empty. It is still cut to 80 characters and uppercased when that option is set.
            if (parts.Count == 0) return Finish(FitWords(c.DisplayTitle.Length > 0 ? c.DisplayTitle : "Trading Card"), o);

            // Each pass drops the part with the lowest score, taking the earliest one on a tie,
            // and then rejoins. For example, an 86-character title that includes Team loses Team
            // first. The loop always keeps at least one part.
            while (parts.Count > 1 && Join(parts).Length > MaxLength)
            {
                // remove the lowest-priority part present (lowest DropPriority value)
                int worst = 0, worstScore = int.MaxValue;
                for (int i = 0; i < parts.Count; i++)
                {
                    int s = DropPriority(parts[i].key);
                    if (s < worstScore) { worstScore = s; worst = i; }
                }
                parts.RemoveAt(worst);
            }

            string title = Join(parts);
            // Only a single remaining part can still be too long here, so it is cut at a word
            // boundary.
            if (title.Length > MaxLength) title = FitWords(title);
            return Finish(title, o);
        }

        private static string Join(List<(string key, string text)> parts) => string.Join(" ", parts.Select(p => p.text));

        private static string Finish(string t, EbayOptions o)
        {
            if (!o.UppercaseTitle) return t;
            return t.ToUpperInvariant();
        }

        /// <summary>Hard-truncate at a word boundary to <see cref="MaxLength"/> chars.</summary>
        private static string FitWords(string s)
        {
            if (s.Length <= MaxLength) return s;
            // The backward search starts at index 79, so the cut falls on the last space within
            // the first 80 characters. For example, a space at index 75 keeps 75 characters. With
            // no space, or only one at index 0, the text is hard-cut at 80.
            int cut = s.LastIndexOf(' ', MaxLength - 1);
            if (cut <= 0) cut = MaxLength;
            return s.Substring(0, cut).Trim();
        }

        /// <summary>Lower number = less important (dropped first). Team/Memorabilia/Serial are low value and drop first.</summary>
        private static int DropPriority(string key) => key switch
        {
            "Team" => 0, "Memorabilia" => 1, "Serial" => 2, "Variation" => 3, "Insert" => 4, "Auto" => 5,
            "Rookie" => 6, "Parallel" => 7, "Grade" => 8, "CardNumber" => 9, "Set" => 10, "Year" => 11, "Player" => 12,
            _ => 4
        };
    }
}
