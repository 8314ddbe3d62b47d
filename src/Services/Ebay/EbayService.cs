using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using CardScanSeller.Models;

namespace CardScanSeller.Services.Ebay;

/// <summary>Direct eBay REST API client (sell scope). Inventory Item → Offer → Publish per card.</summary>
public class EbayService
{
    private readonly EbayOptions _opt;
    private readonly EbayDescriptionBuilder _descBuilder;
    private readonly HttpClient _http;
    private string? _accessToken;
    private string? _categoryTreeId;
    private DateTime _accessTokenExpiry = DateTime.MinValue;

    /// <summary>memoized query → leaf categoryId so repeats don't call the suggestions API.</summary>
    private readonly Dictionary<string, string> _categoryCache = new(StringComparer.OrdinalIgnoreCase);

    public EbayService(EbayOptions opt, EbayDescriptionBuilder descBuilder, HttpClient? http = null)
    {
        _opt = opt;
        _descBuilder = descBuilder;
        _http = http ?? new HttpClient();
    }
    /// <summary>True once User consent (authorization-code flow) has completed and a refresh token is stored.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_opt.RefreshToken) &&
        !string.IsNullOrWhiteSpace(_opt.ClientId) &&
        !string.IsNullOrWhiteSpace(_opt.ClientSecret);

    /// <summary>The eBay consent URL the shopkeeper opens in a browser.</summary>
    public string BuildUserConsentUrl()
    {
        var q = System.Web.HttpUtility.ParseQueryString(string.Empty);
        q["client_id"] = _opt.ClientId;
        q["redirect_uri"] = _opt.RuName;
        q["response_type"] = "code";
        // Consent uses ConsentScopes; the refresh grant requests Scopes.
        q["scope"] = string.Join(" ", EbayOptions.ConsentScopes);
        return $"{_opt.AuthBase}/oauth2/authorize?{q}";
    }

