/*
 * Backs the Templates, Messages, Location and Sales pages, plus CSV export and import, zip backup
 * and restore, and app updates. The Templates editor works on the in-memory ListingBlocks. Preview
 * and Restore leave the settings alone, and only SaveBlocks writes the list into App.Settings.
 * Location, Sales and the cards export all read the shared _all card list. Messages are loaded
 * from the database into _allMessages, then filtered into Messages. FindUpdate must run before
 * UpdateNow, because UpdateNow installs only the release that FindUpdate stored in _pendingUpdate.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Data;
using CardScanSeller.Localization;
using CardScanSeller.Services;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Website;
using CardScanSeller.Views;

namespace CardScanSeller.ViewModels;

/// <summary>Templates, Messages, Location and Sales pages, data files and updates.</summary>
public partial class MainViewModel
{
    /// <summary>
    /// Each of these filter setters rebuilds its page only when SetProperty reports a real change,
    /// so assigning the same text again does no work. The banner setter only notifies.
    /// </summary>
    public string LocationSearch { get => _locationSearch; set { if (SetProperty(ref _locationSearch, value)) RefreshLocation(); } }
    public string LocationStatusFilter { get => _locationStatusFilter; set { if (SetProperty(ref _locationStatusFilter, value)) RefreshLocation(); } }
    public string MessageTypeFilter { get => _messageTypeFilter; set { if (SetProperty(ref _messageTypeFilter, value)) FilterMessages(); } }
    public string MessageSearch { get => _messageSearch; set { if (SetProperty(ref _messageSearch, value)) FilterMessages(); } }
    public string UpdateBanner { get => _updateBanner; set => SetProperty(ref _updateBanner, value); }
    [ObservableProperty] public partial DateTime? SalesFrom { get; set; }
    [ObservableProperty] public partial DateTime? SalesTo { get; set; }
    /// <summary>
    /// The generated properties call these hooks after every change of either bound, so the Sales
    /// lists always follow the date pickers.
    /// </summary>
    partial void OnSalesFromChanged(DateTime? value) => RefreshSales();
    partial void OnSalesToChanged(DateTime? value) => RefreshSales();

    /// <summary>True while the Templates page edits the TELLERO (website) block list, false for eBay's.</summary>
    [ObservableProperty] public partial bool EditingTellero { get; set; }

    public ActivityLog? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            // An unchanged selection returns here, so the item list is not cleared and refilled
            // for nothing.
            if (!SetProperty(ref _selectedMessage, value)) return;
            SelectedMessageItems.Clear();
            // The list is cleared first, so a null selection leaves it empty rather than showing
            // the previous message's items.
            if (value != null) foreach (var i in ActivityLogger.ItemsOf(value)) SelectedMessageItems.Add(i);
        }
    }
    private ActivityLog? _selectedMessage;

    public LocationNode? SelectedLocationNode
    {
        get => _selectedLocationNode;
        // A null node shows an empty card list instead of keeping the last node's cards.
        set { if (SetProperty(ref _selectedLocationNode, value)) LocationCards.ReplaceAll(value?.Cards ?? new()); }
    }
    private LocationNode? _selectedLocationNode;

    // The release found by the last check; UpdateNow installs it (or reports up to date when none is kept).
    private UpdateService.UpdateInfo? _pendingUpdate;

    // --- Templates ---

    private void LoadBlocks()
    {
        // Both block lists, eBay's and the website's, live on this options object, and
        // EditingTellero picks which one is used.
        var o = App.Settings.Current.Ebay;
        // Each list gets the defaults once, on first use; a list the user emptied on purpose stays empty.
        if (EditingTellero ? !o.WebsiteDescriptionBlocksInitialized : !o.DescriptionBlocksInitialized)
        {
            // Setting the Initialized flag is what stops this branch from refilling the list
            // later, even after the user has deleted every block.
            if (EditingTellero) { o.WebsiteDescriptionBlocks = DescriptionBlock.Defaults(); o.WebsiteDescriptionBlocksInitialized = true; }
            else { o.DescriptionBlocks = DescriptionBlock.Defaults(); o.DescriptionBlocksInitialized = true; }
            // The flag and the defaults are already set in memory before saving, so a failed save
            // still lets the editor load the defaults.
            try { App.Settings.Save(); }
            catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
        }
        // Clearing discards any unsaved edits in the editor, including edits made for the other
        // target.
        ListingBlocks.Clear();
        foreach (var b in EditingTellero ? o.WebsiteDescriptionBlocks : o.DescriptionBlocks)
            ListingBlocks.Add(new DescriptionBlockVm(b));
    }

    /// <summary>
    /// The key is "custom-" plus the first 8 of the 32 hex digits in the GUID's "N" form, giving
    /// for example "custom-3f2a9c1b".
    /// </summary>
    private void AddBlock() =>
        ListingBlocks.Add(new DescriptionBlockVm { Key = "custom-" + Guid.NewGuid().ToString("N")[..8], Title = L("Tpl_NewBlock") });

    private void RemoveBlock(DescriptionBlockVm? block)
    {
        // The block leaves the editor only; the stored list changes when SaveBlocks runs.
        if (block != null) ListingBlocks.Remove(block);
    }

    private void MoveBlock(DescriptionBlockVm? block, int delta)
    {
        var i = block == null ? -1 : ListingBlocks.IndexOf(block);
        // For example, with 5 blocks: index 0 with delta -1 gives -1 and returns, index 4 with
        // delta +1 gives 5, which is not below Count 5, and returns. A block not in the list gives
        // IndexOf -1 and also returns.
        if (i < 0 || i + delta < 0 || i + delta >= ListingBlocks.Count) return;
        ListingBlocks.Move(i, i + delta);
    }

    private void SaveBlocks()
    {
        try
        {
            var o = App.Settings.Current.Ebay;
            // The editor's order becomes the stored order.
            var list = ListingBlocks.Select(b => b.ToModel()).ToList();
            // The Initialized flag is set here too, so a list saved empty is never replaced by
            // defaults on the next load.
            if (EditingTellero) { o.WebsiteDescriptionBlocks = list; o.WebsiteDescriptionBlocksInitialized = true; }
            else { o.DescriptionBlocks = list; o.DescriptionBlocksInitialized = true; }
            App.Settings.Save();
            // This runs only after Save succeeds. If Save throws, neither the rebuild nor the
            // Saved status happens.
            App.RebuildEbay();
            StatusText = L("Tpl_Saved");
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    private void PreviewBlocks()
    {
        // Without a selection the first card is used. With no cards at all, only a status message
        // is shown.
        var card = SelectedCard ?? _all.FirstOrDefault();
        if (card == null) { StatusText = L("Tpl_NoCard"); return; }
        try
        {
            // A copy of the eBay options carries the unsaved blocks, so the preview changes no setting.
            var opt = JsonSerializer.Deserialize<EbayOptions>(JsonSerializer.Serialize(App.Settings.Current.Ebay))!;
            var list = ListingBlocks.Select(b => b.ToModel()).ToList();
            // Only the list for the current target is replaced in the copy, and forWebsite below
            // follows the same target.
            if (EditingTellero) opt.WebsiteDescriptionBlocks = list; else opt.DescriptionBlocks = list;
            var html = new EbayDescriptionBuilder(App.EbayTemplate, opt)
                .Build(card, embedLocalImages: true, forWebsite: EditingTellero, previewBlocks: true);
            // The file name is fixed, so each preview overwrites the last one.
            var path = Path.Combine(Path.GetTempPath(), "cardscanseller-blocks-preview.html");
            File.WriteAllText(path, html);
            OpenInBrowser(path);
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    private void RestoreBlocks()
    {
        ListingBlocks.Clear();
        // This only refills the editor with defaults; nothing is stored until Save.
        foreach (var b in DescriptionBlock.Defaults()) ListingBlocks.Add(new DescriptionBlockVm(b));
        StatusText = L("Tpl_Restored");
    }

    private void SwitchTemplateTarget(bool tellero)
    {
        // EditingTellero must be set before LoadBlocks, which reads it to choose the list. Unsaved
        // edits in the editor are discarded.
        EditingTellero = tellero;
        LoadBlocks();
        StatusText = L(tellero ? "Tpl_EditingTellero" : "Tpl_EditingEbay");
    }

    private async Task SyncTemplatesFromWeb()
    {
        try
        {
            var r = await App.Website.FetchTemplatesAsync();
            // A failed fetch with no error text shows the message with an empty string, and the
            // editor keeps its current blocks.
            if (!r.Success) { StatusText = LF("Tpl_SyncFailed", r.Error ?? ""); return; }
            var list = EditingTellero ? r.Tellero : r.Ebay;
            // An empty list for the current target also leaves the editor untouched, so a sync
            // cannot wipe the blocks.
            if (list.Count == 0) { StatusText = L("Tpl_SyncEmpty"); return; }
            // Into the editor only; Save keeps them.
            ListingBlocks.Clear();
            foreach (var b in list) ListingBlocks.Add(new DescriptionBlockVm(b));
            StatusText = LF("Tpl_Synced", list.Count);
        }
        catch (Exception ex) { StatusText = LF("Tpl_SyncFailed", ex.Message); }
    }

    private void OpenWebTemplate()
    {
        var site = App.Website.ShopUrl;
        // A blank or whitespace shop URL stops here before any browser is opened.
        if (string.IsNullOrWhiteSpace(site)) { StatusText = L("Tpl_NoWebsite"); return; }
        // The site's pages sit under a locale segment (as /connect-desktop does); the API serves the
        // same templates at {api}/seller/templates.
        try { OpenInBrowser($"{site}/{DeviceLogin.WebLocale(Loc.Instance.CurrentLang)}/seller/templates"); }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    // --- Messages ---

    private void RefreshMessages()
    {
        // The list is cleared before the query, so after a database failure the page shows nothing
        // rather than stale rows, and FilterMessages still runs.
        _allMessages.Clear();
        try
        {
            using var db = new AppDbContext();
            // Newest messages come first, and Id breaks ties between entries with the same
            // timestamp. AsNoTracking keeps these read-only rows out of the change tracker.
            _allMessages.AddRange(db.ActivityLogs.AsNoTracking().OrderByDescending(l => l.CreatedUtc).ThenByDescending(l => l.Id));
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
        FilterMessages();
    }

    private void FilterMessages()
    {
        IEnumerable<ActivityLog> q = _allMessages;
        // The enum name of Type is compared with the filter text, and "All" skips this filter.
        if (MessageTypeFilter != "All") q = q.Where(m => m.Type.ToString() == MessageTypeFilter);
        var s = MessageSearch.Trim();
        if (s.Length > 0) q = q.Where(m => Contains(m.Title, s) || Contains(m.Details, s));
        // Messages holds only the filtered rows, so ExportLog writes exactly what the page shows.
        Messages.Clear();
        foreach (var m in q) Messages.Add(m);
    }

    private void ExportLog() => ExportCsvFile("activity-log", path =>
    {
        CatalogIo.ExportLogCsv(Messages, path);
        return Messages.Count;
    });

    private void ClearOldLog()
    {
        if (MessageBox.Show(L("Msg_ClearOldConfirm"), L("Dlg_Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The cutoff is 90 days before the current UTC time and is compared with CreatedUtc,
            // which is also UTC.
            var cutoff = DateTime.UtcNow.AddDays(-90);
            using var db = new AppDbContext();
            // ExecuteDelete issues one DELETE in the database without loading the rows, and
            // returns the number deleted.
            var n = db.ActivityLogs.Where(l => l.CreatedUtc < cutoff).ExecuteDelete();
            StatusText = LF("Msg_ClearedOld", n);
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
        // The reload runs even after a failure or partial delete, so the page matches the
        // database.
        RefreshMessages();
    }

    // --- Location ---

    private void RefreshLocation()
    {
        IEnumerable<Card> q = _all;
        var s = LocationSearch.Trim();
        // Search text matches any of location, SKU, player or set name.
        if (s.Length > 0)
            q = q.Where(c => Contains(c.BoxLocation, s) || Contains(c.Sku, s) || Contains(c.Player, s) || Contains(c.SetName, s));
        // The keys of LocationStatusFilters; "All" and anything unknown leave the set unfiltered.
        q = LocationStatusFilter switch
        {
            "Draft" => q.Where(c => c.Status == CardStatus.Draft),
            "Ready" => q.Where(c => c.Status == CardStatus.ReadyToList),
            "Listed" => q.Where(c => c.Status == CardStatus.Listed),
            "Sold" => q.Where(c => c.Status == CardStatus.Sold),
            "eBayPublished" => q.Where(c => c.Listing?.Status is ListingStatus.Published or ListingStatus.Auction),
            "eBaySold" => q.Where(c => c.Listing?.Status == ListingStatus.Sold),
            "eBayShipped" => q.Where(c => c.Listing?.Status == ListingStatus.Shipped),
            "eBayEnded" => q.Where(c => c.Listing?.Status == ListingStatus.Ended),
            "TelleroCert" => q.Where(c => IsTellero(c) && !string.IsNullOrWhiteSpace(c.CertNumber)),
            "TelleroGraded" => q.Where(c => IsTellero(c) && !string.IsNullOrWhiteSpace(c.Grade)),
            _ => q
        };
        // The tree always holds one root built from the filtered cards. Assigning it to
        // SelectedLocationNode fills LocationCards through that setter.
        var root = LocationNode.Build(q);
        LocationTree.Clear();
        LocationTree.Add(root);
        SelectedLocationNode = root;
    }

    /// <summary>
    /// The grader name is matched without regard to case.
    /// </summary>
    private static bool IsTellero(Card c) => string.Equals(c.Grader, "TELLERO", StringComparison.OrdinalIgnoreCase);

    // --- Sales ---

    private void RefreshSales()
    {
        // The pickers give local dates; the end day counts whole.
        var from = SalesFrom?.Date;
        // The end bound is midnight after the chosen day, and the comparison below is strict. So a
        // sale at 23:59 local time on the chosen day counts, and one at 00:00 the next day does
        // not.
        var to = SalesTo?.Date.AddDays(1);
        // Both lists are built from this one snapshot. To-ship ignores the date range.
        var sold = _all.Where(c => c.Status == CardStatus.Sold).ToList();
        SoldCards.Clear();
        // When a bound is set, a card with no listing or no SoldUtc gives a null comparison, which
        // is false, so the card drops out. With no bounds every sold card stays.
        foreach (var c in sold
                     .Where(c => (from == null || c.Listing?.SoldUtc?.ToLocalTime() >= from)
                              && (to == null || c.Listing?.SoldUtc?.ToLocalTime() < to))
                     .OrderByDescending(c => c.Listing?.SoldUtc))
            SoldCards.Add(c);
        ToShipCards.Clear();
        // A sold card without a listing gives null, which differs from Shipped, so it counts as
        // still to ship.
        foreach (var c in sold.Where(c => c.Listing?.Status != ListingStatus.Shipped)) ToShipCards.Add(c);
    }

    /// <summary>
    /// This exports SoldCards, the date-filtered list, not every sold card.
    /// </summary>
    private void ExportSold() => ExportCsvFile("sold", path =>
    {
        CatalogIo.ExportSoldCsv(SoldCards, path);
        return SoldCards.Count;
    });

    private void PrintShippingLabel(Card? card)
    {
        // The given card is used, falling back to the selection. A missing listing or a blank
        // address both end with the same status.
        var l = (card ?? SelectedCard)?.Listing;
        if (l == null || string.IsNullOrWhiteSpace(l.ShipToAddress)) { StatusText = L("Sales_NoAddress"); return; }
        Print(L("Sales_ShippingLabel"),
            new Paragraph(new Bold(new Run(l.BuyerName))) { FontSize = 18 },
            new Paragraph(new Run(l.ShipToAddress.Trim())));
    }

    private void PrintPackingInsert(Card? card)
    {
        card ??= SelectedCard;
        if (card == null) return;
        try
        {
            // The QR code carries JSON of the SKU, the cert number and the listing URL, with an
            // empty string when there is no URL.
            var json = JsonSerializer.Serialize(new QrPayload(card.Sku, card.CertNumber, card.Listing?.ListingUrl ?? ""));
            var qr = new BitmapImage();
            using (var bmp = QrImage.Create(json))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                qr.BeginInit();
                // OnLoad makes the BitmapImage read the whole stream at EndInit, so the image
                // stays valid after the using block disposes the stream.
                qr.CacheOption = BitmapCacheOption.OnLoad;
                qr.StreamSource = ms;
                qr.EndInit();
            }
            Print(L("Sales_PackingInsert"),
                new Paragraph(new Bold(new Run(card.DisplayTitle))) { FontSize = 18 },
                new Paragraph(new Run(LF("Sales_PackingSku", card.Sku))),
                new BlockUIContainer(new Image { Source = qr, Width = 150, Height = 150, HorizontalAlignment = HorizontalAlignment.Left }));
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    /// <summary>Prints the blocks as one page through the printer the user picks.</summary>
    private void Print(string title, params Block[] blocks)
    {
        try
        {
            var dlg = new PrintDialog();
            // Cancelling the dialog returns quietly, with no status change.
            if (dlg.ShowDialog() != true) return;
            // Setting the column width to the printable width keeps the FlowDocument in one column
            // instead of splitting the page into several.
            var doc = new FlowDocument { PagePadding = new Thickness(40), ColumnWidth = dlg.PrintableAreaWidth, FontSize = 14 };
            doc.Blocks.AddRange(blocks);
            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title);
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    // --- Data files ---

    /// <summary>Asks for a CSV file name and writes it through <paramref name="write"/>, which returns the row count.</summary>
    private void ExportCsvFile(string name, Func<string, int> write)
    {
        // The suggested name adds the local date, for example "sold-" plus yyyyMMdd plus ".csv".
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = L("Csv_Filter"), FileName = $"{name}-{DateTime.Now:yyyyMMdd}.csv" };
        if (dlg.ShowDialog() != true) return;
        // The writer runs inside the try, so an error while writing shows as a failure and not a
        // count.
        try { StatusText = LF("Csv_Exported", write(dlg.FileName), dlg.FileName); }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    private void ExportCsv() => ExportCsvFile("cards", path =>
    {
        // All cards are exported, whatever filters the pages have applied.
        CatalogIo.ExportCardsCsv(_all, path);
        return _all.Count;
    });

    private void ImportCsv()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L("Csv_Filter") };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var n = CatalogIo.ImportCardsCsv(dlg.FileName);
            ActivityLogger.Log(ActivityType.Card, "CSV import", $"{n} cards from {dlg.FileName}", "OK");
            // Cards are reloaded after import so the pages pick up the new rows.
            LoadCards();
            StatusText = LF("Csv_Imported", n);
        }
        catch (Exception ex) { StatusText = LF("Mv_Failed", ex.Message); }
    }

    private void Backup()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = L("Data_Backup"),
            Filter = L("Data_ZipFilter"),
            FileName = $"tellero-backup-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            CatalogIo.BackupZip(dlg.FileName);
            ActivityLogger.Log(ActivityType.Card, "Backup created", dlg.FileName, "OK");
            StatusText = LF("Mv_BackupDone", dlg.FileName);
        }
        catch (Exception ex) { StatusText = LF("Mv_BackupFailed", ex.Message); }
    }

    private void Restore()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = L("Data_Restore"), Filter = L("Data_ZipFilter") };
        if (dlg.ShowDialog() != true) return;
        // Confirmation is asked only after a file has been chosen.
        if (MessageBox.Show(L("Mv_RestoreConfirm"), L("Dlg_Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            CatalogIo.RestoreZip(dlg.FileName);
            ActivityLogger.Log(ActivityType.Card, "Backup restored", dlg.FileName, "OK");
        }
        catch (Exception ex) { StatusText = LF("Mv_RestoreFailed", ex.Message); return; }
        MessageBox.Show(L("Mv_RestoreDone"), L("Data_Restore"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Restart as the settings' Data section does: the restored settings and catalogue load fresh.
        SettingsWindow.RestartApp();
    }

    // --- Updates ---

    /// <summary>The start-up and the manual check: the release found is kept for UpdateNow and shown in the banner.</summary>
    private async Task FindUpdate()
    {
        // CheckAsync never throws: null is "nothing newer" (or unreachable).
        _pendingUpdate = await _updater.CheckAsync(App.Website.ShopUrl);
        // With no release found the banner is emptied, which clears any earlier notice.
        UpdateBanner = _pendingUpdate == null ? "" : LF("Upd_Available", _pendingUpdate.Version);
    }

    private async Task CheckUpdateManual()
    {
        StatusText = L("Upd_Checking");
        await FindUpdate();
        // After the check, status shows either the current version or the same text as the banner.
        StatusText = _pendingUpdate == null ? LF("Upd_UpToDate", UpdateService.CurrentVersion) : UpdateBanner;
    }

    private async Task UpdateNow()
    {
        try
        {
            // This also covers the case where no check has run yet in this session.
            if (_pendingUpdate == null)
            {
                UpdateBanner = "";
                StatusText = LF("Upd_UpToDate", UpdateService.CurrentVersion);
                return;
            }
            // Progress<int> reports on the context it was created on, so the percentage updates
            // StatusText from the UI thread.
            var progress = new Progress<int>(p => StatusText = LF("Upd_Downloading", p));
            var setup = await _updater.DownloadAsync(_pendingUpdate, progress);
            StatusText = L("Upd_Installing");
            // The installer is applied only after the download finishes, and shutdown follows only
            // if Apply returns without throwing.
            _updater.Apply(setup);
            // As SplashWindow: let the installer's relaunch through the single-instance guard.
            App._shuttingDownForUpdate = true;
            await Task.Delay(400);
            Application.Current.Shutdown();
        }
        catch (Exception ex) { StatusText = LF("Upd_Failed", ex.Message); }
    }
}
