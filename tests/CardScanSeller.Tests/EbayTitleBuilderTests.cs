/*
 * Tests EbayTitleBuilder, which joins the card fields named in TitleParts with spaces, skipping
 * blank ones, into a title of at most 80 characters. When the title is too long it drops the
 * lowest-priority parts until it fits. A lone part that is still too long is cut at a word
 * boundary, or at 80 characters. With nothing to show it falls back to the card's display title
 * and then to "Trading Card".
 */
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.Tests;

public class EbayTitleBuilderTests
{
    [Fact]
    public void JoinsTheChosenPartsWithRcSetFallbackAndUppercase()
    {
        var c = new Card { Year = "2018", Manufacturer = "Topps", Player = "Shohei Ohtani", Rookie = true, HandSigned = true,
            SerialNumber = "25", Grader = "PSA", Grade = "10", Team = " " };
        var o = new EbayOptions();
        // Manufacturer stands in for the empty set name; Rookie becomes "RC", HandSigned becomes
        // "Auto", the serial number gets a leading slash and the blank team is skipped.
        Assert.Equal("2018 Topps Shohei Ohtani RC Auto /25 PSA 10", EbayTitleBuilder.Build(c, o));
        o.UseRcForRookie = false;
        o.UppercaseTitle = true;
        Assert.Equal("2018 TOPPS SHOHEI OHTANI ROOKIE AUTO /25 PSA 10", EbayTitleBuilder.Build(c, o));
    }

    [Fact]
    public void DropsTheLeastImportantPartsUntilItFitsEightyChars()
    {
        var c = new Card { Year = "2023", SetName = "Panini National Treasures", Player = "Victor Wembanyama", Parallel = "Gold",
            Memorabilia = "Rookie Patch Autograph", SerialNumber = "10", Team = "San Antonio Spurs" };
        var title = EbayTitleBuilder.Build(c, new EbayOptions());
        // Dropping the team leaves exactly 80 characters.
        Assert.Equal("2023 Panini National Treasures Victor Wembanyama Gold Rookie Patch Autograph /10", title); // Team went first
        Assert.Equal(80, title.Length);
        c.Memorabilia += "s";
        // One more character makes 81, so memorabilia is dropped next, leaving 57 characters.
        Assert.Equal("2023 Panini National Treasures Victor Wembanyama Gold /10", EbayTitleBuilder.Build(c, new EbayOptions()));
    }

    [Fact]
    public void ALastPartTooLongIsCutAtAWordOrAtEightyAndEmptyFallsBack()
    {
        var words = string.Join(" ", Enumerable.Repeat("abcdefghi", 10));   // 99 chars, spaces every 10th
        var o = new EbayOptions { TitleParts = new() { "Year", "Player" } };
        // "2020" is dropped first, then the 99-character name is cut at the last space within 80,
        // leaving eight words and 79 characters.
        Assert.Equal(string.Join(" ", Enumerable.Repeat("abcdefghi", 8)), EbayTitleBuilder.Build(new Card { Year = "2020", Player = words }, o));
        // A name with no space to cut at is cut at exactly 80.
        Assert.Equal(new string('x', 80), EbayTitleBuilder.Build(new Card { Player = new string('x', 90), Year = "2020" }, o));
        Assert.Equal("#5", EbayTitleBuilder.Build(new Card { CardNumber = "5" }, new EbayOptions()));   // not a chosen part: display title
        Assert.Equal("Trading Card", EbayTitleBuilder.Build(new Card(), o));
    }
}
