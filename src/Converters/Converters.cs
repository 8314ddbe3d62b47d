/*
 * WPF value converters that turn cards, card images, status enums and plain strings into what the
 * views show: chip lists, brushes, localized text, thumbnails and Visibility values.
 * CardStatusChipsConverter does the most work: it reads one Card and builds an ordered list of
 * StatusChip objects from shared static brushes and the small factories Solid, Faint, GradeChip
 * and Channel. ListingKey and ListingBrush map a listing status to a label key and a color for
 * those chips. All user-facing text is looked up through Loc.Instance at conversion time.
 * ListingStatusInfo holds the text and color rules shared by the two listing-status converters.
 * Every ConvertBack throws NotSupportedException except MoneyBoxConverter's, which parses typed
 * money back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CardScanSeller.Localization;
using CardScanSeller.Models;

namespace CardScanSeller.Converters;

/// <summary>
/// Convert adds chips in a fixed order: app status (only when not redundant), one grade-area chip,
/// the two channel chips, the AI chip, the cert chip, the no-price warning, then the
/// RC/AUTO/MEM/SER flags.
/// </summary>
public class CardStatusChipsConverter : IValueConverter
{
    /// <summary>
    /// These brushes are created once and referenced by every chip this converter makes, so
    /// changing one would recolor every chip already built with it.
    /// </summary>
    private static readonly SolidColorBrush Grey = B(0x9E, 0x9E, 0x9E);
    private static readonly SolidColorBrush Blue = B(0x19, 0x76, 0xD2);
    private static readonly SolidColorBrush EbayBlue = B(0x2E, 0x7D, 0xD1);
    private static readonly SolidColorBrush Green = B(0x2E, 0x7D, 0x32);
    private static readonly SolidColorBrush Teal = B(0x00, 0x89, 0x7B);
    private static readonly SolidColorBrush Orange = B(0xFB, 0x8C, 0x00);
    private static readonly SolidColorBrush Purple = B(0x7E, 0x57, 0xC2);
    private static readonly SolidColorBrush Red = B(0xD3, 0x2F, 0x2F);
    private static readonly SolidColorBrush Dark = B(0x60, 0x7D, 0x8B);
    private static readonly SolidColorBrush Brown = B(0x8D, 0x6E, 0x63);
    private static readonly SolidColorBrush Indigo = B(0x5C, 0x6B, 0xC0);
    private static readonly SolidColorBrush Slate = B(0x45, 0x5A, 0x64);
    private static readonly SolidColorBrush Warn = B(0xEF, 0x6C, 0x00);
    private static readonly SolidColorBrush Steel = B(0x54, 0x67, 0x7A);
    private static readonly SolidColorBrush FaintText = B(0x8A, 0x93, 0xA0);
    private static readonly SolidColorBrush FaintBorder = B(0xCB, 0xD3, 0xDC);
    private static readonly SolidColorBrush Ink = B(0x1A, 0x1A, 0x1A);
    /// <summary>
    /// The G-prefixed brushes form the grade color scale and are used only by GradeChip.
    /// </summary>
    private static readonly SolidColorBrush GGold = B(0xD4, 0xAF, 0x37);
    private static readonly SolidColorBrush GEmerald = B(0x34, 0xD3, 0x99);
    private static readonly SolidColorBrush GBlue = B(0x60, 0xA5, 0xFA);
    private static readonly SolidColorBrush GIndigo = B(0x81, 0x8C, 0xF8);
    private static readonly SolidColorBrush GCyan = B(0x06, 0xB6, 0xD4);
    private static readonly SolidColorBrush GAmber = B(0xF5, 0x9E, 0x0B);
    private static readonly SolidColorBrush GOrange = B(0xFB, 0x92, 0x3C);
    private static readonly SolidColorBrush GRed = B(0xEF, 0x44, 0x44);
    /// <summary>
    /// Background used only for grades of 10 and above.
    /// </summary>
    private static readonly Brush GHolo = MakeHolo();
    /// <summary>
    /// A ShadowDepth of 0 centers the shadow under the chip, so it shows as a gold glow rather than
    /// an offset shadow; only the top grade gets it.
    /// </summary>
    private static readonly Effect HoloGlow = new DropShadowEffect
    {
        Color = GGold.Color,
        BlurRadius = 10,
        ShadowDepth = 0,
        Opacity = 0.75
    };
    /// <summary>
    /// The comma-separated list is a fallback chain, and WPF uses the first family that is
    /// installed; grade and cert chips use it so their digits line up.
    /// </summary>
    private static readonly FontFamily MonoNum = new FontFamily("JetBrains Mono, Consolas, Courier New");

    private static SolidColorBrush B(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// The first and last stops share one color, so the ends of the band match, and the EndPoint of
    /// (1, 0.4) tilts the gradient. Freezing makes the brush read-only, so every grade-10 chip can
    /// share it.
    /// </summary>
    private static Brush MakeHolo()
    {
        var b = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 0.4)
        };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xF6, 0xC9, 0x45), 0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0x8F, 0xB1), 0.2));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xC7, 0x9B, 0xFF), 0.4));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x6F, 0xE3, 0xF5), 0.6));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x84, 0xF0, 0xA6), 0.8));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xF6, 0xC9, 0x45), 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Takes the first number in the text, e.g. "PSA 9.5" gives 9.5 and "10/10" gives 10, while
    /// text with no digits gives null. The regex only accepts a dot as the decimal mark, so "9,5"
    /// reads as 9. Parsing uses the invariant culture, so the dot is read the same way in every
    /// locale.
    /// </summary>
    private static double? ParseGrade(string g)
    {
        if (string.IsNullOrWhiteSpace(g)) return null;
        var m = System.Text.RegularExpressions.Regex.Match(g, @"\d+(\.\d+)?");
        return m.Success && double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// The switch arms are tested from the top, so each threshold is a lower bound: 9.7 lands on
    /// gold, 8.5 on blue, and 3 on red. A grade that ParseGrade cannot read is null, which skips
    /// every numeric arm and the red arm and ends on Slate.
    /// </summary>
    private static StatusChip GradeChip(string text, string grade, string tip)
    {
        var g = ParseGrade(grade);
        (Brush Bg, Brush Fg, Effect Fx) look = g switch
        {
            >= 10 => (GHolo, Ink, HoloGlow),
            >= 9.5 => (GGold, Ink, null),
            >= 9 => (GEmerald, Ink, null),
            >= 8 => (GBlue, Brushes.White, null),
            >= 7 => (GIndigo, Brushes.White, null),
            >= 6 => (GCyan, Ink, null),
            >= 5 => (GAmber, Ink, null),
            >= 4 => (GOrange, Ink, null),
            _ when g != null => (GRed, Brushes.White, null),
            _ => (Slate, Brushes.White, null)
        };
        return new StatusChip { Text = text, Background = look.Bg, Foreground = look.Fg, ToolTip = tip, Effect = look.Fx, Font = MonoNum };
    }

    private static StatusChip Solid(string text, Brush bg, string tip = null)
        => new()
        {
            Text = text,
            Background = bg,
            Foreground = Brushes.White,
            ToolTip = tip
        };

    /// <summary>
    /// An outlined, transparent chip used for states that are absent or not done yet.
    /// </summary>
    private static StatusChip Faint(string text, string tip = null)
        => new()
        {
            Text = text,
            Background = Brushes.Transparent,
            Foreground = FaintText,
            BorderBrush = FaintBorder,
            BorderThickness = new Thickness(0.8),
            ToolTip = tip
        };

    /// <summary>
    /// A NotListed status gives a faint chip with only the brand name. Any other status gives a
    /// solid chip reading the brand plus the localized status, e.g. Auction shows in purple and
    /// Published shows in liveColor.
    /// </summary>
    private static StatusChip Channel(string brand, ListingStatus s, Brush liveColor, Func<string, string> L)
        => s == ListingStatus.NotListed
            ? Faint(brand, $"{brand}: {L("Chip_NotListed")}")
            : Solid($"{brand} {L(ListingKey(s))}", ListingBrush(s, liveColor), $"{brand}: {L(ListingKey(s))}");

    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Each call reads the current value from Loc.Instance, so labels use whatever language is
        // active when the binding converts.
        string L(string k) => Loc.Instance[k];
        var chips = new System.Collections.Generic.List<StatusChip>();
        // A value that is not a Card, including null, gets an empty list, so a bound items view
        // simply shows no chips.
        if (value is not Card card) return chips;

        // A card without a Listing counts as NotListed on both channels.
        var appStatus = card.Listing?.Status ?? ListingStatus.NotListed;
        var webStatus = card.Listing?.WebsiteStatus ?? ListingStatus.NotListed;

        // The App chip only shows when it says something that the eBay/TELLERO
        // chips don't already say.
        var (label, color) = card.Status switch
        {
            CardStatus.ReadyToList => ("Chip_Ready", Blue),
            CardStatus.Listed => ("Chip_Listed", Green),
            CardStatus.Sold => ("Chip_Sold", Orange),
            CardStatus.Archived => ("Chip_Archived", Dark),
            _ => ("Chip_Draft", Grey)
        };
        // The website counts as live whenever the app listing is live, even if WebsiteStatus
        // itself says otherwise; sold and shipped statuses are grouped the same way.
        var ebayLive = appStatus == ListingStatus.Published || appStatus == ListingStatus.Auction;
        var webLive = ebayLive || webStatus == ListingStatus.Published;
        var gone = appStatus is ListingStatus.Sold or ListingStatus.Shipped;
        var soldEnough = gone || webStatus is ListingStatus.Sold or ListingStatus.Shipped;

        // Example: a Listed card whose website status is Published hides the app chip, but a
        // Listed card with neither channel live keeps it. A Sold card with either channel at Sold
        // or Shipped also hides it. Draft, ReadyToList and Archived cards always get the app chip.
        bool redundant = (card.Status == CardStatus.Listed && webLive)
                      || (card.Status == CardStatus.Sold && soldEnough);
        if (!redundant)
            chips.Add(Solid(L(label), color, $"App: {L(label)}"));

        // Grade chip = TELLERO only. Other graders get their own chip.
        bool isTellero = card.Grade.Length > 0 && string.Equals(card.Grader, "TELLERO", StringComparison.OrdinalIgnoreCase);
        bool otherGrader = card.Grade.Length > 0 && !string.IsNullOrWhiteSpace(card.Grader) && !isTellero;
        if (isTellero)
            chips.Add(GradeChip($"TELLERO {card.Grade}", card.Grade, $"{L("Chip_TelleroHand")}: {card.Grade}"));
        else if (otherGrader)
            chips.Add(new StatusChip
            {
                Text = $"{card.Grader} {card.Grade}", Background = Steel, Foreground = Brushes.White, Font = MonoNum,
                ToolTip = $"{L("Chip_SlabGrade")}: {card.Grader} {card.Grade}"
            });
        // AI-suggested TELLERO grade (ungraded).
        else if (!string.IsNullOrWhiteSpace(card.TelleroAiGrade))
            chips.Add(new StatusChip
            {
                Text = $"TELLERO · AI {card.TelleroAiGrade}", Background = Purple, Foreground = Brushes.White, Font = MonoNum,
                ToolTip = $"{L("Chip_TelleroAi")}: {card.TelleroAiGrade}"
            });
        // Submitted to grading (waiting on the slabbed cert).
        else if (card.SubmittedToGradeUtc.HasValue)
            chips.Add(Solid(L("Chip_Submitted"), Blue,
                $"{L("Chip_Submitted")} · {card.SubmittedToGradeUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}"));
        else if (!string.IsNullOrWhiteSpace(card.CertNumber))
            chips.Add(Solid(L("Chip_TelleroSubmitted"), Blue, L("Chip_TelleroSubmitted")));
        else
            chips.Add(Faint(L("Chip_Grade"), L("Chip_NotGradedTellero")));

        // Both channel chips are added for every card, even when NotListed, in which case they
        // show as faint placeholders.
        chips.Add(Channel("eBay", appStatus, EbayBlue, L));
        chips.Add(Channel("TELLERO", webStatus, Teal, L));

        chips.Add(card.AiDocumented ? Solid("AI ✓", Purple, $"AI: {L("Chip_AiFilled")}") : Faint("AI", $"AI: {L("Chip_NotFilled")}"));

        // Styled like Faint but with the monospaced font; it is built inline because Faint cannot
        // set a font.
        if (!string.IsNullOrWhiteSpace(card.CertNumber))
            chips.Add(new StatusChip
            {
                Text = $"{L("Chip_Cert")} #{card.CertNumber}", Background = Brushes.Transparent,
                Foreground = FaintText, BorderBrush = FaintBorder, BorderThickness = new Thickness(0.8),
                Font = MonoNum, ToolTip = $"{L("Chip_Cert")} {card.CertNumber}"
            });
        // A zero or negative price is flagged only for cards that are ready to list or already
        // listed.
        if (card.Price <= 0 && (card.Status == CardStatus.ReadyToList || card.Status == CardStatus.Listed))
            chips.Add(new StatusChip { Text = L("Chip_NoPrice"), Background = Warn, Foreground = Brushes.White, ToolTip = L("Chip_NoPrice") });

        // Flag chips have no tooltip and are added in this fixed order.
        if (card.Rookie) chips.Add(Solid("RC", Blue));
        if (card.HandSigned) chips.Add(Solid("AUTO", Green));
        if (!string.IsNullOrWhiteSpace(card.Memorabilia)) chips.Add(Solid("MEM", Brown));
        if (!string.IsNullOrWhiteSpace(card.SerialNumber)) chips.Add(Solid("SER", Indigo));
        return chips;
    }

    /// <summary>
    /// Ended, Removed, Paused and OutOfStock share one label. Channel never passes NotListed here,
    /// so the default arm only matters for values not named above.
    /// </summary>
    private static string ListingKey(ListingStatus s) => s switch
    {
        ListingStatus.DraftCreated => "Chip_Draft",
        ListingStatus.Published => "Chip_Listed",
        ListingStatus.Sold => "Chip_Sold",
        ListingStatus.Shipped => "Chip_Shipped",
        ListingStatus.Auction => "Chip_Auction",
        ListingStatus.Error => "Chip_Error",
        ListingStatus.Ended or ListingStatus.Removed or ListingStatus.Paused or ListingStatus.OutOfStock => "Chip_Ended",
        _ => "Chip_NotListed"
    };

    /// <summary>
    /// Mirrors ListingKey arm for arm, so a new ListingStatus needs a case in both switches to get
    /// a matching label and color.
    /// </summary>
    private static Brush ListingBrush(ListingStatus s, Brush liveColor) => s switch
    {
        ListingStatus.DraftCreated => Grey,
        ListingStatus.Published => liveColor,
        ListingStatus.Sold => Orange,
        ListingStatus.Shipped => Teal,
        ListingStatus.Auction => Purple,
        ListingStatus.Error => Red,
        ListingStatus.Ended or ListingStatus.Removed or ListingStatus.Paused or ListingStatus.OutOfStock => Dark,
        _ => Grey
    };

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Any ListingStatus other than NotListed shows the element, while null or a value of another type
/// collapses it.
/// </summary>
public class ListingStatusToVisConverter : IValueConverter
{
    // eBay/TELLERO chips only earn their place when they say something.
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is ListingStatus s && s != ListingStatus.NotListed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Prefers the local file when its path exists on disk, then the public URL, and returns null when
/// neither is usable.
/// </summary>
public class CardImageThumbConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not CardImage img)
            return null;

        string source = !string.IsNullOrEmpty(img.FilePath) && File.Exists(img.FilePath)
            ? img.FilePath
            : !string.IsNullOrWhiteSpace(img.PublicUrl) ? img.PublicUrl : null;
        if (source == null)
            return null;

        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards. IgnoreImageCache skips WPF's URI-keyed cache, so a file replaced at the
            // same path is read again.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            // Decoding at 90 pixels wide keeps thumbnails small in memory; the height scales to
            // keep the aspect ratio.
            bmp.DecodePixelWidth = 90;
            // A relative file path is not a valid absolute Uri and throws here, which the catch
            // turns into null.
            bmp.UriSource = new Uri(source);
            bmp.EndInit();
            // Freezing makes the bitmap usable from any thread and lets the binding share it
            // without change tracking; a web URL is still downloading after EndInit and can't be
            // frozen until it is done, so that one is shown unfrozen.
            if (!bmp.IsDownloading) bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// A blank title, or a value that is not a Card, shows the localized untitled-draft label.
/// </summary>
public class CardTitleConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var name = (value as Card)?.DisplayTitle;
        return string.IsNullOrWhiteSpace(name) ? Loc.Instance["Lbl_UntitledDraft"] : name;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Convert writes at most two decimals with a dot and no grouping, e.g. 12.5m gives "12.5", 3.456m
/// gives "3.46" and 10m gives "10". Any value that is not a decimal, including null, gives empty
/// text.
/// </summary>
public class MoneyBoxConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// An empty box bound to a decimal? gives null; any other typed text, including what an
    /// unreadable entry returns, is left to MoneyParse.Parse.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => t == typeof(decimal?) && string.IsNullOrWhiteSpace(value as string)
            ? null
            : CardScanSeller.Services.MoneyParse.Parse(value as string);
}

/// <summary>
/// A new brush is created on every call, and an unknown value gets the same grey as Draft.
/// </summary>
public class StatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var color = value switch
        {
            CardStatus.Draft => Color.FromRgb(0x9E, 0x9E, 0x9E),
            CardStatus.ReadyToList => Color.FromRgb(0x21, 0x96, 0xF3),
            CardStatus.Listed => Color.FromRgb(0x4C, 0xAF, 0x50),
            CardStatus.Sold => Color.FromRgb(0xD2, 0x69, 0x1E),
            CardStatus.Archived => Color.FromRgb(0xBD, 0xBD, 0xBD),
            _ => Color.FromRgb(0x9E, 0x9E, 0x9E)
        };
        return new SolidColorBrush(color);
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Values that are not a CardStatus fall back to ToString, and null gives an empty string.
/// </summary>
public class StatusToTextConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is CardStatus s
            ? (s switch
            {
                CardStatus.Draft => L("St_Draft"),
                CardStatus.ReadyToList => L("St_Ready"),
                CardStatus.Listed => L("St_Listed"),
                CardStatus.Sold => L("St_SoldStatus"),
                CardStatus.Archived => L("St_Archived"),
                _ => value?.ToString() ?? ""
            })
            : (value?.ToString() ?? "");
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    private static string L(string k) => Loc.Instance[k];
}

/// <summary>
/// Text labels Published as for-sale and falls back to the enum name for unnamed values.
/// </summary>
public static class ListingStatusInfo
{
    private static string L(string k) => Loc.Instance[k];
    public static string Text(ListingStatus s) => s switch
    {
        ListingStatus.NotListed => L("St_NotListed"),
        ListingStatus.DraftCreated => L("St_Draft"),
        ListingStatus.Published => L("Lst_ForSale"),
        ListingStatus.Auction => L("Lst_Auction"),
        ListingStatus.Sold => L("St_SoldStatus"),
        ListingStatus.Shipped => L("St_Shipped"),
        ListingStatus.OutOfStock => L("Lst_OutOfStock"),
        ListingStatus.Paused => L("Lst_Paused"),
        ListingStatus.Ended => L("St_Ended"),
        ListingStatus.Removed => L("St_Removed"),
        ListingStatus.Error => L("Lst_Error"),
        _ => s.ToString()
    };

    /// <summary>
    /// Each call parses a hex string into a Color. NotListed, DraftCreated and Ended have no arm of
    /// their own and share the light-grey default.
    /// </summary>
    public static Color Color(ListingStatus s) => s switch
    {
        ListingStatus.Published => (Color)ColorConverter.ConvertFromString("#4CAF50"),
        ListingStatus.Auction => (Color)ColorConverter.ConvertFromString("#7E57C2"),
        ListingStatus.Sold => (Color)ColorConverter.ConvertFromString("#D2691E"),
        ListingStatus.Shipped => (Color)ColorConverter.ConvertFromString("#00897B"),
        ListingStatus.OutOfStock => (Color)ColorConverter.ConvertFromString("#9E9E9E"),
        ListingStatus.Paused => (Color)ColorConverter.ConvertFromString("#FB8C00"),
        ListingStatus.Error => (Color)ColorConverter.ConvertFromString("#D32F2F"),
        ListingStatus.Removed => (Color)ColorConverter.ConvertFromString("#757575"),
        _ => (Color)ColorConverter.ConvertFromString("#BDBDBD")
    };
}

public class ListingStatusToTextConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is ListingStatus s ? ListingStatusInfo.Text(s) : "";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public class ListingStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// A value that is not a ListingStatus is painted Gray.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => new SolidColorBrush(value is ListingStatus s ? ListingStatusInfo.Color(s) : System.Windows.Media.Colors.Gray);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Compares the ToString of the value and of the parameter, ignoring case, so an enum value Listed
/// with the parameter "listed" is Visible; a null value with no parameter also counts as equal.
/// </summary>
public class StringEqualsVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => string.Equals(value?.ToString(), p?.ToString(), StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Uses the same comparison as StringEqualsVisibilityConverter. The active item takes AccentBrush
/// from the application resources and falls back to a fixed blue when there is no Application or
/// the resource is missing or not a Brush.
/// </summary>
public class NavActiveBrushConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        bool active = string.Equals(value?.ToString(), p?.ToString(), StringComparison.OrdinalIgnoreCase);
        if (!active) return System.Windows.Media.Brushes.Transparent;
        return System.Windows.Application.Current?.TryFindResource("AccentBrush") as Brush
              ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x88, 0xE5));
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // An empty string counts as absent, but a whitespace-only string counts as present.
        bool has = value is string s ? !string.IsNullOrEmpty(s) : value != null;
        // Only the exact, case-sensitive parameter "invert" flips the result.
        if (p as string == "invert") has = !has;
        return has ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
