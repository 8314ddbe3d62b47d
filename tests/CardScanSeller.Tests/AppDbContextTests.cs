/*
 * Saves two cards through one AppDbContext and reads them back through a second one, so the checks
 * hit the database and not tracked objects. The decimal price, both image sides and the listing
 * with its CardId survive. The fee query by order id matches only a positive fee, and deleting a
 * card also deletes its listing.
 */
using CardScanSeller.Data;
using Microsoft.EntityFrameworkCore;

namespace CardScanSeller.Tests;

public class AppDbContextTests
{
    [Fact]
    public void CardWithImagesAndListingRoundTripsAndTheFeeQueryRuns()
    {
        TestData.ResetDatabase();
        using (var db = new AppDbContext())
        {
            db.Cards.Add(new Card
            {
                Player = "A", Price = 12.50m,
                Images = { new() { Side = CardSide.Front, FilePath = "f.jpg" }, new() { Side = CardSide.Back, FilePath = "b.jpg" } },
                Listing = new Listing { OrderId = "O1", SaleFee = 1.25m },
            });
            db.Cards.Add(new Card { Player = "B", Listing = new Listing { OrderId = "O2" } });
            db.SaveChanges();
        }
        using (var db = new AppDbContext())
        {
            var a = db.Cards.Include(c => c.Images).Include(c => c.Listing).Single(c => c.Player == "A");
            Assert.Equal(12.50m, a.Price);
            Assert.Equal([CardSide.Front, CardSide.Back], a.Images.OrderBy(i => i.Side).Select(i => i.Side));
            // The listing's CardId is expected to be filled from the generated Id of its card.
            Assert.Equal((a.Id, 1.25m), (a.Listing!.CardId, a.Listing.SaleFee));
            // As MainViewModel.SyncAndDelete.cs asks whether an order's fee is already recorded.
            Assert.True(db.Listings.Any(l => l.OrderId == "O1" && l.SaleFee > 0));
            Assert.False(db.Listings.Any(l => l.OrderId == "O2" && l.SaleFee > 0));

            // Removing a card loaded without its listing removes the listing too (SampleDataSeeder does so).
            db.Cards.Remove(db.Cards.Single(c => c.Player == "B"));
            // Card B was loaded without its listing, so the listing row can only go if the delete
            // cascades from the card.
            db.SaveChanges();
            Assert.False(db.Listings.Any(l => l.OrderId == "O2"));
        }
    }
}
