/*
 * Tests the report endpoints over HTTP against two reverse auctions that are created once and kept
 * in static fields. These endpoints produce a PDF, an admin PDF, an Excel workbook, an event-log
 * export and a PDF built from an HTML table. The constructor calls MakeAuctions under a lock.
 * MakeAuctions creates a customer, then a global and a lot auction through CreateAuction, and
 * places bids through Bid. Request builds each HTTP call, File or Status sends it, and PdfText
 * (via the external pdftotext tool) or Workbook turns the returned bytes into text or worksheet
 * rows for string and regex assertions. Tests that need other data build their own auctions under
 * a fresh suffix.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Reports (PDF, admin PDF, Excel, event log export, HTML table PDF) on a global and a lot auction with bids from two companies
    /// </summary>
    [Collection("api")]
    public class ReportTests
    {
        /// <summary>
        /// Static, so every test instance of the class sees the same auctions; the lock keeps two
        /// instances constructed at once from both finding null and creating the data twice.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Ids of the two shared auctions, the owner's company code and the two bidder company
        /// names; all carry one random suffix so that codes and titles differ between runs. A
        /// non-null _global marks the data as created.
        /// </summary>
        private static string _global, _lot, _owner, _alpha, _beta;
        private readonly ApiFixture _api;

        public ReportTests(ApiFixture api)
        {
            _api = api;
            lock (_lock)
            {
                if (_global == null)
                    MakeAuctions();
            }
        }

        private void MakeAuctions()
        {
            // The first eight hex characters of a new GUID, appended to every company code,
            // company name and title created below.
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            _owner = "rown" + suffix;
            _alpha = "Alpha " + suffix;
            _beta = "Beta " + suffix;
            // The owner creates the customer, and its Id, read from the JSON answer, becomes the
            // CustomerId of both auctions.
            var customer = JObject.Parse(Post("v1/Common/CreateCustomer", new { Name = "Report customer " + suffix }, ApiFixture.Token(_owner)));
            _global = CreateAuction("Global", (string)customer["Id"], suffix);
            _lot = CreateAuction("Lot", (string)customer["Id"], suffix);

            // Each value is a unit price for an item of quantity 2, so the global totals are 90,
            // 88 and 86: Alpha opens at 90, Beta goes to 88, and Alpha ends best at 86 against the
            // initial price of 100.
            Bid(_global, "ra" + suffix, 45, null);
            Bid(_global, "rb" + suffix, 44, null);
            Bid(_global, "ra" + suffix, 43, null);
            // On the lot auction, Lot 1 gets Alpha at 90 and Beta at 88, while Lot 2 gets only
            // Beta at 80. The lot tests derive their best bids of 88 and 80, and the global best
            // of 168, from these.
            Bid(_lot, "ra" + suffix, 45, "L1");
            Bid(_lot, "rb" + suffix, 44, "L1");
            Bid(_lot, "rb" + suffix, 40, "L2");
        }

        /// <summary>
        /// Posts a new auction as the owner and returns its id. It defaults to a reverse auction
        /// with a generated bidding list in the Europe/Lisbon time zone.
        /// </summary>
        private string CreateAuction(string version, string customerId, string suffix, string type = "ReverseAuction", object biddingList = null, string timeZone = "Europe/Lisbon")
        {
            // "Lot" gives two lists, L1 and L2, each with its own lot id, name and description;
            // any other version gives one list, L1, with empty lot fields.
            var lot = version == "Lot";
            // The start lies one minute in the past and the end one hour ahead, so the auction is
            // open for bids as soon as it is created.
            var now = DateTime.UtcNow;
            // The owner and the two companies ra and rb plus the suffix are the bidders. Each
            // generated list holds one item of quantity 2 at unit price 50, so its initial price
            // is 100 and a two-lot auction starts at 200.
            var auction = new
            {
                CustomerId = customerId,
                AuctionVersionCode = version,
                AuctionTypeCode = type,
                AuctionEvaluationTypeCode = "Price",
                AuctionStateCode = "Opened",
                RoundTypeCode = "Round",
                CurrencyCode = "EUR",
                Title = version + " report auction " + suffix,
                StartDate = now.AddMinutes(-1),
                EndDate = now.AddHours(1),
                StartPrice = "200",
                TimeZoneCode = timeZone,
                DecimalNum = 2,
                TestAuction = false,
                TestAuctionRealValues = true,
                ExtraTimeAutomaticAllow = false,
                AllowBidsBellowBestBid = true,
                Bidders = new[]
                {
                    new { CompanyCode = _owner, CompanyName = "Owner " + suffix, LanguageCode = "en", IsOwner = true },
                    new { CompanyCode = "ra" + suffix, CompanyName = _alpha, LanguageCode = "en", IsOwner = false },
                    new { CompanyCode = "rb" + suffix, CompanyName = _beta, LanguageCode = "en", IsOwner = false }
                },
                BiddingList = biddingList ?? (lot ? new[] { 1, 2 } : new[] { 1 }).Select(i => new
                {
                    InternalId = "L" + i,
                    Id = "L" + i,
                    DisplayOrder = i,
                    ContaintItems = true,
                    IsChapter = false,
                    LotInternalId = lot ? "L" + i : "",
                    LotName = lot ? "Lot " + i : "",
                    LotDescription = lot ? "Lot description " + i : "",
                    BiddingPriceListItems = new[]
                    {
                        new { InternalId = "I" + i, ItemInternalReference = "REF" + i, ItemDescription = "Item " + i, ItemUnit = "un",
                              ItemQuantity = 2, ItemInitialUnitPrice = 50, ItemInitialPrice = 100 }
                    }
                }),
                AuctionSuppliersLots = new object[0]
            };
            // The answer is a JSON string, so it is deserialized to get the bare id without
            // quotes.
            return JsonConvert.DeserializeObject<string>(Post("v1/Auction/CreateAuction", auction, ApiFixture.Token(_owner)));
        }

        // A bid of the company on the (lot's) price-list item: unit value for the item's quantity of 2
        private void Bid(string auctionId, string companyCode, decimal value, string lotId)
        {
            // The auction is read back because the bid must reference the item's Id as stored; the
            // creation request sent only InternalId for items.
            var auction = JObject.Parse(Post("v1/Auction/EditAuction?auctionId=" + auctionId, new { }, ApiFixture.Token(_owner)));
            // With no lotId the first list is taken, which is the only list on a global auction;
            // otherwise it takes the list whose LotInternalId matches. First throws if no list
            // matches.
            var list = auction["BiddingList"].First(l => lotId == null || (string)l["LotInternalId"] == lotId);
            var lotName = (string)list["LotName"];
            // TotalValue is the unit value times the item quantity of 2; for example, 45 gives 90.
            var bid = new
            {
                AuctionId = auctionId,
                LanguageCode = "en",
                Currency = "EUR",
                LotInternalId = lotId ?? "",
                LotName = lotName,
                TotalValue = value * 2,
                Items = new[] { new { ItemId = (string)list["BiddingPriceListItems"][0]["Id"], IsPriceListItem = true, IsChanged = true, BidValue = value, LotInternalId = lotId ?? "", LotName = lotName } }
            };
            var answer = JObject.Parse(Post("v1/Bid/CreateBid", bid, ApiFixture.Token(companyCode)));
            // A rejected bid fails with the whole answer as its message; during MakeAuctions this
            // fails the constructor and with it the test being built.
            Assert.True((bool)answer["IsValid"], answer.ToString());
        }

        // An item of a bidding list: one unit without initial price
        private static object Item(string id, string description)
        {
            // Zero initial prices let the reports be checked for items that have nothing to save
            // against.
            return new { InternalId = id, ItemInternalReference = "REF" + id, ItemDescription = description, ItemUnit = "un", ItemQuantity = 1, ItemInitialUnitPrice = 0, ItemInitialPrice = 0 };
        }

        // A bid of the company on items given as "InternalId=value": price list items I.., quantitative items Q..
        private void BidItems(string auctionId, string companyCode, string lotId, decimal total, params string[] items)
        {
            var bid = new
            {
                AuctionId = auctionId, LanguageCode = "en", Currency = "EUR", LotInternalId = lotId ?? "", TotalValue = total,
                Items = items.Select(i => new
                {
                    ItemId = ApiFixture.ItemId(auctionId, i.Split('=')[0]),
                    IsPriceListItem = i.StartsWith("I"), IsChanged = true, BidValue = decimal.Parse(i.Split('=')[1]), LotInternalId = lotId ?? ""
                })
            };
            var answer = JObject.Parse(Post("v1/Bid/CreateBid", bid, ApiFixture.Token(companyCode)));
            Assert.True((bool)answer["IsValid"], answer.ToString());
        }

        private string Post(string path, object body, string token)
        {
            // The body is serialized to JSON and sent through the fixture's Call, whose string
            // result is returned as is.
            return _api.Call(HttpMethod.Post, path, token, JsonConvert.SerializeObject(body));
        }

        // Sends the request and returns the attachment's bytes
        private byte[] File(HttpRequestMessage request, string fileName)
        {
            // Blocks on the send, then asserts a 200 status and an attachment with exactly the
            // expected file name before reading the body.
            var response = _api.Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal(fileName, response.Content.Headers.ContentDisposition.FileName);
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        private static HttpRequestMessage Request(HttpMethod method, string path, string token = null, object body = null, string referrer = null)
        {
            var request = new HttpRequestMessage(method, path);
            // A null token leaves the request without an Authorization header, which the
            // Unauthorized checks rely on.
            if (token != null)
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            // The tests put the market code and the grid filter for the Excel and event-log
            // exports into this header's query string.
            if (referrer != null)
                request.Headers.Referrer = new Uri(referrer);
            return request;
        }

        private HttpStatusCode Status(HttpRequestMessage request)
        {
            // Only the status code is read, for calls where no file is expected.
            return _api.Client.SendAsync(request).Result.StatusCode;
        }

        // Text of a PDF as pdftotext reads it, white space made single spaces
        private static string PdfText(byte[] pdf)
        {
            // pdftotext reads from a file path, and "-" as its output argument makes it write the
            // text to standard output.
            var file = Path.GetTempFileName();
            System.IO.File.WriteAllBytes(file, pdf);
            var process = Process.Start(new ProcessStartInfo("pdftotext", file + " -") { UseShellExecute = false, RedirectStandardOutput = true });
            // All output is read before WaitForExit; reading after would hang once the tool fills
            // the pipe and waits for a reader.
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            System.IO.File.Delete(file);
            // Collapsing runs of white space lets assertions match phrases that the PDF layout
            // split across lines.
            return Regex.Replace(text, @"\s+", " ");
        }

        // Rows of each worksheet, cells joined with " | "
        private static Dictionary<string, List<string>> Workbook(byte[] xlsx)
        {
            using (var package = new ExcelPackage(new MemoryStream(xlsx)))
            {
                // A sheet with no cells has a null Dimension and yields an empty list. Otherwise
                // each row, from 1 to the last used row, becomes the displayed text of columns 1
                // to the last used column, so empty cells leave empty fields between the
                // separators.
                return package.Workbook.Worksheets.ToDictionary(ws => ws.Name, ws => ws.Dimension == null ? new List<string>() :
                    Enumerable.Range(1, ws.Dimension.End.Row).Select(r => string.Join(" | ", Enumerable.Range(1, ws.Dimension.End.Column).Select(c => ws.Cells[r, c].Text))).ToList());
            }
        }

        /// <summary>
        /// The expected values follow from the setup bids. The initial price is 100 (2 × 50), the
        /// best bid 86, the saving 14 (14%). Alpha goes from 90 to 86 in two bids and ranks first;
        /// Beta has one bid of 88 and ranks second.
        /// </summary>
        [Fact]
        public void GlobalAuctionPdfReportHoldsBiddersBidsRankingAndTotals()
        {
            var text = PdfText(File(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + _global + "/en", ApiFixture.Token(_owner)), "PDF_" + _global + ".pdf"));
            // The same request without a token must be refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Status(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + _global + "/en")));

            Assert.Contains("Title: Global report auction", text);
            Assert.Contains("InicialPrice: 100.00 EUR;", text);
            Assert.Contains("GlobalBestBid: 86.00 EUR; Saving: 14.00 EUR; SavingPercentage: 14;", text);
            Assert.Contains("BiddersCount: 2;", text);
            Assert.Contains("Company: " + _alpha + "; LotName: ; ItemReference: REF1; StartBid: 90.00 EUR; EndBid: 86.00 EUR;", text);
            // Each [^;]* skips one semicolon-separated field, so the pattern ties TotalBids and
            // Ranking to Alpha's REF1 row without fixing the fields in between.
            Assert.Matches("Company: " + _alpha + "; LotName: ; ItemReference: REF1;[^;]*;[^;]*;[^;]*; TotalBids: 2; Ranking: 1", text);
            Assert.Matches("Company: " + _beta + "; LotName: ; ItemReference: REF1; StartBid: 88.00 EUR; EndBid: 88.00 EUR;[^;]*; TotalBids: 1; Ranking: 2", text);
            // These are the per-company total values: Beta at 88 and Alpha at 86.
            Assert.Matches("CompanyCode: " + _beta + "; TotalValue: 88", text);
            Assert.Matches("CompanyCode: " + _alpha + "; TotalValue: 86", text);
        }

        [Fact]
        public void LotAuctionPdfReportHoldsLotBidsAndLotTotals()
        {
            var text = PdfText(File(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + _lot + "/en", ApiFixture.Token(_owner)), "PDF_" + _lot + ".pdf"));

            Assert.Contains("Title: Lot report auction", text);
            Assert.Contains("Company: " + _alpha + "; CompanyUser: " + _alpha + "; BidOnItemDescription: ; Currency: EUR; LotName: Lot 1;", text);
            Assert.Contains("Company: " + _beta + "; CompanyUser: " + _beta + "; BidOnItemDescription: ; Currency: EUR; LotName: Lot 2;", text);
            // [.0]* accepts 80, 80.0 or 80.00 for Beta's Lot 2 total.
            Assert.Matches("CompanyCode: " + _beta + "; TotalValue: 80[.0]*; DateTime: [^;]*; LotName: Lot 2", text);
            // Lot 1's best bid of 88 saves 12 of 100, and Lot 2's best of 80 saves 20. The global
            // best of 168 is their sum and saves 32 of 200.
            Assert.Contains("LotName: Lot 1; Saving: 12.00 EUR; SavingPercentage: 12.00; InitialPrice: 100.00 EUR; BestBid: 88.00 EUR;", text);
            Assert.Contains("LotName: Lot 2; Saving: 20.00 EUR; SavingPercentage: 20.00; InitialPrice: 100.00 EUR; BestBid: 80.00 EUR;", text);
            Assert.Contains("GlobalBestBid: 168.00 EUR; Saving: 32.00 EUR;", text);
            // the item bids of a lot bid carry its lot and bid id
            Assert.Contains("Company: " + _alpha + "; LotName: Lot 1; ItemReference: ; StartBid: 90.00 EUR; EndBid: 90.00 EUR;", text);
        }

        [Fact]
        public void AdminPdfReportHoldsTheAdditionalInformation()
        {
            // The admin report is a POST, and the free text in its body is expected back under
            // AdditionalInfo.
            var body = new { auctionId = _global, languageCode = "en", reportAdditionalInfo = "Approved by the board" };
            var text = PdfText(File(Request(HttpMethod.Post, "v1/Report/GetAuctionAdminPDFReport", ApiFixture.Token(_owner), body), "Report_PDF_" + _global + ".pdf"));

            Assert.Contains("AdditionalInfo: Approved by the board", text);
            Assert.Contains("Company: " + _beta, text);
        }

        [Fact]
        public void ExcelReportHoldsTheBidsAndTheReferrersMarket()
        {
            // The market code is read from the referrer's query whatever its position: here it is
            // the second parameter, while in the lot request it is the first.
            var referrer = "http://127.0.0.1/auction?languageCode=en&marketCode=MarketR";
            var global = Workbook(File(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + _global + "/en", ApiFixture.Token(_owner), referrer: referrer), "XLS_" + _global + ".xlsx"));
            var lot = Workbook(File(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + _lot + "/en", ApiFixture.Token(_owner), referrer: "http://127.0.0.1/auction?marketCode=MarketL&languageCode=en"), "XLS_" + _lot + ".xlsx"));

            Assert.Contains("Settings_Market_Code | MarketR", global["Excel_Setup"]);
            Assert.Contains("Settings_Market_Code | MarketL", lot["Excel_Setup"]);
            // Without a token the export is refused even when a referrer is sent.
            Assert.Equal(HttpStatusCode.Unauthorized, Status(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + _global + "/en", referrer: referrer)));
            Assert.Contains(global["Excel_Setup"], r => r.StartsWith("Header_End_Date |") && r.EndsWith(" (UTC)"));
            var bids = global["Excel_Bid_Data_Items"];
            // Alpha's row shows the best bid of 86 and a saving of 14; Beta's row shows 88 and 12.
            Assert.Contains(bids, r => r.Contains(_alpha) && r.Contains("| 86.00 EUR | 14.00 EUR |"));
            Assert.Contains(bids, r => r.Contains(_beta) && r.Contains("| 88.00 EUR | 12.00 EUR |"));
            Assert.Contains(global["Excel_Final_Bid"], r => r.StartsWith("Item 1 |") && r.Contains("| 86.00 EUR | " + _alpha + " |"));
            // Lot 1 is expected to start exactly three rows of the lot auction's bid data sheet.
            Assert.Equal(3, lot["Excel_Bid_Data"].Count(r => r.StartsWith("Lot 1 |")));
            Assert.Contains(lot["Excel_Bid_Data"], r => r.StartsWith("Lot 2 |") && r.Contains(_beta));
            // The Lot 1 final row is expected to show 90 by Alpha with 10 saved.
            Assert.Contains(lot["Excel_Final_Bid"], r => r.StartsWith("Lot 1 |") && r.Contains("| 90.00 EUR | " + _alpha + " | 10.00 EUR |"));
        }

        [Fact]
        public void EventLogExportHoldsTheAuctionsEventLogs()
        {
            // Besides language and market, the referrer carries a rightsHolderCode and a sports
            // value of %5B%5D, the URL encoding of [].
            var referrer = "http://127.0.0.1/logs?languageCode=en&marketCode=MarketR&rightsHolderCode=R&sports=%5B%5D";
            // The last path segment, %7B%7D, is an encoded empty JSON object, so nothing is
            // filtered; only the Logs sheet is kept.
            var logs = Workbook(File(Request(HttpMethod.Get, "v1/Report/GetEventLogsToExport/" + _global + "/en/%7B%7D", ApiFixture.Token(_owner), referrer: referrer), "EventLogs_" + _global + ".xlsx"))["Logs"];

            // The header row holds the column resource keys.
            Assert.Equal("Logs_Date | Logs_Type | Logs_Event | Logs_Description | Logs_User | Logs_IP", logs[0]);
            Assert.Contains(logs, r => r.Contains("| Logs_Type_Auction | Logs_Event_CreateAuction |"));
            Assert.Contains(logs, r => r.Contains("| Logs_Event_BidAll |"));

            // filtered by the owner's company: its auction created, none of the bidders' bids
            var filter = Uri.EscapeDataString("{\"Company\":\"" + _owner + "\"}");
            // The same export with a Company filter set to the owner's code, escaped to fit in the
            // path.
            var owners = Workbook(File(Request(HttpMethod.Get, "v1/Report/GetEventLogsToExport/" + _global + "/en/" + filter, ApiFixture.Token(_owner), referrer: referrer), "EventLogs_" + _global + ".xlsx"))["Logs"];
            Assert.Contains(owners, r => r.Contains("| Logs_Event_CreateAuction |"));
            Assert.DoesNotContain(owners, r => r.Contains("| Logs_Event_BidAll |"));

            // exported from the grid with its filter in the referrer
            var grid = referrer + "&filter=" + Uri.EscapeDataString("{\"take\":10,\"page\":1,\"sort\":[],\"filters\":[]}");
            // A paging filter of take 10, page 1, with no filters, still has to keep a bid event
            // in the export.
            Assert.Contains(Workbook(File(Request(HttpMethod.Get, "v1/Report/GetEventLogsToExport/" + _global + "/en/%7B%7D", ApiFixture.Token(_owner), referrer: grid), "EventLogs_" + _global + ".xlsx"))["Logs"],
                r => r.Contains("| Logs_Event_BidAll |"));
        }

        [Fact]
        public void HtmlTableReportHoldsTheTableCells()
        {
            var html = "<table class='table'><thead><tr><th>Bidder</th><th>Best bid</th></tr></thead><tbody><tr><td>" + _alpha + "</td><td>86.00 EUR</td></tr></tbody></table>";
            var body = new { auctionId = _global, htmlStream = html };
            var text = PdfText(File(Request(HttpMethod.Post, "v1/Report/GetAuctionTableReport", ApiFixture.Token(_owner), body), "AuctionHtmlTable_" + _global + ".pdf"));

            // After pdftotext and whitespace collapsing, the header cells and then the body cells
            // appear in reading order as one phrase.
            Assert.Contains("Bidder Best bid " + _alpha + " 86.00 EUR", text);
        }

        [Fact]
        public void ReportsOfItemsWithoutInitialPriceOrBidsAndOfAMessageToTwoBidders()
        {
            // A fresh suffix and customer keep these auctions apart from the shared ones.
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            var token = ApiFixture.Token(_owner);
            var customer = (string)JObject.Parse(Post("v1/Common/CreateCustomer", new { Name = "Zero customer " + suffix }, token))["Id"];
            // ascending auctions starting from zero, with an item of each kind that got no bid
            var global = CreateAuction("Global", customer, suffix, "Ascending", new[] { new
            {
                // One list with two zero-priced price-list items and two quantitative items; I2
                // and Q2 never get a bid.
                InternalId = "Z1", Id = "Z1", DisplayOrder = 1, ContaintItems = true, IsChapter = false,
                BiddingPriceListItems = new[] { Item("I1", "Free item"), Item("I2", "Unbid item") },
                BiddingQuantitativeItems = new[] { new { InternalId = "Q1", ItemQuestionContent = "Extra hours", ItemQuestionValue = 0 }, new { InternalId = "Q2", ItemQuestionContent = "Unasked", ItemQuestionValue = 0 } }
            } });
            // Alpha bids only on I1 (10) and Q1 (5), with a total of 15.
            BidItems(global, "ra" + suffix, null, 15, "I1=10", "Q1=5");
            // The owner sends one message to both bidder companies.
            var message = new { AuctionId = global, CompanyCode = _owner, UserName = "owner", Key = "both", SendDate = DateTime.UtcNow, Content = "To both " + suffix, RecipientsCode = new[] { "ra" + suffix, "rb" + suffix } };
            Post("v1/Chat/CreateChatMessage", message, token);
            ApiFixture.Scalar("select count(*) / 2 from \"ChatHistoryRecipient\" r join \"ChatHistory\" c on c.\"Id\" = r.\"ChatHistoryId\" where c.\"AuctionId\" = '" + global + "'");
            // and a lot auction in a time zone of none of its bidders, whose list begins with a heading in no lot
            var lot = CreateAuction("Lot", customer, suffix, "Ascending", timeZone: "Asia/Tokyo", biddingList: new object[]
            {
                new { InternalId = "H", Id = "H", DisplayOrder = 0, ContaintItems = false, IsChapter = true, LotInternalId = (string)null, LotName = (string)null, LotDescription = (string)null, BiddingPriceListItems = new object[0] },
                new { InternalId = "ZL", Id = "ZL", DisplayOrder = 1, ContaintItems = true, IsChapter = false, LotInternalId = "ZL", LotName = "Zero lot", LotDescription = "Zero lot", BiddingPriceListItems = new[] { Item("I3", "Lot item") } }
            });
            // Alpha bids 10 on the only item of lot ZL.
            BidItems(lot, "ra" + suffix, "ZL", 10, "I3=10");

            var referrer = "http://127.0.0.1/auction?languageCode=en&marketCode=MarketR";
            // Both PDFs must still render with zero prices, unbid items, a chapter outside any lot
            // and the Asia/Tokyo time zone.
            foreach (var id in new[] { global, lot })
                Assert.Contains("Title: ", PdfText(File(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + id + "/en", token), "PDF_" + id + ".pdf")));
            // Item references are "REF" plus the internal id, hence REFI3.
            Assert.Contains(Workbook(File(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + lot + "/en", token, referrer: referrer), "XLS_" + lot + ".xlsx"))["Excel_Bid_Data"], r => r.Contains("| REFI3 | Lot item |"));
            var book = Workbook(File(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + global + "/en", token, referrer: referrer), "XLS_" + global + ".xlsx"));
            // The unbid item is still listed with its reference, description, unit, quantity 1 and
            // price 0.
            Assert.Contains(book["Excel_Bid_Data_Items"], r => r.StartsWith("REFI2 | Unbid item | un | 1 | 0 |"));
            // Each recipient gets its own row ending with the message text. The third '|' field of
            // that row, trimmed, must hold the recipient names, and sorting puts Alpha before
            // Beta.
            Assert.Equal(new[] { _alpha, _beta }, book["Tabs_Messages"].Where(r => r.EndsWith("To both " + suffix)).Select(r => r.Split('|')[2].Trim()).OrderBy(n => n));
        }

        [Fact]
        public void UnknownOrMalformedAuctionIdAnswersTheErrorThroughTheExceptionFilter()
        {
            // A random GUID matches no auction.
            var unknown = Guid.NewGuid().ToString();
            var referrer = "http://127.0.0.1/auction?languageCode=en&marketCode=MarketR";

            // An unknown auction id is expected to end as a 500 status, not a 404.
            Assert.Equal(HttpStatusCode.InternalServerError, Status(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + unknown + "/en", ApiFixture.Token(_owner))));
            Assert.Equal(HttpStatusCode.InternalServerError, Status(Request(HttpMethod.Get, "v1/Report/GetAuctionExcelReport/" + unknown + "/en", ApiFixture.Token(_owner), referrer: referrer)));
            var malformed = new { auctionId = "not-a-guid", htmlStream = "<p>x</p>" };
            Assert.Equal(HttpStatusCode.InternalServerError, Status(Request(HttpMethod.Post, "v1/Report/GetAuctionTableReport", ApiFixture.Token(_owner), malformed)));
            // The doubled quote escapes an apostrophe inside the SQL literal. The query expects
            // the failed GUID parse to be logged with the service method in its full message.
            Assert.NotEqual(0L, ApiFixture.Scalar("select count(*) from \"Log\" where \"Message\" like 'Couldn''t parse the guid%' and \"FullMessage\" like '%ReportService.GetAuctionTableReport%'"));
        }

        [Fact]
        public void ReportLabelsAndAuctionVersionComeFromTheLanguagesResources()
        {
            // The Portuguese resources are created before the pt report is requested, so its
            // labels use them.
            Post("v1/Localization/CreateResource", new { LanguageCode = "pt", ResourceName = "Pdf_Auction_Report", ResourceValue = "Relatorio do leilao" }, ApiFixture.Token(_owner));
            Post("v1/Localization/CreateResource", new { LanguageCode = "pt", ResourceName = "Settings_Auction_Version_Global", ResourceValue = "Versao global" }, ApiFixture.Token(_owner));

            var text = PdfText(File(Request(HttpMethod.Get, "v1/Report/GetAuctionPDFReport/" + _global + "/pt", ApiFixture.Token(_owner)), "PDF_" + _global + ".pdf"));

            Assert.Contains("AuctionReport: Relatorio do leilao;", text);
            Assert.Contains("AuctionVersion: Versao global;", text);
            // No pt value was created for this label, and the report is expected to print the bare
            // resource name.
            Assert.Contains("Bidder: Excel_Bidder;", text);
        }
    }
}
