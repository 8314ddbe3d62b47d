/*
 * Settings for listing cards on eBay. They cover API credentials and the sandbox switch,
 * marketplace and policy ids, title parts and condition mapping, fee figures, and the description
 * block lists that EbayDescriptionBuilder reads. The static name lists back case-insensitive
 * lookups for sports, games and graders. The API base URLs, like the profile links built from
 * EbayUsername, switch between sandbox and production hosts on UseSandbox, which starts true.
 */
namespace CardScanSeller.Services.Ebay;

public class EbayOptions
{
    public static readonly string[] KnownSports =
        { "Baseball", "Basketball", "Football", "Hockey", "Soccer", "Golf", "Boxing", "MMA", "Racing", "Tennis", "Wrestling", "Multi-Sport" };
    public static readonly string[] KnownGames =
        { "Pokemon", "Pokémon", "Magic: The Gathering", "Magic", "Yu-Gi-Oh!", "Yu-Gi-Oh", "One Piece", "Lorcana", "Dragon Ball Super", "Dragon Ball", "Digimon", "Flesh and Blood", "Weiss Schwarz", "MetaZoo" };
    public static readonly string[] KnownGraders =
        { "PSA", "BGS", "BVG", "Beckett", "SGC", "CGC", "CSG", "HGA", "ISA", "GMA", "AGS", "TAG", "Arena Club" };

    /// <summary>
    /// Matches exact whole names, ignoring case. Null returns false, and a partial name such as
    /// "Yu-Gi" does not match. The ordinal comparison does not fold accents, so KnownGames lists
    /// "Pokemon" and "Pokémon" separately.
    /// </summary>
    public bool IsSport(string? c) => c is not null && KnownSports.Any(s => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
    public bool IsGame(string? c) => c is not null && KnownGames.Any(s => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
    public bool IsKnownGrader(string? g) => g is not null && KnownGraders.Any(x => string.Equals(x, g, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts true, so a fresh options object points at the sandbox hosts until this is switched
    /// off.
    /// </summary>
    public bool UseSandbox { get; set; } = true;
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string RuName { get; set; } = "";
    public string RefreshToken { get; set; } = "";

    /// <summary>
    /// Marketplace and currency codes, which default to the US marketplace priced in US dollars.
    /// </summary>
    public string Marketplace { get; set; } = "EBAY_US";
    public string CurrencyCode { get; set; } = "USD";
    public string FulfillmentPolicyId { get; set; } = "";
    public string PaymentPolicyId { get; set; } = "";
    public string ReturnPolicyId { get; set; } = "";
    public string MerchantLocationKey { get; set; } = "default-location";
    public string DefaultCategoryId { get; set; } = "261328"; // Sport Trading Cards category
    public string CcgCategoryId { get; set; } = "183454";     // CCG individual cards

    /// <summary>
    /// These are computed on every read, so flipping UseSandbox changes all three base URLs at
    /// once.
    /// </summary>
    public string ApiBase => UseSandbox ? "https://api.sandbox.ebay.com" : "https://api.ebay.com";
    public string ApizBase => UseSandbox ? "https://apiz.sandbox.ebay.com" : "https://apiz.ebay.com";
    public string AuthBase => UseSandbox ? "https://auth.sandbox.ebay.com" : "https://auth.ebay.com";

    public string StoreName { get; set; } = "My Card Store";

    /// <summary>The seller's own eBay account name. When set, the item description gets links to that
    /// account's profile, other listings and feedback. Without it no links are added.</summary>
    public string EbayUsername { get; set; } = "";

    public bool UppercaseTitle { get; set; }
    public bool UseSubtitles { get; set; }
    public string ListingDuration { get; set; } = "GTC"; // "GTC" = Good 'Til Cancelled
    /// <summary>Auction length in days.</summary>
    public int AuctionDurationDays { get; set; } = 7;

    public bool UseRcForRookie { get; set; } = true;
    /// <summary>
    /// Fees are held as a percent value, where 13.25 means 13.25%, plus a flat per-order amount in
    /// US dollars.
    /// </summary>
    public decimal FinalValueFeePercent { get; set; } = 13.25m;
    public decimal PerOrderFeeUsd { get; set; } = 0.40m;

    /// <summary>
    /// Order and content of the auto-built listing title.
    /// </summary>
    public List<string> TitleParts { get; set; } = new()
    { "Year", "Set", "Player", "Parallel", "Rookie", "Auto", "Memorabilia", "Serial", "Grade", "Team" };

    /// <summary>Quality letter → eBay condition.</summary>
    public Dictionary<string, string> ConditionByQuality { get; set; } = new()
    {
        ["A"] = "USED_VERY_GOOD", ["B"] = "USED_GOOD",
        ["C"] = "USED_ACCEPTABLE", ["D"] = "USED_ACCEPTABLE"
    };
    /// <summary>
    /// Lookups use the dictionary's default comparer, which is case-sensitive, so "baseball" would
    /// not find "Baseball". The values repeat the two default category ids above.
    /// </summary>
    public Dictionary<string, string> CategoryIdBySport { get; set; } = new()
    {
        ["Baseball"] = "261328", ["Basketball"] = "261328", ["Football"] = "261328", ["Hockey"] = "261328", ["Soccer"] = "261328",
        ["Pokemon"] = "183454", ["Pokémon"] = "183454", ["Magic: The Gathering"] = "183454", ["Yu-Gi-Oh!"] = "183454",
        ["One Piece"] = "183454", ["Lorcana"] = "183454", ["Dragon Ball Super"] = "183454", ["Digimon"] = "183454"
    };

    /// <summary>The shared custom description blocks.</summary>
    public List<DescriptionBlock> DescriptionBlocks { get; set; } = new();
    /// <summary>Whether DescriptionBlocks has ever been populated with defaults.</summary>
    public bool DescriptionBlocksInitialized { get; set; }
    /// <summary>Website mode's own block list; when it is empty the shared DescriptionBlocks are used.</summary>
    public List<DescriptionBlock> WebsiteDescriptionBlocks { get; set; } = new();
    /// <summary>
    /// Counterpart of DescriptionBlocksInitialized for the website list. The description builder
    /// reads neither flag.
    /// </summary>
    public bool WebsiteDescriptionBlocksInitialized { get; set; }

    /// <summary>
    /// OAuth scope identifiers requested for the sell inventory, account and fulfillment APIs.
    /// </summary>
    public static readonly string[] Scopes =
    {
        "https://api.ebay.com/oauth/api_scope",
        "https://api.ebay.com/oauth/api_scope/sell.inventory",
        "https://api.ebay.com/oauth/api_scope/sell.account",
        "https://api.ebay.com/oauth/api_scope/sell.fulfillment",
    };
    /// <summary>
    /// The same scopes plus one read-only identity scope. Static fields initialize in textual
    /// order, which is why this must stay after Scopes.
    /// </summary>
    public static readonly string[] ConsentScopes = Scopes.Concat(new[] { "https://api.ebay.com/oauth/api_scope/commerce.identity.readonly" }).ToArray();
}
