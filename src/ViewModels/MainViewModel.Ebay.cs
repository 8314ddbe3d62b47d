/*
 * Runs the eBay work of the main window and keeps the in-memory cards (_all), the database and the
 * Listings page in step. A publish goes card by card through PublishAndSave and PublishOne, in
 * this order: auction lock, health check, SKU, image hosting, a reservation with the website, then
 * either the eBay API or the website's own eBay connection, with the result written to the card's
 * Listing. Revise, end and tracking act on one card and save only after the remote call succeeds.
 * Sync reloads the touched cards from the database. Deleted cards whose listing is still live feed
 * a banner and a per-channel retry.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Data;
using CardScanSeller.Services;
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.ViewModels;

/// <summary>eBay publishing, revising, ending, tracking, sync and the Listings page.</summary>
public partial class MainViewModel
{
    /// <summary>
    /// SetProperty returns false for an equal value, so the list is rebuilt only on a real change.
    /// </summary>
    public string ListingFilter { get => _listingFilter; set { if (SetProperty(ref _listingFilter, value)) RefreshListings(); } }
    public string ListingSearch { get => _listingSearch; set { if (SetProperty(ref _listingSearch, value)) RefreshListings(); } }
    [ObservableProperty] public partial DateTime? ListingsFrom { get; set; }
    [ObservableProperty] public partial DateTime? ListingsTo { get; set; }
    partial void OnListingsFromChanged(DateTime? value) => RefreshListings();
    partial void OnListingsToChanged(DateTime? value) => RefreshListings();
    /// <summary>
    /// An empty string means no deleted card is still live. RetryPendingTakedowns tests for exactly
    /// that.
    /// </summary>
    public string PendingEndBanner { get => _pendingEndBanner; set => SetProperty(ref _pendingEndBanner, value); }

    // ---------------- publish ----------------

    /// <summary>Publishes the grid's Ready cards (the selected one when none is), or only the card given.</summary>
    private async Task PublishToEbay(Card? only = null)
    {
        // A given card wins. Otherwise the grid's Ready cards are used, so with three Ready cards
        // a selected draft is left out.
        var cards = only != null ? new List<Card> { only } : GridCards.Where(c => c.Status == CardStatus.ReadyToList).ToList();
        // The selected card is the fallback only when no card is Ready.
        if (cards.Count == 0 && SelectedCard != null) cards.Add(SelectedCard);
        if (cards.Count == 0) { StatusText = L("Eb_NothingToPublish"); return; }
        // The rows are rebuilt for each run, so RetryFailedBatch later sees only this run's cards.
        BatchResults.Clear();
        foreach (var c in cards) BatchResults.Add(new BatchPublishResult(c));
        // A snapshot of the rows is passed, so the loop does not run over the live collection.
        await RunPublishBatch(BatchResults.ToList());
    }

    /// <summary>
    /// The same row objects are reused, so their Error and Success are overwritten in place. A row
    /// that succeeds drops out of the next retry.
    /// </summary>
    private Task RetryFailedBatch() => RunPublishBatch(BatchResults.Where(r => !r.Success).ToList());

    /// <summary>Publishes the rows' cards one by one; CancelBatchCommand stops it between cards.</summary>
    private async Task RunPublishBatch(List<BatchPublishResult> rows)
    {
        // Reset first, so a stop left over from an earlier run does not end this one at once.
        _cancelBatch = false;
        var items = new List<ActivityItem>();
        int ok = 0;
        foreach (var row in rows)
        {
            if (_cancelBatch) break;
            // One item is added per card processed, so items.Count + 1 is the 1-based position.
            // For example, the third of five rows shows 3 of 5.
            StatusText = LF("Eb_Publishing", items.Count + 1, rows.Count, row.Title);
            row.Error = await PublishAndSave(row.Card);
            row.Success = row.Error == null;
            if (row.Success) ok++;
            items.Add(new ActivityItem { Op = "Publish to eBay", Status = row.Error ?? "Published", Card = row.Title, CardId = row.Card.Id });
        }
        // One batch entry is logged, and only when at least one card was attempted. Its title
        // counts successes against attempts, for example (2/3).
        if (items.Count > 0) ActivityLogger.LogBatch(ActivityType.Ebay, $"eBay publish ({ok}/{items.Count})", items);
        RefreshViews();
        // After a stop, the counts cover only the cards attempted, not all the rows.
        StatusText = LF(_cancelBatch ? "Eb_PublishStopped" : "Eb_PublishDone", ok, items.Count);
    }

    /// <summary>Publishes one card and saves what changed on it (SKU, hosted image URLs, listing),
    /// also after a failure so a retry does not upload again. Null on success, else the reason.</summary>
    private async Task<string?> PublishAndSave(Card card)
    {
        string? error;
        try { error = await PublishOne(card); }
        catch (Exception ex) { error = ex.Message; }
        // The save runs after a failure or exception too. When the save itself fails, the status
        // text becomes the error, but ??= keeps an earlier publish error.
        if (!SaveCards(new[] { card })) error ??= StatusText;
        return error;
    }

    private async Task<string?> PublishOne(Card card)
    {
        // A SKU the website holds in a running auction is neither published nor revised here.
        if (App.Settings.Current.Website.AuctionLockedSkus.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(card.Sku, StringComparer.OrdinalIgnoreCase)) return L("Offers_AuctionLocked");
        // Health first, so a blocked card does not use up a DESKTOP sequence number.
        var blocks = ListingHealth.Check(card, false).Where(i => i.Severity == HealthSeverity.Block).ToList();
        if (blocks.Count > 0) return string.Join(", ", blocks.Select(i => L("Health_" + i.Code)));
        // A card that already has a SKU keeps it, so a republish or revise reuses it.
        if (string.IsNullOrWhiteSpace(card.Sku)) card.Sku = NewDesktopSku();
        // Images are hosted before the reservation and the eBay call. Their URLs stick to the card
        // and are saved even if a later step fails.
        await UploadImages(card);

        // The reservation comes before any eBay call. When it fails, eBay is not contacted, and a
        // quota error links to the upgrade URL or else the shop URL.
        var reserve = await App.Website.ReserveEbaySyncAsync(card.Sku);
        if (!reserve.Success)
            return reserve.QuotaExceeded ? LF("Eb_QuotaExceeded", reserve.UpgradeUrl ?? App.Website.ShopUrl) : reserve.Error ?? L("Lst_Error");

        string? offerId, listingId, url;
        // With eBay keys the card goes straight to the eBay API. Without them, the website's
        // product is listed instead.
        if (App.Ebay.IsConfigured)
        {
            var p = await App.Ebay.PublishCardAsync(card);
            if (!p.Success) return p.Error ?? L("Lst_Error");
            (offerId, listingId, url) = (p.OfferId, p.ListingId, p.ListingUrl);
        }
        else
        {
            // Without eBay keys the website lists its own product on the shop's connected eBay account.
            var productId = card.Listing?.WebsiteListingId;
            // The website route needs the website's own product id on the listing.
            if (string.IsNullOrWhiteSpace(productId)) return L("Eb_NoWebsiteListing");
            var w = await App.Website.ListOnEbayAsync(productId, card.Listing?.CategoryId);
            // The message falls back from the website's error, to its code, to a generic text.
            if (!w.Success) return w.Error ?? w.Code ?? L("Lst_Error");
            (offerId, listingId, url) = (w.OfferId, w.ListingId, string.IsNullOrWhiteSpace(w.ListingId) ? null : $"https://www.ebay.com/itm/{w.ListingId}");
        }
        // A missing Listing is created. Its fields are overwritten on every publish, and a revise
        // counts as one.
        var l = card.Listing ??= new Listing { CardId = card.Id };
        l.Sku = card.Sku;
        l.OfferId = offerId;
        l.ListingId = listingId;
        l.ListingUrl = url;
        l.Status = ListingStatus.Published;
        l.UpdatedUtc = card.UpdatedUtc = DateTime.UtcNow;
        // The publish time is set only the first time, so a revise keeps it. The 90-day stale
        // count and the Listings date range depend on it.
        l.PublishedUtc ??= l.UpdatedUtc;
        l.Price = card.Price;
        card.Status = CardStatus.Listed;
        // OnEbay together with Published status is what EbayLive later treats as a live listing.
        card.OnEbay = true;
        return null;
    }

    /// <summary>A DESKTOP-NNNNNNN SKU; deleted cards' SKUs count too, so a SKU is never reissued.</summary>
    private static string NewDesktopSku()
    {
        using var db = new AppDbContext();
        return SkuGenerator.GenerateDesktopId(db.Cards.Select(c => c.Sku).ToList());
    }

    /// <summary>Hosts each local image that has no public URL yet (a host that is not set up returns none).</summary>
    private static async Task UploadImages(Card card)
    {
        // Only images without a public URL whose file still exists are uploaded. A null result
        // leaves the URL blank, so the next publish tries again.
        foreach (var img in card.Images.Where(i => string.IsNullOrWhiteSpace(i.PublicUrl) && File.Exists(i.FilePath)))
            img.PublicUrl = await App.ImageHost.UploadAsync(img.FilePath);
    }

    private void RefreshViews()
    {
        // Cards and Listings are always refreshed; Sales is refreshed only while it is the page on
        // show.
        RefreshCards();
        RefreshListings();
        if (CurrentPage == "Sales") RefreshSales();
    }

    /// <summary>Revise and End act on a live eBay listing only: not sold, shipped, ended or removed.</summary>
    private static bool EbayLive(Card card) => card.OnEbay &&
        card.Listing?.Status is not (ListingStatus.Sold or ListingStatus.Shipped or ListingStatus.Ended or ListingStatus.Removed);

    // ---------------- revise, end, tracking ----------------

    private async Task ReviseEbay(Card? card)
    {
        if (card == null) return;
        // A card with OnEbay set and no Listing at all still counts as live here.
        if (!EbayLive(card)) { StatusText = L("Eb_NotOnEbay"); return; }
        StatusText = LF("Eb_Publishing", 1, 1, card.DisplayTitle);
        // Revising reuses the whole publish path, so the auction lock, health check and
        // reservation apply again, and the card is sent in full.
        var error = await PublishAndSave(card);
        ActivityLogger.Log(error == null ? ActivityType.Ebay : ActivityType.Error, "eBay listing revised",
            error == null ? card.DisplayTitle : $"{card.DisplayTitle}: {error}", error == null ? "Published" : "Error", card.Id);
        StatusText = error == null ? LF("Eb_Revised", card.DisplayTitle) : LF("Eb_Failed", error);
        RefreshViews();
    }

    private async Task EndEbay(Card? card)
    {
        if (card == null) return;
        if (!EbayLive(card)) { StatusText = L("Eb_NotOnEbay"); return; }
        try
        {
            bool ok;
            string? error;
            // Ending follows the same two routes as publishing. Without eBay keys and without a
            // website product id, the end is refused.
            if (App.Ebay.IsConfigured)
            {
                var r = await App.Ebay.EndListingAsync(card);
                (ok, error) = (r.Success, r.Error);
            }
            else if (string.IsNullOrWhiteSpace(card.Listing?.WebsiteListingId))
                (ok, error) = (false, L("Eb_NoWebsiteListing"));
            else
            {
                var r = await App.Website.EndEbayListingAsync(card.Listing.WebsiteListingId);
                (ok, error) = (r.Success, r.Error ?? r.Code);
            }
            if (!ok)
            {
                ActivityLogger.Log(ActivityType.Error, "End eBay listing", $"{card.DisplayTitle}: {error}", "Error", card.Id);
                StatusText = LF("Eb_Failed", error ?? "");
                return;
            }
            // The ended state is written only after the remote end succeeds; a Listing is created
            // if the card had none.
            var l = card.Listing ??= new Listing { CardId = card.Id, Sku = card.Sku };
            l.Status = ListingStatus.Ended;
            l.UpdatedUtc = card.UpdatedUtc = DateTime.UtcNow;
            card.OnEbay = false;
            if (!SaveCards(new[] { card })) return;
            ActivityLogger.Log(ActivityType.Ebay, "eBay listing ended", card.DisplayTitle, "Ended", card.Id);
            StatusText = LF("Eb_Ended", card.DisplayTitle);
            RefreshViews();
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    private async Task UploadTracking(Card? card)
    {
        if (card?.Listing == null) { StatusText = L("Eb_NoSale"); return; }
        // InputBox returns an empty string on Cancel. The carrier defaults to USPS and may end up
        // empty, but an empty number, including a cancel, stops here.
        var carrier = Microsoft.VisualBasic.Interaction.InputBox(L("Eb_AskCarrier"), L("Eb_TrackingTitle"), "USPS").Trim();
        var number = Microsoft.VisualBasic.Interaction.InputBox(L("Eb_AskTrackingNo"), L("Eb_TrackingTitle")).Trim();
        if (number.Length == 0) return;
        try
        {
            var orderId = card.Listing.OrderId ?? "";
            bool ok;
            string? error;
            // Order ids with the website prefix go to the website. All others, an empty id
            // included, go to eBay's tracking upload.
            if (orderId.StartsWith("TELLERO:", StringComparison.Ordinal))
            {
                // The website's own order id follows the prefix (anything after a further ':' is not part of it).
                var r = await App.Website.PushTrackingAsync(orderId["TELLERO:".Length..].Split(':')[0], number, carrier);
                (ok, error) = (r.Success, r.Error);
            }
            else
            {
                var r = await App.Ebay.UploadTrackingAsync(card, carrier, number);
                (ok, error) = (r.Success, r.Error);
            }
            if (!ok)
            {
                ActivityLogger.Log(ActivityType.Error, "Upload tracking", $"{card.DisplayTitle}: {error}", "Error", card.Id);
                StatusText = LF("Eb_Failed", error ?? "");
                return;
            }
            // Shipped status makes EbayLive false, so the card can no longer be revised or ended.
            card.Listing.Status = ListingStatus.Shipped;
            card.Listing.UpdatedUtc = card.UpdatedUtc = DateTime.UtcNow;
            if (!SaveCards(new[] { card })) return;
            ActivityLogger.Log(ActivityType.Sale, "Tracking uploaded", $"{card.DisplayTitle} · {carrier} {number}", "Shipped", card.Id);
            StatusText = LF("Eb_Shipped", card.DisplayTitle);
            RefreshViews();
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    // ---------------- sync ----------------

    private async Task SyncEbay()
    {
        try
        {
            StatusText = L("Eb_Syncing");
            // The whole in-memory list is handed to the sync, not just the filtered view.
            var r = await App.Ebay.SyncAsync(_all);
            if (!r.Success)
            {
                ActivityLogger.Log(ActivityType.Error, "eBay sync", r.Error ?? "", "Error");
                StatusText = LF("Eb_Failed", r.Error ?? "");
                return;
            }
            var touched = await ApplyEbaySyncAsync(r);
            // Per-card changes and a skipped order fetch are kept for the Messages page.
            if (r.Lines.Count > 0) ActivityLogger.Log(ActivityType.Ebay, "eBay sync", string.Join("\n", r.Lines), "Synced");
            // A failed save has already put its error in the status line; keep it there.
            if (StatusText == L("Eb_Syncing")) StatusText = LF("Eb_SyncDone", r.Reconciled, touched);
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    /// <summary>Copies what ApplyEbaySyncAsync just saved onto the matching cards of _all.</summary>
    private void ApplySyncToMemory(EbayService.SyncResult r)
    {
        // SKUs come from both the offer statuses and the orders and are compared ignoring case.
        // Cards with a blank SKU match only a blank SKU.
        var skus = new HashSet<string>(r.OfferStatusBySku.Keys.Concat(r.Orders.Select(o => o.Sku)), StringComparer.OrdinalIgnoreCase);
        var hit = _all.Where(c => skus.Contains(c.Sku)).ToList();
        var ids = hit.Select(c => c.Id).ToList();
        using (var db = new AppDbContext())
        {
            // One untracked query loads all the matched cards with their listings. A card the
            // query does not return is skipped and keeps its in-memory state.
            var saved = db.Cards.AsNoTracking().Include(c => c.Listing).Where(c => ids.Contains(c.Id)).ToDictionary(c => c.Id);
            foreach (var c in hit)
            {
                if (!saved.TryGetValue(c.Id, out var s)) continue;
                // Only the listing, status, sold price and update time are copied; other in-memory
                // edits stay as they are.
                c.Listing = s.Listing;
                c.Status = s.Status;
                c.SoldPrice = s.SoldPrice;
                c.UpdatedUtc = s.UpdatedUtc;
            }
        }
        RefreshViews();
    }

    private decimal EstimateEbayFee(decimal total, bool includePerOrderFee)
    {
        var o = App.Settings.Current.Ebay;
        // For example, a total of 25.00 at 13.25% plus a 0.30 per-order fee gives 3.3125 + 0.30 =
        // 3.6125, which rounds to 3.61. An exact midpoint such as 0.005 rounds away from zero to
        // 0.01.
        return Math.Round(total * o.FinalValueFeePercent / 100m + (includePerOrderFee ? o.PerOrderFeeUsd : 0m), 2, MidpointRounding.AwayFromZero);
    }

    // ---------------- preview, links ----------------

    private void PreviewDescription()
    {
        if (SelectedCard == null) { StatusText = L("Tpl_NoCard"); return; }
        try
        {
            // Local images are embedded, so the preview works before any image is hosted.
            var html = new EbayDescriptionBuilder(App.EbayTemplate, App.Settings.Current.Ebay).Build(SelectedCard, embedLocalImages: true);
            // Each card has one preview file in the temp folder, and it is overwritten on each
            // preview.
            var path = Path.Combine(Path.GetTempPath(), $"cardscanseller-preview-{SelectedCard.Id}.html");
            File.WriteAllText(path, html);
            OpenInBrowser(path);
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    private void OpenListingUrl(Listing? listing)
    {
        if (string.IsNullOrWhiteSpace(listing?.ListingUrl)) { StatusText = L("Eb_NoListingUrl"); return; }
        try { OpenInBrowser(listing.ListingUrl); }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    /// <summary>
    /// UseShellExecute is needed on .NET so that a file path or URL opens in its default handler
    /// rather than being run as a program.
    /// </summary>
    private static void OpenInBrowser(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    // ---------------- deleted cards still live ----------------

    private static bool IsLive(ListingStatus s) => s is ListingStatus.Published or ListingStatus.Auction;

    /// <summary>Deleted cards whose listing is still live on eBay or on the website.</summary>
    private static IQueryable<Card> PendingTakedowns(AppDbContext db) =>
        db.Cards.Include(c => c.Listing).Where(c => c.IsDeleted && c.Listing != null &&
            (c.Listing.Status == ListingStatus.Published || c.Listing.Status == ListingStatus.Auction ||
             c.Listing.WebsiteStatus == ListingStatus.Published || c.Listing.WebsiteStatus == ListingStatus.Auction));

    /// <summary>
    /// For example, if the eBay end succeeded and the website delist failed, Status becomes Removed
    /// and WebsiteStatus stays live, so the card is still pending.
    /// </summary>
    private static void ClearDeletedListing(Listing? listing, bool ebayEndFailed, bool telleroDelistFailed)
    {
        if (listing == null) return;
        // A failed channel keeps its live status, so the banner and the retry still find it.
        if (!ebayEndFailed && IsLive(listing.Status)) listing.Status = ListingStatus.Removed;
        if (!telleroDelistFailed && IsLive(listing.WebsiteStatus)) listing.WebsiteStatus = ListingStatus.Removed;
        listing.UpdatedUtc = DateTime.UtcNow;
    }

    private void RefreshPendingEndBanner()
    {
        try
        {
            using var db = new AppDbContext();
            // The database is counted again on each call, so the banner shows the saved state.
            var n = PendingTakedowns(db).Count();
            PendingEndBanner = n == 0 ? "" : LF("Eb_PendingEnds", n);
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); }
    }

    private async Task RetryPendingTakedowns()
    {
        try
        {
            using var db = new AppDbContext();
            // The query is materialised first, so it is not left open across the remote awaits.
            // All changes go into one save after the loop.
            foreach (var c in PendingTakedowns(db).ToList())
            {
                var l = c.Listing!;
                // A live channel that cannot be tried now counts as failed, so it stays pending.
                bool ebayFailed = IsLive(l.Status), telleroFailed = IsLive(l.WebsiteStatus);
                // Without eBay keys the eBay side stays failed and is retried the next time.
                if (ebayFailed && App.Ebay.IsConfigured)
                {
                    var r = await App.Ebay.EndListingAsync(c);
                    ebayFailed = !r.Success;
                    if (!r.Success) ActivityLogger.Log(ActivityType.Error, "End eBay on delete", $"{c.DisplayTitle}: {r.Error}", "Error", c.Id);
                }
                // The website side is tried only with website auth and a SKU; otherwise it stays
                // failed.
                if (telleroFailed && App.Website.HasAuth && !string.IsNullOrWhiteSpace(c.Sku))
                {
                    var r = await App.Website.DeactivateAsync(c.Sku, false);
                    telleroFailed = !r.Success;
                    if (!r.Success) ActivityLogger.Log(ActivityType.Error, "Delist TELLERO on delete", $"{c.DisplayTitle}: {r.Error}", "Error", c.Id);
                }
                ClearDeletedListing(l, ebayFailed, telleroFailed);
            }
            // On a failed save the method returns early, and the status text keeps the save error
            // instead of a banner refresh.
            if (!TrySave(db)) return;
        }
        catch (Exception ex) { StatusText = LF("Eb_Failed", ex.Message); return; }
        RefreshPendingEndBanner();
        // When cards remain, the banner text doubles as the status message.
        StatusText = PendingEndBanner == "" ? L("Eb_TakedownsDone") : PendingEndBanner;
    }

    // ---------------- Listings page ----------------

    private void RefreshListings()
    {
        // Each label maps to an eBay listing status. The two website labels are handled below, and
        // any other label, such as one for all cards, gives no status filter.
        ListingStatus? ebay = ListingFilter switch
        {
            "For sale" => ListingStatus.Published,
            "Auction" => ListingStatus.Auction,
            "Sold" => ListingStatus.Sold,
            "Shipped" => ListingStatus.Shipped,
            "Out of stock" => ListingStatus.OutOfStock,
            "Paused" => ListingStatus.Paused,
            "Error" => ListingStatus.Error,
            "Not listed" => ListingStatus.NotListed,
            _ => null
        };
        IEnumerable<Card> q = _all;
        // A card with no Listing counts as Not listed.
        if (ebay != null) q = q.Where(c => (c.Listing?.Status ?? ListingStatus.NotListed) == ebay);
        else if (ListingFilter == "TELLERO live") q = q.Where(c => c.Listing != null && IsLive(c.Listing.WebsiteStatus));
        else if (ListingFilter == "TELLERO sold") q = q.Where(c => c.Listing?.WebsiteStatus == ListingStatus.Sold);

        if (!string.IsNullOrWhiteSpace(ListingSearch))
        {
            // The same fields as the Cards page search.
            var s = ListingSearch.Trim();
            q = q.Where(c => MatchesSearch(c, s));
        }
        // The range is in local calendar days, both ends included; a card never published is outside it.
        if (ListingsFrom is { } from) q = q.Where(c => c.Listing?.PublishedUtc?.ToLocalTime().Date >= from.Date);
        if (ListingsTo is { } to) q = q.Where(c => c.Listing?.PublishedUtc?.ToLocalTime().Date <= to.Date);
        ListingCards.ReplaceAll(q);
    }
}
