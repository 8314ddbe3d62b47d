/*
 * Shows and edits the app's shared settings (image host, website account, eBay listing and API
 * fields, scanner quality, data folder) and runs the account and data actions tied to them. The
 * constructor fills the combos, builds the title-part rows and calls LoadFields, which copies the
 * option objects into the controls. ApplyFields copies the controls back into those objects.
 * Nearly every action handler calls it first, then usually App.Settings.Save and one or more
 * App.Rebuild* calls so the running services use the new values. The scan preset combo is kept in
 * step with the dpi and color combos through the shared _syncingScan flag. Restore and data-folder
 * moves end by restarting the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CardScanSeller.Services;
using CardScanSeller.Services.Ai;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Hosting;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set once from App.Settings.Current in the constructor. Control values reach these objects
    /// only through ApplyFields and the handlers that assign them directly.
    /// </summary>
    private readonly EbayOptions _ebay;
    private readonly AiOptions _ai;
    private readonly ImageHostOptions _host;
    private readonly WebsiteOptions _web;
    /// <summary>
    /// True while this class itself changes the preset, dpi or color combos. The SelectionChanged
    /// handlers then return at once, so the two handlers do not keep re-triggering each other.
    /// </summary>
    private bool _syncingScan;
    /// <summary>
    /// One row per EbayTitleBuilder.AllParts, kept in that order. The keys of the checked rows
    /// become _ebay.TitleParts in ApplyFields and also drive the preview.
    /// </summary>
    private List<TitlePartVm> _titleParts = new();

    /// <summary>
    /// L looks up localized text by key. LF passes that text to string.Format, so {0}, {1}… are
    /// filled from args in order.
    /// </summary>
    private static string L(string k) => Localization.Loc.Instance[k];
    private static string LF(string k, params object[] args) => string.Format(Localization.Loc.Instance[k], args);

    /// <summary>스캔 화질 프리셋: 이름 키·dpi·컬러 여부</summary>
    private static readonly ScanPreset[] ScanPresets =
    {
        new("Set_PresetFast", 200, false),
        new("Set_PresetStandard", 300, true),
        new("Set_PresetHigh", 400, true),
        new("Set_PresetMax", 600, true),
    };

    /// <summary>
    /// Key is a localization key and is turned into shown text with L. Dpi and Color are the values
    /// the preset writes into the dpi and color combos.
    /// </summary>
    private sealed record ScanPreset(string Key, int Dpi, bool Color);

    /// <summary>
    /// Bound row for one title part. OnChanged lets the window refresh the title preview when a
    /// checkbox changes.
    /// </summary>
    public class TitlePartVm
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            // OnChanged fires on every set, even when the value does not change.
            set { _selected = value; OnChanged?.Invoke(); }
        }
        public Action? OnChanged;
    }

    public SettingsWindow()
    {
        // InitializeComponent must run first because every named control used below is created by
        // it.
        InitializeComponent();
        _ebay = App.Settings.Current.Ebay;
        _ai = App.Settings.Current.Ai;
        _host = App.Settings.Current.ImageHost;
        _web = App.Settings.Current.Website;
        // SelectedIndex is cast to ImageHostProvider in both directions, so this item order must
        // follow that enum's numeric values.
        ImageHostCombo.ItemsSource = new[] { L("Set_HostNone"), "Imgur", L("Set_HostCustom"), L("Set_HostTellero") };
        // These strings are both the shown text and the stored value. LoadFields selects the
        // stored value by string equality.
        DurationCombo.ItemsSource = new[] { "GTC", "Days_3", "Days_5", "Days_7", "Days_10", "Days_30" };

        // 스캔 화질: 표시값(dpi·컬러)은 예전 그대로, 보기 좋은 이름만 보여줌
        PresetCombo.ItemsSource = ScanPresets
            .Select(p => (object)L(p.Key))
            .Append(L("Set_PresetCustom"))
            .ToList();
        // Index 0 means color and index 1 means grayscale. LoadFields, SyncScanPresetFromValues
        // and ApplyFields all rely on this order.
        ColorCombo.ItemsSource = new[] { L("Set_Color"), L("Set_Grayscale") };

        // Selected is assigned before OnChanged in the initializer, so building the list does not
        // call UpdateTitlePreview. The preview is drawn once explicitly after LoadFields.
        _titleParts = EbayTitleBuilder.AllParts.Select(p => new TitlePartVm
        {
            Key = p.Key, Label = p.Label, Selected = _ebay.TitleParts.Contains(p.Key),
            OnChanged = UpdateTitlePreview,
        }).ToList();
        TitlePartsList.ItemsSource = _titleParts;

        // Runs after every ItemsSource is set, because LoadFields selects items by index and
        // value.
        LoadFields();
        UpdateTitlePreview();
        // Only reports whether scanner hardware is available. SelectScanner_Click later replaces
        // this text.
        ScannerStatus.Text = App.Scanner.IsHardwareAvailable ? L("Set_ScannerDetected") : L("Set_ScannerNotDetected");
        UpdateDataLocation();
        // _web 로드(LoadFields) 후에 상태를 띄워 '목록 못 읽는 중' 같은 초기 문구가 위에 덮어쓰지 않게 한다
        RefreshEbayCentralStatus();
    }

    /// <summary>
    /// Copies the option objects into the controls. It attaches the scan SelectionChanged handlers
    /// only at its end, so setting the loaded values does not fire them. It is meant to run once.
    /// </summary>
    private void LoadFields()
    {
        // The provider's numeric value is used directly as the combo index; see the item order in
        // the constructor.
        ImageHostCombo.SelectedIndex = (int)_host.Provider;
        ImgurClientIdBox.Text = _host.ImgurClientId;
        CustomUploadUrlBox.Text = _host.CustomUploadUrl;
        // This only preselects the Tellero host in the combo when the website is signed in and no
        // host is saved. It becomes the stored setting only when ApplyFields runs.
        if (App.Website?.HasAuth == true && _host.Provider == ImageHostProvider.None)
            ImageHostCombo.SelectedIndex = (int)ImageHostProvider.Tellero;
        // Runs after the possible Tellero preselection, so the right host panel is visible on
        // open.
        UpdateImageHostFieldVisibility();

        WebsiteEnabledCheck.IsChecked = _web.Enabled;
        WebsiteAcceptOffersCheck.IsChecked = _web.AcceptOffers;
        WebsiteStoreBox.Text = _web.StoreName;
        WebsiteUrlBox.Text = _web.BaseUrl;
        WebsitePathBox.Text = _web.ListingPath;
        WebsiteKeyBox.Text = _web.ApiKey;
        UpdateWebsiteTokenStatus();

        // If the stored duration is not in the list, nothing is selected and ApplyFields falls
        // back to "GTC".
        DurationCombo.SelectedItem = _ebay.ListingDuration;
        UppercaseCheck.IsChecked = _ebay.UppercaseTitle;
        RcForRookieCheck.IsChecked = _ebay.UseRcForRookie;
        SubtitlesCheck.IsChecked = _ebay.UseSubtitles;

        UseSandboxCheck.IsChecked = _ebay.UseSandbox;
        ClientIdBox.Text = _ebay.ClientId;
        ClientSecretBox.Text = _ebay.ClientSecret;
        RuNameBox.Text = _ebay.RuName;
        RefreshTokenBox.Text = _ebay.RefreshToken;
        StoreNameBox.Text = _ebay.StoreName;
        EbayUserBox.Text = _ebay.EbayUsername;
        MarketplaceBox.Text = _ebay.Marketplace;
        CurrencyBox.Text = _ebay.CurrencyCode;
        // Invariant culture keeps the decimal point as '.', e.g. 13.25 shows as "13.25" on any
        // system locale.
        FeePercentBox.Text = _ebay.FinalValueFeePercent.ToString(CultureInfo.InvariantCulture);
        PerOrderFeeBox.Text = _ebay.PerOrderFeeUsd.ToString(CultureInfo.InvariantCulture);
        CategoryBox.Text = _ebay.DefaultCategoryId;
        FulfillmentBox.Text = _ebay.FulfillmentPolicyId;
        PaymentBox.Text = _ebay.PaymentPolicyId;
        ReturnBox.Text = _ebay.ReturnPolicyId;
        LocationBox.Text = _ebay.MerchantLocationKey;

        ShowUiCheck.IsChecked = App.Settings.Current.Scanner.ShowDeviceUi;
        DuplexCheck.IsChecked = App.Settings.Current.Scanner.UseDuplex;

        // 목록에 없는 dpi 값도 보이도록 현재값을 앞에 넣어 둔다
        var scanner = App.Settings.Current.Scanner;
        // A stored dpi outside this list, e.g. 250, is inserted at the front: "250","200","300",….
        // That lets SelectedItem find it.
        var dpis = new List<string> { "200", "300", "400", "600", "1200" };
        if (!dpis.Contains(scanner.Dpi.ToString())) dpis.Insert(0, scanner.Dpi.ToString());
        DpiCombo.ItemsSource = dpis;

        // 화질 프리셋은 dpi·컬러 두 값을 함께 들고 있으므로 로드 중엔 변경 이벤트를 막는다
        _syncingScan = true;
        DpiCombo.SelectedItem = scanner.Dpi.ToString();
        ColorCombo.SelectedIndex = scanner.Color ? 0 : 1;
        _syncingScan = false;
        // Picks the preset after the values are set. For example, 300 dpi in color selects the
        // second preset, and 300 dpi in grayscale matches none, so "custom" is selected.
        SyncScanPresetFromValues();

        // Attached only now, after the loaded values are in place.
        PresetCombo.SelectionChanged += ScanPresetChanged;
        DpiCombo.SelectionChanged += ScanValueChanged;
        ColorCombo.SelectionChanged += ScanValueChanged;
    }

    /// <summary>현재 dpi·컬러 값으로 화질 프리셋 콤보를 맞춘다(맞는 게 없으면 '직접 설정').</summary>
    private void SyncScanPresetFromValues()
    {
        // Setting PresetCombo.SelectedIndex below would otherwise run ScanPresetChanged, which
        // would write the preset's values back into the combos.
        _syncingScan = true;
        // No selection or a non-numeric item is treated as 300 dpi.
        int dpi = int.TryParse(DpiCombo.SelectedItem?.ToString(), out int d) ? d : 300;
        bool color = ColorCombo.SelectedIndex == 0;
        // Needs both dpi and color to match. For example, 400 dpi in grayscale matches no preset,
        // so idx is -1.
        int idx = Array.FindIndex(ScanPresets, p => p.Dpi == dpi && p.Color == color);
        PresetCombo.SelectedIndex = idx >= 0 ? idx : ScanPresets.Length; // 마지막 항목 = 직접 설정
        _syncingScan = false;
    }

    /// <summary>
    /// When the user picks a preset, writes its dpi and color into the two value combos.
    /// </summary>
    private void ScanPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingScan) return;
        int idx = PresetCombo.SelectedIndex;
        if (idx < 0 || idx >= ScanPresets.Length) return;       // '직접 설정'을 고르면 손대지 않는다
        // Without the guard, the first of the two writes would run ScanValueChanged on a
        // half-updated pair. Going from 200 grayscale to 300 color, setting dpi to 300 while still
        // grayscale matches no preset, and the combo would jump to "custom".
        _syncingScan = true;
        // Every preset dpi (200/300/400/600) is in the base dpi list, so this always finds an
        // item.
        DpiCombo.SelectedItem = ScanPresets[idx].Dpi.ToString();
        ColorCombo.SelectedIndex = ScanPresets[idx].Color ? 0 : 1;
        _syncingScan = false;
    }

    /// <summary>
    /// A manual change to dpi or color re-derives the preset, or "custom" when nothing matches.
    /// </summary>
    private void ScanValueChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingScan) return;
        SyncScanPresetFromValues();
    }

    /// <summary>
    /// Copies control values into the option objects without saving. Callers decide whether to
    /// follow with App.Settings.Save and the Rebuild calls.
    /// </summary>
    private void ApplyFields()
    {
        // The AI provider is always set to Tellero, whatever was saved before.
        _ai.Provider = AiProvider.Tellero;
        // Math.Max maps "no selection" (-1) to provider value 0.
        _host.Provider = (ImageHostProvider)Math.Max(0, ImageHostCombo.SelectedIndex);
        _host.ImgurClientId = ImgurClientIdBox.Text.Trim();
        _host.CustomUploadUrl = CustomUploadUrlBox.Text.Trim();
        _web.Enabled = WebsiteEnabledCheck.IsChecked == true;
        _web.AcceptOffers = WebsiteAcceptOffersCheck.IsChecked == true;
        _web.StoreName = WebsiteStoreBox.Text.Trim();
        _web.BaseUrl = WebsiteUrlBox.Text.Trim();
        // A blank path is stored as "/listings". Anything else is stored trimmed.
        _web.ListingPath = string.IsNullOrWhiteSpace(WebsitePathBox.Text) ? "/listings" : WebsitePathBox.Text.Trim();
        _web.ApiKey = WebsiteKeyBox.Text.Trim();
        // No selected duration is stored as "GTC".
        _ebay.ListingDuration = DurationCombo.SelectedItem?.ToString() ?? "GTC";
        _ebay.UppercaseTitle = UppercaseCheck.IsChecked == true;
        _ebay.UseRcForRookie = RcForRookieCheck.IsChecked == true;
        _ebay.UseSubtitles = SubtitlesCheck.IsChecked == true;
        // Keys are saved in AllParts order, not in the order the boxes were checked.
        _ebay.TitleParts = _titleParts.Where(p => p.Selected).Select(p => p.Key).ToList();

        _ebay.UseSandbox = UseSandboxCheck.IsChecked == true;
        _ebay.ClientId = ClientIdBox.Text.Trim();
        _ebay.ClientSecret = ClientSecretBox.Text.Trim();
        _ebay.RuName = RuNameBox.Text.Trim();
        _ebay.RefreshToken = RefreshTokenBox.Text.Trim();
        _ebay.StoreName = StoreNameBox.Text.Trim();
        _ebay.EbayUsername = EbayUserBox.Text.Trim();

        _ebay.Marketplace = MarketplaceBox.Text.Trim();
        _ebay.CurrencyCode = CurrencyBox.Text.Trim();
        // The current value is passed to MoneyParse along with the text. The result is clamped to
        // 0–100, so 150 becomes 100 and -5 becomes 0.
        _ebay.FinalValueFeePercent = Math.Clamp(MoneyParse.Parse(FeePercentBox.Text, _ebay.FinalValueFeePercent), 0, 100);
        // Also clamped to 0–100.
        _ebay.PerOrderFeeUsd = Math.Clamp(MoneyParse.Parse(PerOrderFeeBox.Text, _ebay.PerOrderFeeUsd), 0, 100);
        _ebay.DefaultCategoryId = CategoryBox.Text.Trim();
        _ebay.FulfillmentPolicyId = FulfillmentBox.Text.Trim();
        _ebay.PaymentPolicyId = PaymentBox.Text.Trim();
        _ebay.ReturnPolicyId = ReturnBox.Text.Trim();
        _ebay.MerchantLocationKey = LocationBox.Text.Trim();

        App.Settings.Current.Scanner.ShowDeviceUi = ShowUiCheck.IsChecked == true;
        App.Settings.Current.Scanner.UseDuplex = DuplexCheck.IsChecked == true;

        // PresetChanged 핸들러가 SelectedIndex로 dpi·Color를 채운 뒤라 둘 다 저장된다(저장값 자체는 예전과 동일)
        var dpiText = DpiCombo.SelectedItem?.ToString();
        // The stored dpi changes only for a positive integer. Otherwise the previous value stays.
        if (int.TryParse(dpiText, out int parsedDpi) && parsedDpi > 0) App.Settings.Current.Scanner.Dpi = parsedDpi;
        // ColorCombo index 0 is color.
        App.Settings.Current.Scanner.Color = ColorCombo.SelectedIndex == 0;
    }

    /// <summary>
    /// Raised by the image host combo's SelectionChanged event.
    /// </summary>
    private void ImageHost_Changed(object sender, SelectionChangedEventArgs e) => UpdateImageHostFieldVisibility();

    private void UpdateImageHostFieldVisibility()
    {
        // Returns early while the panel does not exist yet, e.g. if the combo's selection event
        // fires before all named elements are created.
        if (ImgurPanel is null) return;
        // Uses the same index-to-enum mapping as ApplyFields, so -1 shows the panels for provider
        // value 0.
        var p = (ImageHostProvider)Math.Max(0, ImageHostCombo.SelectedIndex);
        ImgurPanel.Visibility = p == ImageHostProvider.Imgur ? Visibility.Visible : Visibility.Collapsed;
        CustomPanel.Visibility = p == ImageHostProvider.Custom ? Visibility.Visible : Visibility.Collapsed;
        ImageTelleroNote.Visibility = p == ImageHostProvider.Tellero ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>데이터를 초기화했으면 true</summary>
    public bool DataWasReset { get; private set; } = false;

    // ===================================================================
    // 종합 백업 / 복원 (ZIP 1개)
    // ===================================================================

    private void BackupZip_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries the local time as yyyyMMdd-HHmm. Invariant culture keeps
        // the digits the same on any locale.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = L("Data_Backup"),
            Filter = L("Data_ZipFilter"),
            FileName = "tellero-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".zip"
        };
        // Cancelling the dialog does nothing.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Any exception from the backup is shown with its message. Nothing is logged in that
            // case.
            CatalogIo.BackupZip(dlg.FileName);
            ActivityLogger.Log(Models.ActivityType.Card, "Backup created", dlg.FileName, "OK");
            MessageBox.Show(this, LF("Mv_BackupDone", dlg.FileName), L("Data_Backup"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, LF("Mv_BackupFailed", ex.Message), L("Data_Backup"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RestoreZip_Click(object sender, RoutedEventArgs e)
    {
        // The file is picked before the confirmation, so cancelling either step leaves the data
        // untouched.
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = L("Data_Restore"), Filter = L("Data_ZipFilter") };
        if (dlg.ShowDialog() != true) return;
        if (MessageBox.Show(this, L("Mv_RestoreConfirm"), L("Dlg_Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // Only on success is the restore logged, confirmed and followed by a restart. On
            // failure the window stays open.
            CatalogIo.RestoreZip(dlg.FileName);
            ActivityLogger.Log(Models.ActivityType.Card, "Backup restored", dlg.FileName, "OK");
            MessageBox.Show(this, L("Mv_RestoreDone"), L("Data_Restore"), MessageBoxButton.OK, MessageBoxImage.Information);
            RestartApp();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, LF("Mv_RestoreFailed", ex.Message), L("Data_Restore"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>자동 백업 폴더 선택</summary>
    private void ChooseAutoBackup_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms dialog is disposable; `using` releases it when the handler returns.
        using var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = L("Set_AutoBackup") };
        // Starts the dialog at the current folder when one is set.
        if (!string.IsNullOrWhiteSpace(App.Settings.Current.Ui.AutoBackupFolder)) dlg.SelectedPath = App.Settings.Current.Ui.AutoBackupFolder;
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            App.Settings.Current.Ui.AutoBackupFolder = dlg.SelectedPath;
            // Saved at once, unlike most fields, which wait for Save_Click.
            App.Settings.Save();
            AutoBackupFolderText.Text = dlg.SelectedPath;
        }
    }

    private void ClearAutoBackup_Click(object sender, RoutedEventArgs e)
    {
        // An empty string is the "no auto-backup folder" value that ChooseAutoBackup_Click checks
        // for.
        App.Settings.Current.Ui.AutoBackupFolder = "";
        App.Settings.Save();
        AutoBackupFolderText.Text = "";
    }

    private void ResetData_Click(object sender, RoutedEventArgs e)
    {
        // 2단계 확인 (실수 방지 — 위험한 작업은 한 번은 모자람)
        if (MessageBox.Show(this, L("Set_ResetConfirm1"),
                L("Set_ResetData"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Both prompts default to No, so pressing Enter on either one cancels the reset.
        if (MessageBox.Show(this, L("Set_ResetConfirm2"),
                L("Set_ResetData"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try
        {
            // The returned path is shown in the done message when it is not blank. A blank path
            // selects the plain done message.
            string autoPath = CatalogIo.ResetAllData();
            // Public so the code that opened this window can read it after it closes.
            DataWasReset = true;
            ActivityLogger.Log(Models.ActivityType.Card, "Data reset", autoPath, "OK");
            MessageBox.Show(this,
                string.IsNullOrWhiteSpace(autoPath) ? L("Set_ResetDone") : LF("Set_ResetDoneBackup", autoPath),
                L("Set_ResetData"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, LF("Mv_RestoreFailed", ex.Message),
                L("Set_ResetData"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SelectScanner_Click(object sender, RoutedEventArgs e)
    {
        // A blank result counts as nothing picked, and the stored source stays unchanged.
        var name = App.Scanner.SelectSource();
        if (!string.IsNullOrWhiteSpace(name))
        {
            App.Settings.Current.Scanner.PreferredSource = name;
            App.Settings.Save();
            ScannerStatus.Text = LF("Set_ScannerSelected", name);
        }
        else ScannerStatus.Text = L("Set_NoScannerPick");
    }

    private void OpenConsent_Click(object sender, RoutedEventArgs e)
    {
        // Uses the client ID and RuName just typed without requiring Save. The values are applied
        // but not written to disk here.
        ApplyFields();
        // Both values are needed to build the consent URL.
        if (string.IsNullOrWhiteSpace(_ebay.ClientId) || string.IsNullOrWhiteSpace(_ebay.RuName))
        {
            StatusBlock.Text = L("Set_EnterAppId");
            return;
        }
        // A fresh service is built from the current options, so it sees the values just applied.
        var svc = new EbayService(_ebay, new EbayDescriptionBuilder(App.EbayTemplate, _ebay), App.Http);
        var url = svc.BuildUserConsentUrl();
        // UseShellExecute opens the URL in the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        StatusBlock.Text = L("Set_ConsentOpened");
    }

    private async void ExchangeCode_Click(object sender, RoutedEventArgs e)
    {
        // Applied first, so the exchange uses the keys currently in the boxes.
        ApplyFields();
        var code = AuthCodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            StatusBlock.Text = L("Set_PasteCode");
            return;
        }
        try
        {
            StatusBlock.Text = L("Set_Exchanging");
            var svc = new EbayService(_ebay, new EbayDescriptionBuilder(App.EbayTemplate, _ebay), App.Http);
            // Only the refresh token is kept. The access token is used once, to look up the user
            // name.
            var (refresh, access) = await svc.ExchangeAuthCodeAsync(code);
            RefreshTokenBox.Text = refresh;
            _ebay.RefreshToken = refresh;
            var user = await svc.FetchUsernameAsync(access);
            // A blank user name leaves the stored one unchanged.
            if (!string.IsNullOrWhiteSpace(user))
            {
                _ebay.EbayUsername = user;
                EbayUserBox.Text = user;
            }
            // Saved and rebuilt before the policy lookup, so the new token persists even if that
            // lookup fails.
            App.Settings.Save();
            App.RebuildEbay();

            // 연결되자마자 결제·배송/반품 정책·발송지 ID를 채워 넣는다.
            bool notOptedIn = false;
            try
            {
                // Wrapped in its own try. A failure here never turns the token result into an
                // error.
                var bp = await svc.FetchBusinessPoliciesAsync();
                if (bp.Success)
                {
                    // Fills only empty boxes. ApplyFields then copies them into _ebay so they are
                    // saved.
                    ApplyPolicies(bp, onlyBlank: true);
                    ApplyFields();
                    App.Settings.Save();
                    App.RebuildEbay();
                }
                else notOptedIn = bp.NotOptedIn;
            }
            catch { /* 정책 조회 실패해도 토큰 저장은 성공 — 아래 안내로 이어짐 */ }

            // When the account is not opted in, the hint is added to the success text.
            StatusBlock.Text = notOptedIn ? L("Set_TokenSaved") + " " + L("Set_EbayNotOptedIn") : L("Set_TokenSaved");
        }
        catch (Exception ex)
        {
            StatusBlock.Text = LF("Set_Failed", ex.Message);
        }
    }

    /// <summary>시스템에 이미 있는 정책·발송지를 필드에 채운다.
    /// onlyBlank=true: 비어 있는 칸만 채움(토큰 교환 직후 자동 채움 — 이미 적어 둔 값은 안 덮어씀).
    /// onlyBlank=false: 버튼으로 누른 경우라 시스템에 있는 첫 번째 값으로 모두 맞춤.</summary>
    private void ApplyPolicies(EbayService.BusinessPolicies bp, bool onlyBlank)
    {
        // Takes the first option's Id. For example, with two fulfillment policies the first one
        // wins. An empty list leaves the box as it is, even when onlyBlank is false.
        void Fill(System.Windows.Controls.TextBox box, List<EbayService.NamedId> opts)
        {
            if (opts.Count == 0) return;
            if (onlyBlank && !string.IsNullOrWhiteSpace(box.Text)) return;
            box.Text = opts[0].Id;
        }
        Fill(FulfillmentBox, bp.Fulfillment);
        Fill(PaymentBox, bp.Payment);
        Fill(ReturnBox, bp.Return);
        // Locations are plain strings, so the first one is used as is, under the same onlyBlank
        // rule.
        if (bp.Locations.Count > 0 && (!onlyBlank || string.IsNullOrWhiteSpace(LocationBox.Text)))
            LocationBox.Text = bp.Locations[0];
    }

    private async void PullPolicies_Click(object sender, RoutedEventArgs e)
    {
        ApplyFields();   // 방금 입력한 키·토큰으로 호출하도록
        var svc = new EbayService(_ebay, new EbayDescriptionBuilder(App.EbayTemplate, _ebay), App.Http);
        // Stops before any network call when the service reports it is not configured.
        if (!svc.IsConfigured)
        {
            StatusBlock.Text = L("Set_ConnectEbayFirst");
            return;
        }
        StatusBlock.Text = L("Set_PullingPolicies");
        // On failure nothing is filled or saved, and the status shows either the opt-in hint or
        // the error.
        var bp = await svc.FetchBusinessPoliciesAsync();
        if (!bp.Success)
        {
            StatusBlock.Text = bp.NotOptedIn ? L("Set_EbayNotOptedIn") : LF("Set_Failed", bp.Error ?? "");
            return;
        }
        // Overwrites all four boxes with the first value found. Settings are saved only after this
        // succeeds.
        ApplyPolicies(bp, onlyBlank: false);
        ApplyFields();
        App.Settings.Save();
        App.RebuildEbay();
        // Shows how many of each kind were found, in the order fulfillment, payment, return,
        // location.
        StatusBlock.Text = LF("Set_PoliciesPulled", bp.Fulfillment.Count, bp.Payment.Count, bp.Return.Count, bp.Locations.Count);
    }

    private async void TestSetup_Click(object sender, RoutedEventArgs e)
    {
        // Unlike PullPolicies_Click, this saves and rebuilds before testing, so the test runs
        // against stored settings.
        ApplyFields();
        App.Settings.Save();
        App.RebuildEbay();
        var svc = new EbayService(_ebay, new EbayDescriptionBuilder(App.EbayTemplate, _ebay), App.Http);
        if (!svc.IsConfigured)
        {
            StatusBlock.Text = L("Set_ConnectEbayFirst");
            return;
        }
        StatusBlock.Text = L("Set_TestingSetup");
        // Hides the previous report while the new test runs.
        SetupReportBlock.Visibility = Visibility.Collapsed;
        var report = await svc.TestSetupAsync();
        var lines = new System.Text.StringBuilder();
        foreach (var c in report.Checks)
        {
            // One line per check: a mark, the localized label, and the detail on failed checks
            // only.
            lines.Append(c.Ok ? "✔ " : "✘ ").Append(SetupCheckLabel(c.Kind));
            if (!c.Ok && !string.IsNullOrWhiteSpace(c.Detail)) lines.Append(" — ").Append(c.Detail);
            lines.AppendLine();
        }
        // TrimEnd drops the final line break from the last AppendLine.
        SetupReportBlock.Text = lines.ToString().TrimEnd();
        SetupReportBlock.Visibility = Visibility.Visible;
        StatusBlock.Text = report.AllOk ? L("Set_TestPassed") : L("Set_TestFailed");
    }

    /// <summary>체크 이름을 표시 언어에 맞게 번역한다.</summary>
    private static string SetupCheckLabel(EbayService.SetupCheckKind k) => k switch
    {
        EbayService.SetupCheckKind.Connection => L("Set_CheckConnection"),
        EbayService.SetupCheckKind.FulfillmentPolicy => L("Set_CheckFulfillment"),
        EbayService.SetupCheckKind.PaymentPolicy => L("Set_CheckPayment"),
        EbayService.SetupCheckKind.ReturnPolicy => L("Set_CheckReturn"),
        EbayService.SetupCheckKind.MerchantLocation => L("Set_CheckLocation"),
        EbayService.SetupCheckKind.DryRunListing => L("Set_CheckDryRun"),
        _ => k.ToString(),
    };

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Applies and saves everything, then rebuilds all four services (eBay, AI, image host,
        // website) so they pick up the new values.
        ApplyFields();
        App.Settings.Save();
        App.RebuildEbay();
        App.RebuildAi();
        App.RebuildImageHost();
        App.RebuildWebsite();
        StatusBlock.Text = L("Set_SavedStatus");
    }

    /// <summary>
    /// Builds the title for a fixed sample card with a throwaway EbayOptions. Only the uppercase,
    /// RC and title-part settings come from the controls; the rest keep their defaults.
    /// </summary>
    private void UpdateTitlePreview()
    {
        // Skipped when the preview control does not exist yet.
        if (TitlePreview is null) return;
        var sample = new Models.Card
        {
            Year = "2017", SetName = "Topps Chrome", Player = "Shohei Ohtani",
            Manufacturer = "Topps", Team = "Angels", CardNumber = "150", Rookie = true,
            Grade = "10", Grader = "PSA"
        };
        var opts = new EbayOptions
        {
            UppercaseTitle = UppercaseCheck.IsChecked == true,
            UseRcForRookie = RcForRookieCheck.IsChecked == true,
            TitleParts = _titleParts.Where(p => p.Selected).Select(p => p.Key).ToList(),
        };
        TitlePreview.Text = EbayTitleBuilder.Build(sample, opts);
    }

    /// <summary>웹사이트 로그인 상태 표시</summary>
    private void UpdateWebsiteTokenStatus()
    {
        // "Logged in" means only that a non-blank device token is stored.
        bool has = !string.IsNullOrWhiteSpace(_web.DeviceToken);
        WebsiteTokenStatus.Text = has
            ? LF("Set_WebsiteLoggedIn", _web.StoreName)
            : LF("Set_WebsiteNotLoggedIn", _web.StoreName);
        // The login and logout buttons are shown one at a time.
        if (WebsiteLoginButton is not null) WebsiteLoginButton.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        if (WebsiteLogoutButton is not null) WebsiteLogoutButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>웹사이트 로그아웃: 서버에 기기 폐기 알림 + PC 쪽 토큰 삭제. 서버 쪽 실패는 조용히 넘김.</summary>
    private async void WebsiteLogout_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no device token is stored.
        if (string.IsNullOrWhiteSpace(_web.DeviceToken)) return;
        if (MessageBox.Show(LF("Set_WebsiteLogoutConfirm", _web.StoreName),
                L("Set_WebsiteSection"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        StatusBlock.Text = LF("Set_WebsiteLoggingOut", _web.StoreName);
        // Any failure from the server call is ignored, so the local token is cleared whatever the
        // server answers.
        try { await App.Website.RevokeDeviceAsync(); } catch { /* PC 쪽 로그아웃은 서버 답과 무관하게 진행 */ }
        _web.DeviceToken = "";
        App.Settings.Save();
        App.RebuildWebsite();
        UpdateWebsiteTokenStatus();
        StatusBlock.Text = LF("Set_WebsiteLoggedOut", _web.StoreName);
    }

    private async void WebsiteLogin_Click(object sender, RoutedEventArgs e)
    {
        // Applied first so a URL just typed is used.
        ApplyFields();
        if (string.IsNullOrWhiteSpace(_web.BaseUrl))
        {
            // 사이트 주소가 비어 있으면 기본 서버 주소로 채운다
            _web.BaseUrl = "https://www.storefront.example/api";
            // The filled-in default is also shown in the box, so a later ApplyFields keeps it.
            WebsiteUrlBox.Text = _web.BaseUrl;
        }
        try
        {
            StatusBlock.Text = L("Set_WebsiteOpening");
            // 기기 ID는 하드웨어 기반
            string siteBase = _web.BaseUrl;
            string lang = Localization.Loc.Instance.CurrentLang;
            // A stored DeviceId takes priority. Otherwise StableMachineId supplies the ID.
            string machineId = string.IsNullOrWhiteSpace(_web.DeviceId)
                ? DeviceLogin.StableMachineId() : _web.DeviceId;
            string token = await DeviceLogin.LoginAsync(DeviceLogin.SiteRoot(siteBase), lang, machineId);
            if (string.IsNullOrWhiteSpace(token)) { StatusBlock.Text = L("Set_WebsiteLoginCancelled"); return; }   // 시간 초과/직접 연결 취소
            // The token is saved together with the other applied fields at App.Settings.Save
            // below.
            _web.DeviceToken = token;
            if (WebsiteEnabledCheck.IsChecked != true)
            {
                WebsiteEnabledCheck.IsChecked = true;   // 로그인했는데 꺼져 있으면 사이트-스캔 카드 옵션이 아무것도 안 보이니 함께 켜 줌
                _web.Enabled = true;
            }
            App.Settings.Save();
            App.RebuildWebsite();
            UpdateWebsiteTokenStatus();
            StatusBlock.Text = LF("Set_WebsiteLoginOk", _web.StoreName);
        }
        catch (Exception ex)
        {
            StatusBlock.Text = LF("Set_Failed", ex.Message);
        }
    }

    /// <summary>
    /// Saves and rebuilds first, so the test uses the settings currently on screen.
    /// </summary>
    private async void WebsiteTest_Click(object sender, RoutedEventArgs e)
    {
        ApplyFields();
        App.Settings.Save();
        App.RebuildWebsite();
        StatusBlock.Text = L("Set_WebsiteTesting");
        var r = await App.Website.TestAsync();
        StatusBlock.Text = r.Message;
    }


    /// <summary>주어진 키에 해당하는 섹션으로 이동한다.</summary>
    public void ShowNavForRender(string key)
    {
        // Matching ignores case, and null counts as "". An unknown key leaves the current section
        // unchanged.
        switch ((key ?? "").ToLowerInvariant())
        {
            case "ebay": NavEbay.IsChecked = true; break;
            case "scanner": NavScanner.IsChecked = true; break;
            case "data": NavData.IsChecked = true; break;
            default: return;
        }
    }

    /// <summary>웹사이트 계정 로그인 보장</summary>
    private async Task<bool> EnsureTelleroLoginAsync()
    {
        // Returns at once when the website service already has auth. Otherwise it runs the same
        // device login as WebsiteLogin_Click.
        if (App.Website.HasAuth) return true;
        if (string.IsNullOrWhiteSpace(_web.BaseUrl))
        {
            _web.BaseUrl = "https://www.storefront.example/api";
            WebsiteUrlBox.Text = _web.BaseUrl;
        }
        StatusBlock.Text = L("Set_WebsiteOpening");
        string lang = Localization.Loc.Instance.CurrentLang;
        string siteBase = DeviceLogin.SiteRoot(_web.BaseUrl);
        string machineId = string.IsNullOrWhiteSpace(_web.DeviceId)
            ? DeviceLogin.StableMachineId() : _web.DeviceId;
        string token = await DeviceLogin.LoginAsync(siteBase, lang, machineId);
        // A blank token, e.g. cancelled or timed out, returns false and shows the need-login hint.
        // Exceptions from the login go to the caller.
        if (string.IsNullOrWhiteSpace(token)) { StatusBlock.Text = L("Set_EbayNeedLogin"); return false; }
        _web.DeviceToken = token;
        if (WebsiteEnabledCheck.IsChecked != true)
        {
            WebsiteEnabledCheck.IsChecked = true;
            _web.Enabled = true;
        }
        App.Settings.Save();
        App.RebuildWebsite();
        UpdateWebsiteTokenStatus();
        return true;
    }

    /// <summary>
    /// Makes sure the website login is in place, opens the eBay connect page in the browser, then
    /// polls the connection status.
    /// </summary>
    private async void EbayConnect_Click(object sender, RoutedEventArgs e)
    {
        ApplyFields();   // 사이트 주소를 방금 바꿨더라도 반영
        try
        {
            // Login exceptions land in the outer catch. A false result simply stops.
            if (!await EnsureTelleroLoginAsync()) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = App.Website.EbayConnectUrl(Localization.Loc.Instance.CurrentLang),
                UseShellExecute = true
            });
            StatusBlock.Text = L("Set_EbayConnecting");
            // Disabled while polling so a second click cannot start another loop. The finally
            // block turns it back on.
            EbayConnectBtn.IsEnabled = false;
            try
            {
                // Up to 45 polls, 2 seconds apart, about 90 seconds in all. The delay comes first,
                // so the first check runs 2 seconds after the browser opens.
                for (int i = 0; i < 45; i++)
                {
                    await Task.Delay(2000);
                    var probe = await App.Website.GetEbayStatusAsync();
                    // Both flags must be true. A status that was not reached counts as "not yet".
                    if (probe.Reached && probe.Connected)
                    {
                        StatusBlock.Text = L("Set_EbayConnectedOk");
                        RenderEbayStatus(probe);
                        return;
                    }
                }
                // On timeout the status line is refreshed once more from the server.
                StatusBlock.Text = L("Set_EbayConnectTimeout");
                await RefreshEbayCentralStatus();
            }
            finally { EbayConnectBtn.IsEnabled = true; }
        }
        catch (Exception ex)
        {
            StatusBlock.Text = LF("Set_Failed", ex.Message);
            // Also covers exceptions thrown before the inner try, such as opening the browser.
            EbayConnectBtn.IsEnabled = true;
        }
    }

    private async void EbayDisconnect_Click(object sender, RoutedEventArgs e)
    {
        ApplyFields();
        var r = await App.Website.DisconnectEbayAsync();
        // The error text prefers Error, then Code, then an empty string.
        StatusBlock.Text = r.Success ? L("Set_EbayDisconnected") : LF("Set_Failed", r.Error ?? r.Code ?? "");
        // The status is refreshed whether or not the disconnect succeeded.
        await RefreshEbayCentralStatus();
    }

    private async Task RefreshEbayCentralStatus()
    {
        if (EbayCentralStatus is null) return;            // 아직 만들어지지 않은 화면(초기화 순서)
        // Without website auth no request is made. The not-reached status makes RenderEbayStatus
        // show the need-login text.
        if (!App.Website.HasAuth)
        {
            RenderEbayStatus(new Services.Website.WebsiteService.EbayStatus { Reached = false });
            return;
        }
        EbayCentralStatus.Text = L("Set_EbayStatusChecking");
        var st = await App.Website.GetEbayStatusAsync();
        RenderEbayStatus(st);
    }

    private void RenderEbayStatus(Services.Website.WebsiteService.EbayStatus st)
    {
        if (EbayCentralStatus is null) return;
        if (st.Reached && st.Connected)
        {
            // For a user "seller1" in "SANDBOX" the text gets "seller1 (SANDBOX)". With no user,
            // Trim turns " (SANDBOX)" into "(SANDBOX)".
            string user = string.IsNullOrWhiteSpace(st.EbayUserId) ? "" : st.EbayUserId!;
            string env = string.IsNullOrWhiteSpace(st.Environment) ? "" : $" ({st.Environment})";
            EbayCentralStatus.Text = LF("Set_EbayStatusConnected", (user + env).Trim());
            if (EbayDisconnectBtn is not null) EbayDisconnectBtn.IsEnabled = true;
        }
        else
        {
            // The not-connected text depends on whether the website login exists.
            EbayCentralStatus.Text = App.Website.HasAuth ? L("Set_EbayStatusNot") : L("Set_EbayNeedLogin");
            if (EbayDisconnectBtn is not null) EbayDisconnectBtn.IsEnabled = false;
        }
    }

    // ===================================================================
    // 데이터 저장 위치
    // ===================================================================

    /// <summary>현재 카드 데이터를 저장하는 폴더와 자동 백업 폴더를 표시</summary>
    private void UpdateDataLocation()
    {
        // The default-folder tag is appended, after two spaces, only when the data has not been
        // relocated.
        DataLocationText.Text = AppPaths.DataDirectory + (AppPaths.IsRelocated ? "" : "  " + L("Set_DataFolderDefaultTag"));
        AutoBackupFolderText.Text = App.Settings.Current.Ui.AutoBackupFolder;
    }

    /// <summary>기본 데이터 폴더를 탐색기로 열기</summary>
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first means there is always a folder to open. It does nothing
            // when the folder already exists.
            Directory.CreateDirectory(AppPaths.DataDirectory);
            Process.Start(new ProcessStartInfo(AppPaths.DataDirectory) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusBlock.Text = LF("Set_Failed", ex.Message); }
    }

    /// <summary>다른 폴더로 옮기기: 지금까지 모은 카드 데이터(DB·이미지)를 통째로 그 폴더로 옮긴 뒤 재시작</summary>
    private void ChangeDataLocation_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = L("Set_ChooseDataFolder"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        string picked = dlg.SelectedPath;
        if (string.IsNullOrWhiteSpace(picked)) return;
        // A picked folder already named CardScanSeller (any case) is used as is. Otherwise a
        // CardScanSeller subfolder is added, e.g. D:\Data becomes D:\Data\CardScanSeller.
        string target = string.Equals(new DirectoryInfo(picked.TrimEnd(Path.DirectorySeparatorChar)).Name,
                                      "CardScanSeller", StringComparison.OrdinalIgnoreCase)
            ? picked : Path.Combine(picked, "CardScanSeller");
        if (SamePath(target, AppPaths.DataDirectory)) { StatusBlock.Text = L("Set_DataFolderSame"); return; }
        // Refuses a target that already holds a cards.db, so existing data there is never
        // replaced.
        if (Directory.Exists(target) && File.Exists(Path.Combine(target, "cards.db")))
        { StatusBlock.Text = L("Set_DataFolderNotEmpty"); return; }
        MoveDataAndRestart(target);
    }

    private void ResetDataLocation_Click(object sender, RoutedEventArgs e)
    {
        // Only a relocated data folder can be moved back to the default.
        if (!AppPaths.IsRelocated) { StatusBlock.Text = L("Set_DataFolderAlreadyDefault"); return; }
        MoveDataAndRestart(AppPaths.DefaultDataDirectory);
    }

    /// <summary>
    /// Compares full paths with the trailing separator removed and case ignored, so "C:\Data\" and
    /// "c:\data" are equal.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Asks for confirmation, saves the current settings, then moves the data. Only a successful
    /// move shows the done message and restarts. A failure leaves the app running with the error in
    /// the status line.
    /// </summary>
    private void MoveDataAndRestart(string target)
    {
        if (MessageBox.Show(LF("Set_MoveDataConfirm", AppPaths.DataDirectory, target),
                L("Set_DataStorage"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // Saved before the move, per the existing comment, so changes made in this window are
            // in the settings file.
            ApplyFields();          // 설정 창에서 바꾼 걸 설정 파일에도 반영한 뒤 이사(이사 전에 저장해 둔다)
            App.Settings.Save();
            AppPaths.MoveDataTo(target);
        }
        catch (Exception ex)
        {
            StatusBlock.Text = LF("Set_MoveDataFailed", ex.Message);
            return;
        }
        MessageBox.Show(LF("Set_MoveDataDone", target), L("Set_DataStorage"), MessageBoxButton.OK, MessageBoxImage.Information);
        RestartApp();
    }

    /// <summary>
    /// Starts a new instance of the current executable, ignoring any failure to start it. It then
    /// sets App._shuttingDownForUpdate and shuts down the current app.
    /// </summary>
    internal static void RestartApp()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            // ProcessPath can be null or empty. In that case no new instance starts, but the
            // shutdown still happens.
            if (!string.IsNullOrEmpty(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch { }
        App._shuttingDownForUpdate = true;
        Application.Current.Shutdown();
    }


    /// <summary>
    /// Closes the window only. Unsaved field edits are not applied.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
