namespace CardScanSeller.Services.Scanner;

/// <summary>Pairs the pages of a two-sided scan: both sides of one sheet carry the same
/// ScannedPage.SourceName, the first seen is the front.</summary>
public static class PagePairing
{
    public static List<(ScannedPage Front, ScannedPage? Back)> Pair(IEnumerable<ScannedPage> pages) =>
        pages.GroupBy(p => p.SourceName ?? "")
             .Select(g => (g.First(), g.Skip(1).FirstOrDefault()))
             .ToList();
}
