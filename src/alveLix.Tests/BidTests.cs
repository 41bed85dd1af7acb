/*
 * Integration tests that drive the v1/Bid endpoints over HTTP and check the JSON replies and the
 * database rows the bids leave behind. Each test first calls OpenAuction, which creates a
 * customer, creates an auction with its bidding list as the buyer and sets it to Opened. It then
 * posts bids through Bid, which builds the bid JSON, asserts an HTTP success and returns the
 * parsed reply. Ranking flattens ranking arrays into comparable strings. The three static tokens
 * match the company codes of the bidders that OpenAuction registers, so the same companies bid on
 * every auction.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Bidding and bid queries (v1/Bid) by two bidder companies on auctions created and opened through v1/Auction
    /// </summary>
    [Collection("api")]
    public class BidTests
    {
        /// <summary>
        /// Token for the buyer company; bidder("bidbuyer", "bidbuyer") makes it the auction owner,
        /// and it is used for creating and opening auctions and for owner-only queries.
        /// </summary>
        private static readonly string Owner = ApiFixture.Token("bidbuyer");
        /// <summary>
        /// Supplier tokens; their codes "bidsa" and "bidsb" are the CompanyCode values that later
        /// appear in rankings, in CreatedBy and in the GetSupplierBids path.
        /// </summary>
        private static readonly string SupplierA = ApiFixture.Token("bidsa");
        private static readonly string SupplierB = ApiFixture.Token("bidsb");
        private readonly ApiFixture _api;

        /// <summary>
        /// The fixture is shared by the "api" collection and supplies Send and Get for HTTP calls,
        /// as well as Token, ItemId and Scalar.
        /// </summary>
        public BidTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Creates and opens an auction of a lot L1 (price list items PL1: 10 x 100 min. 5, PL2: 4 x 50 min. 2; quantitative Q1: 30)
        /// and, on lot auctions, a lot L2 (PL3: 2 x 20 min. 1; Q2: 12)
        /// </summary>
        private string OpenAuction(string version, string minimumBidType, double endMinutes = 30, int decimals = 2, string type = "Descending")
        {
            // A fresh customer id on each call keeps auctions from different tests under separate
            // customers.
            var customerId = Guid.NewGuid().ToString();
            Assert.True(_api.Send(HttpMethod.Post, "v1/Common/CreateCustomer", Owner, new JObject { ["Id"] = customerId, ["Name"] = "Bid customer" }.ToString()).IsSuccessStatusCode);
            // ItemInitialPrice is quantity times unit price, so PL1 starts at 10 x 100 = 1000 and
            // PL2 at 4 x 50 = 200, an initial lot total of 1200.
            Func<string, string, double, double, double, JObject> priceListItem = (id, description, quantity, price, difference) => new JObject
            {
                ["InternalId"] = id, ["ItemDescription"] = description, ["ItemUnit"] = "kg", ["ItemQuantity"] = quantity,
                ["ItemInitialUnitPrice"] = price, ["ItemInitialPrice"] = quantity * price, ["MinBidDifference"] = difference
            };
            // IsOwner is true only when the code equals the owner argument, so only bidbuyer is
            // the owner and the two suppliers, passed "", are not.
            Func<string, string, JObject> bidder = (code, owner) => new JObject
            {
                ["InternalId"] = code, ["CompanyCode"] = code, ["CompanyName"] = code + " company", ["LanguageCode"] = "en", ["IsOwner"] = owner == code, ["TimesZoneCode"] = "Europe/Lisbon"
            };
            // Every auction has lot L1; the Lot version adds L2 after it with DisplayOrder 1.
            var lists = new JArray(new JObject
            {
                ["InternalId"] = "L1", ["LotInternalId"] = "L1", ["LotName"] = "Lot 1",
                ["BiddingPriceListItems"] = new JArray(priceListItem("PL1", "Steel", 10, 100, 5), priceListItem("PL2", "Copper", 4, 50, 2)),
                ["BiddingQuantitativeItems"] = new JArray(new JObject { ["InternalId"] = "Q1", ["ItemQuestionContent"] = "Delivery days", ["ItemQuestionValue"] = 30 })
            });
            if (version == "Lot")
                lists.Add(new JObject
                {
                    ["InternalId"] = "L2", ["LotInternalId"] = "L2", ["LotName"] = "Lot 2", ["DisplayOrder"] = 1,
                    ["BiddingPriceListItems"] = new JArray(priceListItem("PL3", "Zinc", 2, 20, 1)),
                    ["BiddingQuantitativeItems"] = new JArray(new JObject { ["InternalId"] = "Q2", ["ItemQuestionContent"] = "Warranty", ["ItemQuestionValue"] = 12 })
                });
            // StartDate lies one minute in the past, so the auction has already started when it is
            // opened. The extra time settings (3-minute period, last 2 minutes) are what
            // BidsInTheLastMinutesExtendTheAuction relies on.
            var auction = new JObject
            {
                // opened by the test, not by the timer
                ["CustomerId"] = customerId, ["AuctionVersionCode"] = version, ["AuctionTypeCode"] = type, ["AuctionEvaluationTypeCode"] = "Price", ["AuctionStateCode"] = "Opened",
                ["MinimumBidType"] = minimumBidType, ["CurrencyCode"] = "EUR", ["Title"] = "Bids " + version, ["StartPrice"] = "0",
                ["StartDate"] = DateTime.UtcNow.AddMinutes(-1), ["EndDate"] = DateTime.UtcNow.AddMinutes(endMinutes),
                ["TestAuction"] = false, ["TestAuctionRealValues"] = false, ["DecimalNum"] = decimals, ["PauseOptions"] = "None",
                ["ExtraTimeAutomaticAllow"] = true, ["ExtraTimePeriod"] = 3, ["ExtraTimeMaximumBids"] = 5, ["ExtraTimeLastMinutesStartPeriod"] = 2,
                ["Bidders"] = new JArray(bidder("bidbuyer", "bidbuyer"), bidder("bidsa", ""), bidder("bidsb", "")),
                ["BiddingList"] = lists, ["AuctionSuppliersLots"] = new JArray()
            };
            var response = _api.Send(HttpMethod.Post, "v1/Auction/CreateAuction", Owner, auction.ToString());
            // The body is read before the assertion so that an error text becomes the failure
            // message. On success it is the new id as a JSON string, and Trim removes the quotes.
            var auctionId = response.Content.ReadAsStringAsync().Result.Trim('"');
            Assert.True(response.IsSuccessStatusCode, auctionId);
            Assert.True(_api.Send(HttpMethod.Post, "v1/Auction/UpdatalveLixtate?auctionId=" + auctionId + "&auctionState=Opened&comments=go&notifyNext=true", Owner, "").IsSuccessStatusCode);
            return auctionId;
        }

        /// <summary>
        /// Posts a bid (ValidateBid, CreateBid, GetMinBid) of items given as "InternalId=value", or "InternalId~value" when not changed
        /// (Q.. items are quantitative), on a lot
        /// </summary>
        private JObject Bid(string token, string action, string auctionId, string lot, decimal total, params string[] items)
        {
            // Each item string is split on '=' or '~'. "PL2~50" gives item PL2, value 50 and
            // IsChanged false, while "PL1=95" gives IsChanged true. Names starting with Q are sent
            // as quantitative items. The invariant culture makes "37.5" parse the same whatever
            // the machine culture is.
            var bid = new JObject
            {
                ["AuctionId"] = auctionId, ["LanguageCode"] = "en", ["Currency"] = "EUR", ["LotInternalId"] = lot, ["TotalValue"] = total,
                ["Items"] = new JArray(items.Select(i => new JObject
                {
                    ["ItemId"] = ApiFixture.ItemId(auctionId, i.Split('=', '~')[0]), ["IsPriceListItem"] = !i.StartsWith("Q"), ["IsChanged"] = !i.Contains("~"),
                    ["BidValue"] = decimal.Parse(i.Split('=', '~')[1], System.Globalization.CultureInfo.InvariantCulture), ["LotInternalId"] = lot
                }))
            };
            // The action names the endpoint, so one helper covers validation, creation and the
            // minimum-bid query.
            var response = _api.Send(HttpMethod.Post, "v1/Bid/" + action, token, bid.ToString());
            var body = response.Content.ReadAsStringAsync().Result;
            // A refused bid still comes back with a success status, with IsValid false and an
            // ErrorType. Callers therefore check IsValid, and this assertion only catches
            // transport or server errors.
            Assert.True(response.IsSuccessStatusCode, action + ": " + body);
            var result = JObject.Parse(body);
            // the Bid subscriber writes the bid to the database; its last row is the lot one, if it has lots
            if (action == "CreateBid" && result.Value<bool>("IsValid"))
                ApiFixture.Scalar("select count(*) from \"BiddingBid\" where \"AuctionId\" = '" + auctionId + "' and " + (result["Lots"].HasValues ? "\"IsLot\"" : "true") + " and abs(extract(epoch from \"Date\" - timestamp '" +
                    result.Value<DateTime>("Date").ToString("yyyy-MM-dd HH:mm:ss.ffffff") + "')) < 0.001");
            return result;
        }

        private static string[] Ranking(JToken ranking)
        {
            // Invariant formatting of the double drops trailing zeros, so a ranking entry reads
            // like "bidsa:1:24" or "bidsb:2:37.5".
            return ranking.Select(r => r["CompanyCode"] + ":" + r["Position"] + ":" + r.Value<double>("Value").ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void GlobalBidsAreValidatedByValueRankedAndReadBack()
        {
            var auctionId = OpenAuction("Global", "Value");

            var first = Bid(SupplierA, "CreateBid", auctionId, "L1", 1150, "PL1=95", "PL2=50");
            Assert.True(first.Value<bool>("IsValid"), first.ToString());
            Assert.Equal(1150m, first.Value<decimal>("TotalValue"));

            // the minimum difference by value: (5 x 10) + (2 x 4) = 58 below the best total
            var tooClose = Bid(SupplierB, "ValidateBid", auctionId, "L1", 1100, "PL1=94", "PL2=40");
            // The best total is 1150, so a valid bid must be at most 1150 - 58 = 1092. A total of
            // 1100 misses that by 8.
            Assert.False(tooClose.Value<bool>("IsValid"));
            Assert.Equal("BidErrMin", tooClose.Value<string>("ErrorType"));
            // The minimum difference is formatted with the auction's two decimal places and its
            // currency.
            Assert.Equal("58.00 EUR", tooClose.Value<string>("MinBid"));
            Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + auctionId +
                "' and \"EventHistorySubTypeCode\" = 'BidRefused' and \"Description\" like 'BidErrMin|||%|||58.00 EUR'"));

            // 10 x 94 + 4 x 37.5 = 1090, which is below 1092. ValidateBid only checks the bid, and
            // the same bid is created next.
            var enough = Bid(SupplierB, "ValidateBid", auctionId, "L1", 1090, "PL1=94", "PL2=37.5");
            Assert.True(enough.Value<bool>("IsValid"), enough.ToString());
            Assert.Equal(1, enough.Value<int>("CurrentRankingPosition"));
            Assert.Equal("", enough.Value<string>("ErrorType"));
            var second = Bid(SupplierB, "CreateBid", auctionId, "L1", 1090, "PL1=94", "PL2=37.5");
            Assert.Equal(1, second.Value<int>("CurrentRankingPosition"));
            Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + auctionId + "' and \"EventHistorySubTypeCode\" = 'BidAll' and \"CreatedBy\" = 'bidsb'"));

            // a bid no better than the best one is refused
            var worse = Bid(SupplierA, "CreateBid", auctionId, "L1", 1100, "PL1=95", "PL2=37.5");
            Assert.False(worse.Value<bool>("IsValid"));
            // 1100 is above the current best of 1090 from bidsb.
            Assert.Equal("BidErr", worse.Value<string>("ErrorType"));

            // 10 x 90 + 4 x 33 = 1032, which takes the lead back for bidsa.
            Bid(SupplierA, "CreateBid", auctionId, "L1", 1032, "PL1=90", "PL2=33");
            Assert.Equal(58m, Bid(SupplierB, "GetMinBid", auctionId, "L1", 1000, "PL1=88", "PL2=30").Value<decimal>("Value"));

            // quantitative items of the same auction
            Assert.True(Bid(SupplierB, "CreateBid", auctionId, "L1", 25, "Q1=25").Value<bool>("IsValid"));
            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L1", 24, "Q1=24").Value<bool>("IsValid"));

            var bids = JArray.Parse(_api.Get("v1/Bid/GetBids/" + auctionId + "/0", SupplierA));
            // Only accepted CreateBid calls are listed in date order. The ValidateBid calls and
            // the refused bids of 1100 do not appear.
            Assert.Equal(new[] { 1150m, 1090m, 1032m, 25m, 24m }, bids.OrderBy(b => b.Value<DateTime>("Date")).Select(b => b.Value<decimal>("TotalValue")).ToArray());
            // The global ranking shows each company's latest total, which here is the Q1 value of
            // 24 or 25, not the earlier price list totals.
            Assert.Equal(new[] { "bidsa:1:24", "bidsb:2:25" }, Ranking(bids[0]["GlobalRanking"]));
            var steel = bids.SelectMany(b => b["Items"]).First(i => i.Value<string>("ItemId") == ApiFixture.ItemId(auctionId, "PL1"));
            // PL1 ranks the lower unit price first: 90 from bidsa ahead of 94 from bidsb.
            Assert.Equal(new[] { "bidsa:1:90", "bidsb:2:94" }, Ranking(steel["ItemRanking"]));
            var days = bids.SelectMany(b => b["Items"]).First(i => i.Value<string>("ItemId") == ApiFixture.ItemId(auctionId, "Q1"));
            Assert.Equal(new[] { "bidsa:1:24", "bidsb:2:25" }, Ranking(days["ItemRanking"]));

            var lastBidId = ApiFixture.Scalar("select \"BidId\" from \"BiddingBid\" where \"AuctionId\" = '" + auctionId + "' and \"IsGlobal\" and \"Total\" = 1032");
            // With the id of the 1032 bid in place of 0, two bids are expected, matching the two
            // Q1 bids that were created after it.
            Assert.Equal(2, JArray.Parse(_api.Get("v1/Bid/GetBids/" + auctionId + "/" + lastBidId, SupplierA)).Count);
            // Five entries, one for each accepted bid listed above.
            Assert.Equal(5, JArray.Parse(_api.Get("v1/Bid/GetGraphBids/" + auctionId, Owner)).Count);
            // Each supplier reads its own bids: bidsb's 1090 and 25.
            Assert.Equal(new[] { 1090m, 25m }, JArray.Parse(_api.Get("v1/Bid/GetSupplierBids/" + auctionId + "/bidsb/0", SupplierB)).Select(b => b.Value<decimal>("TotalValue")).ToArray());
            // bidsa asking for bidsb's bids is refused.
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, _api.Send(HttpMethod.Get, "v1/Bid/GetSupplierBids/" + auctionId + "/bidsb/0", SupplierA).StatusCode);
            Assert.Equal(18, int.Parse(_api.Get("v1/Bid/GetTotalBids/" + auctionId, SupplierA)));
            var totals = JObject.Parse(_api.Get("v1/Bid/GetBidsTotalInfo/" + auctionId, SupplierB));
            // For bidsb its own last bid is 25, while the auction's last bid is bidsa's 24.
            Assert.Equal(25m, totals.Value<decimal>("MyLastBid"));
            Assert.Equal(24m, totals.Value<decimal>("LastBid"));
            var final = JArray.Parse(_api.Get("v1/Bid/GetFinalBidsTotalInfo/" + auctionId, Owner));
            Assert.Equal(90m, final.First(f => f.Value<string>("BidderId") == "bidsa" && f.Value<string>("BiddingId") == "PL1").Value<decimal>("BiddingBidValue"));
            // Without a token the request is rejected before any data is read.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, _api.Send(HttpMethod.Get, "v1/Bid/GetFinalBidsTotalInfo/" + auctionId, null).StatusCode);
        }

        [Fact]
        public void AscendingBidsRankTheHighestFirst()
        {
            var auctionId = OpenAuction("Global", "Value", type: "Ascending");
            // 10 x 110 + 4 x 55 = 1320. The next two bids give 1440 and 1560, each rising on the
            // one before.
            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L1", 1320, "PL1=110", "PL2=55").Value<bool>("IsValid"));
            Assert.True(Bid(SupplierB, "CreateBid", auctionId, "L1", 1440, "PL1=120", "PL2=60").Value<bool>("IsValid"));
            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L1", 1560, "PL1=130", "PL2=65").Value<bool>("IsValid"));

            // each listed bid's position: its own total against the current ranking
            var bids = JArray.Parse(_api.Get("v1/Bid/GetBids/" + auctionId + "/0", Owner)).OrderBy(b => b.Value<DateTime>("Date")).ToList();
            // In date order, 1320 ranks behind both 1440 and 1560, 1440 ranks behind 1560, and
            // 1560 leads, so the positions are 3, 2, 1.
            Assert.Equal(new[] { 3, 2, 1 }, bids.Select(b => b.Value<int>("CurrentRankingPosition")).ToArray());
            var steel = bids.SelectMany(b => b["Items"]).First(i => i.Value<string>("ItemId") == ApiFixture.ItemId(auctionId, "PL1"));
            // On an ascending auction the higher unit price, 130, ranks first.
            Assert.Equal(new[] { "bidsa:1:130", "bidsb:2:120" }, Ranking(steel["ItemRanking"]));
        }

        [Fact]
        public void ItemTiesRankTheEarlierBidFirstAndAMultiServiceBestBidIsItsUnitPriceSum()
        {
            // on an item auction a bid equal to the best one would rank after it
            var items = OpenAuction("Item", "Value");
            // Only PL1 is bid, so the total is 10 x 95 = 950.
            Assert.True(Bid(SupplierA, "CreateBid", items, "L1", 950, "PL1=95").Value<bool>("IsValid"));
            // An equal PL1 value from bidsb is placed second on the item, behind the earlier bid
            // from bidsa.
            Assert.Equal(2, Bid(SupplierB, "ValidateBid", items, "L1", 950, "PL1=95")["Items"][0].Value<int>("CurrentRankingPosition"));

            // the best bid of a multi-service auction is told by the sum of its items' unit prices, as on a lot
            var multi = OpenAuction("Global", "Value", type: "AscendingMultiService");
            Assert.Equal(12.73m, Bid(SupplierA, "CreateBid", multi, "L1", 1320, "PL1=110", "PL2=55").Value<decimal>("TotalSumUnitPrice"));
            // bidsb reads the last bid as the same sum that was returned to bidsa when it bid.
            Assert.Equal(12.73m, JObject.Parse(_api.Get("v1/Bid/GetBidsTotalInfo/" + multi, SupplierB)).Value<decimal>("LastBid"));
        }

        [Fact]
        public void LotBidsAreValidatedByPercentageAndRankedPerLot()
        {
            var auctionId = OpenAuction("Lot", "Percentage");

            // Percentage minimum on lot L1 after this bid: 5% of 950 is 47.50 and 2% of 200 is 4,
            // so a new total must be at most 1150 - 51.50 = 1098.50.
            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L1", 1150, "PL1=95", "PL2=50").Value<bool>("IsValid"));
            // the minimum difference by percentage of the best item bids: 5% of 95 x 10 + 2% of 50 x 4 = 51.50
            var tooClose = Bid(SupplierB, "CreateBid", auctionId, "L1", 1100, "PL1=94", "PL2=40");
            Assert.Equal("BidErrMin", tooClose.Value<string>("ErrorType"));
            Assert.Equal("51.50 EUR", tooClose.Value<string>("MinBid"));
            // 10 x 94 + 4 x 39.5 = 1098, which is within the 1098.50 limit.
            Assert.True(Bid(SupplierB, "CreateBid", auctionId, "L1", 1098, "PL1=94", "PL2=39.5").Value<bool>("IsValid"));

            // a first bid on another lot is checked against that lot's initial price (2 x 20)
            Assert.True(Bid(SupplierB, "CreateBid", auctionId, "L2", 38, "PL3=19").Value<bool>("IsValid"));
            // 2 x 20 = 40 is not below bidsb's 38 that is already on L2.
            Assert.Equal("BidErr", Bid(SupplierA, "CreateBid", auctionId, "L2", 40, "PL3=20").Value<string>("ErrorType"));
            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L2", 11, "Q2=11").Value<bool>("IsValid"));

            var bids = JArray.Parse(_api.Get("v1/Bid/GetBids/" + auctionId + "/0", Owner));
            // Each bid is listed under its lot's InternalId. The refused bids, 1100 on L1 and 40
            // on L2, are absent.
            Assert.Equal(new[] { "L1:1150", "L1:1098", "L2:38", "L2:11" }, bids.OrderBy(b => b.Value<DateTime>("Date")).Select(b => b.Value<string>("InternalId") + ":" + b.Value<decimal>("TotalValue")).ToArray());
            // Rankings are kept per lot. On L1, bidsb's 1098 leads bidsa's 1150.
            Assert.Equal(new[] { "bidsb:1:1098", "bidsa:2:1150" }, Ranking(bids.First(b => b.Value<string>("InternalId") == "L1")["GlobalRanking"]));
            // On L2, bidsa's latest total is the Q2 value of 11, which ranks ahead of bidsb's 38.
            Assert.Equal(new[] { "bidsa:1:11", "bidsb:2:38" }, Ranking(bids.First(b => b.Value<string>("InternalId") == "L2")["GlobalRanking"]));
        }

        [Fact]
        public void ABidOfPriceListAndQuantitativeItemsIsTakenWhole()
        {
            var auctionId = OpenAuction("Global", "Value");

            // the bid form sends the price list and quantitative items of the proposal together
            var first = Bid(SupplierA, "CreateBid", auctionId, "L1", 1175, "PL1=95", "PL2=50", "Q1=25");
            Assert.True(first.Value<bool>("IsValid"), first.ToString());
            var second = Bid(SupplierB, "CreateBid", auctionId, "L1", 1114, "PL1=94", "PL2=37.5", "Q1=24");
            Assert.True(second.Value<bool>("IsValid"), second.ToString());

            // one bid of both kinds: its items and global total under one bid id, read back by kind
            Assert.Equal("1114.00:3", ApiFixture.Scalar("select max(\"Total\") filter (where \"IsGlobal\")::text || ':' || count(*) from \"BiddingBid\" where \"AuctionId\" = '" + auctionId +
                "' and \"CompanyCode\" = 'bidsb' and (\"IsGlobal\" or \"BiddingQuantitativeItemId\" is not null or \"Total\" = 94) group by \"BidId\""));
            var bids = JArray.Parse(_api.Get("v1/Bid/GetBids/" + auctionId + "/0", Owner));
            // GetBids lists the two kinds as separate entries, 1150 and 25 for bidsa, then 1090
            // and 24 for bidsb, not the combined 1175 and 1114.
            Assert.Equal(new[] { 1150m, 25m, 1090m, 24m }, bids.OrderBy(b => b.Value<DateTime>("Date")).Select(b => b.Value<decimal>("TotalValue")).ToArray());
            // The supplier's last bid is the combined total of both kinds.
            Assert.Equal(1114m, JObject.Parse(_api.Get("v1/Bid/GetBidsTotalInfo/" + auctionId, SupplierB)).Value<decimal>("MyLastBid"));
            // the auction report lists the bids of both kinds
            Assert.True(_api.Send(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + auctionId + "/en", Owner).IsSuccessStatusCode);

            // a bid changing some of its items is logged item by item as a bid, not as a refusal
            var some = Bid(SupplierA, "CreateBid", auctionId, "L1", 1025, "PL1=80", "PL2~50", "Q1~25");
            Assert.True(some.Value<bool>("IsValid"), some.ToString());
            // string_agg would join several codes with commas, so the single value "NewBid" means
            // the Steel line at 80 has exactly one event, and it is a bid.
            Assert.Equal("NewBid", ApiFixture.Scalar("select string_agg(\"EventHistorySubTypeCode\", ',') from \"EventHistory\" where \"AuctionId\" = '" + auctionId + "' and \"Description\" like 'Bid|||Steel|||80%'"));
        }

        [Fact]
        public void TotalsKeepTheAuctionsDecimalPlaces()
        {
            var auctionId = OpenAuction("Global", "Value", decimals: 3);

            // 10 x 95.0555 + 4 x 50 = 1150.555: a total given with two places does not add up
            Assert.Equal("BidWarn_Sum", Bid(SupplierA, "ValidateBid", auctionId, "L1", 1150.56m, "PL1=95.0555", "PL2=50").Value<string>("ErrorMessageLocale"));
            var bid = Bid(SupplierA, "CreateBid", auctionId, "L1", 1150.555m, "PL1=95.0555", "PL2=50");
            Assert.True(bid.Value<bool>("IsValid"), bid.ToString());
            // The total is kept with the auction's three decimal places, not rounded to two.
            Assert.Equal(1150.555m, bid.Value<decimal>("TotalValue"));
            Assert.Equal(1150.555m, JObject.Parse(_api.Get("v1/Bid/GetBidsTotalInfo/" + auctionId, SupplierA)).Value<decimal>("LastBid"));
            // The stored PL1 row holds 95.056, the unit price 95.0555 rounded to three places.
            Assert.Equal(95.056m, (decimal)ApiFixture.Scalar("select \"Total\" from \"BiddingBid\" where \"AuctionId\" = '" + auctionId + "' and \"BiddingPriceListItemId\" = '" + ApiFixture.ItemId(auctionId, "PL1") + "'"));
        }

        [Fact]
        public void BidsInTheLastMinutesExtendTheAuction()
        {
            // Ending one minute from now places any bid inside the last-2-minutes window that
            // OpenAuction sets.
            var auctionId = OpenAuction("Global", "Value", endMinutes: 1);
            var endDate = JObject.Parse(_api.Get("v1/Auction/GetAuctionSimple/" + auctionId, Owner)).Value<DateTime>("EndDate");

            Assert.True(Bid(SupplierA, "CreateBid", auctionId, "L1", 1150, "PL1=95", "PL2=50").Value<bool>("IsValid"));
            var auction = JObject.Parse(_api.Get("v1/Auction/GetAuctionSimple/" + auctionId, Owner));
            // The end moves by the 3-minute ExtraTimePeriod set in OpenAuction.
            Assert.Equal(endDate.AddMinutes(3), auction.Value<DateTime>("EndDate"));
            Assert.Equal("Extra", auction.Value<string>("AuctionExecutionStateCode"));
            Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + auctionId + "' and \"EventHistorySubTypeCode\" = 'AutomaticAuctionExtended'"));

            // a bid in extra time is counted
            Assert.True(Bid(SupplierB, "CreateBid", auctionId, "L1", 1090, "PL1=94", "PL2=37.5").Value<bool>("IsValid"));
            // bidsb's bid, made after the extension, is the one bid counted in extra time.
            Assert.Equal(1, JObject.Parse(_api.Get("v1/Auction/GetAuctionSimple/" + auctionId, Owner)).Value<int>("BidsInExtraTime"));
        }
    }
}
