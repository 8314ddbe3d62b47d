/*
 * Lists offers from the website's seller activity feed and sends the seller's answer for the one
 * picked. Loading the window calls Reload, which fills OfferList and sets StatusLine. Each button
 * goes through Respond, which reloads the list only after a successful reply and then writes a
 * status from the result.
 */
using System.Windows;
using CardScanSeller.Services;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Views;

/// <summary>The website's offers from the seller activity feed, answered with accept, decline or counter.</summary>
public partial class TelleroOffersWindow : Window
{
    /// <summary>
    /// Both helpers look up localized text by key; LF also fills the text's format placeholders
    /// with the given values.
    /// </summary>
    private static string L(string k) => Localization.Loc.Instance[k];
    private static string LF(string k, params object[] a) =>
        string.Format(Localization.Loc.Instance[k], a);

    public TelleroOffersWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await Reload();
    }

    private async Task Reload()
    {
        StatusLine.Text = L("Offers_Loading");
        // The website calls never throw: a failure comes back as Success = false.
        var a = await App.Website.FetchSellerActivityAsync();
        OfferList.ItemsSource = a.Offers;
        // A failure message takes precedence over an empty list; when offers exist the status is
        // cleared to an empty string so the loading text goes away.
        StatusLine.Text = !a.Success ? LF("Web_Failed", a.Error ?? "") : a.Offers.Count == 0 ? L("Offers_None") : "";
    }

    private async Task Respond(string action, decimal? counter = null)
    {
        if (OfferList.SelectedItem is not WebsiteService.OfferInfo o) { StatusLine.Text = L("Offers_PickOne"); return; }
        var r = await App.Website.RespondOfferAsync(o.Id, action, counter);
        if (r.Success) await Reload();
        // This runs after Reload, so it replaces Reload's status text. On failure, Expired is
        // checked before AuctionLocked, and the generic failure text comes last.
        StatusLine.Text = r.Success ? LF("Offers_Sent", o.Card)
            : r.Expired ? L("Offers_Expired")
            : r.AuctionLocked ? L("Offers_AuctionLocked")
            : LF("Web_Failed", r.Error ?? "");
    }

    private async void Accept_Click(object sender, RoutedEventArgs e) => await Respond("accept");

    private async void Decline_Click(object sender, RoutedEventArgs e) => await Respond("decline");

    private async void Counter_Click(object sender, RoutedEventArgs e)
    {
        var amount = MoneyParse.Parse(CounterBox.Text);
        // A counter of zero or less is refused here, before any website call is made.
        if (amount <= 0) { StatusLine.Text = L("Offers_CounterAmount"); return; }
        await Respond("counter", amount);
    }
}
