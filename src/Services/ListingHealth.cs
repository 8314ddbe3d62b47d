using System.Globalization;
using CardScanSeller.Models;

namespace CardScanSeller.Services;

/// <summary>Pre-save "is this ready to list?" checks. No side effects, so it can be called on
/// every keystroke from the card detail panel without cost concerns.</summary>
public static class ListingHealth
{
    /// <summary>A price more than this many times the comp median is suspiciously high.</summary>
    public const decimal CompHighFactor = 3m;

    /// <summary>A price below this fraction of the comp median is suspiciously low.</summary>
    public const decimal CompLowFactor  = 0.3m;

    /// <summary>Returns every problem with <paramref name="card"/>. An empty list means the card
    /// looks ready to publish. <paramref name="website"/> is accepted for symmetry with
    /// <see cref="CanList"/> but does not change which checks run.</summary>
    public static List<HealthIssue> Check(Card? card, bool website)
    {
        var issues = new List<HealthIssue>();
        // A null card yields no issues, so CanList returns true for null.
        if (card is null) return issues;

        // Block: can't list without a visual.
        bool hasFront = card.Images.Any(i =>
            i.Side == CardSide.Front && (File.Exists(i.FilePath) || !string.IsNullOrWhiteSpace(i.PublicUrl)));
        // A front counts if its local file exists or it already has a public URL, so a deleted
        // local file still passes once uploaded.
        if (!hasFront) issues.Add(new HealthIssue(HealthSeverity.Block, HealthCode.NoFrontImage));

        // Block: nothing to sell at.
        if (card.Price <= 0m) issues.Add(new HealthIssue(HealthSeverity.Block, HealthCode.NoPrice));

        // Block: a listing needs a category.
        if (string.IsNullOrWhiteSpace(card.Category))
            issues.Add(new HealthIssue(HealthSeverity.Block, HealthCode.NoCategory));

        // Block: a card with neither a player nor a set name has no useful identity to list
        // or search on (e.g. a blank/unidentified scan that still slipped through).
        if (string.IsNullOrWhiteSpace(card.Player) && string.IsNullOrWhiteSpace(card.SetName))
            issues.Add(new HealthIssue(HealthSeverity.Block, HealthCode.NoIdentity));

        // Block: nothing to sell — quantity below 1 means the listing has no stock to offer.
        if (card.Quantity < 1) issues.Add(new HealthIssue(HealthSeverity.Block, HealthCode.NoQuantity));

        // Warn: price wildly out of step with recent sales. Detail carries the comp reference
        // as an invariant-formatted whole number so the UI can render it without re-deriving it.
        if (card.Price > 0m && card.AiValueMed > 0m &&
            (card.Price < card.AiValueMed * CompLowFactor || card.Price > card.AiValueMed * CompHighFactor))
        {
            // Both bounds are strict: with a median of 10, prices 3 and 30 pass, 2.99 and 30.01
            // warn.
            issues.Add(new HealthIssue(
                HealthSeverity.Warn,
                HealthCode.PriceVsComps,
                card.AiValueMed.ToString("0", CultureInfo.InvariantCulture)));
        }

        // Issues appear in check order, Block ones before the single possible Warn.
        return issues;
    }

    /// <summary>True when the card has no <see cref="HealthSeverity.Block"/> issues — it can be listed.</summary>
    public static bool CanList(Card? card, bool website) =>
        !Check(card, website).Any(i => i.Severity == HealthSeverity.Block);
}
