/*
 * Checks how the {BLOCKS} tag is filled. Disabled blocks and blocks with blank HTML are skipped,
 * and each kept block becomes a section title div followed by its HTML. For the website the blocks
 * appear only in preview mode: the eBay list is used unless a website list is set, which then
 * replaces it.
 */
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.Tests;

public class DescriptionBlockTests
{
    [Fact]
    public void DefaultBlocksFillTheBlocksTagForEbayAndForTheWebsitePreview()
    {
        var opt = new EbayOptions { DescriptionBlocks = DescriptionBlock.Defaults() };
        // The asserts below on Shipping and on Returns and Claims depend on these two edits: one
        // block is switched off and the other gets HTML of only whitespace.
        opt.DescriptionBlocks[1].Enabled = false;
        opt.DescriptionBlocks[2].Html = " ";
        var b = new EbayDescriptionBuilder("[{BLOCKS}]", opt);
        var card = new Card();

        var ebay = b.Build(card);
        Assert.Contains("<div class=\"cs-section\">Payment</div>", ebay);
        Assert.Contains("HARBOR CARD CO", ebay);
        Assert.DoesNotContain(">Shipping</div>", ebay);
        Assert.DoesNotContain(">Returns and Claims</div>", ebay);
        Assert.True(ebay.IndexOf(">Payment<") < ebay.IndexOf(">About Us<"));

        Assert.Equal("[]", b.Build(card, forWebsite: true));
        Assert.Equal(ebay, b.Build(card, forWebsite: true, previewBlocks: true));
        opt.WebsiteDescriptionBlocks = new() { new DescriptionBlock { Title = "Web", Html = "<p>w</p>" } };
        Assert.Equal("[<div class=\"cs-section\">Web</div>\n<p>w</p>\n]", b.Build(card, forWebsite: true, previewBlocks: true));

        // Defaults are fresh each call, so the edits above did not leak into them.
        Assert.True(DescriptionBlock.Defaults().All(d => d.Enabled && d.Html.Length > 100));
    }
}
