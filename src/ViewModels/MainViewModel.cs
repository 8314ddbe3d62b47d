/*
 * Loads every card not marked deleted from the database into an in-memory list and builds the
 * filtered collections that the grid binds to. The constructor creates every UI command. Long
 * async jobs go through Heavy, so they share one can-execute gate. The card load runs either at
 * once or later on the WPF dispatcher. Edits save to the database first and only then change the
 * in-memory list, after which ApplyFilter rebuilds Cards and GridCards and RaiseCounts refreshes
 * the derived totals. ApplyFilter also keeps the current selection when it can.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Data;
using CardScanSeller.Localization;
using CardScanSeller.Models;
using CardScanSeller.Services;

namespace CardScanSeller.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Shared dictionary source for autocomplete; RefreshSportSuggestions asks it for team, set and
    /// year lists by sport.
    /// </summary>
    private readonly DictionaryService _dict = App.Dictionaries;

    // Full catalogue; Cards is the filtered view bound to the grid.
    private readonly List<Card> _all = new();
    /// <summary>
    /// ApplyFilter replaces this collection's whole contents on each call, so entries never persist
    /// across filter changes on their own.
    /// </summary>
    public BulkObservableCollection<Card> Cards { get; } = new();
    public ObservableCollection<CardImage> GalleryImages { get; } = new();

    /// <summary>
    /// The initial status is the localized ready text, read once when the view model is built.
    /// </summary>
    private string _statusText = Loc.Instance["St_StatusReady"];
    private string _scannerInfo = "";

    // Async commands registered through Heavy share the CanRunHeavy gate.
    private readonly List<IRelayCommand> _heavyCommands = new();

    /// <summary>
    /// Wraps f with RunsHeavy before building the command, so the command runs the wrapped
    /// delegate, not f itself. CanRunHeavy is the can-execute predicate, and each command built
    /// here is also recorded in _heavyCommands.
    /// </summary>
    private AsyncRelayCommand Heavy(Func<Task> f)
    {
        f = RunsHeavy(f);
        var c = new AsyncRelayCommand(f, CanRunHeavy);
        _heavyCommands.Add(c);
        return c;
    }

    // --- filters ---
    private string _searchText = "";
    /// <summary>
    /// Compared in ApplyFilter's switch; "All" or any value without a matching arm leaves status
    /// unfiltered.
    /// </summary>
    private string _statusFilter = "All";
    /// <summary>
    /// These strings must match the switch arms in ApplyFilter exactly, because that switch
    /// compares case-sensitively.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } = new[] { "All", "Draft", "Ready", "Listed", "Sold" };
    public IReadOnlyList<string> Sports { get; } = CardCategories.All;
    public IReadOnlyList<string> Conditions { get; } =
        new[] { "Gem Mint", "Mint", "Near Mint", "Excellent", "Very Good", "Good", "Poor" };
    public IReadOnlyList<string> Graders { get; } =
        new[] { "TELLERO", "PSA", "BGS", "CGC", "SGC", "ACE", "TAG", "HGA", "GMA", "Other" };
    public IReadOnlyList<string> Grades { get; } =
        new[] { "10", "9.5", "9", "8.5", "8", "7.5", "7", "6.5", "6", "5.5", "5", "4", "3", "2", "1.5", "1", "Authentic" };
    /// <summary>
    /// The three suggestion lists start empty and stay that way until RefreshSportSuggestions runs.
    /// </summary>
    IReadOnlyList<string> _teamSuggestions = Array.Empty<string>();
    IReadOnlyList<string> _setSuggestions = Array.Empty<string>();
    IReadOnlyList<string> _yearSuggestions = Array.Empty<string>();

    // Keep the autocomplete lists in sync with the selected card's sport.
    public void RefreshSportSuggestions()
    {
        // Null when no card is selected, and that null is passed on as the sport to each
        // dictionary lookup.
        var sport = _selectedCard?.Category;
        TeamSuggestions = _dict.TeamsFor(sport);
        SetSuggestions  = _dict.SetsFor(sport);
        YearSuggestions = _dict.YearsFor(sport);
    }

    // Persist an edit; on failure report the error in the status bar.
    private bool TrySave(AppDbContext db)
    {
        // Returns false instead of throwing, so callers such as NewCard can stop before touching
        // the in-memory lists; the exception text goes to the status bar.
        try { db.SaveChanges(); return true; }
        catch (Exception ex) { StatusText = LF("Mv_SaveError", ex.Message); return false; }
    }

    // --- navigation ---
    private string _currentPage = "Cards";

    // --- Listing tab ---
    public BulkObservableCollection<Card> ListingCards { get; } = new();
    /// <summary>
    /// Filter keys for the listing tab; they mix plain status words with the TELLERO ones.
    /// </summary>
    public IReadOnlyList<string> ListingFilters { get; } =
        new[] { "All", "For sale", "Auction", "Sold", "Shipped", "Out of stock",
                "Paused", "Error", "Not listed", "TELLERO live", "TELLERO sold" };
    private string _listingFilter = "All";
    private string _listingSearch = "";

    public ObservableCollection<BatchPublishResult> BatchResults { get; } = new();

    public ObservableCollection<ScanDateNode> ScanDateTree { get; } = new();

    public ObservableCollection<ScanDayVm> ScanDays { get; } = new();
    readonly List<ScanSessionVm> _allSessions = new();

    // --- Location tab ---
    public ObservableCollection<LocationNode> LocationTree { get; } = new();
    public BulkObservableCollection<Card> LocationCards { get; } = new();
    private string _locationSearch = "";
    private string _locationStatusFilter = "All";

    // --- Message Board ---
    public ObservableCollection<ActivityLog> Messages { get; } = new();

    public ObservableCollection<ActivityItem> SelectedMessageItems { get; } = new();
    public BulkObservableCollection<Card> GridCards { get; } = new();

    public IReadOnlyList<string> Qualities { get; } = new[] { "A", "B", "C", "D" };
    public ObservableCollection<Card> SoldCards { get; } = new();
    public ObservableCollection<Card> ToShipCards { get; } = new();
    private readonly List<ActivityLog> _allMessages = new();
    public IReadOnlyList<string> MessageTypeFilters { get; } =
        new[] { "All", "Error", "Ebay", "Website", "Sale", "Offer", "Message", "Ai", "Scan", "Card" };
    private string _messageTypeFilter = "All";
    private string _messageSearch = "";
    private readonly UpdateService _updater = new(null);
    private string _updateBanner = "";
    private string _pendingEndBanner = "";
    private readonly HashSet<long> _seenOffers = new();
    private readonly HashSet<string> _seenMsgs = new();
    private readonly HashSet<string> _seenTelleroSales = new();

    public ObservableCollection<DescriptionBlockVm> ListingBlocks { get; } = new();
    int _skipForCardId = -1;

    /// <summary>
    /// Stores the scanner and imaging services, builds every command, then starts the card load at
    /// once or through the dispatcher.
    /// </summary>
    public MainViewModel(IScannerService scanner, ImageProcessingService imaging)
    {
        _scanner = scanner;
        _imaging = imaging;
        // The ready text is a format string whose placeholder receives the scanner backend name.
        ScannerInfo = scanner.IsHardwareAvailable
            ? string.Format(Loc.Instance["St_ScannerReady"], scanner.BackendName)
            : Loc.Instance["St_NoScanner"];

        NewCardCommand = new RelayCommand(NewCard);
        SaveCardCommand = new RelayCommand(SaveCard);
        DeleteCardCommand = new AsyncRelayCommand(DeleteCard);
        MarkDoneCommand = new RelayCommand(MarkDone);
        UndoCommand = new RelayCommand(Undo);
        OpenTrashCommand = new RelayCommand(OpenTrash);
        // The queue run is a Heavy command, so it shares the CanRunHeavy gate with publishing,
        // auto-fill, pricing and sync.
        RunQueueCommand = Heavy(RunQueueAsync);
        // Stopping only sets a flag; a queue run that is in progress has to read _cancelPipeline
        // to halt.
        StopQueueCommand = new RelayCommand(() => _cancelPipeline = true);
        CancelBatchCommand = new RelayCommand(() => _cancelBatch = true);
        GenerateSkuCommand = new RelayCommand(GenerateSku);
        ScanFrontCommand = new AsyncRelayCommand(() => ScanSide(CardSide.Front));
        ScanBackCommand = new AsyncRelayCommand(() => ScanSide(CardSide.Back));
        ImportFrontCommand = new RelayCommand(() => ImportSide(CardSide.Front));
        ImportBackCommand = new RelayCommand(() => ImportSide(CardSide.Back));
        RemoveFrontCommand = new RelayCommand(() => RemoveSide(CardSide.Front));
        RemoveBackCommand = new RelayCommand(() => RemoveSide(CardSide.Back));
        AddExtraScanCommand = new AsyncRelayCommand(() => AddExtra(true));
        AddExtraImportCommand = new RelayCommand(() => AddExtra(false));
        RemoveImageCommand = new RelayCommand<CardImage>(RemoveImage);
        PullTelleroCommand = new AsyncRelayCommand(PullTellero);
        SubmitToGradeCommand = new AsyncRelayCommand(SubmitToGrade);
        ImportFromPhoneCommand = new AsyncRelayCommand(ImportFromPhone);
        EndEbayCommand = new RelayCommand<Card>(c => EndEbay(c));
        ReviseEbayCommand = new RelayCommand<Card>(c => ReviseEbay(c));
        UploadTrackingCommand = new RelayCommand<Card>(c => UploadTracking(c));
        ExportLogCommand = new RelayCommand(ExportLog);
        ClearOldLogCommand = new RelayCommand(ClearOldLog);
        // Each option pairs a fixed key with a localized label; the eBay and TELLERO entries add a
        // prefix to the shared status words.
        LocationStatusFilters = new[]
        {
            new FilterOption("All", L("Filter_All")),
            new FilterOption("Draft", L("St_Draft")),
            new FilterOption("Ready", L("St_Ready")),
            new FilterOption("Listed", L("St_Listed")),
            new FilterOption("Sold", L("St_SoldStatus")),
            new FilterOption("eBayPublished", "eBay · " + L("St_Listed")),
            new FilterOption("eBaySold", "eBay · " + L("St_SoldStatus")),
            new FilterOption("eBayShipped", "eBay · " + L("St_Shipped")),
            new FilterOption("eBayEnded", "eBay · " + L("St_Ended")),
            new FilterOption("TelleroCert", "TELLERO · " + L("Flt_HasCert")),
            new FilterOption("TelleroGraded", "TELLERO · " + L("Flt_Graded")),
        };
        PreviewDescriptionCommand = new RelayCommand(PreviewDescription);
        PublishToEbayCommand = Heavy(() => PublishToEbay());
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        ShowPlanInfoCommand = new AsyncRelayCommand(ShowPlanInfo);
        BatchScanCommand = new RelayCommand(BatchScan);
        // The lambda reads SelectedCard when the command runs, not when it is built, so it acts on
        // whatever card is selected at that moment.
        AutoFillCommand = Heavy(() => AutoFill(SelectedCard));
        PublishToWebsiteCommand = Heavy(() => PublishToWebsite(SelectedCard));
        SuggestPriceCommand = Heavy(() => SuggestPrice(SelectedCard));
        SoldCompsCommand = new RelayCommand(OpenSoldComps);
        TelleroOffersCommand = new RelayCommand(ShowTelleroOffers);
        UpdateNowCommand = new AsyncRelayCommand(UpdateNow);
        CheckUpdateCommand = new AsyncRelayCommand(CheckUpdateManual);
        // A null parameter falls back to the Cards page.
        SelectPageCommand = new RelayCommand<string>(p => CurrentPage = p ?? "Cards");
        PullSessionCommand = new RelayCommand<ScanSessionVm>(s =>
        {
            // A null session is ignored, so the command does nothing without a parameter.
            if (s != null) PullToEdit(s.Cards);
        });
        DoCurrentStepCommand = new RelayCommand(DoCurrentStep);
        StepSecondaryCommand = new RelayCommand(DoStepSecondary);
        AddBlockCommand = new RelayCommand(AddBlock);
        RemoveBlockCommand = new RelayCommand<DescriptionBlockVm>(RemoveBlock);
        SaveBlocksCommand = new RelayCommand(SaveBlocks);
        PreviewBlocksCommand = new RelayCommand(PreviewBlocks);
        RestoreBlocksCommand = new RelayCommand(RestoreBlocks);
        MoveBlockUpCommand = new RelayCommand<DescriptionBlockVm>(b => MoveBlock(b, -1));
        MoveBlockDownCommand = new RelayCommand<DescriptionBlockVm>(b => MoveBlock(b, 1));
        EditEbayTemplateCommand = new RelayCommand(() => SwitchTemplateTarget(false));
        EditTelleroTemplateCommand = new RelayCommand(() => SwitchTemplateTarget(true));
        SyncTemplatesCommand = new AsyncRelayCommand(SyncTemplatesFromWeb);
        OpenWebTemplateCommand = new RelayCommand(OpenWebTemplate);
        // Description blocks load inside the constructor, before the cards load on either path
        // below.
        LoadBlocks();
        ToggleThemeCommand = new RelayCommand(App.ToggleTheme);
        ShipLabelCommand = new RelayCommand<Card>(PrintShippingLabel);
        PackingInsertCommand = new RelayCommand<Card>(PrintPackingInsert);
        OpenListingUrlCommand = new RelayCommand<Listing>(OpenListingUrl);
        SetStatusCommand = new RelayCommand<string>(SetSelectedStatus);
        MarkSoldCommand = new AsyncRelayCommand(MarkSold);
        RetryPendingEndsCommand = new AsyncRelayCommand(RetryPendingTakedowns);
        SaveAllCommand = new RelayCommand(SaveAllGrid);
        SyncEbayCommand = Heavy(SyncEbay);
        ExportCsvCommand = new RelayCommand(ExportCsv);
        ImportCsvCommand = new RelayCommand(ImportCsv);
        ExportSoldCommand = new RelayCommand(ExportSold);
        ClearSalesRangeCommand = new RelayCommand(() =>
        {
            SalesFrom = null;
            SalesTo = null;
        });
        ClearListingsRangeCommand = new RelayCommand(() =>
        {
            ListingsFrom = null;
            ListingsTo = null;
        });
        RetryFailedBatchCommand = Heavy(RetryFailedBatch);
        BackupCommand = new RelayCommand(Backup);
        RestoreCommand = new RelayCommand(Restore);

        // With --shoot or without a dispatcher the cards load right away;
        // otherwise loading waits until the window has loaded.
        bool shoot = Environment.GetCommandLineArgs()
            .Any(a => a.StartsWith("--shoot", StringComparison.OrdinalIgnoreCase));
        // Null when there is no running WPF Application, and that also sends control down the
        // immediate path.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // The immediate path sets no IsLoading flag and never calls OnPageChanged.
        if (shoot || dispatcher == null)
        {
            LoadCards();
            StartAutoSync();
            return;
        }
        // IsLoading goes true before the work is queued; the finally below clears it even if
        // LoadCards or StartAutoSync throws.
        IsLoading = true;
        // Loaded priority runs this after higher-priority dispatcher work such as layout and
        // render.
        dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                LoadCards();
                StartAutoSync();
                // CurrentPage may already have changed before this deferred load ran, so that page
                // gets its refresh here, once the cards exist.
                if (CurrentPage != "Cards") OnPageChanged();
            }
            finally { IsLoading = false; }
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Replaces the catalogue with a fresh read and resets the selection to the first visible card.
    /// </summary>
    private void LoadCards()
    {
        // Clearing first means a reload replaces the list instead of appending duplicates.
        _all.Clear();
        using (var db = new AppDbContext())
        {
            // The entities are untracked and the context is disposed after the loop, so Images and
            // Listing are included now to be usable later; the newest UpdatedUtc comes first.
            foreach (var c in db.Cards.AsNoTracking()
                         .Where(c => !c.IsDeleted)
        .Include(c => c.Images).Include(c => c.Listing)
                         .OrderByDescending(c => c.UpdatedUtc))
                _all.Add(c);
        }
        // Order matters: the filter rebuilds Cards, the counts refresh, then the selection is
        // taken from the rebuilt Cards.
        ApplyFilter();
        RaiseCounts();
        // This overrides any selection ApplyFilter just kept, and it is null when nothing passes
        // the filter.
        SelectedCard = Cards.FirstOrDefault();
    }

    /// <summary>
    /// Builds the lazy query in stages; nothing is enumerated until ReplaceAll consumes it.
    /// </summary>
    private void ApplyFilter()
    {
        // Grid shows inventory only — cards with InQueue == false stay out.
        IEnumerable<Card> q = _all.Where(c => c.InQueue);

        // Unlike the search below, these filters test exact status values.
        q = StatusFilter switch
        {
            "Draft" => q.Where(c => c.Status == CardStatus.Draft),
            "Ready" => q.Where(c => c.Status == CardStatus.ReadyToList),
            "Listed" => q.Where(c => c.Status == CardStatus.Listed),
            "Sold" => q.Where(c => c.Status == CardStatus.Sold),
            _ => q
        };

        // A search of only whitespace is ignored; otherwise the trimmed text is used, so "  jordan
        // " searches for "jordan".
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var s = SearchText.Trim();
            q = q.Where(c => MatchesSearch(c, s));
        }

        // The four flag filters combine with AND, so turning on Rookie and Auto shows only cards
        // that are both.
        if (FilterRookie) q = q.Where(c => c.Rookie);
        if (FilterAuto) q = q.Where(c => c.HandSigned);
        if (FilterMem) q = q.Where(c => !string.IsNullOrWhiteSpace(c.Memorabilia));
        if (FilterSerial) q = q.Where(c => !string.IsNullOrWhiteSpace(c.SerialNumber));

        // The previous selection is captured before the collections are replaced.
        var keep = _selectedCard;
        Cards.ReplaceAll(q); // single notification instead of per-card churn
        // GridCards is a copy of the filtered Cards, not a separate filter.
        GridCards.ReplaceAll(Cards);
        // If the old selection is filtered out, the first remaining card is chosen, or null when
        // the result is empty.
        if (keep != null && Cards.Contains(keep)) SelectedCard = keep;
        else if (!Cards.Contains(_selectedCard))
            SelectedCard = Cards.FirstOrDefault();
    }

    /// <summary>
    /// A card matches if any of eight text fields contains the search text, ignoring case; "2019"
    /// matches a Year of "2019" or a SKU such as "BB-2019-7".
    /// </summary>
    private static bool MatchesSearch(Card c, string s) =>
        Contains(c.Player, s) || Contains(c.Team, s) || Contains(c.SetName, s) ||
        Contains(c.Sku, s) || Contains(c.Category, s) || Contains(c.Year, s) ||
        Contains(c.CardNumber, s) || Contains(c.BoxLocation, s);

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? hay, string needle) =>
        hay != null && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each of these totals is derived from the data, so this must run after any change to _all for
    /// the UI to show current numbers.
    /// </summary>
    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(DraftCount));
        OnPropertyChanged(nameof(ReadyCount));
        OnPropertyChanged(nameof(ListedCount));
        OnPropertyChanged(nameof(SoldCount));
        OnPropertyChanged(nameof(QueueCount));
        OnPropertyChanged(nameof(InventoryValue));
        OnPropertyChanged(nameof(StaleCount));
        OnPropertyChanged(nameof(StaleValue));
    }

    // Show a card in the grid (status filter off, search cleared) —
    // used by the scanner tile so you start on what you just saw.
    public void FindBySku(string? sku)
    {
        // An exact SKU match ignoring case wins over a substring match: for "A12", a card with SKU
        // "a12" is picked before one with "A123".
        sku = sku?.Trim();
        if (string.IsNullOrWhiteSpace(sku)) return;
        var card = _all.FirstOrDefault(c =>
                       string.Equals(c.Sku?.Trim(), sku, StringComparison.OrdinalIgnoreCase)) ??
                   _all.FirstOrDefault(c =>
                       !string.IsNullOrWhiteSpace(c.Sku) && c.Sku.Contains(sku, StringComparison.OrdinalIgnoreCase));
        if (card == null) { StatusText = LF("Mv_SkuNotFound", sku); return; }
        // These backing fields are written directly and their change notices raised by hand, so no
        // setter logic runs; one ApplyFilter follows.
        _statusFilter = "All";
        OnPropertyChanged(nameof(StatusFilter));
        _searchText = "";
        OnPropertyChanged(nameof(SearchText));
        CurrentPage = "Cards";
        // Only the status filter and search are cleared; the InQueue rule and the four flag
        // filters still apply, and SelectedCard is then set to the found card.
        ApplyFilter();
        SelectedCard = card;
        StatusText = LF("Mv_SkuFound", card.DisplayTitle);
    }

    // --- editing ---
    private void NewCard()
    {
        // A new card starts as a Baseball draft in the queue, so ApplyFilter's InQueue rule lets
        // it show.
        var c = new Card { Category = "Baseball", Status = CardStatus.Draft, InQueue = true };
        // The save happens first; on failure the method returns, leaving only the error in the
        // status bar.
        using (var db = new AppDbContext()) { db.Cards.Add(c); if (!TrySave(db)) return; }
        // Inserted at the front to match the newest-first order that LoadCards uses.
        _all.Insert(0, c);
        ApplyFilter();
        RaiseCounts();
        SelectedCard = c;
        StatusText = L("Mv_NewCard");
    }

    /// <summary>
    /// Does nothing without a selection; otherwise it passes the single card to FileToBox as a
    /// one-element array.
    /// </summary>
    private void MarkDone()
    {
        if (SelectedCard != null) FileToBox(new[] { SelectedCard });
    }
}
