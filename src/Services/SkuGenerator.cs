using CardScanSeller.Models;

namespace CardScanSeller.Services;

/// <summary>Descriptive, conflict-free SKU (like
/// "SPO-2021-002060"): CategoryAbbrev + Year + SetCode + sequence. Long,
/// human-readable, stable across edits, never colliding (the sequence skips
/// every SKU already in the catalog).</summary>
public static class SkuGenerator
{
    /// <summary>
    /// seq is only the starting point. The loop walks upward past every existing SKU, ignoring
    /// case. Example: Category "Sports", Year "2021", Manufacturer "Panini" gives prefix
    /// "SPO-2021-PANIN". With seq 5 and "spo-2021-panin-000005" taken, the result is
    /// "SPO-2021-PANIN-000006".
    /// </summary>
    public static string Generate(Card card, IEnumerable<string> existingSkus, int seq)
    {
        var cat = Slug(card.Category, 3);
        // Year is neither truncated nor upper-cased, only stripped of punctuation: "2021-22"
        // becomes "202122".
        var yr  = new string(card.Year.Where(char.IsLetterOrDigit).ToArray());
        var set = Slug(string.IsNullOrWhiteSpace(card.Manufacturer) ? card.SetName : card.Manufacturer, 5);
        string prefix = string.Join("-", new[] { cat, yr, set }.Where(s => s.Length > 0)); // only real segments; last resort is the CARD filler
        if (prefix.Length == 0) prefix = "CARD";

        var have = new HashSet<string>(existingSkus, StringComparer.OrdinalIgnoreCase);
        string sku;
        // D6 pads to at least six digits; a larger seq just grows wider. The increment changes
        // only the local copy, never the caller's value.
        do { sku = $"{prefix}-{seq:D6}"; seq++; } while (have.Contains(sku));
        return sku;
    }

    /// <summary>Locational SKU for one-per-spot racks: CAT+TYPE+NUM encoded,
    /// then row and position. The locational prefix IS the spot; a taken
    /// spot gets a -2, -3, … suffix.</summary>
    public static string GenerateLocational(string cat, string type, string number,
        string row, string section, int position, IEnumerable<string> existingSkus)
    {
        // Example: cat "Baseball", type "Base", number "12a", row "3", section "B", position 7
        // gives "BASEBASE12-R3-B07".
        var prefix = $"{Slug(cat, 4)}{Slug(type, 4)}{Digits(number)}-R{Digits(row)}-{Slug(section, 2)}{position:D2}";
        var have = new HashSet<string>(existingSkus, StringComparer.OrdinalIgnoreCase);
        return !have.Contains(prefix) ? prefix : Unique();
        // The bare prefix counts as the first occupant, so suffixes start at 2.
        string Unique() { for (int i = 2; ; i++) { var s = $"{prefix}-{i}"; if (!have.Contains(s)) return s; } }
    }

    /// <summary>DESKTOP-NNNNNNN from a DURABLE counter, never the live row max
    /// (the no-reuse rule): the counter is persisted in config.Catalog and is
    /// the floor; the live max only lifts it when the catalog is ahead.</summary>
    public static string GenerateDesktopId(IEnumerable<string> existingSkus)
    {
        // App.Settings may be null (tests / designer); counter still works live.
        var next = NextDesktopSeq(App.Settings?.Current?.Catalog?.NextDesktopSkuSeq ?? 0, existingSkus);
        // Advance the persistent floor so a deleted SKU can never be reissued
        // (a reused print_uid would overwrite the deleted card's price
        // history). Best-effort: a failed save falls back to the live-max.
        var cfg = App.Settings?.Current;
        // Save errors are swallowed. The in-memory counter has still advanced for this session.
        if (cfg != null) { cfg.Catalog.NextDesktopSkuSeq = next; try { App.Settings!.Save(); } catch { } }
        return $"DESKTOP-{next:D7}";
    }

    /// <summary>max(persisted floor, live DESKTOP- max)+1 — pure so the
    /// never-reuse rule is unit-testable without App.Settings/WPF.</summary>
    public static int NextDesktopSeq(int persistedCounter, IEnumerable<string> existingSkus)
    {
        int maxSeen = 0;
        foreach (var sku in existingSkus)
        {
            if (string.IsNullOrEmpty(sku)) continue;
            var m = System.Text.RegularExpressions.Regex.Match(sku,
                @"^DESKTOP-(\d+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Ids whose digits overflow int fail TryParse and are ignored. Ids with any non-digit
            // after the dash, such as "DESKTOP-12A", do not match.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > maxSeen)
                maxSeen = n;
        }
        // Example: floor 40 with live max 55 gives 56; floor 60 with live max 55 gives 61.
        return Math.Max(maxSeen, persistedCounter) + 1;
    }

    private static string Digits(string s) => new(string.IsNullOrEmpty(s) ? Array.Empty<char>() : s.Where(char.IsDigit).ToArray());

    private static string Slug(string s, int max)
    {
        var clean = new string((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return clean.Length > max ? clean[..max] : clean;
    }
}
