/*
 * Tests EbayService from end to end against a stub that answers by route. Each operation first
 * gets an OAuth token from the client id, secret and refresh token, then calls the Inventory,
 * Taxonomy, Fulfillment or Account APIs with that bearer token. Publishing runs in a fixed order:
 * put the inventory item, look up any offer for the SKU, resolve the category, create or update
 * the offer, then publish it. The other tests cover ending a listing, uploading tracking, syncing
 * offer and order state against local cards, detecting accounts without business policies, and the
 * setup self-test with its cleanup.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using CardScanSeller.Services.Ebay;

namespace CardScanSeller.Tests;

public class EbayServiceTests
{
    /// <summary>
    /// Path prefix of the Inventory API, shared by the route keys and the expected call lists.
    /// </summary>
    private const string Inv = "/sell/inventory/v1";

    /// <summary>
    /// Sets the credentials and all three policy ids, so publishing and the setup checks pass
    /// unless a test clears one of them.
    /// </summary>
    private static EbayOptions Opt() => new()
    {
        ClientId = "id", ClientSecret = "sec", RefreshToken = "rt",
        FulfillmentPolicyId = "F", PaymentPolicyId = "P", ReturnPolicyId = "R",
    };

    /// <summary>
    /// Builds one route; the status defaults to 200.
    /// </summary>
    private static (string Key, string Json, HttpStatusCode Code) R(string key, string json, HttpStatusCode code = HttpStatusCode.OK) => (key, json, code);

    /// <summary>The token call always answers; any other request gets the first route that
    /// "METHOD path?query" starts with, else 404.</summary>
    private static (EbayService Svc, StubHandler Stub) Make(EbayOptions opt, params (string Key, string Json, HttpStatusCode Code)[] routes)
    {
        // Keys are matched with StartsWith in the order given, so a longer key must come before a
        // shorter one it extends, as "/offer/O1/publish" comes before "/offer".
        var stub = new StubHandler((req, _) =>
        {
            var call = $"{req.Method} {req.RequestUri!.PathAndQuery}";
            // Every token request gets a token valid for 7200 seconds, so the refresh step always
            // succeeds.
            if (call.Contains("/oauth2/token")) return StubHandler.Json("""{"access_token":"T","expires_in":7200}""");
            foreach (var r in routes)
                if (call.StartsWith(r.Key)) return StubHandler.Json(r.Json, r.Code);
            // Unmatched calls get 404. The first publish test has no route for the SKU offer
            // lookup, so that lookup counts as finding no offer.
            return StubHandler.Json("", HttpStatusCode.NotFound);
        });
        // The description template holds only the title, which keeps the request bodies small.
        return (new EbayService(opt, new EbayDescriptionBuilder("<p>{TITLE}</p>", opt), new HttpClient(stub)), stub);
    }

    /// <summary>
    /// Each call is recorded as method plus path without the query string, which is the form the
    /// order asserts compare.
    /// </summary>
    private static List<string> Calls(StubHandler s) => s.Calls.Select(c => $"{c.Request.Method} {c.Request.RequestUri!.AbsolutePath}").ToList();

    /// <summary>
    /// Parses the body of the last call with that method and path.
    /// </summary>
    private static JsonNode BodyOf(StubHandler s, string call) =>
        JsonNode.Parse(s.Calls.Last(c => $"{c.Request.Method} {c.Request.RequestUri!.AbsolutePath}" == call).Body)!;

    /// <summary>
    /// The back image is listed before the front one, so the test can check that the front URL is
    /// sent first.
    /// </summary>
    private static Card NewCard() => new()
    {
        Sku = "SKU-1", Category = "Baseball", Year = "1989", SetName = "Upper Deck", Player = "Ken Griffey Jr.",
        Price = 12.5m, Rookie = true,
        Images = { new CardImage { Side = CardSide.Back, PublicUrl = "https://h/b.jpg" },
                   new CardImage { Side = CardSide.Front, PublicUrl = "https://h/f.jpg" } },
    };

    [Fact]
    public async Task PublishRefreshesTokenPutsItemCreatesOrReusesOfferAndPublishes()
    {
        var (svc, stub) = Make(Opt(),
            R($"PUT {Inv}/inventory_item/", "", HttpStatusCode.NoContent),
            R("GET /commerce/taxonomy/v1/get_default_category_tree_id", """{"categoryTreeId":"0"}"""),
            R("GET /commerce/taxonomy/v1/category_tree/0/get_category_suggestions", """{"categorySuggestions":[{"category":{"categoryId":"555"}}]}"""),
            R($"POST {Inv}/offer/O1/publish", """{"listingId":"L1"}"""),
            R($"POST {Inv}/offer", """{"offerId":"O1"}"""));
        var r = await svc.PublishCardAsync(NewCard());

        Assert.True(r.Success, r.Error);
        // The listing URL uses the sandbox host because Opt does not turn sandbox mode off.
        Assert.Equal(("O1", "L1", "https://www.sandbox.ebay.com/itm/L1"), (r.OfferId, r.ListingId, r.ListingUrl));
        // The expected order: token, inventory item, offer lookup, category tree id, category
        // suggestion, offer creation, publish.
        Assert.Equal(new[]
        {
            "POST /identity/v1/oauth2/token", $"PUT {Inv}/inventory_item/SKU-1", $"GET {Inv}/offer",
            "GET /commerce/taxonomy/v1/get_default_category_tree_id", "GET /commerce/taxonomy/v1/category_tree/0/get_category_suggestions",
            $"POST {Inv}/offer", $"POST {Inv}/offer/O1/publish",
        }, Calls(stub));

        var token = stub.Calls[0];
        // The token request uses Basic auth over "id:sec" and a form body with the refresh-token
        // grant.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("id:sec")), token.Request.Headers.Authorization!.ToString());
        Assert.Contains("grant_type=refresh_token", token.Body);
        Assert.Contains("refresh_token=rt", token.Body);

        var put = stub.Calls[1].Request;
        Assert.Equal("Bearer T", put.Headers.Authorization!.ToString());
        // The inventory PUT carries the bearer token from the stub and Content-Language en-US.
        Assert.Equal("en-US", Assert.Single(put.Content!.Headers.ContentLanguage));
        var product = BodyOf(stub, $"PUT {Inv}/inventory_item/SKU-1")["product"]!;
        Assert.Contains("Ken Griffey Jr.", product["title"]!.GetValue<string>());
        Assert.Equal("Baseball", product["aspects"]!["Sport"]![0]!.GetValue<string>());
        Assert.Equal("Rookie", product["aspects"]!["Features"]![0]!.GetValue<string>());
        // The front image URL comes first even though the card lists the back image first.
        Assert.Equal("""["https://h/f.jpg","https://h/b.jpg"]""", product["imageUrls"]!.ToJsonString());

        var offer = BodyOf(stub, $"POST {Inv}/offer");
        // The decimal price 12.5m is sent as the string "12.5", and the category is the taxonomy
        // suggestion.
        Assert.Equal(("SKU-1", "555", "12.5"), (offer["sku"]!.GetValue<string>(), offer["categoryId"]!.GetValue<string>(),
            offer["pricingSummary"]!["price"]!["value"]!.GetValue<string>()));

        // A card without any hosted image is refused before anything is written on eBay.
        var noImage = NewCard();
        noImage.Images.ForEach(i => i.PublicUrl = null);
        // Counting calls before and after shows the card is refused before any request, the token
        // call included.
        var before = stub.Calls.Count;
        var refused = await svc.PublishCardAsync(noImage);
        Assert.False(refused.Success);
        Assert.Contains("image", refused.Error);
        Assert.Equal(before, stub.Calls.Count);

        // An existing offer for the SKU is updated in place instead of a second one being created.
        var (svc2, stub2) = Make(Opt(),
            R($"GET {Inv}/offer?sku=", """{"offers":[{"offerId":"O9"}]}"""),
            R($"POST {Inv}/offer/O9/publish", """{"listingId":"L9"}"""),
            R($"PUT {Inv}/", "", HttpStatusCode.NoContent));
        // The lookup finds offer O9, so the "PUT {Inv}/" route answers the offer update on O9
        // before publishing, and no POST creates a new offer.
        var again = await svc2.PublishCardAsync(NewCard());
        Assert.True(again.Success, again.Error);
        Assert.Equal("L9", again.ListingId);
        Assert.Contains($"PUT {Inv}/offer/O9", Calls(stub2));
        Assert.DoesNotContain($"POST {Inv}/offer", Calls(stub2));
    }

    [Theory]
    [InlineData("Hockey", "X1", "S1", "X1")] // the listing's own category wins, no lookup
    [InlineData("Hockey", null, "S1", "S1")] // then eBay's suggestion
    [InlineData("Hockey", null, null, "H1")] // then the per-sport map
    [InlineData("Magic", null, null, "C1")]  // then the CCG category for a game
    [InlineData("Other", null, null, "D1")]  // then the default
    public async Task CategoryResolutionOrder(string category, string? listingCategory, string? suggestion, string expected)
    {
        var opt = Opt();
        // Only Hockey has a sport mapping, so "Magic" and "Other" fall through to the CCG id and
        // the default in the last two rows.
        opt.CategoryIdBySport["Hockey"] = "H1";
        opt.CcgCategoryId = "C1";
        opt.DefaultCategoryId = "D1";
        // The suggestions array is either empty or holds one category, so an empty one forces the
        // service onto its own fallbacks.
        var sug = suggestion == null ? "[]" : "[{\"category\":{\"categoryId\":\"" + suggestion + "\"}}]";
        var (svc, stub) = Make(opt,
            R($"PUT {Inv}/", "", HttpStatusCode.NoContent),
            R("GET /commerce/taxonomy/v1/get_default_category_tree_id", """{"categoryTreeId":"0"}"""),
            R("GET /commerce/taxonomy/v1/category_tree/0/get_category_suggestions", "{\"categorySuggestions\":" + sug + "}"),
            R($"POST {Inv}/offer/O1/publish", """{"listingId":"L1"}"""),
            R($"POST {Inv}/offer", """{"offerId":"O1"}"""));
        var card = NewCard();
        card.Category = category;
        if (listingCategory != null) card.Listing = new Listing { CategoryId = listingCategory };

        Assert.True((await svc.PublishCardAsync(card)).Success);
        Assert.Equal(expected, BodyOf(stub, $"POST {Inv}/offer")["categoryId"]!.GetValue<string>());
        // The taxonomy API is called only when the listing has no category of its own.
        Assert.Equal(listingCategory == null, Calls(stub).Any(c => c.Contains("/taxonomy/")));
    }

    [Fact]
    public async Task EndListingWithdrawsTheOfferAndSucceedsWhenThereIsNone()
    {
        var (svc, stub) = Make(Opt(), R($"GET {Inv}/offer?sku=", """{"offers":[]}"""), R($"POST {Inv}/offer/", "{}"));
        // With no stored offer id and an empty SKU lookup, ending still succeeds without any
        // withdraw call.
        Assert.True((await svc.EndListingAsync(NewCard())).Success);
        Assert.DoesNotContain(Calls(stub), c => c.EndsWith("/withdraw"));

        var listed = NewCard();
        listed.Listing = new Listing { OfferId = "O5" };
        Assert.True((await svc.EndListingAsync(listed)).Success);
        // A stored OfferId is withdrawn directly, so the last call is that withdraw.
        Assert.Equal($"POST {Inv}/offer/O5/withdraw", Calls(stub).Last());
    }

    [Fact]
    public async Task UploadTrackingRefusesWebsiteOrdersAndSendsEveryLineItem()
    {
        var (svc, stub) = Make(Opt(),
            R("GET /sell/fulfillment/v1/order/E1", """{"lineItems":[{"lineItemId":"A"},{"lineItemId":"B"}]}"""),
            R("POST /sell/fulfillment/v1/order/E1/shipping_fulfillment", "{}", HttpStatusCode.Created));
        var card = NewCard();
        card.Listing = new Listing { OrderId = "TELLERO:77" };
        // The prefixed order id marks a website order. It is refused before any request, the token
        // call included, and the error names the prefix.
        var refused = await svc.UploadTrackingAsync(card, "USPS", "9400");
        Assert.False(refused.Success);
        Assert.Contains("TELLERO", refused.Error);
        Assert.Empty(stub.Calls);

        card.Listing.OrderId = "E1";
        // An empty carrier is sent as "Other", and every line item of the fetched order goes into
        // the fulfillment.
        Assert.True((await svc.UploadTrackingAsync(card, "", "9400")).Success);
        var body = BodyOf(stub, "POST /sell/fulfillment/v1/order/E1/shipping_fulfillment");
        Assert.Equal("""[{"lineItemId":"A"},{"lineItemId":"B"}]""", body["lineItems"]!.ToJsonString());
        Assert.Equal(("Other", "9400"), (body["shippingCarrierCode"]!.GetValue<string>(), body["trackingNumber"]!.GetValue<string>()));
    }

    [Fact]
    public async Task SyncReadsOfferStatusesAndOrderLineTotals()
    {
        var (svc, _) = Make(Opt(),
            R($"GET {Inv}/offer?limit=200", """{"offers":[{"sku":"A","status":"PUBLISHED"},{"sku":"B"},{"sku":"C","status":"ENDED"},{"status":"PUBLISHED"}]}"""),
            R("GET /sell/fulfillment/v1/order?limit=200", """
                {"orders":[
                  {"orderId":"1","pricingSummary":{"total":{"value":"30.00"}},"orderFulfillmentStatus":"FULFILLED",
                   "buyer":{"username":"bob"},"creationDate":"2026-03-01T10:00:00.000Z",
                   "lineItems":[{"sku":"A","quantity":2,"lineItemCost":{"value":"25.00"}},{"sku":"B"},{"quantity":1}]},
                  {"orderId":"2","pricingSummary":{"total":{"value":"9.99"}},"lineItems":[{"sku":"C"}]}]}
                """));
        // Local SKUs are matched without regard to case: "a" matches A and "C" matches C, which
        // gives Reconciled 2, while "Z" and the card with no SKU match nothing.
        var local = new List<Card> { new() { Sku = "a" }, new() { Sku = "C" }, new() { Sku = "Z" }, new() };
        var r = await svc.SyncAsync(local);

        Assert.True(r.Success, r.Error);
        Assert.Equal((3, 2), (r.ActiveOnEbay, r.Reconciled));
        // An offer with no status counts as PUBLISHED, so ActiveOnEbay is 3 (A, B and the offer
        // with no SKU), because C is ENDED. The status map ignores case, as the lookup with "c"
        // shows.
        Assert.Equal("PUBLISHED", r.OfferStatusBySku["B"]);
        Assert.Equal("ENDED", r.OfferStatusBySku["c"]);
        // The line cost (already × quantity) wins; a lone line item without one takes the order total; several without one get 0.
        Assert.Equal(new[] { ("A", 25.00m), ("B", 0m), ("C", 9.99m) }, r.Orders.Select(o => (o.Sku, o.Total)));
        var a = r.Orders[0];
        // Buyer, fulfillment status and creation time come from the order, and the timestamp is
        // parsed as UTC.
        Assert.Equal(("1", "bob", "FULFILLED", new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc)),
            (a.OrderId, a.BuyerUsername, a.FulfillmentStatus, a.SoldUtc!.Value));
    }

    [Fact]
    public async Task BusinessPoliciesReportNotOptedIn()
    {
        // A 400 reply carrying this error entry is reported as NotOptedIn; a 500 with a body that
        // cannot be parsed is only a plain failure.
        var (svc, _) = Make(Opt(), R("GET /sell/account/v1/fulfillment_policy",
            """{"errors":[{"errorId":20403,"message":"User is not eligible for Business Policy."}]}""", HttpStatusCode.BadRequest));
        var p = await svc.FetchBusinessPoliciesAsync();
        Assert.False(p.Success);
        Assert.True(p.NotOptedIn);

        var (other, _) = Make(Opt(), R("GET /sell/account/v1/fulfillment_policy", "oops", HttpStatusCode.InternalServerError));
        Assert.False((await other.FetchBusinessPoliciesAsync()).NotOptedIn);
    }

    [Fact]
    public async Task TestSetupReportsEachCheckAndCleansUp()
    {
        var opt = Opt();
        // With PaymentPolicyId cleared, the third of the six checks is the only one that fails,
        // which is enough to make AllOk false.
        opt.PaymentPolicyId = "";
        var (svc, stub) = Make(opt,
            R($"GET {Inv}/offer?sku=TELLERO-SETUP-TEST", """{"offers":[{"offerId":"OLD"}]}"""),
            R($"POST {Inv}/offer", """{"offerId":"NEW"}"""),
            R($"PUT {Inv}/", "", HttpStatusCode.NoContent),
            R($"DELETE {Inv}/", "", HttpStatusCode.NoContent));
        var report = await svc.TestSetupAsync();
        Assert.Equal(new[] { true, true, false, true, true, true }, report.Checks.Select(c => c.Ok));
        Assert.Equal(EbayService.SetupCheckKind.DryRunListing, report.Checks[^1].Kind);
        Assert.False(report.AllOk);
        // Cleanup deletes the old offer found for the test SKU, then the draft offer it created,
        // then the test inventory item, in that order.
        Assert.Equal(new[] { $"DELETE {Inv}/offer/OLD", $"DELETE {Inv}/offer/NEW", $"DELETE {Inv}/inventory_item/TELLERO-SETUP-TEST" },
            Calls(stub).Where(c => c.StartsWith("DELETE")));

        // A failed draft is reported, and the test item is still removed.
        var (failing, stub2) = Make(Opt(), R($"POST {Inv}/offer", "bad", HttpStatusCode.BadRequest),
            R($"PUT {Inv}/", "", HttpStatusCode.NoContent), R($"DELETE {Inv}/", "", HttpStatusCode.NoContent));
        // The draft POST fails with 400, so the last check fails with that status in its Detail,
        // and only the inventory item has to be deleted.
        var failed = await failing.TestSetupAsync();
        Assert.False(failed.Checks[^1].Ok);
        Assert.Contains("400", failed.Checks[^1].Detail);
        Assert.Equal($"DELETE {Inv}/inventory_item/TELLERO-SETUP-TEST", Assert.Single(Calls(stub2), c => c.StartsWith("DELETE")));

        // Without a token nothing else is tried.
        var noToken = Opt();
        noToken.RefreshToken = "";
        var (offline, stub3) = Make(noToken);
        // With an empty refresh token the report holds a single failed check, and the stub sees no
        // request at all, not even a token call.
        var off = await offline.TestSetupAsync();
        Assert.False(Assert.Single(off.Checks).Ok);
        Assert.Empty(stub3.Calls);
    }
}
