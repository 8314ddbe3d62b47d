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

    /// <summary>The lowest position from 1 whose locational SKU is not among the SKUs taken (the SKU
    /// is built upper-case and compared without regard to case, so the location's case does not matter).</summary>
    public int NextPosition(IReadOnlyCollection<string> taken)
    {
        var position = 1;
        while (taken.Contains(SkuGenerator.GenerateLocational(Category, Type, Number, Row, Section, position, []), StringComparer.OrdinalIgnoreCase))
            position++;
        return position;
    }

    /// <summary>A new SKU for the card, given the SKUs of the other cards: locational when its box
    /// location has all four parts, else the descriptive one numbered after those SKUs.</summary>
    public static string NewSku(Card card, IEnumerable<string> otherSkus)
    {
        var skus = otherSkus.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return Parse(card.BoxLocation) is { } s
            ? SkuGenerator.GenerateLocational(s.Category, s.Type, s.Number, s.Row, s.Section, s.NextPosition(skus), skus)
            : SkuGenerator.Generate(card, skus, skus.Count + 1);
    }
}
