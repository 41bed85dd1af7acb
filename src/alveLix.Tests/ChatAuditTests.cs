/*
 * Drives the chat and audit endpoints over HTTP against the running API, then checks the answers,
 * the database rows and an exported PDF. Every company code and message text carries the Run
 * suffix, so rows left by other runs in the shared database never match these queries. ChatAuction
 * and AuditAuction each build their auction once, post its messages or audit events, and poll with
 * WaitFor until the rows appear, since they are written after the HTTP answer. Both cache the
 * auction id in a static field for every later test. Post, Get and Status send requests with a
 * token made for the acting company, and Dt and EventLogs build the DataTables queries the audit
 * listings read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Chat history (v1/Chat) and audit (v1/Audit) over HTTP on auctions of three companies made for this run
    /// </summary>
    [Collection("api")]
    public class ChatAuditTests
    {
        /// <summary>
        /// Eight hex characters of a new Guid, fixed once per process for the class; suffixing
        /// codes and texts with it keeps this run's rows apart from other runs'.
        /// </summary>
        private static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The chat companies: the owner and two suppliers.
        /// </summary>
        private static readonly string Owner = "co" + Run, Sup1 = "cs" + Run, Sup2 = "ct" + Run;
        /// <summary>
        /// Separate companies for the audit auction, so its event counts never include the chat
        /// auction's events.
        /// </summary>
        private static readonly string AOwner = "ao" + Run, ASup1 = "as" + Run, ASup2 = "at" + Run;
        /// <summary>
        /// A conversation key is the owner code and the supplier code joined by a semicolon; with
        /// Run "ab12cd34", Key1 is "coab12cd34;csab12cd34".
        /// </summary>
        private static readonly string Key1 = Owner + ";" + Sup1, Key2 = Owner + ";" + Sup2;
        /// <summary>
        /// Null until first use, then shared by every test of the class.
        /// </summary>
        private static string _chatAuction, _auditAuction;
        private readonly ApiFixture _api;

        public ChatAuditTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Serializes the body to JSON unless it is null, in which case no content is sent; the
        /// answer text comes back from ApiFixture.Call.
        /// </summary>
        private string Post(string path, string companyCode, object body)
        {
            return _api.Call(HttpMethod.Post, path, ApiFixture.Token(companyCode), body == null ? null : JsonConvert.SerializeObject(body));
        }

        /// <summary>
        /// Parses the answer as JSON, so arrays and objects can both be read with indexers.
        /// </summary>
        private JToken Get(string path, string companyCode)
        {
            return JToken.Parse(_api.Get(path, ApiFixture.Token(companyCode)));
        }

        /// <summary>
        /// Keeps only the status code, for the cases that expect a failing answer.
        /// </summary>
        private HttpStatusCode Status(HttpMethod method, string path, string companyCode, object body = null)
        {
            return _api.Send(method, path, ApiFixture.Token(companyCode), body == null ? null : JsonConvert.SerializeObject(body)).StatusCode;
        }

        /// <summary>
        /// Polls up to 40 times, 250 ms apart (about 10 seconds), and stops as soon as the count
        /// reaches the target; on timeout it returns quietly and leaves the following assertions to
        /// fail.
        /// </summary>
        private static void WaitFor(string sql, long count)
        {
            for (var i = 0; i < 40 && Convert.ToInt64(ApiFixture.Scalar(sql)) < count; i++)
                Thread.Sleep(250);
        }

        /// <summary>
        /// Creates the customer first because the auction refers to it by CustomerId; of the three
        /// bidders, only the first code (index 0) is marked as owner.
        /// </summary>
        private string CreateAuction(string owner, string sup1, string sup2)
        {
            var customerId = Guid.NewGuid();
            Post("v1/Common/CreateCustomer", owner, new { Id = customerId, Name = "Customer " + owner });
            var bidders = new[] { owner, sup1, sup2 }.Select((c, i) => new { CompanyCode = c, CompanyName = "Company " + c, LanguageCode = "en", IsOwner = i == 0 });
            // The answer is the new id as a JSON string, so its quotes are trimmed off.
            return Post("v1/Auction/CreateAuction", owner, new
            {
                CustomerId = customerId, AuctionVersionCode = "Global", AuctionTypeCode = "Descending", AuctionStateCode = "Pending",
                AuctionEvaluationTypeCode = "Price", Title = "Chat and audit " + Run, StartDate = "2030-01-01T10:00:00Z", EndDate = "2030-01-01T11:00:00Z",
                StartPrice = "100", TestAuction = false, TestAuctionRealValues = false, Bidders = bidders, BiddingList = new object[0],
                EvaluationRules = new object[0], AuctionSuppliersLots = new object[0], AuctionBidderLots = new object[0]
            }).Trim('"');
        }

        /// <summary>
        /// SendDate only fits minutes 0 to 9; minute 3 gives "2026-01-01T10:03:00Z". These minutes
        /// set the order the newest-first listings are checked against.
        /// </summary>
        private object Message(string auctionId, string from, string to, string key, int minute, string content)
        {
            return new { AuctionId = auctionId, CompanyCode = from, UserName = "user " + from, Key = key, SendDate = "2026-01-01T10:0" + minute + ":00Z", Content = content, RecipientsCode = new[] { to } };
        }

        /// <summary>Two conversations of the owner, one with each supplier, two messages each</summary>
        private string ChatAuction()
        {
            // Built once; later calls return the same auction, so every test sees exactly these
            // four messages, whatever order the tests run in.
            if (_chatAuction != null)
                return _chatAuction;
            var id = CreateAuction(Owner, Sup1, Sup2);
            // Minutes 0 to 3 make Key2's "Banana price" the newest message and Key1's "Hello one"
            // the oldest.
            Post("v1/Chat/CreateChatMessage", Owner, Message(id, Owner, Sup1, Key1, 0, "Hello one " + Run));
            Post("v1/Chat/CreateChatMessage", Sup1, Message(id, Sup1, Owner, Key1, 1, "Question on lot " + Run));
            Post("v1/Chat/CreateChatMessage", Owner, Message(id, Owner, Sup2, Key2, 2, "Hello two " + Run));
            Post("v1/Chat/CreateChatMessage", Sup2, Message(id, Sup2, Owner, Key2, 3, "Banana price " + Run));
            // Each message has one recipient, so four recipient rows mean all four messages are
            // stored.
            WaitFor("select count(*) from \"ChatHistoryRecipient\" r join \"ChatHistory\" c on c.\"Id\" = r.\"ChatHistoryId\" where c.\"AuctionId\" = '" + id + "'", 4);
            return _chatAuction = id;
        }

        /// <summary>An auction whose first supplier started and submitted bidding and whose second had a bid refused</summary>
        private string AuditAuction()
        {
            // Cached the same way as ChatAuction's auction.
            if (_auditAuction != null)
                return _auditAuction;
            var id = CreateAuction(AOwner, ASup1, ASup2);
            // Both audits are posted by the first supplier, which gives it two events of its own.
            Post("v1/Audit/SetStartBiddingAudit?auctionId=" + id, ASup1, null);
            Post("v1/Audit/SetSubmitBiddingAudit?auctionId=" + id, ASup1, null);
            // The auction is still Pending, so the empty bid is refused and the answer carries a
            // BidErr code; this refusal is the fourth event.
            Assert.Contains("BidErr", Post("v1/Bid/ValidateBid", ASup2, new { AuctionId = id, LanguageCode = "en", Items = new object[0] }));
            // The four events are the auction's creation, the start, the submit and the refused
            // bid.
            WaitFor("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + id + "'", 4);
            return _auditAuction = id;
        }

        /// <summary>
        /// Builds the legacy DataTables query: first row 0, one sort column, a global search, and
        /// for each column the sortable and searchable flags plus an empty column search. For
        /// example, Dt(6, "began BIDDING") sends iColumns=6 and sSearch=began%20BIDDING.
        /// </summary>
        private static string Dt(int columns, string search = "", int sortColumn = 0, string direction = "asc", int length = 10)
        {
            var query = "sEcho=1&iColumns=" + columns + "&iDisplayStart=0&iDisplayLength=" + length + "&iSortingCols=1&iSortCol_0=" + sortColumn +
                "&sSortDir_0=" + direction + "&sSearch=" + Uri.EscapeDataString(search);
            for (var i = 0; i < columns; i++)
                query += "&bSortable_" + i + "=true&bSearchable_" + i + "=true&sSearch_" + i + "=";
            return query;
        }

        private JToken EventLogs(string companyCode, bool isOwner, string filter, string dataTables, string languageCode = "en")
        {
            // isOwner is written by bool.ToString as True or False; the filter is JSON text and is
            // URL-escaped.
            return Get("v1/Audit/GetEventLogs?auctionId=" + AuditAuction() + "&isOwner=" + isOwner + "&languageCode=" + languageCode +
                "&advancedFilter=" + Uri.EscapeDataString(filter) + "&" + dataTables, companyCode);
        }

        /// <summary>
        /// Keeps the answer's order, so assertions on the array also check sorting.
        /// </summary>
        private static string[] Values(JToken list, string name)
        {
            return list.Select(t => (string)t[name]).ToArray();
        }

        [Fact]
        public void CreateChatMessageStoresTheMessageWithItsRecipients()
        {
            var id = ChatAuction();
            // The content is unique to this run, so exactly one recipient row matches.
            Assert.Equal(Sup1, ApiFixture.Scalar("select r.\"CompanyCode\" from \"ChatHistoryRecipient\" r join \"ChatHistory\" c on c.\"Id\" = r.\"ChatHistoryId\" where c.\"Content\" = 'Hello one " + Run + "'"));
            // Each stored message also logs a CreateChatMessage event, one per message and four in
            // all.
            Assert.Equal(4L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + id + "' and \"EventHistorySubTypeCode\" = 'CreateChatMessage'"));
            // A message on an auction id that does not exist is answered with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Status(HttpMethod.Post, "v1/Chat/CreateChatMessage", Owner, Message(Guid.NewGuid().ToString(), Owner, Sup1, Key1, 4, "lost")));
        }

        [Fact]
        public void GetCompanyMessagesPagesTheCompanysMessagesNewestFirstWithTheirRecipients()
        {
            var id = ChatAuction();
            // The owner's listing holds only the two messages it sent, newest first; the replies
            // it received are absent.
            var all = Get("v1/Chat/GetCompanyMessages?auctionId=" + id + "&pageIndex=0&pageSize=10", Owner);
            Assert.Equal(new[] { "Hello two " + Run, "Hello one " + Run }, Values(all, "Content"));
            Assert.Equal(Sup2, (string)all[0]["ChatHistoryRecipients"][0]["CompanyCode"]);
            // Page 1 of size 1 skips the newest message and yields the older one.
            Assert.Equal(new[] { "Hello one " + Run }, Values(Get("v1/Chat/GetCompanyMessages?auctionId=" + id + "&pageIndex=1&pageSize=1", Owner), "Content"));
            // A negative page index is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, Status(HttpMethod.Get, "v1/Chat/GetCompanyMessages?auctionId=" + id + "&pageIndex=-1&pageSize=1", Owner));
        }

        [Fact]
        public void GetCompanyMessagesGroupByKeyShowsAConversationOnlyToItsCompanies()
        {
            ChatAuction();
            // Sup1 sees both messages of its conversation, sent and received, newest first; Sup2
            // is no party to Key1 and gets an empty list.
            Assert.Equal(new[] { "Question on lot " + Run, "Hello one " + Run }, Values(Get("v1/Chat/GetCompanyMessagesGroupByKey?key=" + Key1 + "&pageIndex=0&pageSize=10", Sup1), "Content"));
            Assert.Empty(Get("v1/Chat/GetCompanyMessagesGroupByKey?key=" + Key1 + "&pageIndex=0&pageSize=10", Sup2));
        }

        [Fact]
        public void GetCompanyMessagesKeysCountsMessagesReceivedAfterTheSenderReadThemBack()
        {
            var id = ChatAuction();
            // The answer is discarded; only the owner's read itself comes before the key listings.
            Get("v1/Chat/GetCompanyMessages?auctionId=" + id + "&pageIndex=0&pageSize=10", Owner);
            // One key per message, newest first; Sup1 takes part in two messages, and both belong
            // to Key1.
            Assert.Equal(new[] { Key1, Key1 }, Get("v1/Chat/GetCompanyMessagesKeys?auctionId=" + id + "&pageIndex=0&pageSize=10", Sup1).ToObject<string[]>());
            // The owner's page of 3 keeps the messages of minutes 3, 2 and 1 (Key2, Key2, Key1)
            // and drops the minute-0 message.
            Assert.Equal(new[] { Key2, Key2, Key1 }, Get("v1/Chat/GetCompanyMessagesKeys?auctionId=" + id + "&pageIndex=0&pageSize=3", Owner).ToObject<string[]>());
        }

        [Fact]
        public void SearchCompanyMessagesFindsAMessageByItsText()
        {
            // The search text is escaped because it contains spaces.
            var found = Get("v1/Chat/SearchCompanyMessages?auctionId=" + ChatAuction() + "&search=" + Uri.EscapeDataString("Banana price " + Run), Owner);
            Assert.Equal(new[] { Key2 }, Values(found, "Key"));
            // The found message went from Sup2 to the owner, so its only recipient is the owner.
            Assert.Equal(new[] { Owner }, found[0]["RecipientsCode"].ToObject<string[]>());
            // a bidder finds only the conversations it takes part in
            Assert.Empty(Get("v1/Chat/SearchCompanyMessages?auctionId=" + ChatAuction() + "&search=" + Uri.EscapeDataString("Banana price " + Run), Sup1));
            // Even with search=ALL, Sup1's results hold no message of the owner's conversation
            // with Sup2.
            Assert.DoesNotContain(Key2, Values(Get("v1/Chat/SearchCompanyMessages?auctionId=" + ChatAuction() + "&search=ALL", Sup1), "Key"));
        }

        [Fact]
        public void GetCompanyLastMessagesAndKeysGivesTheLastMessageOfEachConversation()
        {
            var last = Get("v1/Chat/GetCompanyLastMessagesAndKeys?auctionId=" + ChatAuction() + "&pageIndex=0&pageSize=10", Owner);
            // Conversations are ordered by their newest message, so Key2's at minute 3 comes
            // before Key1's at minute 1.
            Assert.Equal(new[] { Key2, Key1 }, Values(last, "Key"));
            Assert.Equal(new[] { "Banana price " + Run, "Question on lot " + Run }, Values(last, "Content"));
            // pages of conversations, not of messages
            Assert.Equal(new[] { Key1 }, Values(Get("v1/Chat/GetCompanyLastMessagesAndKeys?auctionId=" + ChatAuction() + "&pageIndex=1&pageSize=1", Owner), "Key"));
            // Only two conversations exist, so page 1 of size 3 starts past the end and is empty.
            Assert.Empty(Get("v1/Chat/GetCompanyLastMessagesAndKeys?auctionId=" + ChatAuction() + "&pageIndex=1&pageSize=3", Owner));
        }

        [Fact]
        public void GetAllMessagesListsEveryMessageOfTheCompanysConversations()
        {
            var id = ChatAuction();
            // The owner takes part in both conversations, so all four messages come back.
            Assert.Equal(4, Get("v1/Chat/GetAllMessages?auctionId=" + id + "&pageIndex=0&pageSize=10", Owner).Count());
            // Sup1 gets only its own conversation, newest first.
            Assert.Equal(new[] { "Question on lot " + Run, "Hello one " + Run }, Values(Get("v1/Chat/GetAllMessages?auctionId=" + id + "&pageIndex=0&pageSize=10", Sup1), "Content"));
            // pages of conversations: the second holds the other conversation's messages
            Assert.Equal(new[] { Key1, Key1 }, Values(Get("v1/Chat/GetAllMessages?auctionId=" + id + "&pageIndex=1&pageSize=1", Owner), "Key"));
        }

        [Fact]
        public async Task ExportConversationAnswersAPdfOfTheConversation()
        {
            var id = ChatAuction();
            Func<string, string, string, Task<string>> export = async (key, auctionId, companyCode) =>
            {
                // Fetches the PDF with the given company's token, writes it to a temp file and
                // turns it into text with the pdftotext tool, which must be on the PATH; the "-"
                // argument sends the text to standard output.
                var response = _api.Send(HttpMethod.Get, "v1/Chat/ExportConversation?key=" + key + "&auctionId=" + auctionId + "&languageCode=en", ApiFixture.Token(companyCode));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                var file = Path.GetTempFileName();
                File.WriteAllBytes(file, await response.Content.ReadAsByteArrayAsync());
                var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", file + " -") { UseShellExecute = false, RedirectStandardOutput = true });
                // Standard output is read to the end before waiting for the process, so a full
                // pipe cannot stall it.
                var pdf = pdftotext.StandardOutput.ReadToEnd();
                pdftotext.WaitForExit();
                File.Delete(file);
                return pdf;
            };
            // Sup1 is a party to Key1, so its export holds both messages of that conversation.
            var text = await export(Key1, id, Sup1);
            Assert.Contains("Hello one " + Run, text);
            Assert.Contains("Question on lot " + Run, text);
            // A company that takes no part in the auction gets 500 instead of a file.
            Assert.Equal(HttpStatusCode.InternalServerError, Status(HttpMethod.Get, "v1/Chat/ExportConversation?key=" + Key1 + "&auctionId=" + id + "&languageCode=en", "nobody" + Run));

            // a message's text is exported as it was written, markup signs included
            var markup = CreateAuction("mo" + Run, "ms" + Run, "mt" + Run);
            // The key follows Key1's owner;supplier pattern for the new companies, and this is the
            // only message of that conversation.
            Post("v1/Chat/CreateChatMessage", "ms" + Run, Message(markup, "ms" + Run, "mo" + Run, "mo" + Run + ";ms" + Run, 0, "Price <b>low</b> " + Run));
            WaitFor("select count(*) from \"ChatHistory\" where \"AuctionId\" = '" + markup + "'", 1);
            // The owner exports the conversation, and the text must still show the tags literally.
            Assert.Contains("Price <b>low</b> " + Run, await export("mo" + Run + ";ms" + Run, markup, "mo" + Run));
        }

        [Fact]
        public void StartAndSubmitBiddingAuditsAreRecorded()
        {
            var id = AuditAuction();
            // Exactly two of the auction's events are the first supplier's start and submit.
            Assert.Equal(2L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"AuctionId\" = '" + id + "' and \"CreatedBy\" = '" + ASup1 +
                "' and \"EventHistorySubTypeCode\" in ('StartBidding', 'SubmitBidding')"));
            // The auction id "x" is answered with 406 Not Acceptable.
            Assert.Equal(HttpStatusCode.NotAcceptable, Status(HttpMethod.Post, "v1/Audit/SetStartBiddingAudit?auctionId=x", ASup1));
        }

        [Fact]
        public void GetEventLogsShowsTheOwnerEveryEventAndASupplierItsOwn()
        {
            // Dt(6) asks for six columns and the first 10 rows, sorted on column 0 ascending.
            var owner = EventLogs(AOwner, true, "{}", Dt(6));
            Assert.Equal(4, (int)owner["recordsTotal"]);
            // The sub-type codes come back as resource names, in the order the events happened.
            Assert.Equal(new[] { "Logs_Event_CreateAuction", "Logs_Event_StartBidding", "Logs_Event_SubmitBidding", "Logs_Event_BidRefused" }, Values(owner["data"], "eventHistorySubTypeCode"));
            // As a supplier (isOwner false), ASup1 sees only its own two events.
            Assert.Equal(new[] { ASup1, ASup1 }, Values(EventLogs(ASup1, false, "{}", Dt(6))["data"], "userCode"));
        }

        [Fact]
        public void GetEventLogsWithAnAdvancedFilterKeepsTheMatchingEvents()
        {
            // All three conditions apply together: CreateAuction is the owner's event and fails
            // the company condition, and SubmitBidding is not in the sub-event list, so only
            // StartBidding is kept.
            var filtered = EventLogs(AOwner, true, "{\"Events\":[\"Auction\"],\"SubEvents\":[\"StartBidding\",\"CreateAuction\"],\"Company\":\"" + ASup1 + "\"}", Dt(6));
            Assert.Equal(new[] { "Logs_Event_StartBidding" }, Values(filtered["data"], "eventHistorySubTypeCode"));
            // A start date far after all the events filters everything out.
            Assert.Equal(0, (int)EventLogs(AOwner, true, "{\"StartDate\":\"2100-01-01\"}", Dt(6))["recordsFiltered"]);
            // Filter text that is broken JSON ("{bad") is answered with 500.
            var malformed = _api.Send(HttpMethod.Get, "v1/Audit/GetEventLogs?auctionId=" + AuditAuction() + "&isOwner=true&languageCode=en&advancedFilter=%7Bbad&" + Dt(6), ApiFixture.Token(AOwner));
            Assert.Equal(HttpStatusCode.InternalServerError, malformed.StatusCode);
        }

        [Fact]
        public void GetEventLogsTranslatesAndSearchesLogDescriptions()
        {
            // A language of its own, so only the resources created below exist for it and every
            // description comes from them.
            var language = "l" + Run;
            var customerId = Guid.NewGuid();
            Post("v1/Common/CreateCustomer", AOwner, new { Id = customerId, Name = "Translations " + Run });
            // Type and event names each get a plain "name text" value.
            foreach (var name in new[] { "Logs_Type_Auction", "Logs_Type_Bid", "Logs_Event_CreateAuction", "Logs_Event_StartBidding", "Logs_Event_SubmitBidding", "Logs_Event_BidRefused", "Log_Message_SubmitBidding" })
                Post("v1/Localization/CreateResource", AOwner, new { CustomerId = customerId, LanguageCode = language, ResourceName = name, ResourceValue = name + " text" });
            // This translation carries Run, so the search below can only match this run's event.
            Post("v1/Localization/CreateResource", AOwner, new { CustomerId = customerId, LanguageCode = language, ResourceName = "Log_Message_StartBidding", ResourceValue = "Began bidding " + Run });
            // the description of each logged event: a refused bid's reads its error
            Post("v1/Localization/CreateResource", AOwner, new { CustomerId = customerId, LanguageCode = language, ResourceName = "Log_Message_NewAuction", ResourceValue = "Created" });
            // {0} receives the translation of the refusal's error code, which is created on the
            // next line.
            Post("v1/Localization/CreateResource", AOwner, new { CustomerId = customerId, LanguageCode = language, ResourceName = "Log_Message_BidError", ResourceValue = "Refused: {0}" });
            Post("v1/Localization/CreateResource", AOwner, new { CustomerId = customerId, LanguageCode = language, ResourceName = "BidWarn_Auction_Not_In_Progress", ResourceValue = "not in progress" });
            // The search runs on the translated descriptions and ignores case, so "began BIDDING"
            // finds "Began bidding" followed by the run suffix.
            var found = EventLogs(AOwner, true, "{}", Dt(6, "began BIDDING"), language);
            Assert.Equal(new[] { "Began bidding " + Run }, Values(found["data"], "description"));
            // "Refused: {0}" with BidWarn_Auction_Not_In_Progress translated as "not in progress"
            // gives "Refused: not in progress".
            Assert.Equal(new[] { "Refused: not in progress" }, Values(EventLogs(AOwner, true, "{}", Dt(6, "refused"), language)["data"], "description"));
        }

        [Fact]
        public void GetEventLogsOfAllAuctionsSearchesAndPages()
        {
            AuditAuction();
            // Without an auctionId, the logs of all auctions are listed: 7 columns, global search
            // on ASup1, sort column 1 descending, one row per page.
            var page = Get("v1/Audit/GetEventLogs?" + Dt(7, ASup1, 1, "desc", 1), AOwner);
            // Both of ASup1's events match the search, though only one of them fits on the page.
            Assert.Equal(2, (int)page["recordsFiltered"]);
            Assert.Equal("Logs_Event_SubmitBidding", (string)page["data"].Single()["eventHistorySubTypeCode"]);
        }

        private string ProvokeError()
        {
            // A fresh 33-character name that appears in the logged error and nowhere else.
            var name = "e" + Guid.NewGuid().ToString("N");
            // The filter is the truncated JSON {"name":, so parsing fails, the answer is 500 and
            // the logged message includes the name.
            Assert.Equal(HttpStatusCode.InternalServerError, _api.Send(HttpMethod.Get, "v1/Audit/GetEventLogs?auctionId=" + AuditAuction() +
                "&isOwner=true&languageCode=en&advancedFilter=" + Uri.EscapeDataString("{\"" + name + "\":") + "&" + Dt(6), ApiFixture.Token(AOwner)).StatusCode);
            // Waits until the error's log row has been written.
            WaitFor("select count(*) from \"Log\" where \"Message\" like '%" + name + "%'", 1);
            return name;
        }

        [Fact]
        public void GetLogsSearchesAndSortsTheLogs()
        {
            var name = ProvokeError();
            // The unique name narrows the log listing down to the one error.
            var logs = Get("v1/Audit/GetLogs?" + Dt(7, name), AOwner);
            Assert.Equal(1, (int)logs["recordsFiltered"]);
            Assert.Equal("Error", (string)logs["data"][0]["logLevel"]);
        }

        [Fact]
        public void GetErrorLogsByDateFindsAnErrorOfThatTime()
        {
            var name = ProvokeError();
            var now = DateTime.UtcNow;
            // The "s" format gives sortable times without a zone, such as 2030-01-01T10:00:00.
            Func<DateTime, DateTime, JToken> byDate = (from, to) => Get("v1/Audit/GetErrorLogsByDate?startdate=" + from.ToString("s") + "&endDate=" + to.ToString("s"), AOwner);
            // A ten-minute window around now holds the error just provoked.
            Assert.Contains(byDate(now.AddMinutes(-5), now.AddMinutes(5)), l => ((string)l["Message"]).Contains(name));
            // A window that ended a day ago does not hold it.
            Assert.DoesNotContain(byDate(now.AddDays(-2), now.AddDays(-1)), l => ((string)l["Message"]).Contains(name));
        }

        [Fact]
        public void GetAcknowledgeMessageWarningBidsListsTheRefusedBidWarnings()
        {
            // Only ASup2's refused bid is listed.
            var warnings = Get("v1/Audit/GetAcknowledgeMessageWarningBids?auctionId=" + AuditAuction(), AOwner);
            Assert.Equal(new[] { ASup2 }, Values(warnings, "CreatedBy"));
            // The description starts with the BidErr code that ValidateBid answered with, followed
            // by "|||".
            Assert.StartsWith("BidErr|||", (string)warnings[0]["Description"]);
            // The auction id "nope" is answered with 406.
            Assert.Equal(HttpStatusCode.NotAcceptable, Status(HttpMethod.Get, "v1/Audit/GetAcknowledgeMessageWarningBids?auctionId=nope", AOwner));
        }
    }
}
