using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using OpenCvSharp;
using CardScanSeller.Data;
using CardScanSeller.Images;
using CardScanSeller.Services;
using CardScanSeller.Services.Box;
using CardScanSeller.Views;

namespace CardScanSeller.ViewModels;

/// <summary>Cards page: filters, counts, editing and images.</summary>
public partial class MainViewModel
{
    public IReadOnlyList<FilterOption> LocationStatusFilters { get; }

    public Card? SelectedCard
    {
        get => _selectedCard;
        set
        {
            if (!SetProperty(ref _selectedCard, value)) return;
            RefreshGallery();
            RefreshSportSuggestions();
            OnPropertyChanged(nameof(CurrentStep));
        }
    }
    private Card? _selectedCard;

    private void RefreshGallery()
    {
        GalleryImages.Clear();
        if (_selectedCard != null) foreach (var i in _selectedCard.Images) GalleryImages.Add(i);
    }

    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilter(); } }
    public string StatusFilter { get => _statusFilter; set { if (SetProperty(ref _statusFilter, value)) ApplyFilter(); } }
    public IReadOnlyList<string> TeamSuggestions { get => _teamSuggestions; set => SetProperty(ref _teamSuggestions, value); }
    public IReadOnlyList<string> SetSuggestions { get => _setSuggestions; set => SetProperty(ref _setSuggestions, value); }
    public IReadOnlyList<string> YearSuggestions { get => _yearSuggestions; set => SetProperty(ref _yearSuggestions, value); }
    public string CurrentPage { get => _currentPage; set { if (SetProperty(ref _currentPage, value)) OnPageChanged(); } }

    [ObservableProperty] public partial bool FilterRookie { get; set; }
    [ObservableProperty] public partial bool FilterAuto { get; set; }
    [ObservableProperty] public partial bool FilterMem { get; set; }
    [ObservableProperty] public partial bool FilterSerial { get; set; }
    partial void OnFilterRookieChanged(bool value) => ApplyFilter();
    partial void OnFilterAutoChanged(bool value) => ApplyFilter();
    partial void OnFilterMemChanged(bool value) => ApplyFilter();
    partial void OnFilterSerialChanged(bool value) => ApplyFilter();

    public int TotalCount => _all.Count;
    public int DraftCount => _all.Count(c => c.Status == CardStatus.Draft);
    public int ReadyCount => _all.Count(c => c.Status == CardStatus.ReadyToList);
    public int ListedCount => _all.Count(c => c.Status == CardStatus.Listed);
    public int SoldCount => _all.Count(c => c.Status == CardStatus.Sold);
    public int QueueCount => _all.Count(c => c.InQueue);
    public decimal InventoryValue => _all.Where(c => c.Status != CardStatus.Sold).Sum(c => c.Price * c.Quantity);
    private IEnumerable<Card> Stale => _all.Where(c => c.Status == CardStatus.Listed
        && c.Listing?.PublishedUtc is { } p && p < DateTime.UtcNow.AddDays(-90));
    public int StaleCount => Stale.Count();
    public decimal StaleValue => Stale.Sum(c => c.Price * c.Quantity);

    // One heavy command at a time: while one runs, every command built by Heavy is disabled.
    private bool _heavyRunning;
    private bool CanRunHeavy() => !_heavyRunning;

    /// <summary>The work wrapped so the flag is up while it runs (the awaits resume on the UI thread).</summary>
    private Func<Task> RunsHeavy(Func<Task> work) => async () =>
    {
        try { SetHeavyRunning(true); await work(); }
        finally { SetHeavyRunning(false); }
    };

    private void SetHeavyRunning(bool running)
    {
        _heavyRunning = running;
        foreach (var c in _heavyCommands) c.NotifyCanExecuteChanged();
    }

    /// <summary>Refreshes the collections of the page being shown.</summary>
    private void OnPageChanged()
    {
        switch (CurrentPage)
        {
            case "Cards": case "Grid": ApplyFilter(); break;
            case "Scan": RefreshScanHistory(); break;
            case "Listings": RefreshListings(); break;
            case "Location": RefreshLocation(); break;
            case "Messages": RefreshMessages(); break;
            case "Sales": RefreshSales(); break;
        }
    }

    private void SaveCard()
    {
        if (SelectedCard is not { } c || !SaveCards(new[] { c })) return;
        RaiseCounts();
        StatusText = LF("Mv_CardSaved", c.DisplayTitle);
    }

    private void SaveAllGrid()
    {
        if (!SaveCards(GridCards.ToList())) return;
        RaiseCounts();
        StatusText = LF("Mv_GridSaved", GridCards.Count);
    }

    /// <summary>After an edit in code: filter, counts and the editor (Card raises no change events,
    /// so re-announcing the selection makes the editor read the card again).</summary>
    private void RefreshCards()
    {
        ApplyFilter();
        RaiseCounts();
        OnPropertyChanged(nameof(SelectedCard));
    }

    /// <summary>Writes the cards with their images and listing: the _all entities are untracked, so
    /// each is attached to a new context as modified (new images or listing as added).</summary>
    private bool SaveCards(IReadOnlyList<Card> cards)
    {
        using var db = new AppDbContext();
        foreach (var c in cards)
        {
            c.UpdatedUtc = DateTime.UtcNow;
            db.Cards.Update(c);
        }
        return TrySave(db);
    }

    private void Undo()
    {
        if (SelectedCard is not { } c) return;
        Card? fresh;
        using (var db = new AppDbContext())
            fresh = db.Cards.AsNoTracking().Include(x => x.Images).Include(x => x.Listing).FirstOrDefault(x => x.Id == c.Id);
        if (fresh == null) return;
        _all[_all.IndexOf(c)] = fresh;
        // Selected before filtering, so ApplyFilter keeps the reloaded card selected.
        SelectedCard = fresh;
        RefreshCards();
        StatusText = LF("Mv_Undone", fresh.DisplayTitle);
    }

    private async Task DeleteCard()
    {
        if (SelectedCard is not { } c) return;
        if (MessageBox.Show(LF("Mv_DeleteConfirm", c.DisplayTitle), L("Dlg_Confirm"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await DeleteCardAsync(c); }
        catch (Exception ex) { StatusText = LF("Mv_SaveError", ex.Message); }
    }

    private void OpenTrash()
    {
        var w = new TrashWindow { Owner = Application.Current?.MainWindow };
        w.ShowDialog();
        if (w.Changed) LoadCards();
    }

    private void SetSelectedStatus(string? status)
    {
        if (SelectedCard is not { } c || !Enum.TryParse(status, true, out CardStatus st)) return;
        c.Status = st;
        if (!SaveCards(new[] { c })) return;
        RefreshCards();
        StatusText = LF("Mv_CardSaved", c.DisplayTitle);
    }

    /// <summary>Records the sale on the card and its listing, then takes the card down from eBay
    /// and the website (as the sync's takedown does) so it cannot sell twice.</summary>
    private async Task MarkSold()
    {
        if (SelectedCard is not { } c) return;
        if (c.Status == CardStatus.Sold) { StatusText = LF("Mv_AlreadySold", c.DisplayTitle); return; }
        try
        {
            c.Status = CardStatus.Sold;
            if (c.SoldPrice == 0) c.SoldPrice = c.Price;
            c.Listing ??= new Listing { CardId = c.Id, Sku = c.Sku, Price = c.Price };
            c.Listing.Status = ListingStatus.Sold;
            c.Listing.SoldUtc = DateTime.UtcNow;
            c.Listing.SoldAmount = c.SoldPrice;
            c.Listing.UpdatedUtc = DateTime.UtcNow;
            // The takedowns run only after the sale is saved, as in the sync.
            if (!SaveCards(new[] { c })) return;
            var failed = false;
            if (App.Ebay.IsConfigured && (c.OnEbay || !string.IsNullOrWhiteSpace(c.Listing.OfferId)))
            {
                var r = await App.Ebay.EndListingAsync(c);
                if (!r.Success)
                {
                    failed = true;
                    ActivityLogger.Log(ActivityType.Error, "End eBay on sale", $"{c.DisplayTitle}: {r.Error}", "Error", c.Id);
                }
            }
            if (c.OnWebsite && App.Website.HasAuth)
            {
                var tk = await App.Website.DeactivateAsync(c.Sku, true);
                if (tk.Success)
                {
                    c.Listing.WebsiteStatus = ListingStatus.Sold;
                    SaveCards(new[] { c });
                }
                else
                {
                    failed = true;
                    ActivityLogger.Log(ActivityType.Error, "Takedown TELLERO on sale", $"{c.Sku}: {tk.Error}", "Error", c.Id);
                }
            }
            RefreshCards();
            ActivityLogger.Log(ActivityType.Sale, "Marked sold", c.DisplayTitle, "Sold", c.Id);
            StatusText = LF(failed ? "Mv_SoldEndFailed" : "Mv_MarkedSold", c.DisplayTitle);
        }
        catch (Exception ex) { StatusText = LF("Mv_SaveError", ex.Message); }
    }

    /// <summary>The cards are done: they leave the queue and stay at their box location.</summary>
    private void FileToBox(IReadOnlyList<Card> cards)
    {
        foreach (var c in cards) c.InQueue = false;
        // A failed save puts them back, so the view does not get ahead of the database.
        if (!SaveCards(cards)) { foreach (var c in cards) c.InQueue = true; return; }
        foreach (var c in cards)
            ActivityLogger.Log(ActivityType.Card, "Filed to box", $"{c.DisplayTitle} · {c.BoxLocation}", "Done", c.Id);
        RefreshCards();
        StatusText = LF("Mv_FiledToBox", cards.Count);
    }

    private void GenerateSku()
    {
        if (SelectedCard is not { } c) return;
        c.Sku = NewBoxSku(c);
        OnPropertyChanged(nameof(SelectedCard));
        StatusText = LF("Mv_SkuGenerated", c.Sku);
    }

    /// <summary>Generate SKU's rule; every other card's SKU counts, deleted ones too, so a SKU is never reissued.</summary>
    private static string NewBoxSku(Card card)
    {
        using var db = new AppDbContext();
        return BoxSpot.NewSku(card, db.Cards.Where(c => c.Id != card.Id).Select(c => c.Sku).ToList());
    }

    // --- images: a scanned or imported page is cropped, saved as a JPEG and becomes the card's image ---
    private async Task ScanSide(CardSide side)
    {
        if (SelectedCard is { } c) AddImage(c, side, await AcquirePage());
    }

    private void ImportSide(CardSide side)
    {
        if (SelectedCard is { } c) AddImage(c, side, PickImageFile());
    }

    private async Task AddExtra(bool scan)
    {
        if (SelectedCard is { } c) AddImage(c, CardSide.Extra, scan ? await AcquirePage() : PickImageFile());
    }

    /// <summary>The first page the scanner returns, or null (said in StatusText).</summary>
    private async Task<Mat?> AcquirePage()
    {
        if (!_scanner.IsHardwareAvailable) { StatusText = L("St_NoScanner"); return null; }
        try
        {
            var o = App.Settings.Current.Scanner;
            // One side at a time, so no duplex.
            var pages = await _scanner.AcquireAsync(o.PreferredSource, o.ShowDeviceUi, false);
            if (pages.Count == 0) { StatusText = L("Mv_NothingScanned"); return null; }
            var page = ImageFiles.ToMat(pages[0].Image);
            foreach (var p in pages) p.Image.Dispose();
            return page;
        }
        catch (Exception ex) { StatusText = LF("Mv_ImageFailed", ex.Message); return null; }
    }

    private Mat? PickImageFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L("Dlg_ImageFilter") };
        if (dlg.ShowDialog() != true) return null;
        // Read as bytes: OpenCV's own file reading fails on non-ASCII paths on Windows.
        try { return Cv2.ImDecode(File.ReadAllBytes(dlg.FileName), ImreadModes.Color); }
        catch (Exception ex) { StatusText = LF("Mv_ImageFailed", ex.Message); return null; }
    }

    /// <summary>Saves the page's card as the card's image for that side (replacing the old one; an
    /// extra image is added beside the others).</summary>
    private void AddImage(Card c, CardSide side, Mat? page)
    {
        if (page == null) return;
        using var _ = page;
        if (page.Empty()) { StatusText = L("Mv_ImageUnreadable"); return; }
        try
        {
            var (path, w, h, cropped) = ImageFiles.SaveCropped(_imaging, page, $"card{c.Id}_{side}");
            var img = new CardImage { CardId = c.Id, Side = side, FilePath = path, Width = w, Height = h, IsPrimary = side == CardSide.Front };
            var old = side == CardSide.Extra ? null : c.Images.FirstOrDefault(i => i.Side == side);
            using (var db = new AppDbContext())
            {
                if (old != null) db.CardImages.Remove(old);
                db.CardImages.Add(img);
                if (!TrySave(db)) return;
            }
            if (old != null) c.Images.Remove(old);
            c.Images.Add(img);
            RefreshGallery();
            OnPropertyChanged(nameof(CurrentStep));
            StatusText = L(cropped ? "Mv_ImageSaved" : "Mv_ImageUncropped");
        }
        catch (Exception ex) { StatusText = LF("Mv_ImageFailed", ex.Message); }
    }

    private void RemoveSide(CardSide side) => RemoveImage(SelectedCard?.Images.FirstOrDefault(i => i.Side == side));

    private void RemoveImage(CardImage? image)
    {
        if (SelectedCard is not { } c || image == null) return;
        using (var db = new AppDbContext())
        {
            db.CardImages.Remove(image);
            if (!TrySave(db)) return;
        }
        c.Images.Remove(image);
        RefreshGallery();
        OnPropertyChanged(nameof(CurrentStep));
        StatusText = L("Mv_ImageRemoved");
    }

    private void OpenSettings()
    {
        var w = new SettingsWindow { Owner = Application.Current?.MainWindow };
        w.ShowDialog();
        if (w.DataWasReset) LoadCards();
        LoadBlocks();
    }
}
