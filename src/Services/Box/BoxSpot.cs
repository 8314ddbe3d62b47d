namespace CardScanSeller.Services.Box;

/// <summary>A box location "BL BK0001 R01 A" read as its four parts: category, box (type + number),
/// rack row and section.</summary>
public record BoxSpot(string Category, string Type, string Number, string Row, string Section)
{
    /// <summary>Null unless the location has all four parts.</summary>
    public static BoxSpot? Parse(string? location)
    {
        var parts = (location ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4) return null;
        var box = parts[1];
        var split = box.TakeWhile(c => !char.IsDigit(c)).Count();
        return new BoxSpot(parts[0], box[..split], box[split..], parts[2], parts[3]);
    }

    /// <summary>The next free position at this spot: one more than the cards already filed there.</summary>
    public int NextPosition(IEnumerable<Card> cards, Card except) =>
        cards.Count(c => c != except && Parse(c.BoxLocation) == this) + 1;

    /// <summary>A new SKU for the card: locational when its box location has all four parts, else
    /// the descriptive one numbered after the SKUs already in the catalogue (its own not counted).</summary>
    public static string NewSku(Card card, IReadOnlyCollection<Card> all)
    {
        var skus = all.Where(c => c != card && !string.IsNullOrWhiteSpace(c.Sku)).Select(c => c.Sku).ToList();
        return Parse(card.BoxLocation) is { } s
            ? SkuGenerator.GenerateLocational(s.Category, s.Type, s.Number, s.Row, s.Section, s.NextPosition(all, card), skus)
            : SkuGenerator.Generate(card, skus, skus.Count + 1);
    }
}
