/*
 * Drives the welcome screen. Its website device login stores the returned token in settings and
 * rebuilds the website client, a second button opens the settings dialog, and the start button
 * simply closes the window. When credentials already exist, the login button starts disabled and
 * shows as connected.
 */
using System;
using System.Windows;
using CardScanSeller.Services;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Views;

public partial class WelcomeWindow : Window
{
    /// L("Key"): 当前语言的 UI 文案（实时），LF() 做占位符替换。
    private static string L(string k) => Localization.Loc.Instance[k];
    private static string LF(string k, params object[] a) =>
        string.Format(Localization.Loc.Instance[k], a);

    public WelcomeWindow()
    {
        InitializeComponent();
        // 再进欢迎页：设备码还活着就直接显示已连接（连刷新都不用）。
        if (App.Website?.HasAuth == true) ShowConnected();
    }

    private void ShowConnected()
    {
        TelleroStatus.Text = L("Wel_Connected");
        TelleroBtn.IsEnabled = false;
    }
    private async void TelleroLogin_Click(object sender, RoutedEventArgs e)
    {
        // 没配过网站地址时先填默认接口地址；令牌和开关在登录完成时写入。
        var web = App.Settings.Current.Website;
        // The default address is written only into the in-memory settings, and it reaches disk
        // only through the Save after a successful login.
        if (string.IsNullOrWhiteSpace(web.BaseUrl)) web.BaseUrl = "https://www.cardshop.example/api";
        try
        {
            TelleroBtn.IsEnabled = false;
            TelleroStatus.Text = L("Set_WebsiteOpening");
            var site = DeviceLogin.SiteRoot(web.BaseUrl);

            // 用稳定机器码：重登 / 解绑后再次登录，服务端认得老记录。
            var deviceId = string.IsNullOrWhiteSpace(web.DeviceId)
                ? DeviceLogin.StableMachineId() : web.DeviceId;
            var token = await DeviceLogin.LoginAsync(site, Localization.Loc.Instance.CurrentLang, deviceId);
            // An empty or whitespace token counts as a cancelled login, so nothing is saved and
            // the button is enabled again for another try.
            if (string.IsNullOrWhiteSpace(token))
            { TelleroStatus.Text = L("Set_WebsiteLoginCancelled"); TelleroBtn.IsEnabled = true; return; }
            web.DeviceToken = token;
            web.Enabled = true;
            App.Settings.Save();
            App.RebuildWebsite();
            ShowConnected();
        }
        catch (Exception ex) { TelleroStatus.Text = LF("Set_Failed", ex.Message); TelleroBtn.IsEnabled = true; }
    }

    /// eBay 授权不吃设备码——欢迎页上立刻给一个入口，
    /// 不用等进了主窗再找。独立配置窗：关了就对了。
    private void EbaySetup_Click(object sender, RoutedEventArgs e)
    {
        try { new SettingsWindow { Owner = this }.ShowDialog(); } catch { }
    }

    private void Start_Click(object sender, RoutedEventArgs e) => Close();
}
