/*
 * Scans sheets of cards into new draft cards, runs the AI identifier over queued cards, and works
 * out which step the selected card needs next. BatchScan acquires pages and, on a two-sided scan,
 * pairs fronts with backs. It crops each page into card images off the UI thread, saves one batch
 * row with its cards, then fills ScanThumbs and PairedResults in the same index order.
 * RunQueueAsync feeds each queued, undocumented card through AutoFill and FillFrom, which write
 * through EditCard so the database and the in-memory list in _all stay alike. RefreshScanHistory
 * rebuilds the sessions, days and year/month/day tree from the saved batches.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Converters;
using CardScanSeller.Data;
using CardScanSeller.Images;
using CardScanSeller.Services;
using CardScanSeller.Services.Ai;
using CardScanSeller.Services.Scanner;

namespace CardScanSeller.ViewModels;

/// <summary>Batch scanning, the AI queue, work steps and the scan history.</summary>
public partial class MainViewModel
{
    /// <summary>The last batch scan: one thumbnail per new card.</summary>
    public ObservableCollection<ScanThumb> ScanThumbs { get; } = new();
    /// <summary>The last batch scan: each new card's front beside its back.</summary>
    public ObservableCollection<PairedResult> PairedResults { get; } = new();

    // With _skipForCardId, the step skipped for that card: it and the steps before it are passed over.
    private WorkStep _skipStep;

    /// <summary>The selected card's first step still to do, past a step skipped for it.</summary>
    public WorkStep CurrentStep
    {
        get
        {
            var c = SelectedCard;
            // With no card selected there is nothing to do, so the step shows Done.
            if (c == null) return WorkStep.Done;
            // Index order is step order: each index is cast to WorkStep in the loop below, so
            // adding or moving an entry needs the enum to match. The connect entry is pending only
            // while neither eBay nor the website is set up.
            bool[] pending =
            {
                !c.Images.Any(i => i.Side == CardSide.Front),
                !c.AiDocumented,
                !App.Ebay.IsConfigured && !App.Website.HasAuth,
                !c.OnEbay,
                !c.OnWebsite,
                c.InQueue,
            };
            // A pending step is returned unless it belongs to the card the skip was set for and is
            // not above the skipped index. Example: skip at 1 for card 7, entries 1 and 4 pending:
            // card 7 gets step 4, any other card gets step 1.
            for (int s = 0; s < pending.Length; s++)
                if (pending[s] && (c.Id != _skipForCardId || s > (int)_skipStep)) return (WorkStep)s;
            // Done also covers a card whose only pending steps all lie at or before its skip.
            return WorkStep.Done;
        }
    }

    /// <summary>
    /// This runs as async void, so every failure has to end in the outer catch, which turns it into
    /// status text instead of letting it escape.
    /// </summary>
    private async void BatchScan()
    {
        try
        {
            var opt = App.Settings.Current.Scanner;
            StatusText = L("Scan_Acquiring");
            // Acquisition uses the scanner settings as they stand at the start; an empty result
            // ends the scan with nothing saved.
            var pages = await _scanner.AcquireAsync(opt.PreferredSource, opt.ShowDeviceUi, opt.UseDuplex);
            if (pages.Count == 0) { StatusText = L("Scan_NoPages"); return; }

            // One batch groups every card of this scan; its id goes into each card's ScanBatchId
            // and into the image file names.
            var batch = new ScanBatch { Label = _scanner.BackendName };
            var cards = new List<Card>();
            // The previous scan's results are cleared before cropping, so the panels only ever
            // show the latest batch.
            ScanThumbs.Clear();
            PairedResults.Clear();
            try
            {
                // sheet counts from 1, so the first sheet's images carry _1 in their names.
                var sheet = 0;
                // Only a two-sided scan has backs; a one-sided one is all fronts.
                var sheets = opt.UseDuplex ? PagePairing.Pair(pages) : pages.Select(p => (p, (ScannedPage?)null)).ToList();
                foreach (var (front, back) in sheets)
                {
                    sheet++;
                    // The prefix is "scan", the first eight characters of the batch id, an
                    // underscore and the sheet number; CropPage adds the side and the crop's
                    // order.
                    var prefix = $"scan{batch.BatchId[..8]}_{sheet}";
                    var fronts = await CropPage(front, CardSide.Front, prefix);
                    // A one-sided sheet gets an empty back list, so its cards have a front only.
                    var backs = back == null ? new() : await CropPage(back, CardSide.Back, prefix);
                    // A back page is the sheet seen from behind, its columns running the other way: in that
                    // order (by row, then by column from the right) the n-th back goes with the n-th front.
                    backs = backs.OrderBy(b => b.Row).ThenByDescending(b => b.Col).ToList();
                    // Cards are made per front, and the i-th back joins the i-th front: backs past
                    // the number of fronts are dropped, and fronts past the number of backs stay
                    // single-sided. Example: backs cropped at row 0, columns 0, 1, 2 are taken in
                    // column order 2, 1, 0.
                    for (int i = 0; i < fronts.Count; i++)
                    {
                        // Every new card starts as a queued draft, which RunQueueAsync picks up
                        // once it has a front image.
                        var card = new Card { Status = CardStatus.Draft, InQueue = true, ScanBatchId = batch.BatchId };
                        card.Images.Add(fronts[i].Image);
                        if (i < backs.Count) card.Images.Add(backs[i].Image);
                        cards.Add(card);
                        // ScanThumbs gains exactly one entry per card, in the same order as cards,
                        // which the PairedResults loop relies on when it reads ScanThumbs[i] for
                        // cards[i].
                        ScanThumbs.Add(new ScanThumb
                        {
                            FilePath = fronts[i].Image.FilePath, Thumb = ThumbOf(fronts[i].Image.FilePath),
                            Order = ScanThumbs.Count, Row = fronts[i].Row, Col = fronts[i].Col,
                        });
                    }
                }
            }
            finally { foreach (var p in pages) p.Image?.Dispose(); }

            // The page bitmaps were released in the finally above whether or not cropping threw;
            // only the saved JPEG files remain. When no card was found on any page, nothing is
            // written to the database.
            if (cards.Count == 0) { StatusText = LF("Scan_NoCards", pages.Count); return; }
            // The batch and its cards go in one save, and a failed save returns before they reach
            // _all. Saving first also gives each card the Id that PairedResults needs.
            using (var db = new AppDbContext())
            {
                db.ScanBatches.Add(batch);
                db.Cards.AddRange(cards);
                if (!TrySave(db)) return;
            }
            for (int i = 0; i < cards.Count; i++)
            {
                // The back is read from the card's own images as added during cropping, so a
                // front-only card gets a null back thumbnail and path.
                var back = cards[i].Images.FirstOrDefault(x => x.Side == CardSide.Back);
                PairedResults.Add(new PairedResult
                {
                    Title = ScanThumbs[i].Label, Front = ScanThumbs[i].Thumb, FrontPath = ScanThumbs[i].FilePath,
                    Back = back == null ? null : ThumbOf(back.FilePath), BackPath = back?.FilePath, CardId = cards[i].Id,
                });
            }
            // The new cards are inserted at the front, so the latest scan leads the list before
            // filtering, counts and history are refreshed.
            _all.InsertRange(0, cards);
            ApplyFilter();
            RaiseCounts();
            RefreshScanHistory();
            ActivityLogger.Log(ActivityType.Scan, "Batch scan",
                $"{cards.Count} card(s) from {pages.Count} page(s) · {batch.Label}", "OK");
            StatusText = LF("Scan_Done", cards.Count, pages.Count);
        }
        catch (Exception ex) { StatusText = LF("Scan_Failed", ex.Message); }
    }

    /// <summary>Every card found on a page, each saved as a JPEG in the images folder.</summary>
    private Task<List<(CardImage Image, int Row, int Col)>> CropPage(ScannedPage page, CardSide side, string prefix) => Task.Run(() =>
    {
        // Task.Run keeps cropping and JPEG writing off the UI thread. The page is converted to a
        // Mat that is disposed at the end of the block.
        using var mat = ImageFiles.ToMat(page.Image);
        // Each detected card comes back with its own image and its row, column and order on the
        // page.
        var found = _imaging.AutoCropMultiple(mat);
        // Only fronts are primary images. The file name joins prefix, side and crop order, so the
        // third crop of a back page ends in "_Back_2".
        var saved = found.Select(d => (new CardImage
        {
            Side = side, IsPrimary = side == CardSide.Front,
            FilePath = ImageFiles.SaveJpeg(d.Image, $"{prefix}_{side}_{d.Order}"),
            Width = d.Image.Width, Height = d.Image.Height,
        }, d.Row, d.Col)).ToList();
        // The crop images are disposed only after ToList has written every file, since the saved
        // entries keep paths and sizes, not the images.
        foreach (var d in found) d.Image.Dispose();
        return saved;
    });

    /// <summary>
    /// Builds a thumbnail by passing a path-only CardImage through CardImageThumbConverter; any
    /// result that is not an ImageSource becomes null.
    /// </summary>
    private static ImageSource? ThumbOf(string path) =>
        new CardImageThumbConverter().Convert(new CardImage { FilePath = path }, typeof(ImageSource), null!, CultureInfo.InvariantCulture) as ImageSource;

    private async Task RunQueueAsync()
    {
        // _cancelPipeline is checked before each card, so the card in progress finishes and the
        // rest stay queued. It is reset here so an earlier stop does not end this run.
        _cancelPipeline = false;
        try
        {
            // The work list is a snapshot taken once: cards that are queued, not yet documented
            // and hold a front image. A card filled here gets AiDocumented and drops out of the
            // next run.
            var todo = _all.Where(c => c.InQueue && !c.AiDocumented && c.Images.Any(i => i.Side == CardSide.Front)).ToList();
            if (todo.Count == 0) { StatusText = L("Queue_Empty"); return; }
            // The AI check comes after the empty check, so an empty queue reports empty even
            // without an AI setup.
            if (!App.Ai.IsConfigured) { StatusText = L("Ai_NotConfigured"); return; }
            var items = new List<ActivityItem>();
            var confidences = new List<double>();
            foreach (var card in todo)
            {
                if (_cancelPipeline) break;
                // Progress counts from 1, so the third of ten cards shows 3 and 10.
                StatusText = LF("Queue_Progress", items.Count + 1, todo.Count);
                var confidence = await AutoFill(card);
                // Only a successful fill adds a confidence and gets a SKU and status. A failure
                // still adds an Error item to the log.
                if (confidence is double v)
                {
                    confidences.Add(v);
                    // An existing SKU is kept; a blank one gets a box SKU from NewBoxSku.
                    var sku = string.IsNullOrWhiteSpace(card.Sku) ? NewBoxSku(card) : card.Sku;
                    // Only a draft becomes Ready: a listed card pulled back into the queue keeps its status.
                    var ready = card.Status == CardStatus.Draft && ListingHealth.CanList(card, false);
                    // SKU and readiness are worked out before this call and only assigned inside
                    // it, since EditCard runs the edit twice, on the saved card and on the
                    // in-memory one.
                    EditCard(card.Id, c => { c.Sku = sku; if (ready) c.Status = CardStatus.ReadyToList; });
                }
                // card.Status reads the in-memory card that EditCard has just updated, so a filled
                // draft logs as ReadyToList.
                items.Add(new ActivityItem
                {
                    Op = "AI fill", Status = confidence == null ? "Error" : card.Status.ToString(),
                    Card = card.DisplayTitle, CardId = card.Id,
                });
            }
            // The average covers successful cards only. Example: confidences 0.9 and 0.7 give 0.8,
            // shown as 80% by P0; with none it is 0.
            var avg = confidences.Count > 0 ? confidences.Average() : 0;
            ActivityLogger.LogBatch(ActivityType.Ai, $"AI queue ({items.Count}) · avg confidence {avg:P0}", items);
            ApplyFilter();
            RaiseCounts();
            // Stopped or done, the count reported is the number of cards attempted, failures
            // included.
            StatusText = LF(_cancelPipeline ? "Queue_Stopped" : "Queue_Done", items.Count, avg);
        }
        catch (Exception ex) { StatusText = LF("Queue_Failed", ex.Message); }
    }

    /// <summary>Identifies the card from its images and fills its fields; the confidence, or null when it failed.</summary>
    private async Task<double?> AutoFill(Card? card)
    {
        // A null card, a missing AI setup or no front file on disk all return null, which
        // RunQueueAsync treats as a failed fill.
        if (card == null) return null;
        if (!App.Ai.IsConfigured) { StatusText = L("Ai_NotConfigured"); return null; }
        // Images whose files are gone are skipped, so a card whose front file is missing cannot be
        // identified even when a back exists.
        var front = card.Images.FirstOrDefault(i => i.Side == CardSide.Front && File.Exists(i.FilePath));
        if (front == null) { StatusText = L("Ai_NoFront"); return null; }
        // The back is optional; without one the identifier gets null in place of the back bytes.
        var back = card.Images.FirstOrDefault(i => i.Side == CardSide.Back && File.Exists(i.FilePath));
        try
        {
            StatusText = L("Ai_Identifying");
            var r = await App.Ai.IdentifyAsync(await File.ReadAllBytesAsync(front.FilePath),
                back == null ? null! : await File.ReadAllBytesAsync(back.FilePath));
            // An unsuccessful answer is logged against the card and leaves it unchanged.
            if (!r.Success)
            {
                ActivityLogger.Log(ActivityType.Error, "AI identify", $"{card.DisplayTitle}: {r.Error}", "Error", card.Id);
                StatusText = LF("Ai_Failed", r.Error ?? "");
                return null;
            }
            // If the card was deleted meanwhile or the save fails, EditCard returns false and the
            // fill counts as failed.
            if (!EditCard(card.Id, c => FillFrom(c, r))) return null;
            // The log shows the confidence as a whole percent, so 0.87 appears as 87%.
            ActivityLogger.Log(ActivityType.Ai, "AI identified", $"{card.DisplayTitle} · {r.Provider} · {r.Confidence:P0}", "OK", card.Id);
            StatusText = LF("Ai_Filled", card.DisplayTitle, r.Confidence);
            return r.Confidence;
        }
        catch (Exception ex)
        {
            // Read, network or identifier exceptions end the same way as a failed answer: logged,
            // shown and null.
            ActivityLogger.Log(ActivityType.Error, "AI identify", $"{card.DisplayTitle}: {ex.Message}", "Error", card.Id);
            StatusText = LF("Ai_Failed", ex.Message);
            return null;
        }
    }

    /// <summary>The fields the identifier returned; a blank one keeps what the card has.</summary>
    private static void FillFrom(Card c, CardIdentification r)
    {
        // A real answer is trimmed, so "  2020 " becomes "2020", while "" or "  " keeps the card's
        // old value.
        static string Or(string found, string had) => string.IsNullOrWhiteSpace(found) ? had : found.Trim();
        c.Category = Or(r.Category, c.Category);
        c.Player = Or(r.Player, c.Player);
        c.Team = Or(r.Team, c.Team);
        c.Year = Or(r.Year, c.Year);
        c.SetName = Or(r.SetName, c.SetName);
        c.CardNumber = Or(r.CardNumber, c.CardNumber);
        c.Manufacturer = Or(r.Manufacturer, c.Manufacturer);
        c.Parallel = Or(r.Parallel, c.Parallel);
        c.Variation = Or(r.Variation, c.Variation);
        c.Insert = Or(r.Insert, c.Insert);
        c.PrintRun = Or(r.PrintRun, c.PrintRun);
        c.Condition = Or(r.Condition, c.Condition);
        c.SerialNumber = Or(r.SerialNumber, c.SerialNumber);
        c.Grade = Or(r.Grade, c.Grade);
        c.Grader = Or(r.Grader, c.Grader);
        c.CertNumber = Or(r.CertNumber, c.CertNumber);
        // These flags only ever turn on here: a card already marked rookie or signed stays so when
        // the identifier says false.
        c.Rookie |= r.Rookie;
        c.HandSigned |= r.Autograph;
        // A zero or negative value counts as no estimate and leaves the earlier one.
        if (r.ValueLow > 0) c.AiValueLow = r.ValueLow;
        if (r.ValueMed > 0) c.AiValueMed = r.ValueMed;
        if (r.ValueHigh > 0) c.AiValueHigh = r.ValueHigh;
        // This is set even when every field came back blank, so the card leaves the AI queue and
        // its details step is no longer pending.
        c.AiDocumented = true;
    }

    private async Task SuggestPrice(Card? card)
    {
        // Exceptions from the website call or the save are caught below and shown as a price
        // failure.
        if (card == null) return;
        try
        {
            var s = await App.Website.SuggestPriceAsync(card);
            // A failed suggestion leaves the card untouched.
            if (!s.Success) { StatusText = LF("Price_Failed", s.Error ?? ""); return; }
            if (EditCard(card.Id, c =>
                {
                    // An answer with no sales keeps the values the card has.
                    if (s.Low > 0) c.AiValueLow = s.Low;
                    // Example: low 0, median 12.50, high 20 keeps the old low, sets the median to
                    // 12.50 and the high to 20.
                    if (s.Median > 0) c.AiValueMed = s.Median;
                    if (s.High > 0) c.AiValueHigh = s.High;
                    // The median becomes the price only when the card has none yet; a price
                    // already set is left alone. A median of 0 leaves the price at 0.
                    if (c.Price == 0) c.Price = s.Median;
                }))
                StatusText = LF("Price_Suggested", s.Low, s.Median, s.High, s.Count);
        }
        catch (Exception ex) { StatusText = LF("Price_Failed", ex.Message); }
    }

    private void OpenSoldComps()
    {
        if (SelectedCard == null) return;
        // Without search terms from the card the URL is null and a status message is shown instead
        // of opening a page.
        var ebay = SoldComps.EbaySoldUrl(SelectedCard);
        if (ebay == null) { StatusText = L("Comps_NoTerms"); return; }
        try
        {
            // The eBay sold-items URL is escaped so it travels as a single query value of the
            // comps page link.
            OpenInBrowser(SoldComps.HundredThirtyPointUrl + "?ebay_url_overwrite=" + Uri.EscapeDataString(ebay));
        }
        catch (Exception ex) { StatusText = LF("Comps_Failed", ex.Message); }
    }

    /// <summary>
    /// This is async void: failures from any step are caught here so none escapes.
    /// </summary>
    private async void DoCurrentStep()
    {
        try
        {
            // CurrentStep is read once, so the action taken is the one for the step shown when the
            // click came.
            switch (CurrentStep)
            {
                case WorkStep.Image: await ScanSide(CardSide.Front); break;
                case WorkStep.Connect: OpenSettings(); break;
                // Through the heavy gate, so no other heavy command runs at the same time.
                case WorkStep.Details: if (AutoFillCommand.CanExecute(null)) await AutoFillCommand.ExecuteAsync(null); break;
                // This step checks CanRunHeavy itself and passes the publish through RunsHeavy,
                // which returns an action that is then awaited.
                case WorkStep.Ebay: if (CanRunHeavy()) await RunsHeavy(() => PublishToEbay(SelectedCard))(); break;
                case WorkStep.Website: if (PublishToWebsiteCommand.CanExecute(null)) await PublishToWebsiteCommand.ExecuteAsync(null); break;
                // Filing to a box acts on the selected card alone.
                case WorkStep.Box: if (SelectedCard != null) FileToBox(new[] { SelectedCard }); break;
            }
        }
        catch (Exception ex) { StatusText = LF("Step_Failed", ex.Message); }
        // This is raised even after a failure, so the shown step is worked out again after
        // whatever the action changed.
        OnPropertyChanged(nameof(CurrentStep));
    }

    private void DoStepSecondary()
    {
        // On Done there is nothing to skip, so the skip is never set to Done.
        if (SelectedCard == null || CurrentStep == WorkStep.Done) return;
        // Only one skip exists at a time: setting it for this card drops any skip held for
        // another. Example: skipping step 2 on card 5 makes CurrentStep report card 5's first
        // pending step above 2.
        _skipStep = CurrentStep;
        _skipForCardId = SelectedCard.Id;
        OnPropertyChanged(nameof(CurrentStep));
    }

    private void PullToEdit(IEnumerable<Card> cards)
    {
        // The input is read once into a list, since it is both counted and read again below.
        var list = cards.ToList();
        // pulled counts only cards whose save succeeded; cards that are gone or failed to save are
        // left out of the number.
        var pulled = list.Count(c => EditCard(c.Id, x => x.InQueue = true));
        ApplyFilter();
        RaiseCounts();
        CurrentPage = "Cards";
        // The first card is selected only when the current filter still shows it in Cards.
        if (list.Count > 0 && Cards.Contains(list[0])) SelectedCard = list[0];
        StatusText = LF("Scan_Pulled", pulled);
    }

    private void RefreshScanHistory()
    {
        List<ScanBatch> batches;
        // A short-lived, non-tracking read: the batches are read-only rows, newest first.
        using (var db = new AppDbContext())
            batches = db.ScanBatches.AsNoTracking().OrderByDescending(b => b.ScannedUtc).ToList();
        // Cards without a batch id are left out; a batch missing from the lookup yields an empty
        // sequence rather than failing.
        var byBatch = _all.Where(c => !string.IsNullOrEmpty(c.ScanBatchId)).ToLookup(c => c.ScanBatchId!);

        // All three views are rebuilt from scratch on every call.
        _allSessions.Clear();
        ScanDays.Clear();
        ScanDateTree.Clear();
        foreach (var b in batches)
        {
            // SQLite gives the time back unspecified; ToLocalTime reads that as UTC, as stored.
            var s = new ScanSessionVm { BatchId = b.BatchId, Label = b.Label, ScannedLocal = b.ScannedUtc.ToLocalTime() };
            s.Cards.AddRange(byBatch[b.BatchId]);
            _allSessions.Add(s);
        }
        // GroupBy keeps the order of first appearance, so days, like the batches, come newest
        // first, and each day's sessions stay newest first.
        foreach (var day in _allSessions.GroupBy(s => s.ScannedLocal.Date))
        {
            var d = new ScanDayVm { Date = day.Key };
            foreach (var s in day) d.Sessions.Add(s);
            ScanDays.Add(d);
        }
        foreach (var year in ScanDays.GroupBy(d => d.Date.Year))
        {
            var y = new ScanDateNode { Name = year.Key.ToString(CultureInfo.InvariantCulture) };
            foreach (var month in year.GroupBy(d => d.Date.Month))
            {
                // The month name follows the current culture, so month 3 shows as "March" under an
                // English culture.
                var m = new ScanDateNode { Name = new DateTime(year.Key, month.Key, 1).ToString("MMMM") };
                // Each leaf node carries its day, so a picked leaf leads straight to that day's
                // sessions.
                foreach (var d in month) m.Children.Add(new ScanDateNode { Name = d.Header, Day = d });
                y.Children.Add(m);
            }
            ScanDateTree.Add(y);
        }
    }
}
