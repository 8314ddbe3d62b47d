/*
 * Publishes cards to the shop website, pulls grades, imports cards sent from a phone, and runs a
 * periodic sync of sales, offers, messages and deletions. Every change to a card goes through
 * EditCard, which saves the edit to the database and then repeats it on the matching card in _all,
 * so edits must only assign values. StartAutoSync starts a five-minute timer whose ticks call
 * AutoSync, and _autoSyncBusy keeps ticks from overlapping. The sales and deletions cursors in the
 * website settings move only after their items are handled and are saved when they change.
 * PrepareForWebsite runs before both publishing and grading so the website can match a card by
 * SKU.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Data;
using CardScanSeller.Services;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Website;
using CardScanSeller.Views;

namespace CardScanSeller.ViewModels;

/// <summary>Website publishing, grades, phone import, offers, plan info and the background sync.</summary>
public partial class MainViewModel
{
    // Phone-inbox image downloads, on a client of their own with a shorter timeout than App.Http.
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    // A slow sync must not overlap the next tick (a sale would be recorded twice).
    private bool _autoSyncBusy;

    private async Task PublishToWebsite(Card? card)
    {
        // A null card ends quietly; other failures show a status and are logged as errors.
        if (card == null) return;
        try
        {
            // Only blocking health issues stop the publish; each is named by the text for its
            // code, joined with commas.
            var blocks = ListingHealth.Check(card, true).Where(i => i.Severity == HealthSeverity.Block).ToList();
            if (blocks.Count > 0) { StatusText = LF("Web_NotReady", string.Join(", ", blocks.Select(i => L("Health_" + i.Code)))); return; }
            StatusText = LF("Web_Publishing", card.DisplayTitle);

            // The SKU and hosted image URLs are saved before the description is built, so a failed
            // publish keeps them for the retry.
            if (!await PrepareForWebsite(card)) return;

            // The eBay description builder is used here in its website form.
            var html = new EbayDescriptionBuilder(App.EbayTemplate, App.Settings.Current.Ebay).Build(card, forWebsite: true);
            var r = await App.Website.PublishCardAsync(card, html);
            // A quota stop is reported with an upgrade link, falling back to the shop URL, and the
            // card is left unchanged.
            if (r.QuotaExceeded)
            {
                var upgrade = r.UpgradeUrl ?? App.Website.ShopUrl;
                StatusText = LF("Web_QuotaExceeded", r.Error ?? "", upgrade);
                ActivityLogger.Log(ActivityType.Website, "TELLERO quota reached", $"{card.DisplayTitle}: {r.Error} {upgrade}", "Quota", card.Id);
                return;
            }
            if (!r.Success)
            {
                StatusText = LF("Web_Failed", r.Error ?? "");
                ActivityLogger.Log(ActivityType.Error, "Publish to TELLERO", $"{card.DisplayTitle}: {r.Error}", "Error", card.Id);
                return;
            }
            // Listing is not null inside the edit, because EditCard creates one for a card that
            // has none before running it.
            if (!EditCard(card.Id, c =>
                {
                    c.OnWebsite = true;
                    c.Listing!.WebsiteStatus = ListingStatus.Published;
                    c.Listing.WebsiteListingId = r.ListingId;
                    c.Listing.UpdatedUtc = DateTime.UtcNow;
                })) return;
            // The published state can change what the current filter shows.
            ApplyFilter();
            StatusText = LF("Web_Published", card.DisplayTitle);
            ActivityLogger.Log(ActivityType.Website, "Published on TELLERO", card.DisplayTitle, "Published", card.Id);
        }
        catch (Exception ex)
        {
            StatusText = LF("Web_Failed", ex.Message);
            ActivityLogger.Log(ActivityType.Error, "Publish to TELLERO", $"{card.DisplayTitle}: {ex.Message}", "Error", card.Id);
        }
    }

    /// <summary>Gives a blank-SKU card its DESKTOP SKU and hosts its images, saved, so the website can match it
    /// by SKU; both are kept even when the step after fails, so a retry reuses them. False when not saved.</summary>
    private async Task<bool> PrepareForWebsite(Card card)
    {
        // A card that already has a SKU keeps it.
        var sku = string.IsNullOrWhiteSpace(card.Sku) ? NewDesktopSku() : card.Sku;
        // Images are uploaded only when an image host is set up; without one the images keep
        // whatever public URLs they had.
        if (App.ImageHost.IsConfigured) await UploadImages(card);
        if (!EditCard(card.Id, c =>
            {
                c.Sku = sku;
                c.Listing!.Sku = sku;
                // Public URLs are copied by image id from the passed card onto the saved images;
                // where the passed card has none, the image keeps its earlier URL.
                foreach (var i in c.Images)
                    i.PublicUrl = card.Images.FirstOrDefault(x => x.Id == i.Id)?.PublicUrl ?? i.PublicUrl;
            })) return false;
        // The passed instance gets the SKU too, since EditCard only changes it when it is the
        // instance held in _all.
        card.Sku = sku;
        return true;
    }

    private async Task PullTellero()
    {
        // The card is captured once, so a change of selection during the awaits does not redirect
        // the edit.
        var card = SelectedCard;
        if (card == null) return;
        try
        {
            string grade, ai, centering, corners, edges, surface;
            // A cert number takes precedence and the SKU lookup is only the fallback; with
            // neither, the pull stops.
            if (!string.IsNullOrWhiteSpace(card.CertNumber))
            {
                var g = await App.Website.FetchGradeAsync(card.CertNumber);
                if (!g.Success) { StatusText = LF("Web_Failed", g.Error ?? ""); return; }
                (grade, ai, centering, corners, edges, surface) = (g.Grade, g.AiGrade, g.Centering, g.Corners, g.Edges, g.Surface);
            }
            else if (!string.IsNullOrWhiteSpace(card.Sku))
            {
                var r = await App.Website.FetchSellerCardsAsync(new[] { card.Sku });
                if (!r.Success) { StatusText = LF("Web_Failed", r.Error ?? ""); return; }
                // Matching on the desktop SKU ignores case, and the first match wins.
                var s = r.Cards.FirstOrDefault(x => string.Equals(x.DesktopSku, card.Sku, StringComparison.OrdinalIgnoreCase));
                if (s == null) { StatusText = LF("Web_PullNone", card.Sku); return; }
                (grade, ai, centering, corners, edges, surface) = (s.FinalGrade.Trim(), s.AiGrade, s.Centering, s.Corners, s.Edges, s.Surface);
            }
            else { StatusText = L("Web_PullNoKey"); return; }

            // Blank answers (not graded yet) leave what the card already holds.
            static string Keep(string pulled, string old) => string.IsNullOrWhiteSpace(pulled) ? old : pulled.Trim();
            // A non-blank grade also sets the grader; a blank grade leaves grade and grader as
            // they were.
            if (!EditCard(card.Id, c =>
                {
                    if (!string.IsNullOrWhiteSpace(grade)) { c.Grader = "TELLERO"; c.Grade = grade; }
                    // Example: a pulled " 8.5 " over "8" stores "8.5", while a pulled "" keeps
                    // "8".
                    c.CenteringGrade = Keep(centering, c.CenteringGrade);
                    c.CornersGrade = Keep(corners, c.CornersGrade);
                    c.EdgesGrade = Keep(edges, c.EdgesGrade);
                    c.SurfaceGrade = Keep(surface, c.SurfaceGrade);
                    c.TelleroAiGrade = Keep(ai, c.TelleroAiGrade);
                })) return;
            // SelectedCard is raised again so the editor reads the updated fields.
            OnPropertyChanged(nameof(SelectedCard));
            ApplyFilter();
            // Empty grades show as a dash in the status.
            StatusText = LF("Web_Pulled", grade == "" ? "—" : grade, ai == "" ? "—" : ai);
        }
        catch (Exception ex) { StatusText = LF("Web_Failed", ex.Message); }
    }

    private async Task SubmitToGrade()
    {
        try
        {
            // Only grid cards with no grade that were never submitted are sent, so sending a card
            // again needs its SubmittedToGradeUtc cleared.
            var cards = GridCards.Where(c => string.IsNullOrWhiteSpace(c.Grade) && c.SubmittedToGradeUtc == null).ToList();
            if (cards.Count == 0) { StatusText = L("Web_GradeNone"); return; }
            // Graded cards are pulled back by SKU.
            foreach (var c in cards)
                if (!await PrepareForWebsite(c)) return;
            // If any card cannot be prepared, the submission stops before anything is sent; cards
            // prepared before it keep their SKU and image URLs.
            var builder = new EbayDescriptionBuilder(App.EbayTemplate, App.Settings.Current.Ebay);
            // Each card goes with its website description in one batch request.
            var r = await App.Website.SubmitBatchToGradeAsync(cards.Select(c => (c, builder.Build(c, forWebsite: true))).ToList());
            // "not_live" is checked before Success and gets its own message.
            if (r.Code == "not_live") { StatusText = L("Web_GradeNotLive"); return; }
            if (!r.Success) { StatusText = LF("Web_Failed", r.Error ?? r.Code ?? ""); return; }
            // One timestamp marks every card of the batch.
            var now = DateTime.UtcNow;
            foreach (var c in cards) EditCard(c.Id, x => x.SubmittedToGradeUtc = now);
            ApplyFilter();
            // The count shown is what the website reports as queued, not the number of cards sent.
            StatusText = LF("Web_GradeSubmitted", r.Queued);
        }
        catch (Exception ex) { StatusText = LF("Web_Failed", ex.Message); }
    }

    private async Task ImportFromPhone()
    {
        try
        {
            // A failed fetch, an inbox that is not live or an empty one each end the import before
            // anything is written; failure is checked first.
            var feed = await App.Website.FetchInboxAsync();
            if (!feed.Success) { StatusText = LF("Web_Failed", feed.Error ?? ""); return; }
            if (feed.NotLive) { StatusText = L("Web_InboxNotLive"); return; }
            if (feed.Items.Count == 0) { StatusText = L("Web_InboxEmpty"); return; }
            int added = 0, failed = 0;
            // Each item is handled on its own: a failure is counted and logged, and the loop goes
            // on with the next.
            foreach (var it in feed.Items)
            {
                try
                {
                    var card = new Card
                    {
                        Player = it.Player, Year = it.Year, SetName = it.SetName, CardNumber = it.CardNumber,
                        Manufacturer = it.Manufacturer, Category = it.Category, Parallel = it.Parallel,
                        Variation = it.Variation, Insert = it.Insert, PrintRun = it.PrintRun,
                        SerialNumber = it.SerialNumber, Rookie = it.Rookie, HandSigned = it.Autograph,
                        Grader = it.Grader, Grade = it.Grade, CertNumber = it.CertNumber,
                        Status = CardStatus.Draft, InQueue = true,
                    };
                    // The images folder is created if missing before any download is written.
                    Directory.CreateDirectory(AppPaths.ImagesDirectory);
                    // Sides follow the position in the list: three images give Front, Back and
                    // Extra, and only the first is primary.
                    for (var n = 0; n < it.Images.Count; n++)
                    {
                        // Each download gets a fresh GUID file name, so names from different
                        // imports do not collide.
                        var path = Path.Combine(AppPaths.ImagesDirectory, $"phone_{Guid.NewGuid():N}.jpg");
                        await File.WriteAllBytesAsync(path, await DownloadHttp.GetByteArrayAsync(it.Images[n]));
                        // The phone sends the front first, then the back.
                        card.Images.Add(new CardImage
                        {
                            Side = n == 0 ? CardSide.Front : n == 1 ? CardSide.Back : CardSide.Extra,
                            FilePath = path, IsPrimary = n == 0,
                        });
                    }
                    // A failed save counts as failed and skips both the in-memory insert and the
                    // acknowledgement.
                    using (var db = new AppDbContext()) { db.Cards.Add(card); if (!TrySave(db)) { failed++; continue; } }
                    _all.Insert(0, card);
                    added++;
                    // Only a saved card leaves the inbox; a failed one stays there for the next import.
                    var ack = await App.Website.AckInboxAsync(it.Id);
                    // A failed acknowledgement is only logged; the card stays imported and counted
                    // as added.
                    if (!ack.Success)
                        ActivityLogger.Log(ActivityType.Error, "Phone inbox", $"{card.DisplayTitle}: {ack.Error}", "Error", card.Id);
                }
                catch (Exception ex)
                {
                    failed++;
                    ActivityLogger.Log(ActivityType.Error, "Phone inbox", $"{it.Player} {it.Year}: {ex.Message}", "Error");
                }
            }
            ApplyFilter();
            RaiseCounts();
            // Example: four items with one bad download report 3 added and 1 failed.
            StatusText = LF("Web_Imported", added, failed);
        }
        catch (Exception ex) { StatusText = LF("Web_Failed", ex.Message); }
    }

    private void ShowTelleroOffers()
    {
        try
        {
            // The offers window opens only when the website is both set up and signed in.
            if (!App.Website.IsConfigured || !App.Website.HasAuth) { StatusText = L("Web_NotConnected"); return; }
            // The window is shown modally, owned by the main window when there is one.
            new TelleroOffersWindow { Owner = Application.Current?.MainWindow }.ShowDialog();
        }
        catch (Exception ex) { StatusText = LF("Web_Failed", ex.Message); }
    }

    private async Task ShowPlanInfo()
    {
        try
        {
            var e = await App.Website.FetchEntitlementsAsync();
            if (!e.Success) { StatusText = LF("Web_Failed", e.Error ?? ""); return; }
            // Top-up packages are fetched only after the entitlements succeed; an empty package
            // list leaves that section out.
            var packs = await App.Website.FetchTopupPackagesAsync();
            var sb = new StringBuilder();
            sb.AppendLine(LF("Web_PlanTier", e.Tier));
            sb.AppendLine(LF("Web_PlanExpires", e.MembershipExpiresAt == "" ? "—" : e.MembershipExpiresAt));
            sb.AppendLine();
            // Unlimited or free quotas show only their use; the others show used, cap and
            // remaining.
            foreach (var (key, q) in e.Quotas)
                sb.AppendLine(q.Unlimited || q.Free ? LF("Web_PlanQuotaUnlimited", key, q.Used) : LF("Web_PlanQuota", key, q.Used, q.Cap, q.Remaining));
            if (packs.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(L("Web_PlanTopups"));
                foreach (var p in packs)
                    sb.AppendLine(LF("Web_PlanTopup", p.Label != "" ? p.Label : $"{p.Qty} {p.Action}", p.PriceUsd));
            }
            MessageBox.Show(sb.ToString(), L("Web_PlanTitle"));
        }
        catch (Exception ex) { StatusText = LF("Web_Failed", ex.Message); }
    }

    /// <summary>
    /// This is async void. The banner is refreshed first, even when the sync itself stays off.
    /// </summary>
    private async void StartAutoSync()
    {
        // Deleted cards still live on a channel are shown from the start.
        RefreshPendingEndBanner();
        // Headless runs (tests, --shoot) have no dispatcher to tick on and stay off the network.
        if (Application.Current?.Dispatcher == null ||
            Environment.GetCommandLineArgs().Any(a => a.StartsWith("--shoot", StringComparison.OrdinalIgnoreCase)))
            return;
        // No sync runs at start; the first tick comes five minutes later.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += async (_, _) => await AutoSync();
        timer.Start();
        // The update check runs once, after the timer is started.
        await FindUpdate();
    }

    private async Task AutoSync()
    {
        // A tick that comes while a sync is still running returns at once rather than waiting.
        if (_autoSyncBusy) return;
        _autoSyncBusy = true;
        try
        {
            // Through the command, so a sync the user already started (or any heavy job) is not run twice.
            if (App.Ebay.IsConfigured && SyncEbayCommand.CanExecute(null)) await SyncEbayCommand.ExecuteAsync(null);
            // Without website setup and sign-in, only the eBay sync runs.
            if (!App.Website.IsConfigured || !App.Website.HasAuth) return;
            var web = App.Settings.Current.Website;
            // The cursors and locks are copied first, so settings are written only when a read
            // changed them.
            var (cursor, locks, deletions) = (web.SalesCursor, web.AuctionLockedSkus, web.DeletionsCursor);
            // Sales are read first, then deletions; each moves its own cursor on web.
            await ReadSellerActivity(web);
            await ReadDeletions(web);
            if (cursor != web.SalesCursor || locks != web.AuctionLockedSkus || deletions != web.DeletionsCursor)
                App.Settings.Save();
        }
        catch (Exception ex)
        {
            StatusText = LF("Web_Failed", ex.Message);
            ActivityLogger.Log(ActivityType.Error, "TELLERO sync", ex.Message, "Error");
        }
        finally { _autoSyncBusy = false; }
    }

    /// <summary>Offers, messages and sales are logged once each; sales mark the card sold; auction locks kept.</summary>
    private async Task ReadSellerActivity(WebsiteOptions web)
    {
        // Reading starts at the saved sales cursor; a failed read changes nothing.
        var a = await App.Website.FetchSellerActivityAsync(web.SalesCursor);
        if (!a.Success) { StatusText = LF("Web_Failed", a.Error ?? ""); return; }
        // _seenOffers holds the ids already logged, so each offer is logged once while the app
        // runs.
        foreach (var o in a.Offers)
            if (_seenOffers.Add(o.Id))
                ActivityLogger.Log(ActivityType.Offer, "TELLERO offer",
                    $"{o.Card} · {o.Buyer} · {o.Amount.ToString("0.00", CultureInfo.InvariantCulture)}", o.Status, BySku(o.DesktopSku)?.Id ?? 0);
        // A conversation counts again when its last message changes.
        foreach (var m in a.Messages)
            if (m.Unread > 0 && _seenMsgs.Add($"{m.ConversationId}|{m.LastAt}"))
                ActivityLogger.Log(ActivityType.Message, "TELLERO message", m.LastMessage, $"{m.Unread} unread");
        // The latest SoldAt is picked by ordinal string order, which follows time order only for
        // timestamps in one sortable form; if no value comes back, the old cursor stays.
        var allRecorded = true;
        // Example: three sales with the second failing. The first and third stay in the seen set
        // and the second is removed; the cursor stays put, so all three come back next tick, where
        // only the second is tried again.
        foreach (var s in a.Sales)
            if (_seenTelleroSales.Add(s.DedupeKey) && !await RecordWebsiteSale(s))
            {
                // Not saved: tried again on the next tick.
                _seenTelleroSales.Remove(s.DedupeKey);
                allRecorded = false;
            }
        // The cursor only moves past sales that are all recorded.
        if (allRecorded && a.Sales.Count > 0)
            web.SalesCursor = a.Sales.Select(s => s.SoldAt).Max(StringComparer.Ordinal) ?? web.SalesCursor;
        // The locks are replaced on each successful read, with blanks and duplicates removed; a
        // failed read returns early and keeps the old list.
        web.AuctionLockedSkus = string.Join(",", a.AuctionLocks.Select(l => l.DesktopSku).Where(s => s != "").Distinct());
    }

    private async Task<bool> RecordWebsiteSale(WebsiteService.SaleInfo s)
    {
        // A sale whose SKU matches no card is only logged and counts as recorded, so it does not
        // hold the cursor back.
        var card = BySku(s.DesktopSku);
        // The prefixed order id is the key that stops the same sale being recorded a second time.
        var orderId = $"TELLERO:{s.OrderId}";
        if (card == null)
        {
            ActivityLogger.Log(ActivityType.Sale, "Sold on TELLERO", s.CardName, s.PaymentStatus);
            return true;
        }
        // Recorded before a restart emptied the seen set.
        if (card.Listing?.OrderId == orderId) return true;
        // Example: 2 items at 4.50 give a total of 9.00.
        var total = s.PricePerItem * s.Quantity;
        // A SoldAt that does not parse falls back to the current UTC time; a parsed one without a
        // zone is read as UTC.
        var soldUtc = DateTime.TryParse(s.SoldAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : DateTime.UtcNow;
        // This is taken before the edit: eBay counts as live when its listing is not already sold
        // or shipped and the card is on eBay or holds an offer id.
        var ebayLive = card.Listing?.Status is not (ListingStatus.Sold or ListingStatus.Shipped)
                       && (card.OnEbay || !string.IsNullOrWhiteSpace(card.Listing?.OfferId));
        if (!EditCard(card.Id, c =>
            {
                c.Status = CardStatus.Sold;
                // An existing sold price is kept, while the listing's SoldAmount is always set to
                // this total.
                if (c.SoldPrice <= 0) c.SoldPrice = total;
                c.Listing!.WebsiteStatus = ListingStatus.Sold;
                c.Listing.OrderId = orderId;
                c.Listing.SoldAmount = total;
                c.Listing.SoldUtc = soldUtc;
                c.Listing.UpdatedUtc = DateTime.UtcNow;
            })) return false;
        // A blank payment status is logged as PAID.
        ActivityLogger.Log(ActivityType.Sale, "Sold on TELLERO", card.DisplayTitle,
            s.PaymentStatus == "" ? "PAID" : s.PaymentStatus, card.Id);
        // End the eBay listing so the card cannot sell twice.
        if (ebayLive && App.Ebay.IsConfigured)
        {
            // A failed end is only logged; the sale stays recorded and the method still returns
            // true.
            var end = await App.Ebay.EndListingAsync(card);
            if (end.Success) EditCard(card.Id, c => { c.Listing!.Status = ListingStatus.Ended; c.OnEbay = false; });
            else ActivityLogger.Log(ActivityType.Error, "End eBay after TELLERO sale", $"{card.DisplayTitle}: {end.Error}", "Error", card.Id);
        }
        RefreshViews();
        return true;
    }

    /// <summary>Listings deleted on the website leave the site channel of their cards.</summary>
    private async Task ReadDeletions(WebsiteOptions web)
    {
        // As with sales, reading starts at the saved cursor and a failed read changes nothing.
        var f = await App.Website.FetchDeletionsAsync(web.DeletionsCursor);
        if (!f.Success) { StatusText = LF("Web_Failed", f.Error ?? ""); return; }
        foreach (var d in f.Deletions)
        {
            var card = BySku(d.DesktopSku);
            // Unknown SKUs and cards already off the website are skipped but still move the
            // cursor.
            if (card == null || !card.OnWebsite) continue;
            // A failed save returns before the cursor moves, so the same deletions are read again
            // next tick.
            if (!EditCard(card.Id, c =>
                {
                    c.OnWebsite = false;
                    // A sold listing keeps its sale status.
                    if (c.Listing!.WebsiteStatus is not (ListingStatus.Sold or ListingStatus.Shipped))
                        c.Listing.WebsiteStatus = ListingStatus.Removed;
                })) return;
            ActivityLogger.Log(ActivityType.Website, "Removed on TELLERO", card.DisplayTitle, d.Kind, card.Id);
        }
        if (f.Deletions.Count > 0)
        {
            // As for sales, the latest DeletedAt is picked by ordinal order, and the filter is
            // reapplied only when deletions came in.
            web.DeletionsCursor = f.Deletions.Select(d => d.DeletedAt).Max(StringComparer.Ordinal) ?? web.DeletionsCursor;
            ApplyFilter();
        }
    }

    /// <summary>
    /// A blank SKU matches nothing; otherwise the first card in _all with that SKU is returned,
    /// ignoring case.
    /// </summary>
    private Card? BySku(string sku) => string.IsNullOrWhiteSpace(sku) ? null
        : _all.FirstOrDefault(c => string.Equals(c.Sku, sku, StringComparison.OrdinalIgnoreCase));

    /// <summary>Applies one edit to the saved card, then to its in-memory copy (so the edit may only assign);
    /// a missing listing is created. False when the card is gone or the save failed.</summary>
    private bool EditCard(int id, Action<Card> edit)
    {
        // A fresh context is used for each edit, loading the listing and images so the edit can
        // reach them.
        using var db = new AppDbContext();
        var saved = db.Cards.Include(c => c.Listing).Include(c => c.Images).FirstOrDefault(c => c.Id == id);
        if (saved == null) return false;
        // A card without a listing gets one carrying its SKU, so edits may write c.Listing!
        // without a check.
        saved.Listing ??= new Listing { CardId = saved.Id, Sku = saved.Sku };
        // The edit runs here on the tracked entity and again below on the in-memory copy. It must
        // only assign, because a copy whose listing was just created shares that same Listing
        // object, which the edit then touches twice.
        edit(saved);
        saved.UpdatedUtc = DateTime.UtcNow;
        // The in-memory copy is changed only after the save succeeds, so memory does not show an
        // unsaved edit.
        if (!TrySave(db)) return false;
        if (_all.FirstOrDefault(c => c.Id == id) is { } mem)
        {
            // A copy with no listing takes the saved one, the same object the edit already
            // changed.
            mem.Listing ??= saved.Listing;
            edit(mem);
            // The in-memory time is set to the saved one exactly.
            mem.UpdatedUtc = saved.UpdatedUtc;
            // Same instance: the editor's bindings read the card again.
            if (mem == _selectedCard) { OnPropertyChanged(nameof(SelectedCard)); OnPropertyChanged(nameof(CurrentStep)); }
        }
        return true;
    }
}
