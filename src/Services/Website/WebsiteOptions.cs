namespace CardScanSeller.Services.Website;

/// <summary>All user-configurable knobs for the website bridge.</summary>
public class WebsiteOptions
{
    public bool Enabled { get; set; }
    public string StoreName { get; set; } = "QUADABEX Grading";
    public const string DefaultBaseUrl = "https://www.valravex.com/api";
    /// <summary>
    /// DeviceLogin.SiteRoot strips the "/api" suffix from this to reach the sign-in pages.
    /// </summary>
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public string ListingPath { get; set; } = "/listings";
    public string ApiKey { get; set; } = "";
    /// <summary>Long-lived device token; blank when not signed in.</summary>
    public string DeviceToken { get; set; } = "";
    /// <summary>
    /// When blank, LoginAsync leaves deviceId out of the sign-in URL.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string Currency { get; set; } = "USD";
    /// <summary>Server-provided opaque cursor for deletion polling.</summary>
    public string DeletionsCursor { get; set; } = "";
    /// <summary>Server-provided opaque cursor for sale/return outcome polling.</summary>
    public string SalesCursor { get; set; } = "";

    /// <summary>Whether new listings accept offers.</summary>
    public bool AcceptOffers { get; set; } = true;

    /// <summary>Comma-separated SKU list treated as auction-locked.</summary>
    public string AuctionLockedSkus { get; set; } = "";
}
