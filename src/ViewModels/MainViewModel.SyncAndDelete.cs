using System.Linq;
using System.Windows;
using CardScanSeller.Data;
using CardScanSeller.Images;
using CardScanSeller.Models;
using CardScanSeller.Services;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using NTwain;
using NTwain.Data;

namespace CardScanSeller.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---------------- eBay sync ----------------

    private async Task<int> ApplyEbaySyncAsync(EbayService.SyncResult r)
    {
        // --- offers ---
        int touched = 0;
        // (type, op, card, status, cardId) — cardId deep-links the activity row to its card.
        var entries = new List<(ActivityType type, string op, string card, string status, int cardId)>();
        try
        {
            using (var db = new AppDbContext())
            {
                // Cards with an empty SKU or marked deleted are skipped because offer statuses are
                // keyed by SKU.
                foreach (var c in db.Cards.Include(c => c.Listing).Where(c => c.Sku != "" && !c.IsDeleted).ToList())
                {
                    if (!r.OfferStatusBySku.TryGetValue(c.Sku, out var offerStatus)) continue;
                    c.Listing ??= new Listing { CardId = c.Id, Sku = c.Sku };
                    // A fresh sale is the "Sold"/"Shipped" edit below (it's its own status);
                    // a late offer refresh must not down-grade it to plain "Sold".
                    if (c.Listing.Status is ListingStatus.Sold or ListingStatus.Shipped) continue;
                    // eBay's offer.status is PUBLISHED/UNPUBLISHED/INACTIVE.
                    // ENDED is its own status; paused/transient = Paused.
                    var next = offerStatus.ToUpperInvariant() switch
                    {
                        "PUBLISHED" => ListingStatus.Published,
                        "ENDED" => ListingStatus.Ended,
                        "UNPUBLISHED" or "INACTIVE" => ListingStatus.Paused,
                        _ => c.Listing.Status,
                    };
                    var prev = c.Listing.Status;
                    c.Listing.Status = next;
                    // The timestamp is updated even when the status is unchanged, so each matched
                    // card records the latest refresh.
                    c.Listing.UpdatedUtc = DateTime.UtcNow;
                    if (next != prev) entries.Add((ActivityType.Ebay,
                        next == ListingStatus.Published ? "Live on eBay" :
                        next == ListingStatus.Ended ? "eBay listing ended" :
                        next == ListingStatus.Paused ? "eBay listing paused" : "eBay status changed",
                        c.DisplayTitle, next.ToString(), c.Id));
                }
                // --- orders from the sold-feed: the authoritative Sold step ---
                // Order ids whose eBay fee is already recorded earlier in this loop —
                // fees are order-level, so a multi-card order must not be counted once per card.
                var feeRecorded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // SKUs of cards that just sold on eBay while still on the site,
                // queued for a post-save takedown.
                var takedowns = new List<string>();
                foreach (var o in r.Orders)
                {
                    // This lookup does not filter deleted cards, unlike the offer loop, so an
                    // order for a deleted SKU still writes its sale data.
                    var card = db.Cards.Include(c => c.Listing).FirstOrDefault(c => c.Sku == o.Sku);
                    if (card == null) continue; // a sku we don't have locally
                    card.Listing ??= new Listing { CardId = card.Id, Sku = card.Sku };
                    var shipped = string.Equals(o.FulfillmentStatus, "FULFILLED", StringComparison.OrdinalIgnoreCase);
                    var st = shipped ? ListingStatus.Shipped : ListingStatus.Sold;
                    // Taken before the status is overwritten below; it drives both the activity
                    // entry and the takedown queue.
                    var changed = card.Listing.Status != st;
                    card.Listing.OrderId = o.OrderId;
                    card.Listing.BuyerName = o.BuyerName;
                    card.Listing.BuyerUsername = o.BuyerUsername;
                    card.Listing.ShipToAddress = o.ShipToAddress;
                    card.Listing.SoldAmount = o.Total;
                    card.Listing.SoldUtc = o.SoldUtc;
                    // Whether the order's fee is already recorded (in the DB, or on a sibling
                    // card of this same order processed earlier in this loop) is passed to the estimate.
                    if (card.Listing.SaleFee <= 0 && o.Total > 0)
                    {
                        var hasOrderId = !string.IsNullOrWhiteSpace(o.OrderId);
                        // The fee counts as known when a sibling card of this order got one
                        // earlier in this loop or a saved listing already carries it; without an
                        // order id it is never treated as known.
                        var feeKnown = hasOrderId && (feeRecorded.Contains(o.OrderId)
                            || db.Listings.Any(l => l.OrderId == o.OrderId && l.SaleFee > 0));
                        // The second argument is true only for the first card of an order, so an
                        // order-level fee lands on one card and siblings get the estimate without
                        // it.
                        card.Listing.SaleFee = EstimateEbayFee(o.Total, !feeKnown);
                        if (hasOrderId && !feeKnown)
                            feeRecorded.Add(o.OrderId);
                    }
                    card.Listing.Status = st;
                    card.Status = CardStatus.Sold;
                    // Only a status change queues a takedown, so a card already Sold or Shipped
                    // from an earlier sync is not taken down again on every sync.
                    if (changed && card.OnWebsite && App.Website.HasAuth) takedowns.Add(card.Sku);
                    if (card.SoldPrice <= 0 && o.Total > 0) card.SoldPrice = o.Total;
                    card.UpdatedUtc = DateTime.UtcNow;
                    // A card whose status did not change still counts as touched, but it adds no
                    // activity row.
                    if (changed) entries.Add((ActivityType.Sale,
                        shipped ? "Shipped on eBay" : "Sold on eBay",
                        string.IsNullOrWhiteSpace(o.BuyerUsername) ? card.DisplayTitle : $"{card.DisplayTitle} · {o.BuyerUsername}",
                        shipped ? "Shipped" : "PAID", card.Id));
                    touched++;
                }
                // Takedowns run only after a successful save, so the website is never changed for
                // a sale that failed to persist locally.
                if (!TrySave(db)) return touched;   // dirty state stays in memory; next sync retries
                // Post-save takedown for any order that just became Sold/Shipped on a
                // card still live on the TELLERO site (the oversell).
                if (takedowns.Count > 0)
                {
                    var telleroTakenDown = false;
                    foreach (var sku in takedowns)
                    {
                        try
                        {
                            var tk = await App.Website.DeactivateAsync(sku, true);
                            if (tk.Success)
                            {
                                var tc = db.Cards.Include(x => x.Listing).FirstOrDefault(x => x.Sku == sku);
                                if (tc?.Listing != null)
                                {
                                    // Only the website status is set to Sold; the sale fields
                                    // written above stay as they are.
                                    tc.Listing.WebsiteStatus = ListingStatus.Sold; // sale panel stays the truth
                                    telleroTakenDown = true;
                                }
                            }
                            else
                                ActivityLogger.Log(ActivityType.Error, "Oversell takedown TELLERO", $"{sku}: {tk.Error}", "Error");
                        }
                        catch (Exception ex) { ActivityLogger.Log(ActivityType.Error, "Oversell takedown TELLERO", $"{sku}: {ex.Message}", "Error"); }
                    }
                    // A second save runs only when at least one takedown succeeded and found its
                    // card; a failure here is not checked.
                    if (telleroTakenDown) TrySave(db);
                }
            }
        }
        catch (Exception ex)
        {
            StatusText = LF("Mv_SaveError", ex.Message);
            return touched;
        }
        // One batch entry for the whole sync.
        if (entries.Count > 0)
            ActivityLogger.LogBatch(ActivityType.Ebay, $"eBay sync ({entries.Count})",
                entries.Select(c => new ActivityItem { Op = c.op, Status = c.status, Card = c.card, CardId = c.cardId }).ToList());

        // The in-memory cards are updated only after the database work succeeds; any earlier
        // return leaves memory as it was.
        ApplySyncToMemory(r);
        return touched;
    }

    // ---------------- delete ----------------

    /// <summary>
    /// Ends the card's eBay listing and delists it from the TELLERO site (where it is on them),
    /// then deletes it. A failed end/delist still deletes the card and refreshes the
    /// pending-end banner.
    /// </summary>
    public async Task DeleteCardAsync(Card card)
    {
        // An offer id alone triggers the end call, even when the card is not flagged as on eBay.
        var endEbay = App.Ebay.IsConfigured && (card.OnEbay || !string.IsNullOrWhiteSpace(card.Listing?.OfferId));
        var delistTellero = App.Website.HasAuth && !string.IsNullOrWhiteSpace(card.Sku)
            && card.Listing != null && card.Listing.WebsiteStatus != default;
        var ebayFailed = false;
        var telleroFailed = false;
        if (endEbay || delistTellero)
        {
            StatusText = L("Mv_DelistingBeforeDelete");
            if (endEbay)
            {
                try
                {
                    var res = await App.Ebay.EndListingAsync(card);
                    ebayFailed = !res.Success;
                    if (!res.Success)
                        ActivityLogger.Log(ActivityType.Error, "End eBay on delete", $"{card.DisplayTitle}: {res.Error}", "Error", card.Id);
                }
                catch (Exception ex)
                {
                    ebayFailed = true;
                    ActivityLogger.Log(ActivityType.Error, "End eBay on delete", $"{card.DisplayTitle}: {ex.Message}", "Error", card.Id);
                }
            }
            if (delistTellero)
            {
                try
                {
                    var res = await App.Website.DeactivateAsync(card.Sku, false);
                    telleroFailed = !res.Success;
                    if (!res.Success)
                        ActivityLogger.Log(ActivityType.Error, "Delist TELLERO on delete", $"{card.DisplayTitle}: {res.Error}", "Error", card.Id);
                }
                catch (Exception ex)
                {
                    telleroFailed = true;
                    ActivityLogger.Log(ActivityType.Error, "Delist TELLERO on delete", $"{card.DisplayTitle}: {ex.Message}", "Error", card.Id);
                }
            }
        }
        // The soft delete runs whether or not ending or delisting failed; those failure flags are
        // passed on so the listing keeps what the retry needs.
        using (var db = new AppDbContext())
        {
            var live = db.Cards.Include(c => c.Listing).FirstOrDefault(x => x.Id == card.Id);
            if (live != null)
            {
                live.IsDeleted = true;
                live.DeletedUtc = DateTime.UtcNow;
                live.InQueue = false;
                ClearDeletedListing(live.Listing, ebayFailed, telleroFailed);
            }
            // When the save fails, the in-memory card stays untouched and stays in the list, so
            // the UI keeps matching the database.
            if (!TrySave(db)) return;
        }
        // The in-memory copy repeats the database changes because it is a different instance from
        // the one just saved.
        card.IsDeleted = true;
        card.DeletedUtc = DateTime.UtcNow;
        card.InQueue = false;
        ClearDeletedListing(card.Listing, ebayFailed, telleroFailed);
        _all.Remove(card);
        ApplyFilter();
        RaiseCounts();
        // The banner refreshes only after a failed end or delist, so it can show the listing that
        // is still live.
        if (ebayFailed || telleroFailed) RefreshPendingEndBanner();
        ActivityLogger.Log(ActivityType.Card,
            ebayFailed || telleroFailed ? "Card deleted (a listing is still live — retrying)" : "Card deleted",
            card.DisplayTitle, "Deleted", card.Id);
        StatusText = LF("Mv_CardTrashed", card.DisplayTitle);
    }
}