    /// <summary>Exchange the one-time consent code for a long-lived refresh token.</summary>
    public async Task<(string RefreshToken, string AccessToken)> ExchangeAuthCodeAsync(string code, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = _opt.RuName
        };
        JsonNode json = await TokenRequestAsync(form, ct);
        // A missing token field comes back as "" instead of throwing. The caller must check for
        // empty values.
        string refresh = json["refresh_token"]?.GetValue<string>() ?? "";
        string access = json["access_token"]?.GetValue<string>() ?? "";
        return (refresh, access);
    }

    /// <summary>The account's eBay user id, or "" if unavailable.</summary>
    public async Task<string> FetchUsernameAsync(string? accessToken = null, CancellationToken ct = default)
    {
        try
        {
            string token = accessToken ?? await GetAccessTokenAsync(ct);
            var req = new HttpRequestMessage(HttpMethod.Get, _opt.ApizBase + "/commerce/identity/v1/user/");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            HttpResponseMessage resp = await _http.SendAsync(req, ct);
            // Any failure, HTTP or parsing, yields "", so an unavailable identity never aborts the
            // caller.
            if (!resp.IsSuccessStatusCode) return "";
            JsonNode? j = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct));
            return j?["username"]?.GetValue<string>() ?? "";
        }
        catch { return ""; }
    }

    private async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // The cached token is reused until its early expiry; after that, a refresh-token grant is
        // sent.
        if (_accessToken != null && DateTime.UtcNow < _accessTokenExpiry)
            return _accessToken;

        if (string.IsNullOrWhiteSpace(_opt.RefreshToken))
            throw new InvalidOperationException(
                "No eBay refresh token configured. Run the consent flow first (Settings → Connect eBay).");

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _opt.RefreshToken,
            ["scope"] = string.Join(" ", EbayOptions.Scopes)
        };
        JsonNode resp = await TokenRequestAsync(form, ct);

        // A token response without access_token throws here, and the cache is left unchanged.
        _accessToken = resp["access_token"]!.GetValue<string>();
        // Refresh two minutes early so a token never expires mid-request.
        int expiresIn = resp["expires_in"]?.GetValue<int>() ?? 7000;
        // The expiry is set 120 seconds before the server's lifetime, e.g. expires_in 7200 gives
        // 7080 s of reuse. If expires_in is absent, 7000 is assumed.
        _accessTokenExpiry = DateTime.UtcNow.AddSeconds(expiresIn - 120);
        return _accessToken;
    }

    /// <summary>POSTs a token request with <c>Authorization: Basic client_id:client_secret</c>.</summary>
    private async Task<JsonNode> TokenRequestAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _opt.ApiBase + "/identity/v1/oauth2/token");
        // The client credentials are sent as Basic auth, base64 of "id:secret" in UTF-8.
        string basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_opt.ClientId}:{_opt.ClientSecret}"));
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
        req.Content = new FormUrlEncodedContent(form);
        HttpResponseMessage resp = await _http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        // A non-success status throws with the response body, so OAuth errors reach the caller's
        // message.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"eBay OAuth failed ({(int)resp.StatusCode}): {body}");
        return JsonNode.Parse(body)!;
    }

    /// <summary>Business policy option ids, for the quick-setup wizard (each property starts empty).</summary>
    public class BusinessPolicies
    {
        public bool Success { get; init; }
        public bool NotOptedIn { get; init; }
        public string? Error { get; init; }
        public List<NamedId> Fulfillment { get; } = new();
        public List<NamedId> Payment { get; } = new();
        public List<NamedId> Return { get; } = new();
        public List<string> Locations { get; } = new();
    }

    public class NamedId
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
    }

    /// <summary>Pulls the seller's existing fulfillment/payment/return policies and inventory locations.</summary>
    public async Task<BusinessPolicies> FetchBusinessPoliciesAsync(CancellationToken ct = default)
    {
        try
        {
            string token = await GetAccessTokenAsync(ct);
            var result = new BusinessPolicies { Success = true };

            await PullPolicyListAsync($"{_opt.ApiBase}/sell/account/v1/fulfillment_policy?marketplace_id={_opt.Marketplace}",
                "fulfillmentPolicies", "fulfillmentPolicyId", result.Fulfillment, token, ct);
            await PullPolicyListAsync($"{_opt.ApiBase}/sell/account/v1/payment_policy?marketplace_id={_opt.Marketplace}",
                "paymentPolicies", "paymentPolicyId", result.Payment, token, ct);
            await PullPolicyListAsync($"{_opt.ApiBase}/sell/account/v1/return_policy?marketplace_id={_opt.Marketplace}",
                "returnPolicies", "returnPolicyId", result.Return, token, ct);

            JsonNode? locs = await SendJsonAsync(HttpMethod.Get,
                $"{_opt.ApiBase}/sell/inventory/v1/location?limit=100", token, null, ct, allowNotFound: true);
            // A missing location list, including a 404, yields no locations rather than an error.
            foreach (var l in (locs?["locations"] as JsonArray) ?? new JsonArray())
            {
                string? key = l?["merchantLocationKey"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(key)) result.Locations.Add(key);
            }
            return result;
        }
        catch (Exception ex)
        {
            // Not-opted-in is detected from the exception text, since every failure arrives here
            // as a message string.
            if (IsNotOptedIn(ex.Message))
            {
                return new BusinessPolicies { Success = false, NotOptedIn = true, Error = ex.Message };
            }
            return new BusinessPolicies { Success = false, Error = ex.Message };
        }
    }

    /// <summary>True when a Business-Policy fetch failed only because the seller has
    /// not opted in to business policies.</summary>
    private static bool IsNotOptedIn(string? msg) =>
        !string.IsNullOrEmpty(msg) &&
        (msg.Contains("20403") ||
         msg.Contains("not opted in", StringComparison.OrdinalIgnoreCase) ||
         msg.Contains("not BP opted", StringComparison.OrdinalIgnoreCase) ||
         msg.Contains("business polic", StringComparison.OrdinalIgnoreCase) && msg.Contains("opt", StringComparison.OrdinalIgnoreCase));

    private async Task PullPolicyListAsync(string url, string arrayKey, string idKey, List<NamedId> into, string token, CancellationToken ct)
    {
        JsonNode? j = await SendJsonAsync(HttpMethod.Get, url, token, null, ct, allowNotFound: true);
        foreach (var p in (j?[arrayKey] as JsonArray) ?? new JsonArray())
        {
            string? id = p?[idKey]?.GetValue<string>();
            // Policies without an id are dropped. A missing name shows the id instead.
            if (!string.IsNullOrWhiteSpace(id)) into.Add(new NamedId { Id = id!, Name = p?["name"]?.GetValue<string>() ?? id! });
        }
    }

    /// <summary>A setup check the controller can run against the current configuration.</summary>
    public enum SetupCheckKind
    {
        /// <summary>Connection and the stored refresh token.</summary>
        Connection,
        /// <summary>A Fulfillment Policy is set.</summary>
        FulfillmentPolicy,
        /// <summary>A Payment Policy is set.</summary>
        PaymentPolicy,
        /// <summary>A Return Policy is set.</summary>
        ReturnPolicy,
        /// <summary>A Merchant Location is set.</summary>
        MerchantLocation,
        /// <summary>A draft listing is built, offered, then cleaned up.</summary>
        DryRunListing,
    }

    /// <summary>One row in the setup report.</summary>
    public class SetupCheck
    {
        public SetupCheckKind Kind { get; init; }
        public bool Ok { get; init; }
        public string Detail { get; init; } = "";
    }

    public class SetupReport
    {
        public List<SetupCheck> Checks { get; } = new();
        /// <summary>
        /// An empty report is not AllOk, so a run that added no checks never passes.
        /// </summary>
        public bool AllOk => Checks.Count > 0 && Checks.TrueForAll(c => c.Ok);
    }

    private const string SetupTestSku = "TELLERO-SETUP-TEST";

    /// <summary>
    /// Proves a whole publish can work with the current configuration, reporting each part
    /// separately. The final check creates a test inventory item and an unpublished offer,
    /// then deletes both again.
    /// </summary>
    public async Task<SetupReport> TestSetupAsync(CancellationToken ct = default)
    {
        var report = new SetupReport();
        string token;
        try
        {
            token = await GetAccessTokenAsync(ct); // refresh-token leg
            report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.Connection, Ok = true });
        }
        catch (Exception ex)
        {
            report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.Connection, Ok = false, Detail = ex.Message });
            // Without a token, no later check can run, so the report stops at the failed
            // connection.
            return report;
        }

        // Policy ids and location are only checked for presence in the configuration.
        report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.FulfillmentPolicy, Ok = !string.IsNullOrWhiteSpace(_opt.FulfillmentPolicyId) });
        report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.PaymentPolicy, Ok = !string.IsNullOrWhiteSpace(_opt.PaymentPolicyId) });
        report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.ReturnPolicy, Ok = !string.IsNullOrWhiteSpace(_opt.ReturnPolicyId) });
        report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.MerchantLocation, Ok = !string.IsNullOrWhiteSpace(_opt.MerchantLocationKey) });

        // A draft listing must really go through.
        string? offerId = null;
        // This block returns nothing early. Cleanup in finally runs whether the draft offer was
        // created or not.
        try
        {
            // Earlier failed attempts may have left a draft offer on the item, so clear it first.
            JsonNode? stale = await SendJsonAsync(HttpMethod.Get, $"{_opt.ApiBase}/sell/inventory/v1/offer?sku={SetupTestSku}", token, null, ct, allowNotFound: true);
            string? staleOfferId = (stale?["offers"] as JsonArray)?.FirstOrDefault()?["offerId"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(staleOfferId))
                await SendJsonAsync(HttpMethod.Delete, $"{_opt.ApiBase}/sell/inventory/v1/offer/{staleOfferId}", token, null, ct, allowNotFound: true);

            var item = new JsonObject
            {
                ["availability"] = new JsonObject { ["shipToLocationAvailability"] = new JsonObject { ["quantity"] = 1 } },
                ["condition"] = "USED_VERY_GOOD",
                ["product"] = new JsonObject
                {
                    ["title"] = "TELLERO listing-setup test — not for sale",
                    ["description"] = "Temporary item used to validate listing setup. It is never published.",
                    // Required aspect for the default category.
                    ["aspects"] = new JsonObject { ["Sport"] = new JsonArray("Baseball") }
                }
            };
            await SendJsonAsync(HttpMethod.Put, $"{_opt.ApiBase}/sell/inventory/v1/inventory_item/{SetupTestSku}",
                token, item, ct, languageHeader: true);

            var offer = new JsonObject
            {
                ["sku"] = SetupTestSku,
                ["marketplaceId"] = _opt.Marketplace,
                ["format"] = "FIXED_PRICE",
                ["availableQuantity"] = 1,
                ["categoryId"] = _opt.DefaultCategoryId,
                ["listingDescription"] = "Temporary item used to validate listing setup. It is never published.",
                ["pricingSummary"] = new JsonObject
                {
                    ["price"] = new JsonObject { ["value"] = "9.99", ["currency"] = _opt.CurrencyCode }
                },
                ["listingPolicies"] = new JsonObject
                {
                    ["fulfillmentPolicyId"] = _opt.FulfillmentPolicyId,
                    ["paymentPolicyId"] = _opt.PaymentPolicyId,
                    ["returnPolicyId"] = _opt.ReturnPolicyId
                },
                ["merchantLocationKey"] = _opt.MerchantLocationKey
            };
            JsonNode? created = await SendJsonAsync(HttpMethod.Post, $"{_opt.ApiBase}/sell/inventory/v1/offer", token, offer, ct);
            // offerId is set only after the POST succeeds, so cleanup deletes only an offer this
            // run created.
            offerId = created?["offerId"]?.GetValue<string>();
            report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.DryRunListing, Ok = true });
        }
        catch (Exception ex)
        {
            report.Checks.Add(new SetupCheck { Kind = SetupCheckKind.DryRunListing, Ok = false, Detail = ex.Message });
        }
        finally
        {
            // Each cleanup step has its own try, so a failed offer delete still lets the inventory
            // item delete run.
            try
            {
                if (!string.IsNullOrWhiteSpace(offerId)) // draft offer, never published
                    await SendJsonAsync(HttpMethod.Delete, $"{_opt.ApiBase}/sell/inventory/v1/offer/{offerId}", token, null, ct, allowNotFound: true);
            }
            catch { /* cleanup is best-effort */ }

            try
            {
                // The offer is deleted before the inventory item it points to. The item delete
                // runs even when no offer was created.
                await SendJsonAsync(HttpMethod.Delete, $"{_opt.ApiBase}/sell/inventory/v1/inventory_item/{SetupTestSku}", token, null, ct, allowNotFound: true);
            }
            catch { /* cleanup is best-effort */ }
        }

        return report;
    }

    // ---------------------------------------------------------------- publish

    public class PublishResult
    {
        public bool Success { get; init; }
        public string? OfferId { get; init; }
        public string? ListingId { get; init; }
        public string? ListingUrl { get; init; }
        public string? Error { get; init; }
    }

    public class ActionResult
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>Creates or replaces the card's inventory item, creates or updates its offer, then publishes it.</summary>
    public async Task<PublishResult> PublishCardAsync(Card card, CancellationToken ct = default)
    {
        try
        {
            string token = await GetAccessTokenAsync(ct);

            await CreateOrReplaceInventoryItemAsync(card, token, ct);
            string offerId = await CreateOrGetOfferAsync(card, token, ct);
            string listingId = await PublishOfferAsync(offerId, token, ct);

            // The listing URL host follows the sandbox flag; the id comes from the publish
            // response.
            string host = _opt.UseSandbox ? "sandbox.ebay.com" : "ebay.com";
            return new PublishResult { Success = true, OfferId = offerId, ListingId = listingId, ListingUrl = $"https://www.{host}/itm/{listingId}" };
        }
        catch (Exception ex)
        {
            return new PublishResult { Success = false, Error = ex.Message };
        }
    }

    private async Task CreateOrReplaceInventoryItemAsync(Card card, string token, CancellationToken ct)
    {
        // Inventory Item best practice: PUT — creates new or replaces existing. Idempotent on SKU.
        // eBay requires publicly reachable image URLs — see Card.Images[*].PublicUrl
        var urls = card.Images
            .Where(i => !string.IsNullOrWhiteSpace(i.PublicUrl))
            .OrderByDescending(i => i.Side == CardSide.Front)
            .Select(i => i.PublicUrl!)
            .ToArray();

        // The check runs before any call to eBay, so no item or offer is written for a card
        // without hosted images.
        if (urls.Length == 0)
            throw new InvalidOperationException("eBay requires at least one publicly reachable image URL. Upload/host the scans first (set CardImage.PublicUrl) before publishing.");

        // Aspects are built in this order. Features can collect several values: Variation first,
        // then "Rookie".
        var aspects = new JsonObject();
        // Game cards get the Game aspect; Sport stays reserved for sports cards.
        if (_opt.IsGame(card.Category))
            PutAspect("Game", card.Category, ref aspects);
        else if (_opt.IsSport(card.Category))
            PutAspect("Sport", card.Category, ref aspects);
        PutAspect("Player/Athlete", card.Player, ref aspects);
        PutAspect("Team", card.Team, ref aspects);
        PutAspect("Season", card.Year, ref aspects);
        PutAspect("Set", card.SetName, ref aspects);

        PutAspect("Card Number", card.CardNumber, ref aspects);
        PutAspect("Manufacturer", card.Manufacturer, ref aspects);
        PutAspect("Parallel/Variety", card.Parallel, ref aspects);
        PutAspect("Features", card.Variation, ref aspects);
        PutAspect("Insert Set", card.Insert, ref aspects);
        // A print run of "0" or "/0" is left off the listing.
        string? printRun = card.PrintRun?.Trim();
        // Only the exact trimmed values "0" and "/0" are hidden. Passing "" makes PutAspect skip
        // the aspect entirely.
        bool hidePrintRun = printRun is "0" or "/0";
        PutAspect("Print Run", hidePrintRun ? "" : card.PrintRun, ref aspects);
        PutAspect("Card Size", card.Size, ref aspects);

        // Rookie goes into Features; a hand-signed card is marked Autographed.
        if (card.Rookie) PutAspect("Features", "Rookie", ref aspects);
        if (card.HandSigned) PutAspect("Autographed", "Yes", ref aspects);

        // Grading aspects are sent only for a known grader with a grade.
        if (_opt.IsKnownGrader(card.Grader) && !string.IsNullOrWhiteSpace(card.Grade))
        {
            PutAspect("Grade", card.Grade, ref aspects);
            PutAspect("Professional Grader", card.Grader, ref aspects);
        }

        // A null Quality is looked up as "A". Any quality missing from the map falls back to
        // USED_VERY_GOOD.
        string condition = _opt.ConditionByQuality.TryGetValue(card.Quality ?? "A", out var cv) ? cv : "USED_VERY_GOOD";

        var body = new JsonObject
        {
            ["availability"] = new JsonObject
            {
                ["shipToLocationAvailability"] = new JsonObject { ["quantity"] = card.Quantity }
            },
            ["condition"] = condition,
            ["product"] = new JsonObject
            {
                ["title"] = EbayTitleBuilder.Build(card, _opt),
                ["description"] = _descBuilder.Build(card),
                ["aspects"] = aspects,
                ["imageUrls"] = new JsonArray(urls.Select(u => (JsonNode?)u).ToArray())
            }
        };
        // The SKU is escaped for the path and must not be null; the null-forgiving operator gives
        // no runtime check.
        string url = $"{_opt.ApiBase}/sell/inventory/v1/inventory_item/{Uri.EscapeDataString(card.Sku!)}";
        await SendJsonAsync(HttpMethod.Put, url, token, body, ct, languageHeader: true);
    }

    private async Task<string> CreateOrGetOfferAsync(Card card, string token, CancellationToken ct)
    {
        // Fetch any existing offer for this SKU; reuse on re-publish.
        string getUrl = $"{_opt.ApiBase}/sell/inventory/v1/offer?sku={Uri.EscapeDataString(card.Sku!)}";
        JsonNode? existing = await SendJsonAsync(HttpMethod.Get, getUrl, token, null, ct, allowNotFound: true);
        var offers = existing?["offers"] as JsonArray;
        // Only the first returned offer is considered, so a re-publish updates that offer instead
        // of creating a second one.
        JsonNode? current = offers?.FirstOrDefault();

        // The category is resolved before either branch, so a fresh or an updated offer gets the
        // same category logic.
        var offerBody = new JsonObject
        {
            ["sku"] = card.Sku,
            ["marketplaceId"] = _opt.Marketplace,
            ["format"] = "FIXED_PRICE",
            ["availableQuantity"] = card.Quantity,
            ["categoryId"] = await ResolveCategoryIdAsync(card, token, ct),
            ["listingDescription"] = _descBuilder.Build(card),
            ["pricingSummary"] = new JsonObject
            {
                ["price"] = new JsonObject
                {
                    ["value"] = card.Price.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["currency"] = _opt.CurrencyCode
                }
            },
            ["listingPolicies"] = new JsonObject
            {
                ["fulfillmentPolicyId"] = _opt.FulfillmentPolicyId,
                ["paymentPolicyId"] = _opt.PaymentPolicyId,
                ["returnPolicyId"] = _opt.ReturnPolicyId
            },
            ["merchantLocationKey"] = _opt.MerchantLocationKey
        };

        // An existing offer is replaced in full with PUT; an absent one is created with POST, and
        // its new id is read from the response.
        if (current != null)
        {
            // A listed offer without an offerId throws here. PublishCardAsync then reports the
            // failure.
            string offerId = current["offerId"]!.GetValue<string>();
            string putUrl = $"{_opt.ApiBase}/sell/inventory/v1/offer/{offerId}";
            await SendJsonAsync(HttpMethod.Put, putUrl, token, offerBody, ct);
            return offerId;
        }
        else
        {
            string postUrl = $"{_opt.ApiBase}/sell/inventory/v1/offer";
            JsonNode created = (await SendJsonAsync(HttpMethod.Post, postUrl, token, offerBody, ct))!;
            return created["offerId"]!.GetValue<string>();
        }
    }

    /// <summary>
    /// Picks the eBay leaf category for a card, in priority order: a value the seller set
    /// explicitly on the listing (wins as-is) → the suggestions API, queried with the card's
    /// category + "trading card" → the configured fallbacks of <see cref="ResolveCategoryId"/>.
    /// Memoized per category so repeated lookups don't re-call the API.
    /// </summary>
    private async Task<string> ResolveCategoryIdAsync(Card card, string token, CancellationToken ct)
    {
        // An explicit category bypasses the cache and the API and is never stored in the cache.
        if (!string.IsNullOrWhiteSpace(card.Listing?.CategoryId))
            return card.Listing.CategoryId;

        string key = (card.Category ?? "").Trim();
        // A blank category goes straight to the default and is not cached, since an empty key
        // would be shared by every such card.
        if (key.Length == 0) return _opt.DefaultCategoryId;
        // The cache is case-insensitive. "Baseball" and "baseball" share one cached id for the
        // lifetime of this service.
        if (_categoryCache.TryGetValue(key, out var cached)) return cached;

        try
        {
            string treeId = await GetCategoryTreeIdAsync(token, ct);
            string q = Uri.EscapeDataString($"{key} trading card");
            string url = $"{_opt.ApiBase}/commerce/taxonomy/v1/category_tree/{treeId}/get_category_suggestions?q={q}";
            JsonNode? j = await SendJsonAsync(HttpMethod.Get, url, token, null, ct, allowNotFound: true);
            var sug = j?["categorySuggestions"] as JsonArray;
            // The top suggestion is taken. ToString is used so a numeric id would be accepted as
            // well as a string id.
            string? leafId = sug?.FirstOrDefault()?["category"]?["categoryId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(leafId))
            {
                _categoryCache[key] = leafId!;
                return leafId!;
            }
        }
        catch { /* API failed — fall through to configured defaults */ }

        // A failed or empty suggestion result caches the fallback too, so the API is not asked
        // again for this category until the service is recreated.
        string result = ResolveCategoryId(card);
        _categoryCache[key] = result;
        return result;
    }

    private async Task<string> GetCategoryTreeIdAsync(string token, CancellationToken ct)
    {
        // The tree id is fetched at most once per instance. A failure stores "0" and is never
        // retried.
        if (_categoryTreeId != null) return _categoryTreeId;
        try
        {
            string url = $"{_opt.ApiBase}/commerce/taxonomy/v1/get_default_category_tree_id?marketplace_id={Uri.EscapeDataString(_opt.Marketplace)}";
            JsonNode? j = await SendJsonAsync(HttpMethod.Get, url, token, null, ct, allowNotFound: true);
            _categoryTreeId = j?["categoryTreeId"]?.ToString() ?? "0";
        }
        catch { _categoryTreeId = "0"; }
        return _categoryTreeId;
    }

    /// <summary>Configured fallback when no category suggestion is available.
    /// A value the seller set explicitly on the listing wins, then the per-sport map,
    /// then the CCG category for games, then the generic default.</summary>
    private string ResolveCategoryId(Card card)
    {
        // This check repeats the explicit-category rule because the method can be reached without
        // ResolveCategoryIdAsync.
        if (!string.IsNullOrWhiteSpace(card.Listing?.CategoryId))
            return card.Listing.CategoryId;
        // A per-sport entry that is present but blank is skipped, so the later fallbacks still
        // apply.
        if (card.Category is { } s && _opt.CategoryIdBySport.TryGetValue(s, out var perSport) && !string.IsNullOrWhiteSpace(perSport))
            return perSport;
        if (_opt.IsGame(card.Category)) return _opt.CcgCategoryId; // any game not in the per-sport map
        return _opt.DefaultCategoryId;
    }

    private async Task<string> PublishOfferAsync(string offerId, string token, CancellationToken ct)
    {
        string url = $"{_opt.ApiBase}/sell/inventory/v1/offer/{offerId}/publish";
        JsonNode? resp = await SendJsonAsync(HttpMethod.Post, url, token, new JsonObject(), ct);
        // A publish response without listingId yields "", so the returned URL then ends in
        // "/itm/".
        return resp?["listingId"]?.GetValue<string>() ?? "";
    }

    // ------------------------------------------------------------------ end listing

    /// <summary>Resolve the offer id for a card: the stored offer id if present, otherwise the
    /// first offer returned for the card's SKU. Returns null if no offer exists for the SKU.</summary>
    private async Task<string?> ResolveOfferIdAsync(Card card, string token, CancellationToken ct)
    {
        // A stored offer id is trusted without lookup; the SKU query runs only when none is
        // stored.
        if (!string.IsNullOrWhiteSpace(card.Listing?.OfferId)) return card.Listing.OfferId;
        if (string.IsNullOrWhiteSpace(card.Sku)) return null;

        string url = $"{_opt.ApiBase}/sell/inventory/v1/offer?sku={Uri.EscapeDataString(card.Sku!)}&marketplace_id={_opt.Marketplace}";
        JsonNode? j = await SendJsonAsync(HttpMethod.Get, url, token, null, ct, allowNotFound: true);
        var offers = j?["offers"] as JsonArray;
        return offers?.FirstOrDefault()?["offerId"]?.GetValue<string>();
    }

    /// <summary>Withdraw the offer for a listed card (eBay <c>offer/{offerId}/withdraw</c>).
    /// The stored offer id is preferred when present, otherwise it is looked up by SKU.</summary>
    public async Task<ActionResult> EndListingAsync(Card card, CancellationToken ct = default)
    {
        try
        {
            string token = await GetAccessTokenAsync(ct);
            string? offerId = await ResolveOfferIdAsync(card, token, ct);
            // A missing offer is reported as success, so ending an already-ended card is
            // idempotent.
            if (string.IsNullOrWhiteSpace(offerId))
                return new ActionResult { Success = true }; // nothing on eBay for this SKU — already ended
            string url = $"{_opt.ApiBase}/sell/inventory/v1/offer/{offerId}/withdraw";
            await SendJsonAsync(HttpMethod.Post, url, token, new JsonObject(), ct);
            return new ActionResult { Success = true };
        }
        catch (Exception ex)
        {
            return new ActionResult { Success = false, Error = ex.Message };
        }
    }

    // -------------------------------------------------------------- tracking

    /// <summary>Upload a tracking number to eBay using the stored <see cref="Listing.OrderId"/>.
    /// If no orderId is stored yet, run a sales sync first. An empty <paramref name="carrier"/>
    /// is sent as "Other".</summary>
    public async Task<ActionResult> UploadTrackingAsync(Card card, string carrier, string trackingNumber, CancellationToken ct = default)
    {
        try
        {
            string? orderId = card.Listing?.OrderId;
            if (string.IsNullOrWhiteSpace(orderId))
                return new ActionResult { Success = false, Error = "No eBay order id — sync sales first." };
            // Orders prefixed "TELLERO:" are local website sales and have no eBay order to
            // update.
            if (orderId.StartsWith("TELLERO:", StringComparison.Ordinal))
                return new ActionResult { Success = false, Error = "This card sold on the TELLERO website — manage its shipping there." };

            string token = await GetAccessTokenAsync(ct);

            // fetch line item ids
            string orderUrl = $"{_opt.ApiBase}/sell/fulfillment/v1/order/{orderId}";
            // allowNotFound is false here, so an unknown order id throws and is reported as the
            // error.
            JsonNode? order = await SendJsonAsync(HttpMethod.Get, orderUrl, token, null, ct, allowNotFound: false);
            var lineItems = order?["lineItems"] as JsonArray ?? new JsonArray();
            var lineItemRefs = new JsonArray();
            foreach (var li in lineItems)
            {
                string? id = li?["lineItemId"]?.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(id)) lineItemRefs.Add(new JsonObject { ["lineItemId"] = id });
            }

            // All line items of the order get the same tracking number, not only the one for this
            // card.
            if (lineItemRefs.Count == 0)
                return new ActionResult { Success = false, Error = "Order has no line items." };

            var body = new JsonObject
            {
                ["lineItems"] = lineItemRefs,
                ["shippedDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000Z", System.Globalization.CultureInfo.InvariantCulture),
                ["shippingCarrierCode"] = string.IsNullOrWhiteSpace(carrier) ? "Other" : carrier,
                ["trackingNumber"] = trackingNumber
            };

            string url = $"{_opt.ApiBase}/sell/fulfillment/v1/order/{orderId}/shipping_fulfillment";
            await SendJsonAsync(HttpMethod.Post, url, token, body, ct);
            return new ActionResult { Success = true };
        }
        catch (Exception ex)
        {
            return new ActionResult { Success = false, Error = ex.Message };
        }
    }

    private async Task<JsonNode?> SendJsonAsync(HttpMethod method, string url, string token, JsonNode? body, CancellationToken ct, bool allowNotFound = false, bool languageHeader = false)
    {
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");

        // Requests without a body send no content at all. Publish and withdraw pass an empty
        // object so they post "{}".
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        if (languageHeader) req.Content?.Headers.TryAddWithoutValidation("Content-Language", "en-US");

        HttpResponseMessage resp = await _http.SendAsync(req, ct);
        string respBody = await resp.Content.ReadAsStringAsync(ct);

        // 404 becomes null only when the caller allows it; otherwise it is thrown like any other
        // non-success status.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound && allowNotFound)
            return null;

        // The exception message carries method, URL, status and body, which callers pass through
        // as Error and IsNotOptedIn searches.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"eBay {method} {url} → {(int)resp.StatusCode}: {respBody}");

        // An empty success body, e.g. 204 from PUT or DELETE, returns null instead of failing to
        // parse.
        return string.IsNullOrWhiteSpace(respBody) ? null : JsonNode.Parse(respBody);
    }

    /// <summary>Clamp <paramref name="s"/> to at most <paramref name="max"/> characters (no ellipsis).</summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];

    // ------------------------------------------------------------------ reconcile

    /// <summary>eBay offer states and orders pulled by a sync.</summary>
    public class SyncResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public int ActiveOnEbay { get; set; }
        public int Reconciled { get; set; }
        public List<string> Lines { get; } = new();
        /// <summary>SKU → raw eBay offer status (PUBLISHED / UNPUBLISHED / ENDED …).</summary>
        public Dictionary<string, string> OfferStatusBySku { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Order line items pulled from eBay's Fulfillment API, one per line item with a SKU.</summary>
        public List<EbayOrderInfo> Orders { get; } = new();
    }

    public class EbayOrderInfo
    {
        /// <summary>Inventory Item SKU — same key used locally to track cards.</summary>
        public string Sku { get; set; } = "";
        public string OrderId { get; set; } = "";
        public string BuyerUsername { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public string ShipToAddress { get; set; } = "";
        public decimal Total { get; set; }
        public DateTime? SoldUtc { get; set; }
        public string FulfillmentStatus { get; set; } = "";
    }

    /// <summary>
    /// Pulls what eBay actually has — the offers with their status, plus recent orders — so
    /// local card state can be reconciled against the marketplace. Read-only: nothing is
    /// written on eBay, it only reports.
    /// </summary>
    public async Task<SyncResult> SyncAsync(IReadOnlyList<Card> localCards, CancellationToken ct = default)
    {
        try
        {
            string token = await GetAccessTokenAsync(ct);
            var result = new SyncResult { Success = true };

            // One page of up to 200 offers.
            string offersUrl = $"{_opt.ApiBase}/sell/inventory/v1/offer?limit=200&marketplace_id={_opt.Marketplace}";
            JsonNode? offersJson = await SendJsonAsync(HttpMethod.Get, offersUrl, token, null, ct, allowNotFound: true);
            var offers = offersJson?["offers"] as JsonArray ?? new JsonArray();
            foreach (var o in offers)
            {
                string? sku = o?["sku"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(sku)) continue;
                // An offer without a status is recorded as PUBLISHED. A later offer with the same
                // SKU overwrites an earlier one, so the count is per SKU.
                result.OfferStatusBySku[sku!] = o?["status"]?.GetValue<string>() ?? "PUBLISHED";
            }
            // ActiveOnEbay counts distinct SKUs with any status, including ended or unpublished
            // offers.
            result.ActiveOnEbay = result.OfferStatusBySku.Count;

            // Local cards without a SKU cannot be matched and are skipped. A SKU matches
            // case-insensitively.
            foreach (var card in localCards.Where(c => !string.IsNullOrWhiteSpace(c.Sku)))
            {
                if (result.OfferStatusBySku.TryGetValue(card.Sku!, out var status))
                {
                    result.Lines.Add($"{card.Sku} → {status}");
                    result.Reconciled++;
                }
            }

            // Orders sync — a failure here must not abort the offer pass above.
            try
            {
                await FetchOrdersAsync(token, result, ct);
            }
            catch (Exception ex)
            {
                result.Lines.Add($"Orders fetch skipped: {ex.Message}");
            }

            return result;
        }
        catch (Exception ex)
        {
            return new SyncResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Fetches one page of up to 200 orders from the Fulfillment API and maps each line item
    /// that carries a SKU to an <see cref="EbayOrderInfo"/>.
    /// </summary>
    private async Task FetchOrdersAsync(string token, SyncResult result, CancellationToken ct)
    {
        string ordersUrl = $"{_opt.ApiBase}/sell/fulfillment/v1/order?limit=200";
        JsonNode? ordersJson = await SendJsonAsync(HttpMethod.Get, ordersUrl, token, null, ct, allowNotFound: true);
        var orders = ordersJson?["orders"] as JsonArray ?? new JsonArray();
        foreach (var o in orders)
        {
            // Null entries in the orders array are skipped.
            if (o is null) continue;
            string orderId = o["orderId"]?.GetValue<string>() ?? "";
            // A missing or unparsable order total becomes 0, so one bad order never aborts the
            // whole sync.
            decimal total = decimal.TryParse(o["pricingSummary"]?["total"]?["value"]?.ToString(),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal t) ? t : 0m;
            // A missing or unparsable creation date leaves SoldUtc null rather than a made-up
            // time. The parse uses the current culture and the result is converted to UTC.
            DateTime? sold = DateTime.TryParse(o["creationDate"]?.ToString(), out DateTime dt) ? dt.ToUniversalTime() : null;
            string ffStatus = o["orderFulfillmentStatus"]?.GetValue<string>() ?? "";
            string buyer = o["buyer"]?["username"]?.GetValue<string>() ?? "";
            var fsi = o["fulfillmentStartInstructions"] as JsonArray;
            // Only the first fulfillment instruction is used for the buyer name and address.
            var shipTo = fsi?.FirstOrDefault()?["shippingStep"]?["shipTo"];
            string buyerName = shipTo?["fullName"]?.GetValue<string>() ?? "";
            string shipAddr = FormatAddress(shipTo);
            var lineItems = o["lineItems"] as JsonArray ?? new JsonArray();
            foreach (var li in lineItems)
            {
                string sku = li?["sku"]?.GetValue<string>() ?? "";
                // Line items without a SKU cannot be matched to a local card, so they are skipped.
                if (string.IsNullOrWhiteSpace(sku)) continue;

                decimal lineCost = decimal.TryParse(li?["lineItemCost"]?["value"]?.ToString(),
                    System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal lp) ? lp : 0m;
                // eBay's lineItemCost is already the line's total (unit price × quantity). When it
                // does not parse, the order total is used only if the order has a single line
                // item; otherwise 0, so an order total is never counted twice across several SKUs.
                decimal lineTotal = lineCost > 0 ? lineCost : lineItems.Count == 1 ? total : 0m;

                result.Orders.Add(new EbayOrderInfo
                {
                    Sku = sku, OrderId = orderId, BuyerUsername = buyer,
                    BuyerName = buyerName, ShipToAddress = shipAddr, Total = lineTotal,
                    SoldUtc = sold, FulfillmentStatus = ffStatus
                });
            }
        }
    }

    private static string FormatAddress(JsonNode? shipTo)
    {
        if (shipTo is null) return "";
        var ca = shipTo["contactAddress"];
        // Without a contact address, only the name is returned.
        if (ca is null) return shipTo["fullName"]?.GetValue<string>() ?? "";
        var lines = new List<string>();
        void add(string? s) { if (!string.IsNullOrWhiteSpace(s)) lines.Add(s.Trim()); }
        add(shipTo["fullName"]?.GetValue<string>());
        add(ca["addressLine1"]?.GetValue<string>());
        add(ca["addressLine2"]?.GetValue<string>());
        // City, state and postal code share one line; blank parts are dropped so no double spaces
        // appear.
        add(string.Join(" ", new[] { ca["city"]?.GetValue<string>(), ca["stateOrProvince"]?.GetValue<string>(), ca["postalCode"]?.GetValue<string>() }
            .Where(s => !string.IsNullOrWhiteSpace(s))));
        add(ca["countryCode"]?.GetValue<string>());
        return string.Join("\n", lines);
    }

    /// <summary>Appends a value to a (possibly multivalued) eBay item specific.</summary>
    private static void PutAspect(string name, string? value, ref JsonObject aspects)
    {
        // Blank values are skipped, so an aspect with no real value is never sent.
        if (string.IsNullOrWhiteSpace(value)) return;
        // A second value for the same name is appended to the array instead of replacing the
        // first.
        if (aspects[name] is JsonArray arr) arr.Add(value);
        else aspects[name] = new JsonArray(value);
    }
}
