/*
 * Fills the card database with demonstration inventory and draws a placeholder front and back
 * image for every card. SeedIfEmpty writes a fixed set of five cards with listings and activity
 * log entries, but only when no cards exist. SeedDemoBatch first calls ClearDemo to remove earlier
 * DEMO- cards, their image files and their scan batches, then generates random cards grouped into
 * one scan batch per category. Both seeders save each card before drawing its images, because the
 * database-assigned Id is part of each image file name, and then save again to store the image
 * records and the listing.
 */
using System.IO;
using CardScanSeller.Data;
using CardScanSeller.Models;
using Microsoft.EntityFrameworkCore;

namespace CardScanSeller.Services;

/// <summary>
/// Holds no state: each public seeder opens and disposes its own AppDbContext, while ClearDemo
/// works on the context its caller passes in.
/// </summary>
public static class SampleDataSeeder
{
    /// <summary>
    /// The early return on any existing card means the fixed sample set is only added to a database
    /// that has no cards, whatever else it already holds.
    /// </summary>
    public static void SeedIfEmpty()
    {
        using var db = new AppDbContext();
        if (db.Cards.Any()) return;
        // Runs before any drawing, since DrawCard saves its JPEG files into
        // AppPaths.ImagesDirectory.
        AppPaths.EnsureCreated();

        // The five cards cover the ReadyToList, Draft, Listed and Sold statuses, and only three of
        // them start in the queue.
        var cards = new[]
        {
            new Card { Category = "Hockey", Player = "Wayne Gretzky", Team = "Edmonton Oilers", Year = "1979", SetName = "O-Pee-Chee", CardNumber = "18",
                Manufacturer = "O-Pee-Chee", Grader = "PSA", Grade = "8", Rookie = true, Condition = "Near Mint", Price = 4500m,
                Sku = "HOC-1979-OPC-000001", Status = CardStatus.ReadyToList, Subtitle = "Hall of Fame Rookie",
                BoxLocation = "BL BK0001 R01 A", InQueue = true },
            new Card { Category = "Baseball", Player = "Ken Griffey Jr.", Team = "Seattle Mariners", Year = "1989", SetName = "Upper Deck", CardNumber = "1",
                Manufacturer = "Upper Deck", Rookie = true, Condition = "Mint", Price = 120m,
                Sku = "BAS-1989-UPPER-000002", Status = CardStatus.Draft,
                BoxLocation = "BL B0001 R01 A", InQueue = true },
            new Card { Category = "Basketball", Player = "LeBron James", Team = "Cleveland Cavaliers", Year = "2003", SetName = "Topps", CardNumber = "221",
                Manufacturer = "Topps", Rookie = true, Grader = "BGS", Grade = "9.5", Condition = "Gem Mint", Price = 900m,
                Sku = "BAS-2003-TOPPS-000003", Status = CardStatus.Listed,
                BoxLocation = "BL B0001 R01 B" },
            new Card { Category = "Football", Player = "Tom Brady", Team = "New England Patriots", Year = "2000", SetName = "Playoff Contenders", CardNumber = "144",
                Manufacturer = "Playoff", HandSigned = true, Grader = "TELLERO", Grade = "10", Condition = "Near Mint", Price = 2500m,
                Sku = "FOO-2000-PLAYO-000004", Status = CardStatus.ReadyToList, Special = "Rookie Ticket Autograph",
                BoxLocation = "BL BK0001 R01 A", InQueue = true },
            new Card { Category = "Hockey", Player = "Patrick Roy", Team = "Montreal Canadiens", Year = "1986", SetName = "O-Pee-Chee", CardNumber = "53",
                Manufacturer = "O-Pee-Chee", Rookie = true, Grader = "PSA", Grade = "7", Condition = "Excellent", Price = 300m,
                Sku = "HOC-1986-OPC-000005", Status = CardStatus.Sold,
                BoxLocation = "BL BK0001 R01 A" }
        };

        // Each pair is a gradient's top and bottom colour; the back image uses the same pair with
        // the colours swapped.
        var palettes = new[]
        {
            (System.Drawing.Color.FromArgb(0, 48, 135), System.Drawing.Color.FromArgb(252, 76, 2)),
            (System.Drawing.Color.FromArgb(0, 92, 92), System.Drawing.Color.FromArgb(255, 200, 60)),
            (System.Drawing.Color.FromArgb(120, 20, 30), System.Drawing.Color.FromArgb(255, 184, 28)),
            (System.Drawing.Color.FromArgb(2, 33, 72), System.Drawing.Color.FromArgb(198, 12, 48)),
            (System.Drawing.Color.FromArgb(175, 30, 45), System.Drawing.Color.FromArgb(25, 40, 90))
        };

        for (int i = 0; i < cards.Length; i++)
        {
            var c = cards[i];
            db.Cards.Add(c);
            // Saving here assigns c.Id, which the image file names and the listing's CardId need
            // below.
            db.SaveChanges();
            // With five cards and five palettes, i % 5 gives each sample card its own colour pair.
            var (front, back) = palettes[i % palettes.Length];

            // For a card whose Id is 1 this gives card1_Front_sample.jpg inside the images
            // directory.
            string frontPath = Path.Combine(AppPaths.ImagesDirectory, $"card{c.Id}_Front_sample.jpg");
            string backPath = Path.Combine(AppPaths.ImagesDirectory, $"card{c.Id}_Back_sample.jpg");

            DrawCard(frontPath, c, front, back, isFront: true);
            DrawCard(backPath, c, back, front, isFront: false);

            // The recorded 600 by 840 size matches the bitmap DrawCard creates, and only the front
            // image is marked primary.
            c.Images.Add(new CardImage { Side = CardSide.Front, FilePath = frontPath, Width = 600, Height = 840, IsPrimary = true });
            c.Images.Add(new CardImage { Side = CardSide.Back, FilePath = backPath, Width = 600, Height = 840 });

            // give some cards a listing to show the Listings screen
            var st = new[] { ListingStatus.Paused, ListingStatus.Error, ListingStatus.Published, ListingStatus.Auction, ListingStatus.Shipped }[i % 5];
            // None of the five statuses in the array is NotListed, so every sample card gets a listing;
            // the check only takes effect if NotListed is added to the array.
            if (st != ListingStatus.NotListed)
            {
                // The duration is picked by the same i % 5 as the status, so the first card gets a
                // Paused listing with GTC and the third a Published listing with Days_30.
                var dur = new[] { "GTC", "Days_7", "Days_30", "Days_3", "Days_10" }[i % 5];
                // ListingId is 358555000000 plus i, so the third card (i = 2) gets 358555000002,
                // the number quoted in the first activity log entry; PublishedUtc falls i + 1 days
                // before now.
                c.Listing = new Listing
                {
                    CardId = c.Id,
                    Sku = c.Sku,
                    Price = c.Price,
                    Currency = "USD",
                    Quantity = 1,
                    Marketplace = "EBAY_US",
                    Status = st,
                    ListingId = (358555000000L + i).ToString(),
                    ListingUrl = $"https://www.sandbox.ebay.com/itm/{358555000000L + i}",
                    PublishedUtc = DateTime.UtcNow.AddDays(-i - 1),
                    ListingDuration = dur
                };
            }
            // This second save stores the two image records and the listing added to the already
            // saved card.
            db.SaveChanges();
        }

        // The five log entries are stamped 2, 5, 6, 7 and 8 hours before now, so they appear in
        // this order when sorted newest first.
        db.ActivityLogs.AddRange(
            new ActivityLog { Type = ActivityType.Ebay, Title = "For sale on eBay 358555000002", Details = "2003 Topps LeBron James #221", Status = "Success", CreatedUtc = DateTime.UtcNow.AddHours(-2) },
            new ActivityLog { Type = ActivityType.Sale, Title = "PAID", Details = "1986 O-Pee-Chee Patrick Roy #53", Status = "To Ship", CreatedUtc = DateTime.UtcNow.AddHours(-5) },
            new ActivityLog { Type = ActivityType.Error, Title = "eBay error", Details = "1989 Upper Deck Ken Griffey Jr. #1: image URL required", Status = "Error", CreatedUtc = DateTime.UtcNow.AddHours(-6) },
            new ActivityLog { Type = ActivityType.Ai, Title = "AI documented", Details = "Batch of 5 cards via Claude", Status = "92%", CreatedUtc = DateTime.UtcNow.AddHours(-7) },
            new ActivityLog { Type = ActivityType.Scan, Title = "Scanned 6 cards", Details = "1999 Starcard Shohei Ohtani · BL BK0001 R01 A", Status = "OK", CreatedUtc = DateTime.UtcNow.AddHours(-8) }
        );
        db.SaveChanges();
    }

