/*
 * Tests SoldComps.BuildQuery and EbaySoldUrl. The card's fields become a search string that adds
 * the grader and grade only for a real third-party grade, and the eBay sold-listings URL is built
 * from that query.
 */
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class SoldCompsTests
{
    /// <summary>
    /// The padded set name, a number already starting with "#", a Variation repeating the Parallel
    /// in other case, and an empty Insert probe trimming and dropping repeats.
    /// </summary>
    static Card Ohtani(string grader, string grade) => new()
    {
        Year = "2018", SetName = " Topps Chrome ", Player = "Shohei Ohtani", CardNumber = "#150",
        Parallel = "Refractor", Variation = "refractor", Insert = "", Grader = grader, Grade = grade
    };

    [Fact]
    public void QueryKeepsFieldOrderOneHashAndDropsRepeats()
    {
        // The query contains one "#150" and a single "Refractor".
        Assert.Equal("2018 Topps Chrome Shohei Ohtani #150 Refractor PSA 10", SoldComps.BuildQuery(Ohtani("PSA", "10")));
    }

    [Theory]
    [InlineData("TELLERO100", "10")]   // TELLERO's own grading is sold raw
    [InlineData("Raw / Ungraded", "8")]
    [InlineData("PSA", "")]            // a grader without a grade
    [InlineData("", "9")]
    public void GraderOnlyJoinsForARealThirdPartyGrade(string grader, string grade) =>
        Assert.Equal("2018 Topps Chrome Shohei Ohtani #150 Refractor", SoldComps.BuildQuery(Ohtani(grader, grade)));

    [Fact]
    public void UrlEscapesTheQueryAndIsNullWithoutTerms()
    {
        Assert.Equal("https://www.ebay.com/sch/i.html?_nkw=2018%20Topps%20Chrome%20Shohei%20Ohtani%20%23150%20Refractor&_sacat=0&LH_Sold=1&LH_Complete=1",
            SoldComps.EbaySoldUrl(Ohtani("", "")));
        // With a grader but no grade and a blank card number, no term remains, so there is no URL.
        Assert.Null(SoldComps.EbaySoldUrl(new Card { Grader = "PSA", CardNumber = " " }));
    }
}
