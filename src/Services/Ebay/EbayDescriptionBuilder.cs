/*
 * Turns a Card and an HTML template into a listing description by literal string replacement of
 * brace-delimited merge tags. Build first assembles table rows from the card's non-blank fields
 * and resolves the front and back image sources. It then runs a fixed chain of Replace calls,
 * calling the helpers for the profile links, the grade panel and the description blocks. Its flags
 * choose between marketplace and website output and decide whether local images are inlined as
 * data URIs. A tag missing from the template is simply not filled.
 */
using System.IO;
using System.Net;
using System.Text;
using CardScanSeller.Models;

namespace CardScanSeller.Services.Ebay;

/// <summary>
/// Builds the eBay listing description by filling the merge tags of an HTML template
/// (<c>{TITLE}</c>, <c>{DETAILS}</c>, <c>{BLOCKS}</c>, <c>{CREDIT}</c> …) from a card.
/// </summary>
public class EbayDescriptionBuilder
{
    /// <summary>
    /// Template text holding the merge tags. It is never modified, so one builder can produce many
    /// descriptions.
    /// </summary>
    private readonly string _template;
    /// <summary>
    /// Supplies the store name, the seller username, the sandbox flag and the block lists. It is
    /// read on each Build, so changes made to these options show up in the next call.
    /// </summary>
    private readonly EbayOptions _opt;

    public EbayDescriptionBuilder(string template, EbayOptions options)
    {
        _template = template;
        _opt = options;
    }

    /// <summary>
    /// embedLocalImages lets ImgSrc inline files that have no PublicUrl. forWebsite drops the
    /// profile links and, unless previewBlocks is also true, drops the description blocks as well.
    /// </summary>
    public string Build(Card card, bool embedLocalImages = false, bool forWebsite = false, bool previewBlocks = false)
    {
        // Rows are written in this fixed order, and AddRow drops any row whose value is blank. A
        // card with only Year and Set filled in therefore gives two rows.
        var details = new StringBuilder();
        AddRow(details, "Category", card.Category);
        AddRow(details, "Player / Desc.", card.Player);
        AddRow(details, "Team", card.Team);
        AddRow(details, "Year", card.Year);
        AddRow(details, "Set", card.SetName);
        AddRow(details, "Card Number", card.CardNumber);
        AddRow(details, "Manufacturer", card.Manufacturer);
        AddRow(details, "Parallel", card.Parallel);
        AddRow(details, "Variation", card.Variation);
        AddRow(details, "Insert", card.Insert);
        // The print run gets a leading slash, so PrintRun "99" becomes "/99". A blank print run
        // stays blank and its row is skipped.
        AddRow(details, "Print Run", string.IsNullOrWhiteSpace(card.PrintRun) ? "" : "/" + card.PrintRun);
        // The grader is prefixed to the grade, so Grader "PSA" with Grade "10" gives "PSA 10".
        // With no grader, Trim removes the leftover space and leaves "10".
        if (!string.IsNullOrWhiteSpace(card.Grade))
            AddRow(details, "Grade", (card.Grader + " " + card.Grade).Trim());
        AddRow(details, "Sub-grades", SubGradeText(card));
        // The label follows the grader: Grader "BGS" gives "BGS Cert", and no grader gives "Cert
        // Number". The row still needs a non-blank CertNumber to appear.
        AddRow(details, string.IsNullOrWhiteSpace(card.Grader) ? "Cert Number" : card.Grader + " Cert", card.CertNumber);
        AddRow(details, "Serial Number", card.SerialNumber);
        AddRow(details, "Memorabilia", card.Memorabilia);
        AddRow(details, "Special", card.Special);
        AddRow(details, "Dimensions", card.Size);
        AddRow(details, "Condition", card.Condition);
        // These flags add a row only when true. A false value produces no row rather than "No".
        if (card.Rookie) AddRow(details, "Rookie", "Yes");
        if (card.HandSigned) AddRow(details, "Hand Signed", "Yes");

        // Takes the first image found for each side. If a side has no image, ImgSrc returns an
        // empty string and that tag is replaced with nothing.
        var imgFront = ImgSrc(card.Images.FirstOrDefault(i => i.Side == CardSide.Front), embedLocalImages);
        var imgBack = ImgSrc(card.Images.FirstOrDefault(i => i.Side == CardSide.Back), embedLocalImages);
        // Text values pass through Enc, while the details, image sources, links, grade section and
        // blocks go in as already-built HTML. With forWebsite set, the blocks tag is filled from
        // the website list only when previewBlocks is also set, and left empty otherwise. Without
        // forWebsite, the shared list is used and previewBlocks has no effect.
        return _template
            .Replace("{COLOR}", "#d2691e")
            .Replace("{LINKS}", forWebsite ? "" : BuildLinks())
            .Replace("{STORENAME}", Enc(_opt.StoreName))
            .Replace("{TITLE}", Enc(card.DisplayTitle))
            .Replace("{SUBTITLE}", Enc(card.Subtitle))
            .Replace("{IMGFRONT}", imgFront).Replace("{IMGBACK}", imgBack)
            .Replace("{DETAILS}", details.ToString())
            .Replace("{SKU}", Enc(card.Sku))
            .Replace("{GRADESECTION}", BuildGradeSection(card))
            .Replace("{BLOCKS}", forWebsite ? previewBlocks ? BuildBlocks(forWebsite: true) : "" : BuildBlocks())
            .Replace("{NOTES}", Enc(card.Notes))
            .Replace("{CREDIT}", Credit);
    }