    /// Generates a demo inventory (sports and trading-card games across several statuses), one scan
    /// batch per category in random order. Demo cards carry SKU "DEMO-*", so earlier demo cards are
    /// wiped first without touching real data. Returns the number of cards created.
    public static int SeedDemoBatch(int targetCount)
    {
        // A zero or negative count returns before the database is opened, so existing demo cards
        // are left untouched.
        if (targetCount <= 0) return 0;
        using var db = new AppDbContext();
        AppPaths.EnsureCreated();
        // Unseeded, so each call produces different cards, locations and times.
        var rnd = new Random();
        // Clearing runs before the card count on which the SKU sequence is based, so removed demo
        // cards are not counted.
        ClearDemo(db);

        // There are 23 categories, and each one that receives cards becomes its own scan batch;
        // Players and Teams are the pools drawn from for every card in that category.
        var categories = new (string Cat, string[] Players, string[] Teams)[]
        {
            ("Baseball", new[] { "Shohei Ohtani", "Mike Trout", "Aaron Judge", "Mookie Betts", "Ronald Acuna Jr.", "Ken Griffey Jr.", "Derek Jeter" }, new[] { "Angels", "Yankees", "Dodgers", "Braves", "Mariners" }),
            ("Basketball", new[] { "LeBron James", "Stephen Curry", "Kevin Durant", "Giannis Antetokounmpo", "Luka Doncic", "Michael Jordan", "Kobe Bryant" }, new[] { "Lakers", "Warriors", "Bucks", "Mavericks", "Bulls" }),
            ("Football", new[] { "Tom Brady", "Patrick Mahomes", "Joe Burrow", "Justin Jefferson", "Josh Allen", "Jerry Rice" }, new[] { "Patriots", "Chiefs", "Bengals", "Vikings", "Bills" }),
            ("Hockey", new[] { "Wayne Gretzky", "Connor McDavid", "Sidney Crosby", "Auston Matthews", "Patrick Roy", "Mario Lemieux" }, new[] { "Oilers", "Penguins", "Maple Leafs", "Avalanche", "Canadiens" }),
            ("Soccer", new[] { "Lionel Messi", "Cristiano Ronaldo", "Kylian Mbappe", "Erling Haaland", "Neymar Jr." }, new[] { "Inter Miami", "Al Nassr", "Real Madrid", "Man City", "PSG" }),
            ("Golf", new[] { "Tiger Woods", "Rory McIlroy", "Jack Nicklaus", "Scottie Scheffler", "Jordan Spieth" }, new[] { "PGA Tour" }),
            ("Boxing", new[] { "Muhammad Ali", "Mike Tyson", "Floyd Mayweather", "Canelo Alvarez", "Manny Pacquiao" }, new[] { "Heavyweight", "Welterweight" }),
            ("MMA", new[] { "Conor McGregor", "Khabib Nurmagomedov", "Jon Jones", "Israel Adesanya", "Amanda Nunes" }, new[] { "UFC" }),
            ("Racing", new[] { "Lewis Hamilton", "Max Verstappen", "Dale Earnhardt", "Ayrton Senna", "Michael Schumacher" }, new[] { "F1", "NASCAR" }),
            ("Tennis", new[] { "Roger Federer", "Rafael Nadal", "Novak Djokovic", "Serena Williams", "Carlos Alcaraz" }, new[] { "ATP", "WTA" }),
            ("Wrestling", new[] { "The Rock", "Stone Cold Steve Austin", "John Cena", "Hulk Hogan", "Roman Reigns" }, new[] { "WWE" }),
            ("Multi-Sport", new[] { "Bo Jackson", "Deion Sanders", "Jim Thorpe", "Babe Didrikson" }, new[] { "Legends" }),
            ("Pokémon", new[] { "Charizard", "Pikachu", "Mewtwo", "Lugia", "Rayquaza", "Umbreon", "Gengar" }, new[] { "Kanto", "Johto", "Hoenn" }),
            ("Magic: The Gathering", new[] { "Black Lotus", "Jace, the Mind Sculptor", "Liliana of the Veil", "Ragavan", "Tarmogoyf", "Sheoldred" }, new[] { "Alpha", "Modern Horizons" }),
            ("Yu-Gi-Oh!", new[] { "Blue-Eyes White Dragon", "Dark Magician", "Exodia the Forbidden One", "Red-Eyes B. Dragon", "Slifer the Sky Dragon" }, new[] { "LOB", "Metal Raiders" }),
            ("One Piece", new[] { "Monkey D. Luffy", "Roronoa Zoro", "Nami", "Sanji", "Trafalgar Law", "Shanks", "Nico Robin" }, new[] { "Straw Hat Pirates", "Heart Pirates", "Red Hair Pirates" }),
            ("Lorcana", new[] { "Mickey Mouse", "Elsa", "Maleficent", "Stitch", "Aladdin" }, new[] { "The First Chapter", "Rise of the Floodborn" }),
            ("Dragon Ball Super", new[] { "Goku", "Vegeta", "Frieza", "Gohan", "Broly" }, new[] { "Saiyan", "Frieza Force" }),
            ("Digimon", new[] { "Agumon", "Greymon", "Omnimon", "Gabumon", "WarGreymon" }, new[] { "Adventure", "Tamers" }),
            ("Flesh and Blood", new[] { "Bravo", "Prism", "Dorinthea", "Kano", "Katsu" }, new[] { "Welcome to Rathe", "Monarch" }),
            ("Weiss Schwarz", new[] { "Rem", "Asuna", "Megumin", "Emilia", "Mikasa" }, new[] { "Re:Zero", "Sword Art Online" }),
            ("Non-Sport", new[] { "Darth Vader", "Spider-Man", "Batman", "Indiana Jones", "Garbage Pail Kid" }, new[] { "Star Wars", "Marvel", "DC" }),
            ("Other", new[] { "Marilyn Monroe", "Elvis Presley", "Albert Einstein", "Bruce Lee" }, new[] { "Collectible" }),
        };
        // Names here must match the Cat strings exactly; membership decides whether a card gets
        // trading-card-game set names and makers and whether it can be a rookie.
        var tcgSet = new HashSet<string> { "Pokémon", "Magic: The Gathering", "Yu-Gi-Oh!", "One Piece", "Lorcana", "Dragon Ball Super", "Digimon", "Flesh and Blood", "Weiss Schwarz" };

        var sportsSets = new[] { "Topps", "Panini Prizm", "Upper Deck", "O-Pee-Chee", "Bowman Chrome", "Donruss", "Select", "Mosaic" };
        var tcgSets = new[] { "Base Set", "151", "Paldea Evolved", "OP-05 Awakening", "Romance Dawn", "Twilight Masquerade", "Brothers' War", "The First Chapter" };
        var sportsMakers = new[] { "Topps", "Panini", "Upper Deck", "Fleer" };
        var tcgMakers = new[] { "Bandai", "Konami", "The Pokémon Company", "Wizards of the Coast", "Ravensburger" };
        var aisles = new[] { ("BL", "BK", "0001"), ("BL", "B", "0001"), ("BL", "BK", "0002"), ("FB", "BK", "0001"), ("SC", "B", "0003"), ("TC", "BK", "0001") };
        var rows = new[] { "A", "B", "C", "D" };

        // Draft appears twice, so a random pick gives Draft two times in five and each other
        // status one time in five.
        var statusWeights = new[] { CardStatus.Draft, CardStatus.Draft, CardStatus.ReadyToList, CardStatus.Listed, CardStatus.Sold };
        var palettes = new[]
        {
            (System.Drawing.Color.FromArgb(0, 48, 135), System.Drawing.Color.FromArgb(252, 76, 2)),
            (System.Drawing.Color.FromArgb(0, 92, 92), System.Drawing.Color.FromArgb(255, 200, 60)),
            (System.Drawing.Color.FromArgb(120, 20, 30), System.Drawing.Color.FromArgb(255, 184, 28)),
            (System.Drawing.Color.FromArgb(2, 33, 72), System.Drawing.Color.FromArgb(198, 12, 48)),
            (System.Drawing.Color.FromArgb(175, 30, 45), System.Drawing.Color.FromArgb(25, 40, 90)),
            (System.Drawing.Color.FromArgb(20, 90, 50), System.Drawing.Color.FromArgb(235, 235, 235)),
            (System.Drawing.Color.FromArgb(90, 30, 120), System.Drawing.Color.FromArgb(250, 210, 40)),
            (System.Drawing.Color.FromArgb(200, 70, 20), System.Drawing.Color.FromArgb(40, 40, 40))
        };

        // The counter is incremented before each use, so with 5 non-demo cards in the database the
        // first SKU is DEMO-01006.
        int skuSeq = db.Cards.Count() + 1000;
        int created = 0;
        var baseTime = DateTime.UtcNow;
        // Splits the target as evenly as possible: for 50 cards, perBatch is 2 and rem is 4, so
        // four batches get 3 cards and nineteen get 2, which adds up to 50.
        int perBatch = targetCount / categories.Length;
        int rem = targetCount % categories.Length;
        // A random permutation of the category indices, so the batches that get the extra cards,
        // and the batch order, change each run.
        var order = Enumerable.Range(0, categories.Length).OrderBy(_ => rnd.Next()).ToArray();

        // The loop also stops once the target is reached, which matters when targetCount is
        // smaller than the number of categories.
        for (int b = 0; b < categories.Length && created < targetCount; b++)
        {
            // Only the first rem batches in shuffled order get one extra card; for targetCount 10,
            // perBatch is 0, so batches 0 to 9 get one card each and the rest get none.
            int count = perBatch + (b < rem ? 1 : 0);
            // Batches with nothing to create are skipped, so no empty scan batch is added.
            if (count <= 0) continue;
            count = Math.Min(count, targetCount - created);

            var entry = categories[order[b]];
            bool isTcg = tcgSet.Contains(entry.Cat);
            var aisle = aisles[rnd.Next(aisles.Length)];
            // Random.Next(1, 4) yields 1 to 3, so aisle ("FB", "BK", "0001") with 2 and row C
            // gives "FB BK0001 R02 C"; every card in the batch shares this box.
            string box = $"{aisle.Item1} {aisle.Item2}{aisle.Item3} R{rnd.Next(1, 4):D2} {rows[rnd.Next(rows.Length)]}";
            // Places the batch up to 129 days, 23 hours and 59 minutes before the method started;
            // the cards reuse this time as their created and updated time.
            var batchTime = baseTime.AddDays(-rnd.Next(0, 130)).AddHours(-rnd.Next(0, 24)).AddMinutes(-rnd.Next(0, 60));
            // The "N" format gives 32 hex digits without hyphens; cards link to the batch through
            // ScanBatchId.
            var batchId = Guid.NewGuid().ToString("N");
            db.ScanBatches.Add(new ScanBatch { BatchId = batchId, ScannedUtc = batchTime, Label = entry.Cat + " · " + box });

            for (int i = 0; i < count; i++)
            {
                var st = statusWeights[rnd.Next(statusWeights.Length)];
                skuSeq++;
                // Value ranges follow from the exclusive upper bounds: Year is 1986 to 2024,
                // CardNumber 1 to 349, Price 10 to 600 in steps of 5, and Quality A to C. Rookie
                // is only possible for non-TCG cards, with a one in four chance, and only Draft
                // and ReadyToList cards are queued.
                var c = new Card
                {
                    Category = entry.Cat,
                    Player = entry.Players[rnd.Next(entry.Players.Length)],
                    Team = entry.Teams[rnd.Next(entry.Teams.Length)],
                    Year = (1986 + rnd.Next(39)).ToString(),
                    SetName = isTcg ? tcgSets[rnd.Next(tcgSets.Length)] : sportsSets[rnd.Next(sportsSets.Length)],
                    Manufacturer = isTcg ? tcgMakers[rnd.Next(tcgMakers.Length)] : sportsMakers[rnd.Next(sportsMakers.Length)],
                    CardNumber = rnd.Next(1, 350).ToString(),
                    Rookie = !isTcg && rnd.Next(4) == 0,
                    Condition = "Near Mint",
                    Quality = rows[rnd.Next(3)],
                    Price = rnd.Next(2, 121) * 5m,
                    Status = st,
                    BoxLocation = box,
                    Sku = $"DEMO-{skuSeq:D5}",
                    ScanBatchId = batchId,
                    CreatedUtc = batchTime,
                    UpdatedUtc = batchTime,
                    InQueue = st is CardStatus.Draft or CardStatus.ReadyToList
                };
                db.Cards.Add(c);
                // Saved now so c.Id is available for the image file names and the listing.
                db.SaveChanges();

                // Indexed by the SKU sequence rather than the loop counter; for skuSeq 1006 this
                // picks palette 1006 % 8 = 6.
                var (front, back) = palettes[skuSeq % palettes.Length];
                string fp = Path.Combine(AppPaths.ImagesDirectory, $"card{c.Id}_Front_demo.jpg");
                string bp = Path.Combine(AppPaths.ImagesDirectory, $"card{c.Id}_Back_demo.jpg");
                DrawCard(fp, c, front, back, isFront: true);
                DrawCard(bp, c, back, front, isFront: false);
                c.Images.Add(new CardImage { Side = CardSide.Front, FilePath = fp, Width = 600, Height = 840, IsPrimary = true });
                c.Images.Add(new CardImage { Side = CardSide.Back, FilePath = bp, Width = 600, Height = 840 });

                // Listed cards get a Published listing and Sold cards a Sold listing, while Draft
                // and ReadyToList cards get none.
                if (st is CardStatus.Listed or CardStatus.Sold)
                {
                    c.Listing = new Listing
                    {
                        CardId = c.Id,
                        Sku = c.Sku,
                        Price = c.Price,
                        Currency = "USD",
                        Quantity = 1,
                        Marketplace = "EBAY_US",
                        Status = st == CardStatus.Sold ? ListingStatus.Sold : ListingStatus.Published,
                        PublishedUtc = batchTime,
                        ListingDuration = "GTC"
                    };
                }
                db.SaveChanges();
                created++;
            }
        }
        // For any positive target this equals targetCount, since the batch counts sum to perBatch
        // × 23 + rem, which is exactly the target.
        return created;
    }

