using System.Globalization;
using System.Text;
using CardScanSeller.Data;

namespace CardScanSeller.Services;

/// <summary>CSV files of the Cards, Sales and Messages pages (UTF-8 with a BOM, so Excel keeps accents).</summary>
public static partial class CatalogIo
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The card fields a cards CSV carries, by property name; the import maps columns by header, so
    // a file with fewer, reordered or extra columns still reads.
    private static readonly string[] CardColumns =
    {
        "Sku", "Category", "Year", "SetName", "Player", "Team", "CardNumber", "Manufacturer", "Parallel",
        "Variation", "Insert", "PrintRun", "SerialNumber", "Memorabilia", "Special", "Size", "Condition",
        "Quality", "Subtitle", "Notes", "Grader", "Grade", "CertNumber", "BoxLocation", "Price", "Quantity",
        "Rookie", "HandSigned", "InQueue", "Status",
    };

    public static void ExportCardsCsv(IEnumerable<Card> cards, string path)
    {
        var props = CardColumns.Select(n => typeof(Card).GetProperty(n)!).ToArray();
        WriteCsv(path, CardColumns, cards.Select(c => props.Select(p => Convert.ToString(p.GetValue(c), Inv) ?? "")));
    }

    /// <summary>Writes each data row to the database (all or none); returns how many. A row whose SKU
    /// belongs to a card not in Trash updates that card; any other row adds a new card, queued as
    /// New makes one. Empty cells and missing columns keep the card's values.</summary>
    public static int ImportCardsCsv(string path)
    {
        var rows = ReadCsv(File.ReadAllText(path));
        if (rows.Count == 0) return 0;
        var props = rows[0].Select(h => CardColumns.Contains(h.Trim()) ? typeof(Card).GetProperty(h.Trim()) : null).ToArray();
        var skuColumn = Array.FindIndex(props, p => p?.Name == nameof(Card.Sku));
        using var db = new AppDbContext();
        var count = 0;
        foreach (var row in rows.Skip(1).Where(r => r.Any(s => s.Length > 0)))
        {
            var sku = skuColumn >= 0 && skuColumn < row.Count ? row[skuColumn] : "";
            var card = sku.Length > 0 ? db.Cards.FirstOrDefault(c => c.Sku == sku && !c.IsDeleted) : null;
            if (card == null) db.Cards.Add(card = new Card { InQueue = true });
            else card.UpdatedUtc = DateTime.UtcNow;
            for (var i = 0; i < row.Count && i < props.Length; i++)
                if (props[i] is { } p && row[i].Length > 0)
                    p.SetValue(card, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, row[i], true)
                                                           : Convert.ChangeType(row[i], p.PropertyType, Inv));
            count++;
        }
        db.SaveChanges();
        return count;
    }

    /// <summary>The Sales page's sold cards with their sale details (local sale time).</summary>
    public static void ExportSoldCsv(IEnumerable<Card> cards, string path) =>
        WriteCsv(path, new[] { "SoldDate", "Sku", "Title", "OrderId", "Buyer", "BuyerUsername", "ShipTo", "SoldAmount", "SaleFee", "Currency", "Status" },
            cards.Select(c =>
            {
                var l = c.Listing ?? new Listing();
                return new[]
                {
                    l.SoldUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv) ?? "", c.Sku, c.DisplayTitle, l.OrderId ?? "",
                    l.BuyerName, l.BuyerUsername, l.ShipToAddress, l.SoldAmount.ToString(Inv), l.SaleFee.ToString(Inv),
                    l.Currency, l.Status.ToString(),
                };
            }));

    /// <summary>The Messages page's entries (local time).</summary>
    public static void ExportLogCsv(IEnumerable<ActivityLog> logs, string path) =>
        WriteCsv(path, new[] { "Time", "Type", "Title", "Details", "Status", "CardId" },
            logs.Select(l => new[]
            {
                // Read back from SQLite the time has no kind; ToLocalTime then takes it as UTC, as stored.
                l.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", Inv), l.Type.ToString(), l.Title,
                l.Details, l.Status, l.CardId.ToString(Inv),
            }));

    private static void WriteCsv(string path, IEnumerable<string> header, IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();
        foreach (var row in rows.Prepend(header))
            sb.AppendLine(string.Join(",", row.Select(s =>
                s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"")));
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>RFC 4180 rows: quoted cells may hold commas, doubled quotes and line breaks.</summary>
    internal static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n') { row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new(); }
            else if (c != '\r') cell.Append(c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
