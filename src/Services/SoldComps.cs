using CardScanSeller.Models;

namespace CardScanSeller.Services;

/// <summary>Build an eBay Sold/Completed search from a card. Long keyword string, exact-ish
/// phrase match, # on CardNumber, no sort metadata. Filters to Sold (LH_Sold) + Completed
/// (LH_Complete).</summary>
public static class SoldComps
{
    /// <summary>
    /// 130point sales page — append the already-built eBay URL, e.g.
    /// HundredThirtyPointUrl + "?ebay_url_overwrite=" +
    /// Uri.EscapeDataString(SoldComps.EbaySoldUrl(card)).
    /// </summary>
    public const string HundredThirtyPointUrl = "https://130point.com/sales/";

    /// <summary>Third-party graded if we have a grader AND a grade and the grader is a real
    /// grading company (not empty/Raw). TELLERO* (TELLERO100, TELLERO20, PJGAUTH) are TELLERO's INTERNAL
    /// grader assignments — those cards are sold RAW, so we never put the TELLERO# into the
    /// eBay query.</summary>
    static bool IsThirdPartyGraded(Card c)
    {
        var g = (c.Grader ?? "").Trim();
        if (g.Length == 0 || string.IsNullOrWhiteSpace(c.Grade)) return false;
        // Codes with this prefix are internal assignments and count as raw even when a grade is
        // present.
        if (g.StartsWith("TELLERO", StringComparison.OrdinalIgnoreCase)) return false;
        // This is a substring match, so values like "Raw Card" or "ungraded" also count as raw.
        if (g.Contains("Raw", StringComparison.OrdinalIgnoreCase) ||
            g.Contains("Ungraded", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>Space-joined bag of terms: Year + SetName + Player + #CardNumber
    /// (the # is always added; don't type "#" in CardNumber) + parallel/variation/
    /// insert ALWAYS, plus grader/grade when it's a real third-party grader.
    /// Tokens are de-duplicated case-insensitively so a repeated token can't
    /// appear twice. Each token stays a separate whitespace-separated segment —
    /// no quotes, no parentheses. Single-token shape: space = AND, bare term = exact.</summary>
    public static string BuildQuery(Card c)
    {
        var parts = new List<string>();
        void Add(string? s) { s = s?.Trim(); if (!string.IsNullOrEmpty(s)) parts.Add(s); }

        Add(c.Year);
        Add(c.SetName);
        Add(c.Player);
        // A leading '#' is stripped first, so "#12" and "12" both become "#12".
        if (!string.IsNullOrWhiteSpace(c.CardNumber)) Add("#" + c.CardNumber.Trim().TrimStart('#'));
        Add(c.Parallel);
        Add(c.Variation);
        Add(c.Insert);
        // Grader and grade are added only for a real third-party grade. Add trims them.
        if (IsThirdPartyGraded(c)) { Add(c.Grader); Add(c.Grade); }

        // De-dupe repeated tokens — keep first-seen order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder();
        foreach (var p in parts)
            if (seen.Add(p)) { if (sb.Length > 0) sb.Append(' '); sb.Append(p); }
        return sb.ToString();
    }

    /// <summary>Full URL: https://www.ebay.com/sch/i.html?_nkw=...&amp;LH_Sold=1&amp;LH_Complete=1.
    /// _nkw is the BARE EscapeDataString'd query — whitespace → %20. No quotes and no
    /// parentheses ever. Null when the card yields no terms.</summary>
    public static string? EbaySoldUrl(Card c)
    {
        var q = BuildQuery(c);
        if (string.IsNullOrWhiteSpace(q)) return null;
        // _sacat=0 searches all categories.
        return "https://www.ebay.com/sch/i.html?_nkw=" + Uri.EscapeDataString(q) + "&_sacat=0&LH_Sold=1&LH_Complete=1";
    }
}