    /// Removes cards created by SeedDemoBatch (SKU "DEMO-*"), their images and their scan batches.
    public static void ClearDemo(AppDbContext db)
    {
        // Images are loaded with the cards so their file paths are known before the rows are
        // removed.
        var demo = db.Cards.Where(c => c.Sku.StartsWith("DEMO-")).Include(c => c.Images).ToList();
        if (demo.Count == 0) return;
        // Files are deleted first, and TryDelete ignores any file that is missing or cannot be
        // removed.
        foreach (var c in demo)
            foreach (var img in c.Images)
                TryDelete(img.FilePath);
        // Batch ids are gathered before the cards are removed; empty ids are skipped, and
        // duplicates are dropped because many cards share one batch.
        var batchIds = demo.Select(c => c.ScanBatchId).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
        db.Cards.RemoveRange(demo);
        if (batchIds.Count > 0)
            db.ScanBatches.RemoveRange(db.ScanBatches.Where(b => batchIds.Contains(b.BatchId)));
        // A single save removes the cards and their scan batches together.
        db.SaveChanges();
    }

    private static void TryDelete(string path)
    {
        // Any exception is swallowed, so one undeletable file never stops the clearing.
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Top and bottom are the gradient colours; the seeders pass them swapped for the back side.
    /// </summary>
    private static void DrawCard(string path, Card card, System.Drawing.Color top, System.Drawing.Color bottom, bool isFront)
    {
        // A 24-bit RGB bitmap has no alpha channel, which JPEG cannot store anyway.
        using var bmp = new System.Drawing.Bitmap(600, 840, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // The 60 degree angle makes the gradient run diagonally across the card.
        using (var bg = new System.Drawing.Drawing2D.LinearGradientBrush(
            new System.Drawing.Rectangle(0, 0, 600, 840), top, bottom, 60f))
            g.FillRectangle(bg, 0, 0, 600, 840);

        // The 14-pixel pen is centred on the rectangle's edge, so the white band spans about 11 to
        // 25 pixels in from each side.
        using (var border = new System.Drawing.Pen(System.Drawing.Color.White, 14f))
            g.DrawRectangle(border, 18, 18, 564, 804);

        // A translucent white box marks where a photo would be, tinted by the gradient beneath it.
        var photo = new System.Drawing.Rectangle(60, 90, 480, 430);
        using (var pf = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 255, 255, 255)))
            g.FillRectangle(pf, photo);
        using (var pp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 255, 255, 255), 2f))
            g.DrawRectangle(pp, photo);

        using var white = new System.Drawing.SolidBrush(System.Drawing.Color.White);
        using var shadow = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(110, 0, 0, 0));

        using (var fTitle = new System.Drawing.Font("Segoe UI", 40f, System.Drawing.FontStyle.Bold))
        using (var fSub = new System.Drawing.Font("Segoe UI", 22f, System.Drawing.FontStyle.Regular))
        using (var fSmall = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Italic))
        {
            // Centred alignment inside full-width rectangles keeps each front-side line
            // horizontally centred on the card.
            var fmt = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
            if (isFront)
            {
                // The translucent black copy sits 2 pixels right and down, so it shows as a drop
                // shadow under the white name drawn next.
                g.DrawString(card.Player, fTitle, shadow, new System.Drawing.RectangleF(2, 552, 600, 90), fmt);
                g.DrawString(card.Player, fTitle, white, new System.Drawing.RectangleF(0, 550, 600, 90), fmt);
                // A null team is drawn as empty text.
                g.DrawString(card.Team ?? "", fSub, white, new System.Drawing.RectangleF(0, 650, 600, 40), fmt);
                // For example, "1989 Upper Deck  #1", with two spaces before the number.
                g.DrawString($"{card.Year} {card.SetName}  #{card.CardNumber}", fSub, white, new System.Drawing.RectangleF(0, 700, 600, 40), fmt);
                // The rookie badge occupies the bottom band, below the set line.
                if (card.Rookie)
                    using (var fRookie = new System.Drawing.Font("Segoe UI", 22f, System.Drawing.FontStyle.Bold))
                        g.DrawString("★ ROOKIE", fRookie, white, new System.Drawing.RectangleF(0, 755, 600, 40), fmt);
            }
            else
            {
                g.DrawString("CARD BACK", fSub, white, new System.Drawing.RectangleF(0, 110, 600, 40), fmt);
                using (var fMono = new System.Drawing.Font("Consolas", 20f, System.Drawing.FontStyle.Regular))
                {
                    // The labels are padded to equal width and drawn in a monospaced font, so the
                    // colons line up; null fields such as Grader or Grade appear as empty text.
                    string back = $"Player : {card.Player}\nTeam   : {card.Team}\nYear   : {card.Year}\nSet    : {card.SetName}\nNo.    : {card.CardNumber}\nGrade  : {card.Grader} {card.Grade}\nSKU    : {card.Sku}";
                    // The 480 by 400 layout box sits inside the photo area, and any text that
                    // overflows it is cut off.
                    g.DrawString(back, fMono, white, new System.Drawing.RectangleF(70, 230, 480, 400));
                }
            }
        }

        // The file is written as JPEG to the path the caller also stores on the CardImage.
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
    }
}
