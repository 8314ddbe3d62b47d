/*
 * Tests WebsiteService against a stub handler. Requests go under the configured base URL with a
 * bearer token, and JSON answers are read leniently: data wrappers, numbers or strings, missing
 * fields. Status codes map to result flags such as quota exceeded, not found, or not live. It also
 * covers the static helpers that build a listing payload and parse an inbox answer.
 */
using System.Net;
using System.Text.Json.Nodes;
using CardScanSeller.Services.Website;

namespace CardScanSeller.Tests;

public class WebsiteServiceTests
{
    /// <summary>
    /// The base URL already ends in /api, so request paths are checked as appended to it. The stub
    /// is returned so tests can read the recorded requests and bodies.
    /// </summary>
    private static (WebsiteService Site, StubHandler Stub) Make(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        var stub = new StubHandler(answer);
        var opt = new WebsiteOptions { Enabled = true, BaseUrl = "https://shop.test/api", ApiKey = "tok" };
        return (new WebsiteService(opt, new HttpClient(stub)), stub);
    }

    /// <summary>
    /// Convenience overload that answers every request with the same JSON and status.
    /// </summary>
    private static (WebsiteService Site, StubHandler Stub) Make(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        Make((_, _) => StubHandler.Json(json, code));

    [Fact]
    public void BuildPayloadPutsFrontFirstMapsBeckettHidesPrintRunZeroAndSendsOnlySetShipping()
    {
        // The grader is padded and lowercase, the print run is "/0", and the images arrive back
        // first, with an extra image that has no public URL.
        var card = new Card
        {
            Grader = " beckett ", PrintRun = " /0", ShippingPrice = 4.50m,
            Images =
            {
                new CardImage { Side = CardSide.Back, PublicUrl = "b" },
                new CardImage { Side = CardSide.Extra, PublicUrl = null },
                new CardImage { Side = CardSide.Front, PublicUrl = "f" },
            },
        };
        var p = WebsiteService.BuildPayload(card, "<p/>", "USD");
        // The front image goes first, then the back. An image without a public URL is left out.
        Assert.Equal(new[] { "f", "b" }, p["images"]!.AsArray().Select(n => n!.ToString()));
        // " beckett " is trimmed and sent as "BGS".
        Assert.Equal("BGS", p["grader"]!.ToString());
        // A print run of zero is sent as an empty string.
        Assert.Equal("", p["printRun"]!.ToString());
        // Shipping is sent with two decimals. The international price was never set, so its key is
        // absent.
        Assert.Equal("4.50", p["shippingPrice"]!.ToString());
        Assert.False(p.ContainsKey("shippingPriceIntl"));

        card.PrintRun = "25";
        card.Grader = "PSA";
        p = WebsiteService.BuildPayload(card, "", "USD");
        // A real print run passes through, and a grader other than Beckett keeps its name.
        Assert.Equal("25", p["printRun"]!.ToString());
        Assert.Equal("PSA", p["grader"]!.ToString());
    }

    [Fact]
    public async Task PublishCardPostsWithBearerAndReportsQuotaRefusal()
    {
        // A 201 Created answer counts as success, and the listing ID comes from "id".
        var (site, stub) = Make("""{"id":"77","url":"https://shop.test/p/77"}""", HttpStatusCode.Created);
        var ok = await site.PublishCardAsync(new Card { Sku = "S1" }, "<p/>");
        Assert.True(ok.Success);
        Assert.Equal("77", ok.ListingId);
        Assert.Equal("https://shop.test/api/listings", stub.Calls[0].Request.RequestUri!.ToString());
        Assert.Equal("Bearer tok", stub.Calls[0].Request.Headers.Authorization!.ToString());
        // The posted JSON body carries the card's SKU.
        Assert.Equal("S1", JsonNode.Parse(stub.Calls[0].Body)!["sku"]!.ToString());

        (site, _) = Make("""{"upgradeUrl":"https://shop.test/plans","message":"Over quota"}""", HttpStatusCode.PaymentRequired);
        // A 402 answer sets QuotaExceeded and reports the upgrade URL and the server's message as
        // the error.
        var quota = await site.PublishCardAsync(new Card(), "");
        Assert.False(quota.Success);
        Assert.True(quota.QuotaExceeded);
        Assert.Equal("https://shop.test/plans", quota.UpgradeUrl);
        Assert.Equal("Over quota", quota.Error);
    }

    /// <summary>
    /// 404 still counts as a working connection, since the server answered. 401 and 503 do not, and
    /// the status is reported either way.
    /// </summary>
    [Theory]
    [InlineData(200, true)]
    [InlineData(401, false)]
    [InlineData(404, true)]
    [InlineData(503, false)]
    public async Task TestConnectionClassifiesTheStatus(int code, bool ok)
    {
        var (site, _) = Make("", (HttpStatusCode)code);
        var r = await site.TestAsync();
        Assert.Equal(ok, r.Ok);
        Assert.Equal(code, r.StatusCode);
    }

    [Fact]
    public async Task TestConnectionFailureHasNoStatus()
    {
        // A thrown request error gives Ok false and status 0.
        var (site, _) = Make((_, _) => throw new HttpRequestException("down"));
        var r = await site.TestAsync();
        Assert.False(r.Ok);
        Assert.Equal(0, r.StatusCode);
    }

    [Fact]
    public async Task FetchGradeReadsDataWrapperTrimsGradesAndFlagsNotFound()
    {
        // The answer sits under data. Grades come as strings or numbers, and the defects list
        // contains an empty URL and a null.
        var (site, stub) = Make("""
            {"data":{"finalGrade":"9.50","aiGradeEstimate":8.0,"centeringScore":"9","status":"graded",
             "defects":[{"photoUrl":"d1"},{"photoUrl":""},null]}}
            """);
        var g = await site.FetchGradeAsync(" A/1 ");
        Assert.True(g.Success);
        // Trailing zeros are trimmed: "9.50" becomes "9.5" and 8.0 becomes "8".
        Assert.Equal(("9.5", "8", "9"), (g.Grade, g.AiGrade, g.Centering));
        // Only defects with a non-empty photo URL are kept.
        Assert.Equal(new[] { "d1" }, g.DefectPhotos);
        // The serial is trimmed and escaped, so " A/1 " becomes A%2F1 in the path.
        Assert.EndsWith("/submissions/by-serial/A%2F1", stub.Calls[0].Request.RequestUri!.AbsoluteUri);

        (site, _) = Make("""{"finalGrade":"10"}""");
        // The same fields are also read from the root when there is no data wrapper.
        Assert.Equal("10", (await site.FetchGradeAsync("C")).Grade);

        (site, _) = Make("{}", HttpStatusCode.NotFound);
        var missing = await site.FetchGradeAsync("C");
        Assert.False(missing.Success);
        // A 404 sets NotFound as well as failing.
        Assert.True(missing.NotFound);
    }

    [Fact]
    public async Task FetchSellerActivityParsesEveryList()
    {
        // The answer mixes number and string types, a null counter amount, and a sale quantity of
        // 0.
        var (site, stub) = Make("""
            {"offers":[{"id":5,"cardName":"Griffey","desktopSku":"S1","buyerName":"bo","offerAmount":"12.5","counterAmount":null,"status":"pending"}],
             "messages":[{"conversationId":"c1","lastMessage":"hi","unreadCount":2,"lastMessageAt":"t1"}],
             "sales":[{"orderId":9,"productId":3,"desktopSku":"S2","quantity":0,"pricePerItem":7,"soldAt":"t2"}],
             "auctionLocks":[{"productId":4,"desktopSku":"S3","endsAt":"t3"}]}
            """);
        var a = await site.FetchSellerActivityAsync("2024-01-01T00:00:00+00:00");
        Assert.True(a.Success);
        // The since value is escaped into the query string, colons and plus sign included.
        Assert.EndsWith("?since=2024-01-01T00%3A00%3A00%2B00%3A00", stub.Calls[0].Request.RequestUri!.AbsoluteUri);
        var o = Assert.Single(a.Offers);
        // The string "12.5" becomes 12.5m, and the null counter becomes 0.
        Assert.Equal((5L, "S1", "bo", 12.5m, 0m, "pending"), (o.Id, o.DesktopSku, o.Buyer, o.Amount, o.Counter, o.Status));
        Assert.Equal(2, Assert.Single(a.Messages).Unread);
        var s = Assert.Single(a.Sales);
        // A quantity of 0 is read as 1. The dedupe key joins orderId and productId as "9:3".
        Assert.Equal((1, 7m, "9:3"), (s.Quantity, s.PricePerItem, s.DedupeKey));
        Assert.Equal("S3", Assert.Single(a.AuctionLocks).DesktopSku);
    }

    [Fact]
    public async Task FetchSellerCardsBatchesByHundredAndTrimsScores()
    {
        var (site, stub) = Make("""
            {"cards":[{"desktopSku":"S1","finalGrade":"9","centeringScore":"8.50","cornersScore":0,"aiGradeEstimate":7,"onEbay":1},
                      {"desktopSku":"","finalGrade":"1"}]}
            """);
        // 253 entries: the blank is dropped, and "k0" repeats "K0" in other case and is dropped
        // too. That leaves 251 SKUs, sent as batches of 100, 100 and 51.
        var skus = Enumerable.Range(0, 250).Select(i => "K" + i).Concat(new[] { "", "k0", "A,B" }).ToList();
        var r = await site.FetchSellerCardsAsync(skus);
        Assert.True(r.Success);
        Assert.Equal(3, stub.Calls.Count);
        Assert.Equal(new[] { 100, 100, 51 }, stub.Calls.Select(c =>
            c.Request.RequestUri!.Query.Split('=')[1].Split(',').Length));
        // A comma inside a SKU is escaped as %2C, so it is not mistaken for a separator.
        Assert.Contains("A%2CB", stub.Calls[2].Request.RequestUri!.AbsoluteUri);
        // Each of the three calls returns S1 plus a card with a blank SKU, and the blank one is
        // dropped, giving three cards.
        Assert.Equal(3, r.Cards.Count);
        var c = r.Cards[0];
        // "8.50" becomes "8.5", a corners score of 0 becomes empty, 7 becomes "7", and onEbay 1
        // reads as true.
        Assert.Equal(("8.5", "", "7", true), (c.Centering, c.Corners, c.AiGrade, c.OnEbay));

        (site, stub) = Make("{}");
        // A list holding only blanks succeeds without sending any request.
        Assert.True((await site.FetchSellerCardsAsync(new[] { " " })).Success);
        Assert.Empty(stub.Calls);
    }

    [Fact]
    public async Task FetchTemplatesOrdersBlocksBySortOrderThenPlace()
    {
        var (site, _) = Make("""
            {"ebay":[{"key":"a","sortOrder":5},{"key":"b","enabled":false},{"key":"c","sortOrder":0}],
             "tellero":[null,{"key":"t","enabled":"1"}]}
            """);
        var t = await site.FetchTemplatesAsync();
        // c (sortOrder 0) comes first, then b (no sortOrder), then a (sortOrder 5).
        Assert.Equal(new[] { "c", "b", "a" }, t.Ebay.Select(b => b.Key));
        Assert.False(t.Ebay[1].Enabled);
        // The null entry is skipped, and the string "1" reads as enabled.
        Assert.True(Assert.Single(t.Tellero).Enabled);
    }

    [Fact]
    public async Task FetchEntitlementsWorksOutRemainingAndUnlimited()
    {
        // The quotas cover a plain cap, a cap of -1, no cap, usage beyond the cap, and an explicit
        // remaining value.
        var (site, _) = Make("""
            {"data":{"tier":{"displayName":"Pro","key":"pro"},"membershipExpiresAt":"2030-01-01",
             "quotas":{"listing":{"cap":10,"used":3},"ai":{"cap":-1,"used":4},"grade":{"used":1},
                       "ebay":{"cap":5,"used":9},"scan":{"cap":5,"used":1,"remaining":2}}}}
            """);
        var e = await site.FetchEntitlementsAsync();
        Assert.True(e.Success);
        Assert.Equal(("Pro", "pro", "2030-01-01"), (e.Tier, e.TierKey, e.MembershipExpiresAt));
        // Cap 10 minus 3 used leaves 7. Get matches the quota name in any case.
        Assert.Equal((7, false), (e.Get("LISTING")!.Remaining, e.Get("listing")!.Unlimited));
        // A cap of -1 is unlimited and reports int.MaxValue remaining. A missing cap is also
        // unlimited.
        Assert.Equal((int.MaxValue, true), (e.Get("ai")!.Remaining, e.Get("ai")!.Unlimited));
        Assert.True(e.Get("grade")!.Unlimited);
        // 9 used against a cap of 5 gives 0 remaining, not a negative number.
        Assert.Equal(0, e.Get("ebay")!.Remaining);
        // The explicit remaining of 2 wins over cap minus used, which would be 4.
        Assert.Equal(2, e.Get("scan")!.Remaining);
        Assert.Null(e.Get("other"));
    }

    [Theory]
    [InlineData("""{"code":"OFFER_EXPIRED"}""", true, false)]
    [InlineData("""{"error":"AUCTION_LOCKED"}""", false, true)]
    [InlineData("oops", false, false)]
    public async Task RespondOfferMapsConflictCodes(string body, bool expired, bool locked)
    {
        // A 409 marks the offer expired or auction-locked from either a code or an error field. A
        // non-JSON body sets neither flag.
        var (site, stub) = Make(body, HttpStatusCode.Conflict);
        var r = await site.RespondOfferAsync(5, "counter", 12.5m);
        Assert.False(r.Success);
        Assert.Equal((expired, locked), (r.Expired, r.AuctionLocked));
        Assert.Equal(HttpMethod.Patch, stub.Calls[0].Request.Method);
        Assert.Equal("https://shop.test/api/offers/5", stub.Calls[0].Request.RequestUri!.ToString());
        // The counter amount is sent as a JSON string.
        Assert.Equal("""{"action":"counter","counterAmount":"12.5"}""", stub.Calls[0].Body);
    }

    [Fact]
    public async Task NotFoundAnswersMeanDoneOrNotLiveWhereTheCallSaysSo()
    {
        // On 404, deactivating with true and ending an eBay listing count as done. Disconnecting
        // fails, and batch grading and the inbox report not live.
        var (site, _) = Make("", HttpStatusCode.NotFound);
        Assert.True((await site.DeactivateAsync("S1", true)).Success);
        Assert.True((await site.EndEbayListingAsync("3")).Success);
        Assert.False((await site.DisconnectEbayAsync()).Success);
        var sub = await site.SubmitBatchToGradeAsync(new[] { (new Card(), "") });
        Assert.Equal((false, "not_live"), (sub.Success, sub.Code));
        Assert.True((await site.FetchInboxAsync()).NotLive);

        (site, _) = Make("""{"error":"NOT_ON_EBAY"}""", HttpStatusCode.BadRequest);
        // A 400 with NOT_ON_EBAY also counts as the listing already ended.
        Assert.True((await site.EndEbayListingAsync("3")).Success);
        (site, _) = Make("""{"error":"EBAY_DOWN","message":"later"}""", HttpStatusCode.BadGateway);
        var end = await site.EndEbayListingAsync("3");
        // Any other error code fails, carrying the code and the server's message.
        Assert.Equal((false, "EBAY_DOWN", "later"), (end.Success, end.Code, end.Error));
        Assert.False((await site.DeactivateAsync("S1", false)).Success);
    }

    [Fact]
    public void ParseInboxReadsArrayOrItemsAndLenientValues()
    {
        // Non-object entries are skipped. The player is trimmed, a numeric year becomes "1993",
        // "true" and 1 read as true, and image URLs are trimmed with blanks and nulls dropped.
        var bare = WebsiteService.ParseInbox("""
            [{"id":"1","player":" Jeter ","year":1993,"rookie":"true","autograph":1,"images":[" u1 ","",null]},"junk",null]
            """);
        var i = Assert.Single(bare);
        Assert.Equal(("Jeter", "1993", true, true), (i.Player, i.Year, i.Rookie, i.Autograph));
        Assert.Equal(new[] { "u1" }, i.Images);
        Assert.Single(WebsiteService.ParseInbox("""{"items":[{"id":"2","rookie":"yes"}]}"""));
        // An items wrapper is read, but "yes" is not taken as true.
        Assert.False(WebsiteService.ParseInbox("""{"items":[{"id":"2","rookie":"yes"}]}""")[0].Rookie);
        // An object without items yields an empty list.
        Assert.Empty(WebsiteService.ParseInbox("""{"cards":[]}"""));
    }
}
