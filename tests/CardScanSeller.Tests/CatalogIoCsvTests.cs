/*
 * Exercises CSV export and import of cards, and the sold-items export, against a reset database.
 * ImportCardsCsv maps columns by header name, so quoting of commas, quotes and line breaks must
 * survive a round trip. A row whose SKU matches an existing card updates that card, and one bad
 * cell rolls back the whole import.
 */
using CardScanSeller.Data;
using CardScanSeller.Services;
using Microsoft.EntityFrameworkCore;

namespace CardScanSeller.Tests;

public class CatalogIoCsvTests
{
    /// <summary>
    /// Each test file gets a unique name under TestData.Root, so files never collide.
    /// </summary>
    private static string TempCsv() => Path.Combine(TestData.Root, Guid.NewGuid().ToString("N") + ".csv");

    [Fact]
    public void CardsSurviveAnExportImportRoundTripAndImportMapsColumnsByHeader()
    {
        TestData.ResetDatabase();
        // The player holds quotes and a comma and the notes hold a CRLF, so the export must quote
        // and escape them for the values to come back unchanged.
        var card = new Card
        {
            Player = "Ken \"The Kid\" Griffey, Jr.", Notes = "line one\r\nline two", Year = "1989", Sku = "BL-1",
            Price = 12.5m, Quantity = 3, Rookie = true, InQueue = true, Status = CardStatus.Listed, Quality = "B",
        };
        var path = TempCsv();
        CatalogIo.ExportCardsCsv(new[] { card }, path);
        Assert.Equal(1, CatalogIo.ImportCardsCsv(path));

        // Fewer, reordered and unknown columns: unknown ignored, missing and empty keep the defaults.
        var partial = TempCsv();
        // Bogus is an unknown column and Quality is left empty; the trailing blank lines must be
        // skipped, since only one card is counted.
        File.WriteAllText(partial, "Price,Bogus,Player,Quality\n1.25,x,Solo,\n\n");
        Assert.Equal(1, CatalogIo.ImportCardsCsv(partial));

        using var db = new AppDbContext();
        var cards = db.Cards.AsNoTracking().OrderBy(c => c.Id).ToList();
        Assert.Equal(2, cards.Count);
        var back = cards[0];
        Assert.Equal((card.Player, card.Notes, card.Year, card.Sku, card.Price, card.Quantity, card.Rookie, card.InQueue, card.Status, card.Quality),
            (back.Player, back.Notes, back.Year, back.Sku, back.Price, back.Quantity, back.Rookie, back.InQueue, back.Status, back.Quality));
        // A, 1, Draft and true are the values expected for Quality, Quantity, Status and InQueue
        // when their cells are missing or blank.
        Assert.Equal(("Solo", 1.25m, "A", 1, CardStatus.Draft, true), (cards[1].Player, cards[1].Price, cards[1].Quality, cards[1].Quantity, cards[1].Status, cards[1].InQueue));

        // Export, edit, import: the row's SKU finds the card, so the edit lands on it and no copy is added.
        back.Price = 20m;
        CatalogIo.ExportCardsCsv(new[] { back }, path);
        // Still one card, because SKU BL-1 matches the first card: its price becomes 20 while the
        // second card keeps 1.25.
        Assert.Equal(1, CatalogIo.ImportCardsCsv(path));
        Assert.Equal(new[] { 20m, 1.25m }, db.Cards.AsNoTracking().OrderBy(c => c.Id).Select(c => c.Price).ToArray());
    }

    [Fact]
    public void ABadCellImportsNothing()
    {
        TestData.ResetDatabase();
        var path = TempCsv();
        File.WriteAllText(path, "Player,Price\nGood,1\nBad,abc\n");
        // The Good row parses but "abc" is no price, and the empty table afterwards shows the Good
        // row was not kept either.
        Assert.ThrowsAny<Exception>(() => CatalogIo.ImportCardsCsv(path));
        using var db = new AppDbContext();
        Assert.Empty(db.Cards);
    }

    [Fact]
    public void SoldExportHasOneRowPerSaleWithItsDetails()
    {
        var sold = new Card
        {
            Year = "1989", SetName = "Upper Deck", Player = "Griffey", CardNumber = "1", Sku = "S1",
            Listing = new Listing
            {
                OrderId = "O-9", BuyerName = "Ann", BuyerUsername = "ann1", ShipToAddress = "1 Main St\nSpringfield, IL",
                SoldAmount = 99.95m, SaleFee = 13.24m, SoldUtc = new DateTime(2025, 3, 4, 12, 0, 0, DateTimeKind.Utc), Status = ListingStatus.Sold,
            },
        };
        var path = TempCsv();
        // The card without a listing still gets a row, with its sale cells empty.
        CatalogIo.ExportSoldCsv(new[] { sold, new Card { Sku = "NoListing" } }, path);
        var rows = CatalogIo.ReadCsv(File.ReadAllText(path));
        // A header row plus one row per card makes 3.
        Assert.Equal(3, rows.Count);
        var h = rows[0];
        // Cells are found by header position, so the test does not depend on column order.
        string Cell(int row, string col) => rows[row][h.IndexOf(col)];
        // The title joins year, set name, player and the card number after a # sign, separated by
        // spaces.
        Assert.Equal("1989 Upper Deck Griffey #1", Cell(1, "Title"));
        // The two-line address must come back as a single cell with its newline kept.
        Assert.Equal("1 Main St\nSpringfield, IL", Cell(1, "ShipTo"));
        Assert.Equal(("99.95", "13.24", "O-9", "Ann", "Sold"), (Cell(1, "SoldAmount"), Cell(1, "SaleFee"), Cell(1, "OrderId"), Cell(1, "Buyer"), Cell(1, "Status")));
        // SoldDate is written in local time as yyyy-MM-dd HH:mm, so the expected value converts
        // the same UTC moment the same way.
        Assert.Equal(new DateTime(2025, 3, 4, 12, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), Cell(1, "SoldDate"));
        Assert.Equal(("NoListing", ""), (Cell(2, "Sku"), Cell(2, "SoldDate")));
    }
}
