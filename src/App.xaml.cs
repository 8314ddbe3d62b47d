using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CardScanSeller.Data;
using CardScanSeller.Localization;
using CardScanSeller.Services;
using CardScanSeller.Services.Ai;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Hosting;
using CardScanSeller.Services.Website;
using CardScanSeller.ViewModels;
using CardScanSeller.Views;

namespace CardScanSeller;

public partial class App : Application
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(100) };
    private static Mutex? _mutex;
    /// <summary>Set by the updater and by a restart (restore, data move) before Shutdown: the exit skips the auto backup so the relaunch is not held up.</summary>
    public static bool _shuttingDownForUpdate;

    public static SettingsService Settings { get; private set; } = null!;
    public static WebsiteService Website { get; private set; } = null!;
    public static EbayService Ebay { get; private set; } = null!;
    public static ICardIdentifier Ai { get; private set; } = null!;
    public static IImageHost ImageHost { get; private set; } = null!;
    public static IScannerService Scanner { get; private set; } = null!;
    public static DictionaryService Dictionaries { get; private set; } = null!;
    public static string EbayTemplate { get; private set; } = "";

    public static void RebuildEbay() => Ebay = new EbayService(Settings.Current.Ebay,
        new EbayDescriptionBuilder(EbayTemplate, Settings.Current.Ebay), Http);
    public static void RebuildAi() => Ai = AiIdentifierFactory.Create(Settings.Current.Ai, Http);
    public static void RebuildImageHost() => ImageHost = ImageHostFactory.Create(Settings.Current.ImageHost, Http);
    public static void RebuildWebsite() => Website = new WebsiteService(Settings.Current.Website, Http) { OnAuthExpired = WebsiteAuthExpired };

    /// <summary>An expired website session asks, in the status bar, to sign in again (on the UI thread).</summary>
    private static void WebsiteAuthExpired() => Current?.Dispatcher.InvokeAsync(() =>
    {
        if (Current.MainWindow?.DataContext is MainViewModel vm) vm.StatusText = Loc.Instance["Web_SessionExpired"];
    });

    /// <summary>Swaps the light and the dark theme dictionary.</summary>
    public static void ToggleTheme()
    {
        var dicts = Current.Resources.MergedDictionaries;
        var dark = dicts[0].Source?.OriginalString.Contains("Dark") == true;
        dicts[0] = new ResourceDictionary { Source = new Uri(dark ? "Themes/Light.xaml" : "Themes/Dark.xaml", UriKind.Relative) };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A restart (restore, data move, update) starts the new process while the old one exits,
        // so the guard waits a few seconds for the old instance to release it.
        _mutex = new Mutex(false, "CardScanSeller.SingleInstance");
        bool first;
        try { first = _mutex.WaitOne(TimeSpan.FromSeconds(5)); }
        catch (AbandonedMutexException) { first = true; }
        if (!first) { _mutex = null; Shutdown(); return; }

        AppPaths.EnsureCreated();
        Settings = new SettingsService();
        using (var db = new AppDbContext()) db.Database.EnsureCreated();
        SampleDataSeeder.SeedIfEmpty();
        var template = Path.Combine(AppContext.BaseDirectory, "Resources", "ebay-template.html");
        EbayTemplate = File.Exists(template) ? File.ReadAllText(template) : "";
        RebuildWebsite();
        RebuildEbay();
        RebuildAi();
        RebuildImageHost();
        Scanner = ScannerFactory.Create();
        Dictionaries = DictionaryService.Instance;

        var args = e.Args;
        var demo = Array.FindIndex(args, a => a == "--demo");
        if (demo >= 0 && demo + 1 < args.Length && int.TryParse(args[demo + 1], out var n))
            SampleDataSeeder.SeedDemoBatch(n);
        var shoot = Array.FindIndex(args, a => a.StartsWith("--shoot", StringComparison.OrdinalIgnoreCase));

        if (shoot < 0)
        {
            new SplashWindow().ShowDialog();
            if (_shuttingDownForUpdate) return;
            if (Settings.IsFirstRun) new WelcomeWindow().ShowDialog();
        }

        var main = new MainWindow { DataContext = new MainViewModel(Scanner, new ImageProcessingService()) };
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        if (shoot >= 0) Shoot(main, shoot + 1 < args.Length ? args[shoot + 1] : AppPaths.DataDirectory);
    }

    /// <summary>--shoot DIR: every main-window page and three settings sections as PNG files, then exit.</summary>
    private void Shoot(MainWindow main, string dir)
    {
        Directory.CreateDirectory(dir);
        var vm = (MainViewModel)main.DataContext;
        foreach (var page in Views.MainWindow.Pages)
        {
            vm.CurrentPage = page;
            SavePng(main, Path.Combine(dir, $"page-{page}.png"));
        }
        foreach (var section in new[] { "ebay", "scanner", "data" })
        {
            var w = new SettingsWindow();
            w.Show();
            w.ShowNavForRender(section);
            SavePng(w, Path.Combine(dir, $"settings-{section}.png"));
            w.Close();
        }
        Shutdown();
    }

    private static void SavePng(Window w, string path)
    {
        w.UpdateLayout();
        w.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        var content = (FrameworkElement)w.Content;
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)content.ActualWidth), Math.Max(1, (int)content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(content);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        png.Save(fs);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        var folder = Settings?.Current.Ui.AutoBackupFolder;
        if (!_shuttingDownForUpdate && !string.IsNullOrWhiteSpace(folder))
        {
            try
            {
                Directory.CreateDirectory(folder);
                CatalogIo.BackupZip(Path.Combine(folder, $"CardScanSeller-{DateTime.Now:yyyyMMdd-HHmmss}.zip"));
            }
            catch (Exception ex) { ActivityLogger.Log(ActivityType.Error, "Auto backup on exit", $"{folder}: {ex.Message}", "Error"); }
        }
        // Released only after the backup, so a restarted instance never opens cards.db mid-copy.
        _mutex?.ReleaseMutex();
        _mutex = null;
        base.OnExit(e);
    }
}