    /// <summary>Links to the seller's eBay profile, other listings and feedback; empty without a username.</summary>
    private string BuildLinks()
    {
        // A null or whitespace-only username yields no links at all.
        var user = (_opt.EbayUsername ?? "").Trim();
        if (user.Length == 0) return "";
        // The name is URL-encoded once and reused in the path or query of all three links.
        var u = WebUtility.UrlEncode(user);
        // The host follows the same UseSandbox flag that drives EbayOptions' API base URLs.
        var host = _opt.UseSandbox ? "sandbox.ebay.com" : "www.ebay.com";
        return "<div class=\"cs-links\">"
             + $"<a href=\"https://{host}/usr/{u}\">About Me</a>"
             + $"<a href=\"https://{host}/sch/m.html?_ssn={u}\">Other Listings</a>"
             + $"<a href=\"https://{host}/fdbk/feedback_profile/{u}\">Feedback</a></div>";
    }

    private static readonly string Credit = "Listing by TELLERO Card Listing Manager v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(2) ?? "1.0");

    /// <summary>
    /// Null becomes an empty string, so optional card fields can be passed in directly.
    /// </summary>
    private static string Enc(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    private static string BuildGradeSection(Card card)
    {
        // The panel appears only for grader TELLERO (any case) with a grade or at least one
        // sub-grade. Otherwise the tag becomes empty, and sub-grades still show in the details
        // row.
        var isTellero = string.Equals(card.Grader, "TELLERO", StringComparison.OrdinalIgnoreCase);
        // Any single non-blank sub-grade counts, even when there is no final grade.
        var hasSubs = !string.IsNullOrWhiteSpace(card.CenteringGrade) || !string.IsNullOrWhiteSpace(card.CornersGrade)
                      || !string.IsNullOrWhiteSpace(card.EdgesGrade) || !string.IsNullOrWhiteSpace(card.SurfaceGrade);
        if (isTellero && (!string.IsNullOrWhiteSpace(card.Grade) || hasSubs))
        {
            var sb = new StringBuilder();
            sb.Append("<div class=\"cs-section\">TELLERO Grading</div><div class=\"cs-grade\">");
            // An empty or whitespace value produces no cell, so the panel holds zero to four
            // sub-grade boxes plus the final grade. The labels are constants and are appended
            // without encoding.
            static void Cell(StringBuilder s, string label, string? v)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    s.Append("<div class=\"cs-gbox\"><span>").Append(label).Append("</span><b>").Append(Enc(v)).Append("</b></div>");
            }
            Cell(sb, "CENTERING", card.CenteringGrade);
            Cell(sb, "CORNERS", card.CornersGrade);
            Cell(sb, "EDGES", card.EdgesGrade);
            Cell(sb, "SURFACE", card.SurfaceGrade);
            // The final grade box goes after the sub-grade boxes, inside the same container.
            if (!string.IsNullOrWhiteSpace(card.Grade))
                sb.Append("<div class=\"cs-gfinal\"><span>FINAL GRADE</span><div class=\"cs-gnum\">")
                  .Append(Enc(card.Grade)).Append("</div></div>");
            sb.Append("</div>");
            return sb.ToString();
        }
        return "";
    }

