/*
 * Tests DictionaryService, which loads the shipped name, size, team, set and year lists and serves
 * them per sport, matching the sport without regard to case. Filter is a static helper that ranks
 * and caps matches for type-ahead lists.
 */
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class DictionaryServiceTests
{
    // The shipped dictionaries are copied to the test output under Resources/dict.
    static readonly DictionaryService D = new();

    [Fact]
    public void LoadsTheShippedListsBySportInAnyCasing()
    {
        Assert.Contains("Mike Trout", D.Names);
        Assert.NotEmpty(D.Sizes);
        Assert.Contains("Boston Red Sox", D.TeamsFor("baseball"));
        Assert.Empty(D.TeamsFor("Curling"));
        Assert.Empty(D.TeamsFor(null));
        // Sets come back sorted alphabetically, while years come back newest first.
        Assert.Equal(new[] { "Bowman", "Bowman Chrome", "Topps", "Topps Chrome", "Topps Heritage", "Topps Series 1", "Topps Update", "Upper Deck" },
            D.SetsFor("BASEBALL"));
        Assert.Equal(new[] { "2024", "2023", "2022", "2021", "2018", "2011", "2009", "1989", "1952" }, D.YearsFor("Baseball"));
        Assert.Empty(D.YearsFor(null));
    }

    [Fact]
    public void UnknownSportFallsBackToEverySetOnceSorted()
    {
        // A null or unknown sport gives the union of every sport's sets, with duplicates removed
        // and the result sorted, so a set shared by several sports appears once.
        var all = D.SetsFor(null);
        Assert.Single(all, s => s == "Panini Prizm");
        Assert.Contains("SP Authentic", all);
        Assert.Contains("Topps Chrome UEFA Club Competitions", all);
        Assert.Equal(all.OrderBy(s => s), all);
        Assert.Equal(all, D.SetsFor("Curling"));
    }

    [Fact]
    public void FilterPutsPrefixMatchesFirstThenContainsAndCaps()
    {
        var src = new[] { "Select Prizm", "Prizm", "Optic", "prizm silver" };
        // The query is trimmed and matched without regard to case. Prefix hits keep their source
        // order ahead of substring hits, so "Select Prizm" comes last and "Optic" is dropped.
        Assert.Equal(new[] { "Prizm", "prizm silver", "Select Prizm" }, DictionaryService.Filter(src, " pri "));
        Assert.Equal(new[] { "Prizm" }, DictionaryService.Filter(src, "pri", 1));
        // An empty query matches everything in source order, cut to the limit.
        Assert.Equal(new[] { "Select Prizm", "Prizm" }, DictionaryService.Filter(src, "", 2));
        Assert.Empty(DictionaryService.Filter(Array.Empty<string>(), "x"));
    }
}
