namespace CardScanSeller.Services.Scanner;

/// <summary>Pairs the pages of a two-sided scan: both sides of one sheet carry the same
/// ScannedPage.SourceName, front first. Pages sharing a name are paired two by two in feed order,
/// since a backend may name every page after its device (TWAIN does), not only the sheet.</summary>
public static class PagePairing
{
    public static List<(ScannedPage Front, ScannedPage? Back)> Pair(IEnumerable<ScannedPage> pages) =>
        pages.GroupBy(p => p.SourceName ?? "")
             .SelectMany(g => g.Chunk(2))
             .Select(c => (c[0], c.Length > 1 ? c[1] : null))
             .ToList();
}
