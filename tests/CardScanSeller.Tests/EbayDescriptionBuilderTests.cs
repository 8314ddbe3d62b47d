/*
 * Tests EbayDescriptionBuilder, which fills a template's {TAG} placeholders from a Card and
 * EbayOptions. Text values are HTML-encoded and empty fields drop their detail rows. Description
 * blocks and seller links depend on the website and preview flags. One grader gets a sub-grade
 * panel, and image tags take the public URL or, when embedding is asked for, a base64 data URI of
 * the local file. The Build helper passes the flags in the order embed, website, preview.
 */
using System.Text.RegularExpressions;
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.Tests;

public class EbayDescriptionBuilderTests
{
    static string Build(string template, Card c, EbayOptions? o = null, bool embed = false, bool web = false, bool preview = false) =>
        new EbayDescriptionBuilder(template, o ?? new EbayOptions()).Build(c, embed, web, preview);

    [Fact]
    public void ShippedTemplateGetsEveryTagFilledAndTextEncoded()
    {
        // The shipped template is read from the test output folder, so every tag it uses must be
        // filled; the regex catches any {UPPERCASE} tag left behind.
        var template = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "ebay-template.html"));
        var c = new Card { Year = "1989", SetName = "Upper Deck", Player = "Ken <Jr> & Co", CardNumber = "1", Grader = "PSA", Grade = "10",
            CertNumber = "123", PrintRun = "99", Sku = "S&1", Notes = "n<", Rookie = true, Category = "" };
        var html = Build(template, c, new EbayOptions { StoreName = "A&B", EbayUsername = "me", DescriptionBlocks = DescriptionBlock.Defaults() });

        Assert.DoesNotMatch(new Regex(@"\{[A-Z]+\}"), html);
        Assert.Contains("<h1>1989 Upper Deck Ken &lt;Jr&gt; &amp; Co #1</h1>", html);
        Assert.Contains("<b>Player / Desc.:</b></td><td>Ken &lt;Jr&gt; &amp; Co</td>", html);
        Assert.Contains("<b>PSA Cert:</b></td><td>123</td>", html);
        // The print run is shown with a leading slash.
        Assert.Contains("<b>Print Run:</b></td><td>/99</td>", html);
        Assert.Contains("<b>Rookie:</b></td><td>Yes</td>", html);
        // An empty Category removes its whole row.
        Assert.DoesNotContain("Category:", html);
        Assert.Contains("<td>S&amp;1</td>", html);
        Assert.Contains("A&amp;B", html);
        Assert.Contains("Payment Policy", html);
        // There is no grade panel because PSA is not the grader that gets one.
        Assert.DoesNotContain("FINAL GRADE", html);
    }

    [Fact]
    public void BlocksAndLinksFollowTheModeAndTheBlockLists()
    {
        var o = new EbayOptions
        {
            UseSandbox = false, EbayUsername = "seller 1",
            DescriptionBlocks =
            {
                new DescriptionBlock { Title = "Pay & Ship", Html = "<p>x</p>" },
                new DescriptionBlock { Title = "Off", Html = "<p>off</p>", Enabled = false },
                new DescriptionBlock { Title = "Blank", Html = " " }
            },
            WebsiteDescriptionBlocks = { new DescriptionBlock { Html = "<i>web</i>" } }
        };
        const string t = "{BLOCKS}|{LINKS}";
        // Block titles are encoded too, so "&" becomes "&amp;", and the disabled and blank blocks
        // are left out. The username goes into the profile, search and feedback URLs with its
        // space encoded as "+", on the live host because UseSandbox is false.
        Assert.Equal("<div class=\"cs-section\">Pay &amp; Ship</div>\n<p>x</p>\n|<div class=\"cs-links\">"
            + "<a href=\"https://www.ebay.com/usr/seller+1\">About Me</a><a href=\"https://www.ebay.com/sch/m.html?_ssn=seller+1\">Other Listings</a>"
            + "<a href=\"https://www.ebay.com/fdbk/feedback_profile/seller+1\">Feedback</a></div>", Build(t, new Card(), o));
        // Website mode without preview renders neither blocks nor links.
        Assert.Equal("|", Build(t, new Card(), o, web: true));
        // In preview the website list replaces the eBay blocks, and the links stay empty.
        Assert.Equal("<i>web</i>\n|", Build(t, new Card(), o, web: true, preview: true));
        o.WebsiteDescriptionBlocks.Clear();
        o.UseSandbox = true;
        // With the website list empty, preview falls back to the eBay blocks.
        Assert.StartsWith("<div class=\"cs-section\">Pay &amp; Ship", Build(t, new Card(), o, web: true, preview: true));
        Assert.Contains("https://sandbox.ebay.com/usr/", Build(t, new Card(), o));
        o.EbayUsername = " ";
        // A blank username gives no links at all.
        Assert.EndsWith("|", Build(t, new Card(), o));
    }

    [Fact]
    public void TelleroPanelAndSubGradeText()
    {
        var c = new Card { Grader = "tellero", Grade = "9.5", CenteringGrade = "9", EdgesGrade = " 8.5 ", SubGrades = "old" };
        // Each sub-grade box prints the raw value, spaces included, and FINAL GRADE holds the
        // grade.
        Assert.Equal("<div class=\"cs-section\">TELLERO Grading</div><div class=\"cs-grade\">"
            + "<div class=\"cs-gbox\"><span>CENTERING</span><b>9</b></div><div class=\"cs-gbox\"><span>EDGES</span><b> 8.5 </b></div>"
            + "<div class=\"cs-gfinal\"><span>FINAL GRADE</span><div class=\"cs-gnum\">9.5</div></div></div>", Build("{GRADESECTION}", c));
        // SubGradeText trims each value and joins the non-empty sub-grades with " · ".
        Assert.Equal("Centering 9 · Edges 8.5", EbayDescriptionBuilder.SubGradeText(c));

        c.Grade = ""; c.CenteringGrade = ""; c.EdgesGrade = "";
        Assert.Equal("", Build("{GRADESECTION}", c));        // TELLERO with nothing to show
        // With every sub-grade empty, the stored SubGrades text is used as it is.
        Assert.Equal("old", EbayDescriptionBuilder.SubGradeText(c));
        // Other graders get no panel; their sub-grades appear as a text row in {DETAILS}.
        Assert.Equal("", Build("{GRADESECTION}", new Card { Grader = "PSA", Grade = "10", CornersGrade = "9" }));
        Assert.Contains("<b>Sub-grades:</b></td><td>Corners 9</td>", Build("{DETAILS}", new Card { Grader = "PSA", CornersGrade = "9" }));
    }

    [Fact]
    public void ImagesUseThePublicUrlElseEmbedTheLocalFileWhenAsked()
    {
        var png = Path.Combine(TestData.Root, "front.png");
        File.WriteAllBytes(png, new byte[] { 1, 2, 3 });
        var c = new Card { Images =
        {
            new CardImage { Side = CardSide.Front, FilePath = png },
            new CardImage { Side = CardSide.Front, PublicUrl = "https://h/second.jpg" },
            new CardImage { Side = CardSide.Extra, PublicUrl = "https://h/extra.jpg" }
        } };
        // The first front image is used even though a later one has a public URL. With no
        // PublicUrl and embed on, its bytes 1,2,3 become "AQID", typed as PNG. There is no back
        // image, so {IMGBACK} is empty, and the Extra image fills neither tag.
        Assert.Equal("data:image/png;base64,AQID|", Build("{IMGFRONT}|{IMGBACK}", c, embed: true));
        // Without embed, an image that exists only locally renders nothing.
        Assert.Equal("|", Build("{IMGFRONT}|{IMGBACK}", c));
        c.Images[0].PublicUrl = "https://h/front.png";
        // Once a public URL is set, it is used even when embedding is asked for.
        Assert.Equal("https://h/front.png|", Build("{IMGFRONT}|{IMGBACK}", c, embed: true));
    }
}
