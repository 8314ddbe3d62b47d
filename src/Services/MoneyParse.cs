using System.Globalization;

namespace CardScanSeller.Services;

/// <summary>
/// Ingests a money figure from possibly dirty/locale-varied text, e.g. a Price-Charting
/// "$3,099.99" string the user pasted into an intake field. Unlike <c>decimal.Parse</c>, this
/// handles a "$"-prefixed, comma-grouped, leading-whitespace string and accepts either a dot
/// or a comma as the decimal separator.
/// </summary>
public static class MoneyParse
{
    /// <summary>Parses <paramref name="raw"/> as a dollar amount, returning <paramref name="fallback"/>
    /// for null/blank/unparseable/no-digit input. Never throws.</summary>
    public static decimal Parse(string? raw, decimal fallback = 0m)
    {
        // Blank input never reaches the separator logic.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        // Keep only a leading/embedded sign, digits, and the two digit separators — drops
        // $ and any other currency symbol, whitespace, and anything else.
        var cleaned = new string(raw.Where(ch => char.IsDigit(ch) || ch is ',' or '.' or '-').ToArray());
        // Only a leading minus negates; "5-3" drops the minus and reads 53.
        bool negative = cleaned.StartsWith("-", StringComparison.Ordinal);
        cleaned = cleaned.Replace("-", "");
        // Input of only symbols or separators, such as "$" or ",.", returns the fallback.
        if (cleaned.Length == 0 || !cleaned.Any(char.IsDigit)) return fallback;

        // Dot/comma heuristic: the rightmost separator is taken as the fractional separator,
        // UNLESS only one separator type occurs and the rightmost one has exactly 3 digits
        // after it — then every separator is a thousands separator. So "$1,234.56" parses as
        // 1234.56, "12,50" as 12.50 and "1,234" as 1234.
        int lastDot = cleaned.LastIndexOf('.');
        int lastComma = cleaned.LastIndexOf(',');
        // With mixed separators the rightmost wins, so "1.234,56" also parses as 1234.56.
        int sepPos = Math.Max(lastDot, lastComma); // -1 on no separator at all
        string num;
        if (sepPos < 0)
        {
            num = cleaned;
        }
        else
        {
            // An empty tail, as in "12.", gives "12." which TryParse still reads as 12.
            string tail = cleaned[(sepPos + 1)..];
            // Only one separator type is present, even if it repeats, when this is false.
            bool hasOtherSeparator = lastDot >= 0 && lastComma >= 0;
            // "1,234,567" has a 3-digit tail and one type, so all commas drop to 1234567; "0.125"
            // likewise becomes 125.
            num = hasOtherSeparator || tail.Length != 3
                ? Strip(cleaned[..sepPos]) + "." + tail // e.g. "$1,234.56", "$12.50", "$1,234,567.50" — tail is the fractional part
                : Strip(cleaned);                       // exactly-3-tail, no other separator: always right-grouped → thousands separator(s)
        }

        // NumberStyles.Number with invariant culture expects "." as the only decimal point, which
        // Strip guarantees.
        return decimal.TryParse(num, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? (negative ? -value : value)
            : fallback;
    }

    // Removes thousands (",") and dot digit-grouping separators from an already-chosen
    // integer part — decimal.TryParse accepts at most one decimal separator total, so the
    // chosen fractional "." is appended AFTER stripping rather than being removed here.
    private static string Strip(string s) => s.Replace(",", "").Replace(".", "");
}
