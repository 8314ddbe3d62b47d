using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CardScanSeller.Services;
using CardScanSeller.Localization;

namespace CardScanSeller.Views;

public partial class SplashWindow : Window
{
    /// L("Key") — shorthand for the active-language UI string.
    private static string L(string k) => Loc.Instance[k];

    private readonly UpdateService _svc = new(null);
    private UpdateService.UpdateInfo? _update;
    private string? _bannerLink = "";

    // Admin的 splash 横幅缓存：上线时先出结果（秒开），再后台尝试刷新。
    private static string BannerCache => Path.Combine(AppPaths.DataDirectory, "banner.img");
    private static string BannerLinkCache => Path.Combine(AppPaths.DataDirectory, "banner.link");

    /// One-shot auto-close timer. Any click inside this window cancels
    /// it before it fires, so the user's action is never interrupted.
    private readonly DispatcherTimer _autoClose =
        new() { Interval = TimeSpan.FromSeconds(6) };

    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + UpdateService.CurrentVersion;
        _autoClose.Tick += (_, _) => { _autoClose.Stop(); Close(); };
        // Runs once the window is on screen, AFTER all InitializeComponent work:
        // draw the cached banner on the main thread, then refresh it in the
        // background. 放在这里而不是构造函数里——构造函数里LoadComponent还没完，
        // 白屏就卡在那段同步窗口。
        Loaded += (_, _) => { ShowCachedBanner(); _ = RefreshBannerAsync(); _autoClose.Start(); };
        PreviewMouseDown += (_, _) => _autoClose.Stop();
    }

    private void ShowCachedBanner()
    {
        try
        {
            // A missing cache file just leaves the placeholder showing; any read error is
            // swallowed so a bad cache never blocks startup.
            if (File.Exists(BannerCache))
                ShowBanner(File.ReadAllBytes(BannerCache),
                           File.Exists(BannerLinkCache) ? File.ReadAllText(BannerLinkCache).Trim() : "");
        }
        catch { /* bad cache 文件 — 下次联网覆盖 */ }
    }

    private async Task RefreshBannerAsync()
    {
        try
        {
            var info = await _svc.FetchBannerAsync(App.Website.ShopUrl);
            // Null means no banner or an unreachable endpoint; returning here keeps whatever
            // cached banner is already on screen.
            if (info is null) return;                 // 网站没旗或接口不可达：保留缓存
            var bytes = await _svc.DownloadBannerAsync(info.ImageUrl);
            if (bytes is null) return;
            // Shown before writing the cache, so a failed disk write still leaves the fresh banner
            // visible; bytes that don't decode never replace the cached banner.
            if (!ShowBanner(bytes, info.LinkUrl)) return;
            // Cache write failures are ignored; the next successful refresh overwrites both files.
            try
            {
                File.WriteAllBytes(BannerCache, bytes);
                File.WriteAllText(BannerLinkCache, info.LinkUrl);
            }
            catch { }
        }
        catch { /* 落后的旗比没有强 */ }
    }

    private bool ShowBanner(byte[] bytes, string link)
    {
        try
        {
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // Freezing makes the bitmap read-only and usable across threads after the await.
            bmp.Freeze();
            BannerImage.Source = bmp;
            BannerImage.Visibility = Visibility.Visible;
            BannerPlaceholder.Visibility = Visibility.Collapsed;
            // The link is only updated after the image decodes, so a click never opens a link for
            // a banner that failed to show.
            _bannerLink = link;
            return true;
        }
        catch { return false; /* 缓存或下载的字节不可解码 — 不陪葬启动 */ }
    }

    private void Banner_Click(object sender, RoutedEventArgs e)
    {
        _autoClose.Stop();
        // Only https links are launched; an empty link, including the empty cached-link case, does
        // nothing.
        if (string.IsNullOrWhiteSpace(_bannerLink) || !_bannerLink.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_bannerLink) { UseShellExecute = true }); }
        catch { }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        _autoClose.Stop();
        CheckBtn.IsEnabled = false;
        StatusLine.Text = L("Upd_Checking");
        // A null result is treated as up to date, with no separate error state.
        var info = await _svc.CheckAsync(App.Website.ShopUrl);
        _update = info;
        if (info is not null)
        {
            StatusLine.Text = string.Format(L("Upd_Available"), info.Version);
            UpdateBtnText.Text = string.Format(L("Upd_Available"), info.Version);
            UpdateBtn.Visibility = Visibility.Visible;
        }
        else
            StatusLine.Text = string.Format(L("Upd_UpToDate"), UpdateService.CurrentVersion);
        CheckBtn.IsEnabled = true;
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_update is null) return;
        _autoClose.Stop();
        // All buttons stay disabled during download and install so a second update or Enter can't
        // start midway.
        CheckBtn.IsEnabled = UpdateBtn.IsEnabled = EnterBtn.IsEnabled = false;
        try
        {
            var progress = new Progress<int>(p => StatusLine.Text = string.Format(L("Upd_Downloading"), p));
            string zip = await _svc.DownloadAsync(_update, progress);
            StatusLine.Text = L("Upd_Installing");
            _svc.Apply(zip);
            // Release the single-instance guard before the helper re-launches,
            // so the fresh process isn't bounced by our own instance.
            App._shuttingDownForUpdate = true;
            // Flag is set before the delay so the relaunched helper is not rejected by this
            // instance's single-instance guard.
            await Task.Delay(400); // let the single-instance mutex settle before the helper relaunches
            Close();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            StatusLine.Text = string.Format(L("Upd_Failed"), ex.Message);
            // Re-enables everything so the user can retry or just enter the app.
            UpdateBtn.IsEnabled = CheckBtn.IsEnabled = EnterBtn.IsEnabled = true;
        }
    }

    private void Enter_Click(object sender, RoutedEventArgs e) { _autoClose.Stop(); Close(); }
}
