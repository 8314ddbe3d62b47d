/*
 * Holds the main view model's command surface: the scanner and imaging services, the cancel flags
 * that long loops poll, the shared status line and the localisation helpers behind every message.
 * The commands are get-only properties, so the language lets them be assigned only when the view
 * model is built, and the view binds to those instances. The IAsyncRelayCommand ones wrap awaited
 * work. The generic ones receive the bound item, such as a card, listing, description block,
 * session or page name, as their parameter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CardScanSeller.Localization;
using CardScanSeller.Services;

namespace CardScanSeller.ViewModels;

/// <summary>The main window's commands, the scanner and imaging services, and the shared status line.</summary>
public partial class MainViewModel
{
    /// <summary>
    /// The scanner backend is used as it stands. AcquirePage checks IsHardwareAvailable on it
    /// before each acquisition and asks for the first returned page only.
    /// </summary>
    private readonly IScannerService _scanner;
    /// <summary>
    /// This service is passed to ImageFiles.SaveCropped each time a page becomes a card image.
    /// </summary>
    private readonly ImageProcessingService _imaging;
    /// <summary>
    /// The flags are volatile so that a write made by a stop command is seen by the loop that reads
    /// it between its awaits.
    /// </summary>
    private volatile bool _cancelPipeline;
    /// <summary>
    /// RunPublishBatch clears this flag at its start and checks it before each card. A stop
    /// therefore lets the card in progress finish and never carries over into the next run.
    /// </summary>
    private volatile bool _cancelBatch;

    /// <summary>
    /// This is a key lookup in the current language's strings. Each status message in the partial
    /// class goes through it or LF.
    /// </summary>
    private static string L(string key) => Loc.Instance[key];
    /// <summary>
    /// This uses string.Format, so the localised text's placeholders must fit the arguments. For
    /// example, Eb_Publishing receives position, total and title as {0}, {1} and {2}. A placeholder
    /// with no matching argument throws FormatException.
    /// </summary>
    private static string LF(string key, params object[] args) => string.Format(Loc.Instance[key], args);

    /// <summary>
    /// This is one shared line that each operation overwrites. SyncEbay compares it with its own
    /// "syncing" text to see whether a failed save has already replaced it.
    /// </summary>
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public string ScannerInfo { get => _scannerInfo; set => SetProperty(ref _scannerInfo, value); }
    /// <summary>
    /// The toolkit's source generator supplies the body of this partial property, including the
    /// change notification on set.
    /// </summary>
    [ObservableProperty] public partial bool IsLoading { get; set; }

    public IRelayCommand NewCardCommand { get; }
    public IRelayCommand SaveCardCommand { get; }
    public IAsyncRelayCommand DeleteCardCommand { get; }
    public IRelayCommand MarkDoneCommand { get; }
    public IRelayCommand UndoCommand { get; }
    public IRelayCommand OpenTrashCommand { get; }
    public IAsyncRelayCommand RunQueueCommand { get; }
    public IRelayCommand StopQueueCommand { get; }
    public IRelayCommand CancelBatchCommand { get; }
    public IRelayCommand GenerateSkuCommand { get; }
    public IAsyncRelayCommand ScanFrontCommand { get; }
    public IAsyncRelayCommand ScanBackCommand { get; }
    public IRelayCommand ImportFrontCommand { get; }
    public IRelayCommand ImportBackCommand { get; }
    public IRelayCommand RemoveFrontCommand { get; }
    public IRelayCommand RemoveBackCommand { get; }
    public IAsyncRelayCommand AddExtraScanCommand { get; }
    public IRelayCommand AddExtraImportCommand { get; }
    public IRelayCommand<CardImage> RemoveImageCommand { get; }
    public IAsyncRelayCommand PullTelleroCommand { get; }
    public IAsyncRelayCommand SubmitToGradeCommand { get; }
    public IAsyncRelayCommand ImportFromPhoneCommand { get; }
    public IRelayCommand<Card> EndEbayCommand { get; }
    public IRelayCommand<Card> ReviseEbayCommand { get; }
    public IRelayCommand<Card> UploadTrackingCommand { get; }
    public IRelayCommand ExportLogCommand { get; }
    public IRelayCommand ClearOldLogCommand { get; }
    public IRelayCommand PreviewDescriptionCommand { get; }
    public IAsyncRelayCommand PublishToEbayCommand { get; }
    public IRelayCommand OpenSettingsCommand { get; }
    public IAsyncRelayCommand ShowPlanInfoCommand { get; }
    public IRelayCommand BatchScanCommand { get; }
    public IAsyncRelayCommand AutoFillCommand { get; }
    public IAsyncRelayCommand PublishToWebsiteCommand { get; }
    public IAsyncRelayCommand SuggestPriceCommand { get; }
    public IRelayCommand SoldCompsCommand { get; }
    public IRelayCommand TelleroOffersCommand { get; }
    public IAsyncRelayCommand UpdateNowCommand { get; }
    public IAsyncRelayCommand CheckUpdateCommand { get; }
    public IRelayCommand<string> SelectPageCommand { get; }
    public IRelayCommand<ScanSessionVm> PullSessionCommand { get; }
    public IRelayCommand DoCurrentStepCommand { get; }
    public IRelayCommand StepSecondaryCommand { get; }
    public IRelayCommand AddBlockCommand { get; }
    public IRelayCommand<DescriptionBlockVm> RemoveBlockCommand { get; }
    public IRelayCommand SaveBlocksCommand { get; }
    public IRelayCommand PreviewBlocksCommand { get; }
    public IRelayCommand RestoreBlocksCommand { get; }
    public IRelayCommand<DescriptionBlockVm> MoveBlockUpCommand { get; }
    public IRelayCommand<DescriptionBlockVm> MoveBlockDownCommand { get; }
    public IRelayCommand EditEbayTemplateCommand { get; }
    public IRelayCommand EditTelleroTemplateCommand { get; }
    public IAsyncRelayCommand SyncTemplatesCommand { get; }
    public IRelayCommand OpenWebTemplateCommand { get; }
    public IRelayCommand ToggleThemeCommand { get; }
    public IRelayCommand<Card> ShipLabelCommand { get; }
    public IRelayCommand<Card> PackingInsertCommand { get; }
    public IRelayCommand<Listing> OpenListingUrlCommand { get; }
    public IRelayCommand<string> SetStatusCommand { get; }
    public IAsyncRelayCommand MarkSoldCommand { get; }
    public IAsyncRelayCommand RetryPendingEndsCommand { get; }
    public IRelayCommand SaveAllCommand { get; }
    public IAsyncRelayCommand SyncEbayCommand { get; }
    public IRelayCommand ExportCsvCommand { get; }
    public IRelayCommand ImportCsvCommand { get; }
    public IRelayCommand ExportSoldCommand { get; }
    public IRelayCommand ClearSalesRangeCommand { get; }
    public IRelayCommand ClearListingsRangeCommand { get; }
    public IAsyncRelayCommand RetryFailedBatchCommand { get; }
    public IRelayCommand BackupCommand { get; }
    public IRelayCommand RestoreCommand { get; }
}
