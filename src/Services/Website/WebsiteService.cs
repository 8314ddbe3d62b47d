/*
 * Wraps the store website's JSON HTTP API for the desktop app: publishing and deactivating
 * listings, grading lookups, price suggestions, seller activity, quotas, the inbox, deletions and
 * the website-side eBay link. Each public call checks IsConfigured and/or HasAuth, builds a
 * request, adds the bearer token through ApplyAuth and sends it on the injected HttpClient. It
 * then turns the answer into a small result object instead of throwing. Replies are read leniently
 * through TryParse and the ToInt, ToDec, ToBool and ScoreText helpers, so missing or malformed
 * fields become zero, empty or false. A 401 passed to Check401 fires OnAuthExpired, so the host
 * can ask for a new login while the call itself still returns its failure result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CardScanSeller.Models;

namespace CardScanSeller.Services.Website;

/// <summary>
/// Client for the store website's HTTP API: publishing cards, grading lookups,
/// seller activity, quotas and the website-side eBay connection (bearer auth).
/// </summary>
public class WebsiteService
{
    /// <summary>
    /// Settings read on each call: enabled flag, base URL, listing path, device token, API key,
    /// currency, offers flag and store name.
    /// </summary>
    private readonly WebsiteOptions _opt;
    /// <summary>
    /// Shared client used for every request; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    public WebsiteService(WebsiteOptions opt, HttpClient http)
    {
        _opt = opt;
        _http = http;
    }

    /// <summary>Fires when an authed call comes back 401 — session expired; user must log in again.</summary>
    public Action? OnAuthExpired { get; set; }

    /// <summary>
    /// Public so the host can also raise the same "login again" signal itself; with no handler
    /// attached the null-conditional call does nothing.
    /// </summary>
    public void RaiseAuthExpired() => OnAuthExpired?.Invoke();

    /// <summary>
    /// Both conditions must hold: an enabled but blank URL, or a URL with Enabled off, counts as
    /// not configured, and most calls below then return early without a network request.
    /// </summary>
    public bool IsConfigured =>
        _opt.Enabled && !string.IsNullOrWhiteSpace(_opt.BaseUrl);

    /// <summary>
    /// Uses the device token if it is non-blank, else the API key; for example a device token of
    /// only spaces plus a set API key still gives true.
    /// </summary>
    public bool HasAuth => !string.IsNullOrWhiteSpace(EffectiveToken);

    /// <summary>
    /// Used as a prefix in the error messages of PublishCardAsync and ReserveEbaySyncAsync and in
    /// the not-configured texts.
    /// </summary>
    public string StoreName => _opt.StoreName;

    /// <summary>Bearer token (device token, else API key); null when none is set.</summary>
    public string? AuthToken => HasAuth ? EffectiveToken : null;

    /// <summary>Base URL with surrounding whitespace and trailing slashes removed.</summary>
    public string ApiBaseUrl => (_opt.BaseUrl ?? "").Trim().TrimEnd('/');

    /// <summary>The shop web root: the base URL with any trailing /api removed.</summary>
    public string ShopUrl
    {
        get
        {
            // Strips whitespace and trailing slashes first, so "<base>/api/" and "<base>/API" both
            // end in the suffix tested next.
            var b = (_opt.BaseUrl ?? "").Trim().TrimEnd('/');
            if (b.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                // Cuts exactly the four characters of "/api"; the final TrimEnd then removes any
                // slash left behind, so "<base>//api" also gives "<base>".
                b = b[..^4];
            }
            return b.TrimEnd('/');
        }
    }

    /// <summary>
    /// Preference order is device token, then API key; when both are blank this is blank or null,
    /// HasAuth is false and ApplyAuth adds no header.
    /// </summary>
    private string? EffectiveToken =>
        string.IsNullOrWhiteSpace(_opt.DeviceToken) ? _opt.ApiKey : _opt.DeviceToken;

    /// <summary>Builds the listing payload sent to the website for one card.</summary>
    public static JsonObject BuildPayload(Card card, string descriptionHtml, string currency, bool acceptsOffers = true)
    {
        // Keeps only images that have a public URL and orders front-side images first: true sorts
        // before false under a descending sort, and the stable sort keeps the card's own order
        // within each group. The cast lets each URL string become a JSON node for the array.
        var images = card.Images
            .Where(i => !string.IsNullOrWhiteSpace(i.PublicUrl))
            .OrderByDescending(i => i.Side == CardSide.Front)
            .Select(i => (JsonNode?)i.PublicUrl!)
            .ToArray();

        // Field names here are the website's listing contract. A print run that trims to "0" or
        // "/0" is sent as an empty string, and any other value goes through unchanged. One grader
        // name is compared after trimming, ignoring case, and replaced by its short form. The
        // price is written with the invariant culture, so 12.5 is always sent as "12.5" whatever
        // the machine locale.
        var payload = new JsonObject
        {
            ["sku"] = card.Sku,
            ["title"] = card.DisplayTitle,
            ["category"] = card.Category,
            ["player"] = card.Player,
            ["team"] = card.Team,
            ["year"] = card.Year,
            ["set"] = card.SetName,
            ["cardNumber"] = card.CardNumber,
            ["manufacturer"] = card.Manufacturer,
            ["parallel"] = card.Parallel,
            ["variation"] = card.Variation,
            ["insert"] = card.Insert,
            ["printRun"] = card.PrintRun?.Trim() is "0" or "/0" ? "" : card.PrintRun,
            ["grade"] = card.Grade,
            ["grader"] = string.Equals(card.Grader.Trim(), "Beckett", StringComparison.OrdinalIgnoreCase)
                ? "BGS"
                : card.Grader,
            ["subGrades"] = card.SubGrades,
            ["certNumber"] = card.CertNumber,
            ["condition"] = card.Condition,
            ["rookie"] = card.Rookie,
            ["autograph"] = card.HandSigned,
            ["serialNumber"] = card.SerialNumber,
            ["price"] = card.Price.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["currency"] = currency,
            ["quantity"] = card.Quantity,
            ["acceptsOffers"] = acceptsOffers,
            ["boxLocation"] = card.BoxLocation,
            ["descriptionHtml"] = descriptionHtml,
            ["images"] = new JsonArray(images),
        };
        // Shipping prices are only sent when they are set.
        if (card.ShippingPrice is { } shipD)
        {
            // Written as invariant-culture text, like the price, so the decimal separator is
            // always a dot.
            payload["shippingPrice"] = shipD.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (card.ShippingPriceIntl is { } shipI)
        {
            // Checked on its own, so a card may carry a domestic price, an international price,
            // both or neither.
            payload["shippingPriceIntl"] = shipI.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Returned rather than sent, so SubmitBatchToGradeAsync can reuse the same shape for each
        // card in a batch.
        return payload;
    }

    /// <summary>
    /// Posts one card's listing payload and maps the reply: 402 becomes a quota result with an
    /// upgrade link, other non-2xx codes become an error holding the raw body, and 2xx reads the
    /// new listing id and URL.
    /// </summary>
    public async Task<Result> PublishCardAsync(Card card, string descriptionHtml, CancellationToken ct = default)
    {
        // Nothing is sent when the website is not configured; the message tells the user where to
        // set it. HasAuth is not checked, so the request may go out without a token.
        if (!IsConfigured)
        {
            return new Result
            {
                Success = false,
                Error = $"{_opt.StoreName} website is not configured yet (set its URL + login in Settings).",
            };
        }

        // Currency and the offers flag come from settings, not from the card.
        var payload = BuildPayload(card, descriptionHtml, _opt.Currency, _opt.AcceptOffers);

        try
        {
            // Trailing slashes on the base and leading slashes on the path are removed so exactly
            // one slash joins them; for example "<base>/" and "/listings" give "<base>/listings".
            var url = $"{_opt.BaseUrl.TrimEnd('/')}/{_opt.ListingPath.TrimStart('/')}";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);

            // The body is read before any status check so the error branches can include the
            // server's own text.
            var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // Only raises the expired-session event; execution continues, so a 401 still ends in
            // the generic non-success result below.
            Check401(resp);

            // 402 is tested before the generic failure branch, otherwise an over-quota answer
            // would be reported as a plain HTTP error.
            if (resp.StatusCode == HttpStatusCode.PaymentRequired)
            {
                // Over quota: return the upgrade link instead of a raw error.
                var p = TryParse(body);
                return new Result
                {
                    Success = false,
                    StatusCode = 402,
                    QuotaExceeded = true,
                    UpgradeUrl = p?["upgradeUrl"]?.ToString(),
                    Error = p?["message"]?.ToString() ?? "Usage quota exceeded — upgrade your plan to keep listing.",
                };
            }
            // Any other non-2xx code lands here, including 401 after the event above has fired.
            if (!resp.IsSuccessStatusCode)
            {
                return new Result
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Error = $"{_opt.StoreName} {(int)resp.StatusCode}: {body}",
                };
            }

            // A 2xx with an empty or unparseable body still counts as success; ListingId and Url
            // are then null.
            var parsed = TryParse(body);
            return new Result
            {
                Success = true,
                StatusCode = (int)resp.StatusCode,
                ListingId = parsed?["id"]?.ToString(),
                Url = parsed?["url"]?.ToString()
            };
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and cancellation end up here; StatusCode stays 0 because
            // no response was received.
            return new Result { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Shared outcome type for publishing, eBay sync reservations, deactivation, tracking updates
    /// and inbox acks; StatusCode is 0 where no HTTP answer was recorded.
    /// </summary>
    public class Result
    {
        public bool Success { get; init; }
        public string? ListingId { get; init; }
        public string? Url { get; init; }
        public string? Error { get; init; }
        /// <summary>
        /// 0 when the request never got an answer or the method does not fill it, as in the
        /// not-configured and not-connected results.
        /// </summary>
        public int StatusCode { get; init; }
        /// <summary>Server returned 402 (over quota); <see cref="UpgradeUrl"/> has the upgrade page.</summary>
        public bool QuotaExceeded { get; init; }
        public string? UpgradeUrl { get; init; }
    }

    /// <summary>Test-connection classification.</summary>
    public class TestResult
    {
        /// <summary>False on 401, server errors and failures to connect.</summary>
        public bool Ok { get; init; }
        public int StatusCode { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>
    /// Checks that the base URL answers by calling the entitlements endpoint. HasAuth is not
    /// required, and Check401 is not called, so a test with a missing or stale token does not fire
    /// OnAuthExpired.
    /// </summary>
    public async Task<TestResult> TestAsync(CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            return new TestResult { Ok = false, Message = $"{_opt.StoreName} URL is not set." };
        }

        try
        {
            // Uses ApiBaseUrl, which trims whitespace as well as trailing slashes, unlike the raw
            // BaseUrl joins elsewhere.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/entitlements");
            ApplyAuth(req);
            var response = await _http.SendAsync(req, ct);
            // The body is never read; only the status code decides the outcome.
            var code = (int)response.StatusCode;

            // Server errors are tested first so no 5xx code can reach the switch below.
            if (code >= 500)
            {
                return new TestResult
                {
                    Ok = false,
                    StatusCode = code,
                    Message = $"Server error ({code}). Try again shortly."
                };
            }

            // 200 is full success and 401 means the host was reached but the user must log in. Any
            // other code, such as 403 or 404, still counts as Ok because the server answered.
            return code switch
            {
                200 => new TestResult { Ok = true, StatusCode = 200, Message = "Connected." },
                401 => new TestResult
                {
                    Ok = false,
                    StatusCode = 401,
                    Message = "URL reached — log in with QUADABEX Grading to finish."
                },
                _ => new TestResult
                {
                    Ok = true,
                    StatusCode = code,
                    Message = $"URL reached (status {code})."
                },
            };
        }
        catch (Exception ex)
        {
            // Connection failures such as DNS errors or refused connections come here and carry
            // the exception text as the message.
            return new TestResult { Ok = false, Message = ex.Message };
        }
    }

    /// <summary>Server-computed price suggestion for a card (low / median / high).</summary>
    public class PriceSuggestion
    {
        public bool Success { get; init; }
        public decimal Low { get; init; }
        public decimal Median { get; init; }
        public decimal High { get; init; }
        public int Count { get; init; }
        public string Source { get; init; } = "";
        public string? Error { get; init; }
    }

    /// <summary>
    /// Asks the website for a low/median/high price for a card, sending only the fields that
    /// identify it and its grade.
    /// </summary>
    public async Task<PriceSuggestion> SuggestPriceAsync(Card card, CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            return new PriceSuggestion { Success = false, Error = $"{_opt.StoreName} website is not configured yet." };
        }

        try
        {
            // The grader mapping repeats the one in BuildPayload, so price lookups and listings
            // name the grader the same way.
            var body = new JsonObject
            {
                ["player"] = card.Player,
                ["year"] = card.Year,
                ["set"] = card.SetName,
                ["cardNumber"] = card.CardNumber,
                ["parallel"] = card.Parallel,
                ["grader"] = string.Equals(card.Grader.Trim(), "Beckett", StringComparison.OrdinalIgnoreCase)
                    ? "BGS"
                    : card.Grader,
                ["grade"] = card.Grade,
                ["category"] = card.Category,
            };
            // Joins with the raw BaseUrl, trimming only trailing slashes.
            var url = _opt.BaseUrl.TrimEnd('/') + "/price-suggest";
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // Any non-2xx returns the status code with the raw body; a 401 has already fired the
            // auth event by this point.
            if (!resp.IsSuccessStatusCode)
            {
                return new PriceSuggestion { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }
            // Missing or non-numeric values become 0 through ToDec, so a reply without "median"
            // gives Median 0 rather than a failure; Count is 0 when absent or unparseable.
            var n = TryParse(text);
            return new PriceSuggestion
            {
                Success = true,
                Low = ToDec(n?["low"]),
                Median = ToDec(n?["median"]),
                High = ToDec(n?["high"]),
                Count = int.TryParse(n?["count"]?.ToString(), out var c) ? c : 0,
                Source = n?["source"]?.ToString() ?? "",
            };
        }
        catch (Exception ex)
        {
            // Network and parse-level exceptions become an Error with Success false.
            return new PriceSuggestion { Success = false, Error = ex.Message };
        }
    }

    /// <summary>A graded result looked up by cert/serial number.</summary>
    public class GradePull
    {
        /// <summary>
        /// False on any failure; NotFound narrows the case where the server simply has no record.
        /// </summary>
        public bool Success { get; init; }
        public bool NotFound { get; init; }
        public string Grade { get; init; } = "";
        public string AiGrade { get; init; } = "";
        public string Status { get; init; } = "";
        public string Centering { get; init; } = "";
        public string Corners { get; init; } = "";
        public string Edges { get; init; } = "";
        public string Surface { get; init; } = "";
        public string? SlabFront { get; init; }
        public string? SlabBack { get; init; }
        /// <summary>
        /// Filled after construction because it is get-only; each entry is a defect photo URL.
        /// </summary>
        public List<string> DefectPhotos { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>
    /// Looks up a graded submission by certificate or serial number and flattens its grades,
    /// sub-scores, slab images and defect photos into a GradePull.
    /// </summary>
    public async Task<GradePull> FetchGradeAsync(string cert, CancellationToken ct = default)
    {
        if (!IsConfigured)
        {
            return new GradePull { Success = false, Error = $"{_opt.StoreName} website is not configured yet." };
        }
        // A blank cert is rejected before any request is built.
        if (string.IsNullOrWhiteSpace(cert))
        {
            return new GradePull { Success = false, Error = "No cert/serial number." };
        }

        try
        {
            // The cert is trimmed and percent-escaped so it stays one path segment; for example
            // "AB 12/3" is sent as "AB%2012%2F3".
            var url = _opt.BaseUrl.TrimEnd('/') + "/submissions/by-serial/" + Uri.EscapeDataString(cert.Trim());
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // A 404 is reported apart from other errors through NotFound, so callers can tell "no
            // record" from a failed call.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new GradePull { Success = false, NotFound = true, Error = "No TELLERO record for this cert/serial." };
            }
            if (!resp.IsSuccessStatusCode)
            {
                return new GradePull { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }

            var root = TryParse(text);
            // Accepts both a wrapped {"data": {...}} reply and a bare object; if "data" is missing
            // the root itself is used.
            var d = root?["data"] ?? root;
            // Null only when the body was empty or not JSON.
            if (d == null)
            {
                return new GradePull { Success = false, Error = "Empty response." };
            }

            // Missing keys and JSON nulls both become "", so every string field of the result is
            // non-null.
            static string Str(JsonNode n, string k) => n[k]?.ToString() ?? "";

            // Final and AI grades go through TrimGrade, so "9.0" is stored as "9". A slab image
            // that is blank is stored as null rather than "".
            var pull = new GradePull
            {
                Success = true,
                Grade = TrimGrade(Str(d, "finalGrade")),
                AiGrade = TrimGrade(Str(d, "aiGradeEstimate")),
                Status = Str(d, "status"),
                Centering = Str(d, "centeringScore"),
                Corners = Str(d, "cornersScore"),
                Edges = Str(d, "edgesScore"),
                Surface = Str(d, "surfaceScore"),
                SlabFront = string.IsNullOrWhiteSpace(Str(d, "slabFrontImage")) ? null : Str(d, "slabFrontImage"),
                SlabBack = string.IsNullOrWhiteSpace(Str(d, "slabBackImage")) ? null : Str(d, "slabBackImage"),
            };
            // A missing or non-array "defects" value loops over an empty array; entries without a
            // non-blank photoUrl are skipped.
            foreach (var def in d["defects"] as JsonArray ?? new JsonArray())
            {
                var u = def?["photoUrl"]?.ToString();
                if (!string.IsNullOrWhiteSpace(u)) pull.DefectPhotos.Add(u!);
            }
            return pull;
        }
        catch (Exception ex)
        {
            return new GradePull { Success = false, Error = ex.Message };
        }
    }

    /// <summary>1.5 -> "1.5", 8.0 -> "8"; non-numeric text is returned trimmed.</summary>
    private static string TrimGrade(string s)
    {
        // Null becomes "", which fails to parse and is returned as "". Numbers are re-formatted
        // with at most two decimals, so "8.50" gives "8.5". Text such as "Authentic" does not
        // parse and is returned trimmed.
        s = (s ?? "").Trim();
        return double.TryParse(s, System.Globalization.NumberStyles.Any,
                               System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : s;
    }

    /// <summary>Offers, messages, sales and auction locks from the seller activity feed.</summary>
    public class SellerActivity
    {
        /// <summary>
        /// Each list is filled in place by FetchSellerActivityAsync and stays empty when the
        /// matching array is missing.
        /// </summary>
        public bool Success { get; init; }
        public List<OfferInfo> Offers { get; } = new();
        public List<MessageInfo> Messages { get; } = new();
        public List<SaleInfo> Sales { get; } = new();
        public List<AuctionLockInfo> AuctionLocks { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>
    /// An auction lock from the activity feed; times are kept as the server's strings and never
    /// parsed.
    /// </summary>
    public class AuctionLockInfo
    {
        public long ProductId { get; set; }
        public string DesktopSku { get; set; } = "";
        public string EndsAt { get; set; } = "";
        public string LockedAt { get; set; } = "";
    }

    /// <summary>
    /// Id is 0 when the server's id does not parse as a long; Counter is 0 when there is no counter
    /// amount.
    /// </summary>
    public class OfferInfo
    {
        public long Id { get; set; }
        public string Card { get; set; } = "";
        public string DesktopSku { get; set; } = "";
        public string Buyer { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal Counter { get; set; }
        public string Status { get; set; } = "";
    }

    public class MessageInfo
    {
        public string ConversationId { get; set; } = "";
        public string LastMessage { get; set; } = "";
        public int Unread { get; set; }
        public string LastAt { get; set; } = "";
    }

    /// <summary>
    /// One order line from the activity feed; the numeric ids are 0 when they do not parse.
    /// </summary>
    public class SaleInfo
    {
        public long OrderId { get; set; }
        public long ProductId { get; set; }
        public string DesktopSku { get; set; } = "";
        public string CardName { get; set; } = "";
        /// <summary>Quantity bought in this order from that product.</summary>
        public int Quantity { get; set; } = 1;
        public decimal PricePerItem { get; set; }
        public string SoldAt { get; set; } = "";
        public string PaymentStatus { get; set; } = "";
        /// <summary>Unique per order+product: one sale can span several products.</summary>
        public string DedupeKey => $"{OrderId}:{ProductId}";
    }

    /// <summary>
    /// Reads offers, conversations, sales and auction locks from one activity call. Each section is
    /// parsed on its own, so a reply that has only "sales" still succeeds, with the other lists
    /// empty.
    /// </summary>
    public async Task<SellerActivity> FetchSellerActivityAsync(string? salesSince = null, CancellationToken ct = default)
    {
        // Unlike PublishCardAsync, this also needs a token and gives the short "not connected"
        // error without one.
        if (!IsConfigured || !HasAuth)
        {
            return new SellerActivity { Success = false, Error = "not connected" };
        }

        try
        {
            // The since value is escaped and only appended when non-blank, so a blank value sends
            // no filter.
            var url = $"{_opt.BaseUrl.TrimEnd('/')}/seller/activity" +
                      (string.IsNullOrWhiteSpace(salesSince) ? "" : $"?since={Uri.EscapeDataString(salesSince)}");
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return new SellerActivity { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }

            var root = TryParse(text);
            var result = new SellerActivity { Success = true };
            foreach (var o in root?["offers"] as JsonArray ?? new JsonArray())
            {
                // JSON null entries in the array are skipped rather than stored as empty records.
                if (o == null) continue;
                result.Offers.Add(new OfferInfo
                {
                    Id = long.TryParse(o["id"]?.ToString(), out var oid) ? oid : 0,
                    Card = o["cardName"]?.ToString() ?? "",
                    DesktopSku = o["desktopSku"]?.ToString() ?? "",
                    Buyer = o["buyerName"]?.ToString() ?? "",
                    Amount = ToDec(o["offerAmount"]),
                    Counter = ToDec(o["counterAmount"]),
                    Status = o["status"]?.ToString() ?? "",
                });
            }
            // Unread falls back to 0 when unreadCount is missing or not an integer.
            foreach (var c in root?["messages"] as JsonArray ?? new JsonArray())
            {
                if (c == null) continue;
                result.Messages.Add(new MessageInfo
                {
                    ConversationId = c["conversationId"]?.ToString() ?? "",
                    LastMessage = c["lastMessage"]?.ToString() ?? "",
                    Unread = int.TryParse(c["unreadCount"]?.ToString(), out var u) ? u : 0,
                    LastAt = c["lastMessageAt"]?.ToString() ?? "",
                });
            }
            foreach (var s in root?["sales"] as JsonArray ?? new JsonArray())
            {
                if (s == null) continue;
                result.Sales.Add(new SaleInfo
                {
                    OrderId = long.TryParse(s["orderId"]?.ToString(), out var oid) ? oid : 0,
                    ProductId = long.TryParse(s["productId"]?.ToString(), out var pid) ? pid : 0,
                    DesktopSku = s["desktopSku"]?.ToString() ?? "",
                    CardName = s["cardName"]?.ToString() ?? "",
                    Quantity = int.TryParse(s["quantity"]?.ToString(), out var q) && q > 0 ? q : 1,
                    PricePerItem = ToDec(s["pricePerItem"]),
                    SoldAt = s["soldAt"]?.ToString() ?? "",
                    PaymentStatus = s["paymentStatus"]?.ToString() ?? "",
                });
            }
            // Locks whose productId does not parse are still kept, with ProductId 0.
            foreach (var l in root?["auctionLocks"] as JsonArray ?? new JsonArray())
            {
                if (l == null) continue;
                result.AuctionLocks.Add(new AuctionLockInfo
                {
                    ProductId = long.TryParse(l["productId"]?.ToString(), out var lpid) ? lpid : 0,
                    DesktopSku = l["desktopSku"]?.ToString() ?? "",
                    EndsAt = l["endsAt"]?.ToString() ?? "",
                    LockedAt = l["lockedAt"]?.ToString() ?? "",
                });
            }
            return result;
        }
        catch (Exception ex)
        {
            return new SellerActivity { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Server-side grade and listing state of a card, looked up by SKU.</summary>
    public class CardStateInfo
    {
        public string DesktopSku { get; set; } = "";
        public string CardName { get; set; } = "";
        public string FinalGrade { get; set; } = "";
        public string Centering { get; set; } = "";
        public string Corners { get; set; } = "";
        public string Edges { get; set; } = "";
        public string Surface { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string TrackingCode { get; set; } = "";
        public string CertificateUrl { get; set; } = "";
        public string GradingStatus { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string AiGrade { get; set; } = "";
        public double AiConfidence { get; set; }
        public decimal Price { get; set; }
        public string ListingStatus { get; set; } = "";
        public bool OnEbay { get; set; }
        public string AuctionStatus { get; set; } = "";
        public string AuctionEndsAt { get; set; } = "";
        public decimal AuctionCurrentBid { get; set; }
        public decimal AuctionWinningBid { get; set; }
        public int AuctionBidCount { get; set; }
        public decimal SoldAmount { get; set; }
    }

    /// <summary>
    /// Success with an empty list means nothing matched, not a failure.
    /// </summary>
    public class CardStates
    {
        public bool Success { get; init; }
        public List<CardStateInfo> Cards { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>Pull grade + listing fields for SKUs from the seller activity
    /// endpoint (sku= filter), 100 SKUs per request. Empty input returns an
    /// empty success.</summary>
    public async Task<CardStates> FetchSellerCardsAsync(IReadOnlyList<string> skus, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new CardStates { Success = false, Error = "not connected" };
        }

        // Null input is treated as empty. Blanks are dropped and duplicates removed ignoring case,
        // keeping the first spelling and the original order; for example "a1", "A1", " " leaves
        // only "a1".
        var wanted = (skus ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new CardStates { Success = true };
        // Returns success with no request at all, as the summary promises for empty input.
        if (wanted.Count == 0)
        {
            return result;
        }

        try
        {
            // Batches of 100 SKUs per request: 250 SKUs give three requests, covering 0–99,
            // 100–199 and 200–249.
            for (var i = 0; i < wanted.Count; i += 100)
            {
                // Cancellation is checked before each batch and lands in the
                // OperationCanceledException handler below, which reports "cancelled".
                ct.ThrowIfCancellationRequested();
                var chunk = wanted.Skip(i).Take(100).ToList();
                // Each SKU is escaped on its own, so a comma inside a SKU becomes %2C, while the
                // commas that join the SKUs stay literal as separators.
                var qs = string.Join(",", chunk.Select(Uri.EscapeDataString));
                var url = $"{_opt.BaseUrl.TrimEnd('/')}/seller/activity?sku={qs}";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                ApplyAuth(req);
                var resp = await _http.SendAsync(req, ct);
                var text = await resp.Content.ReadAsStringAsync(ct);
                Check401(resp);
                if (!resp.IsSuccessStatusCode)
                {
                    // A failing batch returns at once, and the cards gathered from earlier batches
                    // are dropped with the partial result.
                    return new CardStates { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
                }

                // Cards are read from "cards", not from the offer or sale arrays used by
                // FetchSellerActivityAsync; entries without a desktopSku are skipped. Results are
                // appended in server order with no de-duplication across batches.
                foreach (var c in TryParse(text)?["cards"] as JsonArray ?? new JsonArray())
                {
                    if (c == null) continue;
                    var sku = c["desktopSku"]?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(sku)) continue;
                    // The AI grade prefers the text label; if that is blank, the numeric estimate
                    // goes through ScoreText, so an estimate of 0 shows as "".
                    var aiLabel = c["aiGradeLabel"]?.ToString() ?? "";
                    result.Cards.Add(new CardStateInfo
                    {
                        DesktopSku = sku,
                        CardName = c["cardName"]?.ToString() ?? "",
                        FinalGrade = c["finalGrade"]?.ToString() ?? "",
                        Centering = ScoreText(c["centeringScore"]),
                        Corners = ScoreText(c["cornersScore"]),
                        Edges = ScoreText(c["edgesScore"]),
                        Surface = ScoreText(c["surfaceScore"]),
                        SerialNumber = c["serialNumber"]?.ToString() ?? "",
                        TrackingCode = c["trackingCode"]?.ToString() ?? "",
                        CertificateUrl = c["certificateUrl"]?.ToString() ?? "",
                        GradingStatus = c["gradingStatus"]?.ToString() ?? "",
                        UpdatedAt = c["updatedAt"]?.ToString() ?? "",
                        AiGrade = !string.IsNullOrWhiteSpace(aiLabel) ? aiLabel : ScoreText(c["aiGradeEstimate"]),
                        AiConfidence = double.TryParse(c["aiConfidence"]?.ToString(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out var cf) ? cf : 0,
                        Price = ToDec(c["price"]),
                        ListingStatus = c["listingStatus"]?.ToString() ?? "",
                        OnEbay = c["onEbay"]?.ToString() is "1" or "true" or "True",
                        AuctionStatus = c["auctionStatus"]?.ToString() ?? "",
                        AuctionCurrentBid = ToDec(c["auctionCurrentBid"]),
                        AuctionWinningBid = ToDec(c["auctionWinningBid"]),
                        AuctionBidCount = int.TryParse(c["auctionBidCount"]?.ToString(), out var ab) ? ab : 0,
                        AuctionEndsAt = c["auctionEndsAt"]?.ToString() ?? "",
                        SoldAmount = ToDec(c["soldAmount"]),
                    });
                }
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            return new CardStates { Success = false, Error = "cancelled" };
        }
        catch (Exception ex)
        {
            return new CardStates { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Description block templates stored on the website (eBay and TELLERO sets).</summary>
    public class TemplateSets
    {
        public bool Success { get; init; }
        public List<CardScanSeller.Services.Ebay.DescriptionBlock> Ebay { get; } = new();
        public List<CardScanSeller.Services.Ebay.DescriptionBlock> Tellero { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>
    /// Loads the website's description-block templates; the two named arrays in the reply fill the
    /// two lists through ReadBlocks.
    /// </summary>
    public async Task<TemplateSets> FetchTemplatesAsync(CancellationToken ct = default)
    {
        // Needs both a configured URL and a token.
        if (!IsConfigured || !HasAuth)
            return new TemplateSets { Success = false, Error = "not connected" };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _opt.BaseUrl.TrimEnd('/') + "/seller/templates");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            if (!resp.IsSuccessStatusCode)
                return new TemplateSets { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            var root = TryParse(text);
            var res = new TemplateSets { Success = true };
            // A missing or non-array key leaves that list empty without failing the call.
            ReadBlocks("ebay", res.Ebay, root);
            ReadBlocks("tellero", res.Tellero, root);
            return res;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and timeouts are reported as "cancelled", as in FetchSellerCardsAsync.
            return new TemplateSets { Success = false, Error = "cancelled" };
        }
        catch (Exception ex)
        {
            return new TemplateSets { Success = false, Error = ex.Message };
        }
    }

    /// <summary>One action's quota as the server reports it.</summary>
    public class Quota
    {
        public int Cap { get; init; }          // negative = unlimited
        public bool Free { get; init; }        // not charged at all
        public int Used { get; init; }
        public int Remaining { get; init; }    // int.MaxValue when unlimited and not reported
        public bool Unlimited { get; init; }
        public decimal OverageRateUsd { get; init; }  // per-unit overage fee
        public int Bonus { get; init; }
    }

    /// <summary>One purchasable top-up pack.</summary>
    public class TopupPackage
    {
        public string Action { get; init; } = "";
        public int Qty { get; init; }
        public decimal PriceUsd { get; init; }
        public string Label { get; init; } = "";
    }

    /// <summary>Merged tier + quotas. <see cref="Get"/> returns null for
    /// unknown actions — callers must handle "no information".</summary>
    public class Entitlements
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        /// <summary>Display label of the tier.</summary>
        public string Tier { get; init; } = "";
        /// <summary>Stable tier key.</summary>
        public string TierKey { get; init; } = "";
        public string CustomerType { get; init; } = "";
        public decimal MonthlyFeeUsd { get; init; }
        public string MembershipStartedAt { get; init; } = "";
        public string MembershipExpiresAt { get; init; } = "";
        public string QuotaMode { get; init; } = "";
        public decimal GradeDiscountPct { get; init; }
        public bool Unlimited { get; init; }
        /// <summary>
        /// Keys match ignoring case, so Get("Listing") and Get("listing") find the same quota.
        /// </summary>
        public Dictionary<string, Quota> Quotas { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Pretty-printed raw server JSON.</summary>
        public string RawJson { get; init; } = "";
        /// <summary>
        /// Null for unknown actions, so callers must not assume every action has a quota.
        /// </summary>
        public Quota? Get(string key) => Quotas.TryGetValue(key, out var q) ? q : null;
    }

    /// <summary>Reads the website's /entitlements contract.</summary>
    public async Task<Entitlements> FetchEntitlementsAsync(CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new Entitlements { Success = false, Error = "not connected" };
        }

        try
        {
            // Same endpoint as TestAsync, but this call requires a token and parses the reply.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/entitlements");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return new Entitlements { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }

            var root = TryParse(text);
            // Accepts both {"data": {...}} and a bare object, as FetchGradeAsync does.
            var data = root?["data"] ?? root;
            // The tier can be a JSON object or a plain string. TierLabel handles both, while
            // TierKey and MonthlyFeeUsd can only be filled from the object form.
            var tierNode = data?["tier"];
            var ent = new Entitlements
            {
                Success = true,
                Tier = TierLabel(tierNode),
                TierKey = (tierNode as JsonObject)?["key"]?.ToString() ?? "",
                CustomerType = data?["customerType"]?.ToString() ?? (tierNode as JsonObject)?["customerType"]?.ToString() ?? "",
                MonthlyFeeUsd = tierNode is JsonObject tOb ? ToDec(tOb["monthlyFeeUsd"]) : 0m,
                MembershipStartedAt = data?["membershipStartedAt"]?.ToString() ?? "",
                MembershipExpiresAt = data?["membershipExpiresAt"]?.ToString() ?? "",
                QuotaMode = data?["quotaMode"]?.ToString() ?? "",
                Unlimited = ToBool(data?["unlimited"]),
                GradeDiscountPct = ToDec(data?["gradeDiscountPct"]),
                RawJson = data?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "",
            };
            // Without a "quotas" object the dictionary stays empty and every Get returns null.
            if (data?["quotas"] is JsonObject quotas)
            {
                foreach (var kv in quotas)
                {
                    var q = kv.Value;
                    // A quota is unlimited when cap is missing, JSON null or negative. The
                    // short-circuit skips ToInt when cap is absent, and a null quota entry is
                    // treated as unlimited.
                    var unlimited = q?["cap"] == null || ToInt(q["cap"]) < 0;
                    var cap = ToInt(q?["cap"]);
                    var used = ToInt(q?["used"]);
                    // JSON keys are case-sensitive but the dictionary is not, so keys that differ
                    // only in case overwrite each other and the later one wins.
                    ent.Quotas[kv.Key] = new Quota
                    {
                        Cap = cap,
                        Used = used,
                        // Fall back to cap - used when the server omits remaining.
                        Remaining = q?["remaining"] != null
                            ? ToInt(q?["remaining"])
                            : (unlimited ? int.MaxValue : Math.Max(0, cap - used)),
                        Unlimited = unlimited,
                        OverageRateUsd = ToDec(q?["overageRateUsd"]),
                        Free = ToBool(q?["free"]),
                        Bonus = ToInt(q?["bonus"]),
                    };
                }
            }
            return ent;
        }
        catch (Exception ex)
        {
            return new Entitlements { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings. NumberStyles.Any allows "12.0" because its
    /// fraction is zero, but "12.5" fails and gives 0, as does any missing node.
    /// </summary>
    private static int ToInt(JsonNode? n) =>
        int.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Invariant culture means "1,234.50" parses as 1234.50; anything unparseable or missing gives
    /// 0 rather than an error.
    /// </summary>
    private static decimal ToDec(JsonNode? n) =>
        decimal.TryParse(n?.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>
    /// Only an exact "true", "True" or "1" is true; "TRUE", "yes" or a missing node give false.
    /// </summary>
    private static bool ToBool(JsonNode? n) =>
        n != null && (n.ToString() == "true" || n.ToString() == "True" || n.ToString() == "1");

    /// <summary>
    /// Used for Entitlements.Tier; object tiers fall back from displayName to key to customerType.
    /// </summary>
    private static string TierLabel(JsonNode? n)
    {
        if (n == null)
        {
            return "";
        }
        if (n is JsonObject o)
        {
            return o["displayName"]?.ToString() ?? o["key"]?.ToString() ?? o["customerType"]?.ToString() ?? "";
        }
        // A tier given as a plain JSON string yields its text; a number yields its digits.
        return n.ToString();
    }

    /// <summary>Outcome of accepting, declining or countering an offer.</summary>
    public class OfferReply
    {
        public bool Success { get; init; }
        public string? Error { get; init; }
        public bool Expired { get; init; }
        public bool AuctionLocked { get; init; }
    }

    /// <summary>
    /// Sends the seller's reply to one offer; the action string goes to the server unchanged, and a
    /// counter amount is added only when given.
    /// </summary>
    public async Task<OfferReply> RespondOfferAsync(long offerId, string action, decimal? counterAmount = null, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new OfferReply { Success = false, Error = "not connected" };
        }

        try
        {
            var body = new JsonObject { ["action"] = action };
            if (counterAmount is { } counter)
            {
                // Sent as invariant-culture text, like prices in BuildPayload.
                body["counterAmount"] = counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            using var req = new HttpRequestMessage(HttpMethod.Patch, $"{ApiBaseUrl}/offers/{offerId}")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // A 409 is read as a coded conflict. For example a code of "OFFER_EXPIRED" sets
            // Expired; any code containing "AUCTION" sets AuctionLocked. Matching ignores case.
            if (resp.StatusCode == HttpStatusCode.Conflict)
            {
                var p = TryParse(text);
                // Takes "code" first, then "error"; with neither, or a non-JSON body, Error is ""
                // and both flags stay false.
                var code = p?["code"]?.ToString() ?? p?["error"]?.ToString() ?? "";
                return new OfferReply
                {
                    Success = false,
                    Error = code,
                    Expired = code.Contains("EXPIRED", StringComparison.OrdinalIgnoreCase),
                    AuctionLocked = code.Contains("AUCTION", StringComparison.OrdinalIgnoreCase),
                };
            }
            if (!resp.IsSuccessStatusCode)
            {
                // Other failures keep the raw body for display.
                return new OfferReply { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }
            return new OfferReply { Success = true };
        }
        catch (Exception ex)
        {
            return new OfferReply { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Top-up packs offered by the website; empty on any failure.</summary>
    public async Task<List<TopupPackage>> FetchTopupPackagesAsync(CancellationToken ct = default)
    {
        var list = new List<TopupPackage>();
        if (!IsConfigured)
        {
            return list;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/quota/topup-packages");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return list;
            }
            var root = TryParse(text);
            // Packs are read from a top-level "packages" array, or else from one nested under
            // "data".
            if ((root?["packages"] ?? root?["data"]?["packages"]) is JsonArray packages)
            {
                foreach (var p in packages)
                {
                    list.Add(new TopupPackage
                    {
                        Action = p?["action"]?.ToString() ?? "",
                        Qty = ToInt(p?["qty"]),
                        PriceUsd = ToDec(p?["priceUsd"]),
                        Label = p?["label"]?.ToString() ?? "",
                    });
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Reserves an eBay sync for a SKU on the website. Not connected counts as success.</summary>
    public async Task<Result> ReserveEbaySyncAsync(string desktopSku, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new Result { Success = true };
        }

        try
        {
            var body = new JsonObject { ["desktopSku"] = desktopSku };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/ebay-sync")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // Same quota handling as PublishCardAsync, except that Error stays null when the body
            // has no message.
            if (resp.StatusCode == HttpStatusCode.PaymentRequired)
            {
                var p = TryParse(text);
                return new Result
                {
                    Success = false,
                    StatusCode = 402,
                    QuotaExceeded = true,
                    UpgradeUrl = p?["upgradeUrl"]?.ToString(),
                    Error = p?["message"]?.ToString(),
                };
            }
            // The error text names the store and this endpoint so it can be told apart from
            // publish errors.
            if (!resp.IsSuccessStatusCode)
            {
                return new Result
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Error = $"{_opt.StoreName} ebay-sync {(int)resp.StatusCode}: {text}",
                };
            }
            return new Result { Success = true, StatusCode = (int)resp.StatusCode };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Marks a website listing sold or ended. Not connected or an
    /// unknown listing (404) counts as success.</summary>
    public async Task<Result> DeactivateAsync(string sku, bool sold, string? listingId = null, string? channel = null, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new Result { Success = true };
        }
        // A blank SKU is a failure even though being disconnected is not.
        if (string.IsNullOrWhiteSpace(sku))
        {
            return new Result { Success = false, Error = "no sku" };
        }

        try
        {
            // The status is "sold" when the flag is set and "ended" otherwise; there is no third
            // state.
            var body = new JsonObject
            {
                ["sku"] = sku,
                ["status"] = sold ? "sold" : "ended",
            };
            // The optional fields are added only when non-blank, so the server never sees empty
            // strings for them.
            if (!string.IsNullOrWhiteSpace(listingId))
            {
                body["listingId"] = listingId;
            }
            if (!string.IsNullOrWhiteSpace(channel))
            {
                body["channel"] = channel;
            }
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/listings/deactivate")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // A listing the website does not know is treated as already deactivated.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new Result { Success = true };
            }
            if (!resp.IsSuccessStatusCode)
            {
                return new Result
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Error = $"{(int)resp.StatusCode}: {text}",
                };
            }
            return new Result { Success = true };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Sends a tracking number (and optional carrier) for a website order.</summary>
    public async Task<Result> PushTrackingAsync(string telleroOrderId, string tracking, string? carrier, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new Result { Success = false, Error = "not connected" };
        }
        // Both the order id and the tracking number must be non-blank before a request is built.
        if (string.IsNullOrWhiteSpace(telleroOrderId) || string.IsNullOrWhiteSpace(tracking))
        {
            return new Result { Success = false, Error = "missing order id or tracking" };
        }

        try
        {
            // The carrier key is added only when a carrier is given.
            var body = new JsonObject { ["trackingNumber"] = tracking };
            if (!string.IsNullOrWhiteSpace(carrier))
            {
                body["shippingCarrier"] = carrier;
            }
            using var req = new HttpRequestMessage(HttpMethod.Patch, $"{ApiBaseUrl}/seller/orders/{telleroOrderId}")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return new Result
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Error = $"{(int)resp.StatusCode}: {text}",
                };
            }
            return new Result { Success = true };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Url hides the base Result.Url with new. Set here, it is seen only through a
    /// SubmitBatchResult reference; read through a Result reference it stays null.
    /// </summary>
    public class SubmitBatchResult : Result
    {
        public int Queued { get; init; }
        public new string? Url { get; init; }
        public string? Code { get; init; }
    }

    /// <summary>Submits a batch of cards for grading. A 404 means the endpoint
    /// is not live yet (<c>Code = "not_live"</c>).</summary>
    public async Task<SubmitBatchResult> SubmitBatchToGradeAsync(
        IReadOnlyList<(Card Card, string DescriptionHtml)> cards, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new SubmitBatchResult { Success = false, Error = "not connected" };
        }
        // An empty batch is refused before a request is built.
        if (cards.Count == 0)
        {
            return new SubmitBatchResult { Success = false, Error = "no cards" };
        }

        try
        {
            var list = new JsonArray();
            foreach (var (card, html) in cards)
            {
                list.Add(BuildPayload(card, html, _opt.Currency, _opt.AcceptOffers));
            }
            var body = new JsonObject { ["cards"] = list };
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/submissions/create")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            // Parsed before the status checks because both the error branch and the success branch
            // read fields from it.
            var parsed = TryParse(text);
            // A 404 is reported through Code = "not_live" and no Error text, so callers can treat
            // the feature as unavailable.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new SubmitBatchResult { Success = false, StatusCode = 404, Code = "not_live" };
            }
            if (!resp.IsSuccessStatusCode)
            {
                // The server's "error" becomes Code and its "message" the Error, falling back to
                // the raw body.
                return new SubmitBatchResult
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Code = parsed?["error"]?.ToString(),
                    Error = parsed?["message"]?.ToString() ?? text,
                };
            }
            return new SubmitBatchResult
            {
                Success = true,
                StatusCode = (int)resp.StatusCode,
                Queued = int.TryParse(parsed?["queued"]?.ToString(), out var queued) ? queued : cards.Count,
                Url = parsed?["url"]?.ToString(),
            };
        }
        catch (Exception ex)
        {
            return new SubmitBatchResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>A card waiting in the website inbox.</summary>
    public class InboxItem
    {
        public string Id { get; set; } = "";
        public string Player { get; set; } = "";
        public string Year { get; set; } = "";
        public string SetName { get; set; } = "";
        public string CardNumber { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Category { get; set; } = "";
        public string Parallel { get; set; } = "";
        public string Variation { get; set; } = "";
        public string Insert { get; set; } = "";
        public string PrintRun { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public bool Rookie { get; set; }
        public bool Autograph { get; set; }
        public string Grader { get; set; } = "";
        public string Grade { get; set; } = "";
        public string CertNumber { get; set; } = "";
        public List<string> Images { get; } = new();
    }

    public class InboxFeed
    {
        public bool Success { get; init; }
        /// <summary>The inbox endpoint is not available on this website yet (404).</summary>
        public bool NotLive { get; init; }
        public List<InboxItem> Items { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>Parses an inbox response: either a bare array or an object with an <c>items</c> array.</summary>
    public static List<InboxItem> ParseInbox(string json)
    {
        // GetValue<string> throws for non-string values, so the fallback uses ToString: a JSON
        // number 2021 gives "2021". Missing keys and JSON nulls give "".
        static string Str(JsonObject o, string key)
        {
            var n = o[key];
            if (n == null)
            {
                return "";
            }
            try
            {
                return (n.GetValue<string>() ?? "").Trim();
            }
            catch
            {
                return n.ToString().Trim();
            }
        }

        // A real JSON boolean is read directly; otherwise the trimmed, lower-cased text must be
        // "true" or "1", so the string "TRUE" and the number 1 are both true.
        static bool Bool(JsonObject o, string key)
        {
            var n = o[key];
            if (n == null)
            {
                return false;
            }
            try
            {
                return n.GetValue<bool>();
            }
            catch
            {
                var t = n.ToString().Trim().ToLowerInvariant();
                return t == "true" || t == "1";
            }
        }

        var items = new List<InboxItem>();
        var root = JsonNode.Parse(json);
        // Accepts a bare array or an object holding an "items" array; anything else gives an empty
        // list.
        var arr = root as JsonArray ?? (root as JsonObject)?["items"] as JsonArray;
        if (arr == null)
        {
            return items;
        }

        foreach (var node in arr)
        {
            // Non-object entries, such as plain strings or nulls, are skipped.
            if (node is not JsonObject o) continue;
            var item = new InboxItem
            {
                Id = Str(o, "id"),
                Player = Str(o, "player"),
                Year = Str(o, "year"),
                SetName = Str(o, "setName"),
                CardNumber = Str(o, "cardNumber"),
                Manufacturer = Str(o, "manufacturer"),
                Category = Str(o, "category"),
                Parallel = Str(o, "parallel"),
                Variation = Str(o, "variation"),
                Insert = Str(o, "insert"),
                PrintRun = Str(o, "printRun"),
                SerialNumber = Str(o, "serialNumber"),
                Rookie = Bool(o, "rookie"),
                Autograph = Bool(o, "autograph"),
                Grader = Str(o, "grader"),
                Grade = Str(o, "grade"),
                CertNumber = Str(o, "certNumber"),
            };
            if (o["images"] is JsonArray images)
            {
                foreach (var img in images)
                {
                    // Each image entry is taken as trimmed text, and blank entries are dropped.
                    var url = img?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(url)) item.Images.Add(url);
                }
            }
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Loads the cards waiting in the website inbox; a 404 gives Success with NotLive, so callers
    /// can hide the feature rather than show an error.
    /// </summary>
    public async Task<InboxFeed> FetchInboxAsync(CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new InboxFeed { Success = false, Error = "not connected" };
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/inbox/cards");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new InboxFeed { Success = true, NotLive = true };
            }
            if (!resp.IsSuccessStatusCode)
            {
                return new InboxFeed { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }
            var feed = new InboxFeed { Success = true };
            // Parse errors in ParseInbox throw and are caught below as a failed feed.
            feed.Items.AddRange(ParseInbox(text));
            return feed;
        }
        catch (Exception ex)
        {
            return new InboxFeed { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Removes a card from the website inbox; an already-gone card counts as success.</summary>
    public async Task<Result> AckInboxAsync(string id, CancellationToken ct = default)
    {
        // Not connected and a blank id share the same "bad id" message.
        if (!IsConfigured || !HasAuth || string.IsNullOrWhiteSpace(id))
        {
            return new Result { Success = false, Error = "bad id" };
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, $"{ApiBaseUrl}/inbox/cards/{Uri.EscapeDataString(id)}");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            Check401(resp);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new Result { Success = true };
            }
            return new Result { Success = resp.IsSuccessStatusCode };
        }
        catch (Exception ex)
        {
            return new Result { Success = false, Error = ex.Message };
        }
    }

    /// <summary>A listing deleted on the website.</summary>
    public class Deletion
    {
        public long Id { get; set; }
        public string DesktopSku { get; set; } = "";
        public string CardName { get; set; } = "";
        public string DeletedAt { get; set; } = "";
        public string Kind { get; set; } = "";
    }

    public class DeletionFeed
    {
        public bool Success { get; init; }
        public List<Deletion> Deletions { get; } = new();
        public string? Error { get; init; }
    }

    /// <summary>
    /// Lists listings deleted on the website, optionally only those after the given since value.
    /// </summary>
    public async Task<DeletionFeed> FetchDeletionsAsync(string? since, CancellationToken ct = default)
    {
        if (!IsConfigured || !HasAuth)
        {
            return new DeletionFeed { Success = false, Error = "not connected" };
        }

        try
        {
            // The since value is escaped and appended only when non-blank, as in
            // FetchSellerActivityAsync.
            var url = $"{ApiBaseUrl}/listings/deletions" +
                      (string.IsNullOrWhiteSpace(since) ? "" : $"?since={Uri.EscapeDataString(since)}");
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            Check401(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return new DeletionFeed { Success = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }

            var root = TryParse(text);
            var feed = new DeletionFeed { Success = true };
            // A reply without a "deletions" array gives an empty successful feed; null entries are
            // skipped and unparseable ids become 0.
            foreach (var d in root?["deletions"] as JsonArray ?? new JsonArray())
            {
                if (d == null) continue;
                feed.Deletions.Add(new Deletion
                {
                    Id = long.TryParse(d["id"]?.ToString(), out var id) ? id : 0,
                    DesktopSku = d["desktopSku"]?.ToString() ?? "",
                    CardName = d["cardName"]?.ToString() ?? "",
                    DeletedAt = d["deletedAt"]?.ToString() ?? "",
                    Kind = d["kind"]?.ToString() ?? "",
                });
            }
            return feed;
        }
        catch (Exception ex)
        {
            return new DeletionFeed { Success = false, Error = ex.Message };
        }
    }

    /// <summary>Website page that starts linking an eBay account.</summary>
    public string EbayConnectUrl(string? locale = null) =>
        $"{ApiBaseUrl}/ebay/connect" +
        (string.IsNullOrWhiteSpace(locale) ? "" : $"?locale={Uri.EscapeDataString(locale)}");

    public class EbayStatus
    {
        /// <summary>The status call got a successful answer.</summary>
        public bool Reached { get; init; }
        public bool Configured { get; init; }
        public string Environment { get; init; } = "";
        public bool Connected { get; init; }
        public string? EbayUserId { get; init; }
        public string? Error { get; init; }
    }

    public class EbayListResult
    {
        public bool Success { get; init; }
        public string? Sku { get; init; }
        public string? OfferId { get; init; }
        public string? ListingId { get; init; }
        public string? Code { get; init; }
        public string? Error { get; init; }
        public int StatusCode { get; init; }
    }

    public class EbayActionResult
    {
        public bool Success { get; init; }
        public string? Code { get; init; }
        public string? Error { get; init; }
        public int StatusCode { get; init; }
    }

    /// <summary>
    /// Asks the website whether its eBay link is set up and connected. Only HasAuth is checked, so
    /// a disabled website with a token still makes the request.
    /// </summary>
    public async Task<EbayStatus> GetEbayStatusAsync(CancellationToken ct = default)
    {
        if (!HasAuth)
        {
            return new EbayStatus { Reached = false, Error = "not logged in" };
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}/ebay/status");
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            // Unlike most calls, the auth check runs before the body is read; the effect is the
            // same.
            Check401(resp);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return new EbayStatus { Reached = false, Error = $"{(int)resp.StatusCode}: {text}" };
            }
            var root = TryParse(text);
            // GetValue<bool> needs real JSON booleans; a string such as "true" throws and the
            // catch below reports Reached false.
            return new EbayStatus
            {
                Reached = true,
                Configured = root?["configured"]?.GetValue<bool>() ?? false,
                Environment = root?["environment"]?.ToString() ?? "",
                Connected = root?["connected"]?.GetValue<bool>() ?? false,
                EbayUserId = root?["ebayUserId"]?.ToString(),
            };
        }
        catch (Exception ex)
        {
            return new EbayStatus { Reached = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// The flag is false, so a 404 here stays a failure.
    /// </summary>
    public async Task<EbayActionResult> DisconnectEbayAsync(CancellationToken ct = default) =>
        await EbayVoidAsync(HttpMethod.Post, "/ebay/disconnect", ct, false);

    /// <summary>
    /// Asks the website to list one of its products on eBay; the category id is sent only when
    /// given.
    /// </summary>
    public async Task<EbayListResult> ListOnEbayAsync(string productId, string? categoryId = null, CancellationToken ct = default)
    {
        if (!HasAuth)
        {
            return new EbayListResult { Success = false, Error = "not logged in" };
        }

        try
        {
            var body = new JsonObject { ["productId"] = productId };
            if (!string.IsNullOrWhiteSpace(categoryId))
            {
                body["categoryId"] = categoryId;
            }
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/ebay/listings")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            Check401(resp);
            var text = await resp.Content.ReadAsStringAsync(ct);
            // Parsed before the status check so failures can report the server's error code and
            // message.
            var parsed = TryParse(text);
            if (!resp.IsSuccessStatusCode)
            {
                return new EbayListResult
                {
                    Success = false,
                    StatusCode = (int)resp.StatusCode,
                    Code = parsed?["error"]?.ToString(),
                    Error = parsed?["message"]?.ToString() ?? text,
                };
            }
            // On success the eBay ids are read from the "data" wrapper only; a reply without it
            // gives success with all three ids null.
            var data = parsed?["data"];
            return new EbayListResult
            {
                Success = true,
                StatusCode = (int)resp.StatusCode,
                Sku = data?["sku"]?.ToString(),
                OfferId = data?["offerId"]?.ToString(),
                ListingId = data?["listingId"]?.ToString(),
            };
        }
        catch (Exception ex)
        {
            return new EbayListResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// The product id is escaped into the path, and the flag is true, so ending a listing that is
    /// already gone counts as success.
    /// </summary>
    public async Task<EbayActionResult> EndEbayListingAsync(string productId, CancellationToken ct = default) =>
        await EbayVoidAsync(HttpMethod.Delete, "/ebay/listings/" + Uri.EscapeDataString(productId), ct, true);

    /// <summary>Body-less eBay call. With <paramref name="treatNotFoundAsSuccess"/>,
    /// a 404 or NOT_ON_EBAY error counts as done.</summary>
    private async Task<EbayActionResult> EbayVoidAsync(HttpMethod method, string path, CancellationToken ct, bool treatNotFoundAsSuccess = false)
    {
        if (!HasAuth)
        {
            return new EbayActionResult { Success = false, Error = "not logged in" };
        }

        try
        {
            using var req = new HttpRequestMessage(method, ApiBaseUrl + path);
            ApplyAuth(req);
            var resp = await _http.SendAsync(req, ct);
            Check401(resp);
            if (resp.IsSuccessStatusCode)
            {
                return new EbayActionResult { Success = true, StatusCode = (int)resp.StatusCode };
            }
            // This check comes before the body is read, so a 404 needs no parse.
            if (treatNotFoundAsSuccess && resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new EbayActionResult { Success = true, StatusCode = 404 };
            }
            var text = await resp.Content.ReadAsStringAsync(ct);
            var parsed = TryParse(text);
            // The error code comes from the "error" field; the message falls back to the raw body
            // when the reply has no "message".
            var code = parsed?["error"]?.ToString();
            if (treatNotFoundAsSuccess && string.Equals(code, "NOT_ON_EBAY", StringComparison.OrdinalIgnoreCase))
            {
                return new EbayActionResult { Success = true, StatusCode = (int)resp.StatusCode };
            }
            return new EbayActionResult
            {
                Success = false,
                StatusCode = (int)resp.StatusCode,
                Code = code,
                Error = parsed?["message"]?.ToString() ?? text,
            };
        }
        catch (Exception ex)
        {
            return new EbayActionResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Reads EffectiveToken for each request; with no token the request goes out without an
    /// Authorization header.
    /// </summary>
    private void ApplyAuth(HttpRequestMessage req)
    {
        var token = EffectiveToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>Best-effort server-side revoke of this workstation's device
    /// token (sign-out). Does nothing without a token; never throws.</summary>
    public async Task RevokeDeviceAsync(CancellationToken ct = default)
    {
        var token = _opt.DeviceToken;
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(_opt.BaseUrl))
        {
            return;
        }

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Post, $"{ApiBaseUrl}/device/revoke");
            // Sets the header directly instead of through ApplyAuth, so the device token is sent
            // even when an API key is also set.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response is disposed and ignored, and Check401 is not called, so a 401 here does
            // not fire OnAuthExpired.
            using var resp = await _http.SendAsync(req, ct);
        }
        catch { }
    }

    /// <summary>
    /// Only raises the event; callers still build their own failure result from the status code.
    /// </summary>
    private void Check401(HttpResponseMessage resp)
    {
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            RaiseAuthExpired();
        }
    }

    /// <summary>
    /// Blank text and invalid JSON both give null, which the callers' null-conditional lookups turn
    /// into missing fields.
    /// </summary>
    private static JsonNode? TryParse(string text)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Score as text: positive numbers trimmed ("8.50" → "8.5"), zero or
    /// negative → "", anything else as sent.</summary>
    internal static string ScoreText(JsonNode? v)
    {
        if (v == null)
        {
            return "";
        }
        if (decimal.TryParse(v.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d))
        {
            return d > 0
                ? d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                : "";
        }
        // Non-numeric text such as "N/A" is returned as sent, without trimming.
        return v.ToString();
    }

    /// <summary>
    /// Fills a list of description blocks ordered by each block's sortOrder, or by its position in
    /// the array when sortOrder is missing or not an integer.
    /// </summary>
    private static void ReadBlocks(
        string key, List<CardScanSeller.Services.Ebay.DescriptionBlock> into, JsonNode? root)
    {
        if (root?[key] is not JsonArray arr)
        {
            return;
        }
        var staged = new List<(int, CardScanSeller.Services.Ebay.DescriptionBlock)>();
        var ord = 0;
        foreach (var n in arr)
        {
            // A null entry still uses up one position, so the fallback order of later entries is
            // unchanged.
            if (n is null) { ord++; continue; }
            // For example [A with sortOrder 5, B with none, C with sortOrder 0] gives weights 5, 1
            // and 0, and the blocks come out as C, B, A.
            var w = int.TryParse(n["sortOrder"]?.ToString(), out var so) ? so : ord;
            staged.Add((w, new CardScanSeller.Services.Ebay.DescriptionBlock
            {
                Key = n["key"]?.ToString() ?? "",
                Title = n["title"]?.ToString() ?? "",
                Html = n["html"]?.ToString() ?? "",
                Enabled = n["enabled"]?.ToString() is null or "1" or "true" or "True",
            }));
            ord++;
        }
        // OrderBy is stable, so blocks with equal weights keep their array order; the blocks are
        // appended after anything already in the list.
        foreach (var (_, d) in staged.OrderBy(x => x.Item1))
        {
            into.Add(d);
        }
    }
}
