/*
 * Tests ListingHealth.Check, which returns the problems that stop or merely flag a listing, and
 * CanList, which allows listing unless a Block-level issue is present. A known-good card is varied
 * one field at a time to reach each issue.
 */
using CardScanSeller.Services;

namespace CardScanSeller.Tests;

public class ListingHealthTests
{
    /// <summary>
    /// The front image's file path does not exist, so the public URL alone satisfies the
    /// front-image check.
    /// </summary>
    static Card Ready() => new()
    {
        Category = "Baseball", Player = "Mike Trout", Price = 10m, Quantity = 1,
        Images = { new CardImage { Side = CardSide.Front, FilePath = "/nowhere/f.jpg", PublicUrl = "https://h/f.jpg" } }
    };

    [Fact]
    public void ReadyCardHasNoIssuesAndBlankCardHasEveryBlock()
    {
        Assert.Empty(ListingHealth.Check(Ready(), false));
        Assert.True(ListingHealth.CanList(Ready(), true));
        // A null card is reported as listable rather than rejected.
        Assert.True(ListingHealth.CanList(null, false));

        var blank = new Card { Quantity = 0, Images = { new CardImage { Side = CardSide.Back, PublicUrl = "https://h/b.jpg" } } };
        // The issues come back in a fixed order: front image, price, category, identity, quantity.
        // A back image with a URL does not count as a front.
        Assert.Equal(new[] { HealthCode.NoFrontImage, HealthCode.NoPrice, HealthCode.NoCategory, HealthCode.NoIdentity, HealthCode.NoQuantity },
            ListingHealth.Check(blank, false).Select(i => i.Code));
        Assert.All(ListingHealth.Check(blank, false), i => Assert.Equal(HealthSeverity.Block, i.Severity));
        Assert.False(ListingHealth.CanList(blank, false));
    }

    [Fact]
    public void FrontNeedsAnExistingFileOrAPublicUrlAndASetNameIsEnoughIdentity()
    {
        var c = Ready();
        c.Images[0].PublicUrl = null;
        Assert.Contains(ListingHealth.Check(c, false), i => i.Code == HealthCode.NoFrontImage);

        // GetTempFileName creates the file, so the front passes on an existing file even with no
        // public URL.
        var file = Path.GetTempFileName();
        c.Images[0].FilePath = file;
        c.Player = "";
        c.SetName = "Topps Chrome";
        Assert.Empty(ListingHealth.Check(c, false));
        File.Delete(file);
    }

    [Theory]
    [InlineData(3, false)]
    [InlineData(30, false)]
    [InlineData(2.99, true)]
    [InlineData(30.01, true)]
    public void PriceOutsideTheCompBoundsOnlyWarns(double price, bool warns)
    {
        var c = Ready();
        // With a comp median of 10, prices of 3 and 30 pass while 2.99 and 30.01 warn. The warning
        // carries the median, "10", as its text, and CanList still returns true because the issue
        // is only Warn.
        c.Price = (decimal)price;
        c.AiValueMed = 10m;
        var issues = ListingHealth.Check(c, false);
        Assert.Equal(warns ? new[] { new HealthIssue(HealthSeverity.Warn, HealthCode.PriceVsComps, "10") } : Array.Empty<HealthIssue>(), issues);
        Assert.True(ListingHealth.CanList(c, false));
    }
}