    /// <summary>The custom description blocks (HTML). In website mode the website's own block list is
    /// used when it has any entries, otherwise the shared list.</summary>
    private string BuildBlocks(bool forWebsite = false)
    {
        // Website mode uses WebsiteDescriptionBlocks whenever that list is non-null and has at
        // least one entry, even if every entry is disabled. An empty website list falls back to
        // the shared list.
        var blocks = forWebsite
            ? (_opt.WebsiteDescriptionBlocks is { Count: > 0 } ? _opt.WebsiteDescriptionBlocks : _opt.DescriptionBlocks)
            : _opt.DescriptionBlocks;
        // A null or empty list gives an empty string, so the blocks tag simply disappears.
        if (blocks is null || blocks.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (var b in blocks)
        {
            // A disabled block or one with blank HTML is dropped entirely, title included.
            if (!b.Enabled || string.IsNullOrWhiteSpace(b.Html)) continue;
            if (!string.IsNullOrWhiteSpace(b.Title))
                sb.Append("<div class=\"cs-section\">").Append(Enc(b.Title)).Append("</div>\n");
            // Block HTML is inserted unencoded, unlike the title above it.
            sb.Append(b.Html).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sources are tried in order: the hosted PublicUrl first, then a base64 data URI of the local
    /// file, then an empty string. The data URI is used only when embedding is requested and the
    /// file exists.
    /// </summary>
    private static string ImgSrc(CardImage? img, bool embedLocal)
    {
        if (img is null) return "";
        if (!string.IsNullOrWhiteSpace(img.PublicUrl)) return img.PublicUrl;
        if (!embedLocal || string.IsNullOrWhiteSpace(img.FilePath) || !File.Exists(img.FilePath)) return "";
        try
        {
            // The type comes from the extension alone. Anything other than .png or .webp,
            // including .gif, is labelled image/jpeg.
            var contentType = Path.GetExtension(img.FilePath).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "image/jpeg"
            };
            // The whole file is read into memory. As a worked number, a 3 MB image adds about 4 MB
            // of base64 text to the description.
            return "data:" + contentType + ";base64," + Convert.ToBase64String(File.ReadAllBytes(img.FilePath));
        }
        catch { return ""; }
    }

    private static void AddRow(StringBuilder sb, string label, string value)
    {
        // A blank value skips the row. Both the label and the value are HTML-encoded.
        if (string.IsNullOrWhiteSpace(value)) return;
        sb.Append("<tr><td class=\"mypad\"><b>").Append(Enc(label)).Append(":</b></td><td>").Append(Enc(value)).Append("</td></tr>\n");
    }

    /// <summary>"Centering 9 · Corners 9 · Edges 8.5 · Surface 9" from the individual sub-grades;
    /// falls back to the stored sub-grades text when none are set.</summary>
    public static string SubGradeText(Card card)
    {
        var parts = new List<string>();
        // Each non-blank sub-grade is trimmed and labelled. For example, only Corners "9 " and
        // Edges "8.5" give "Corners 9 · Edges 8.5".
        void Add(string label, string? v) { if (!string.IsNullOrWhiteSpace(v)) parts.Add(label + " " + v.Trim()); }
        Add("Centering", card.CenteringGrade);
        Add("Corners", card.CornersGrade);
        Add("Edges", card.EdgesGrade);
        Add("Surface", card.SurfaceGrade);
        // The free-text SubGrades field is used only when all four individual sub-grades are
        // blank. A null SubGrades gives an empty string.
        return parts.Count > 0 ? string.Join(" · ", parts) : card.SubGrades ?? string.Empty;
    }
}
