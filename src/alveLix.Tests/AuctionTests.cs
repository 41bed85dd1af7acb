/*
 * Exercises the auction API end to end through ApiFixture and, in three tests, through services
 * resolved directly from the API's Autofac container. Each test instance gets a fresh owner
 * company code, so the owner, its suppliers (the owner code plus s1 and s2) and their tokens do
 * not collide with rows other tests leave in the shared database. Requests go over HTTP, and their
 * effects are awaited by polling: WaitForState and EventLogged read the Auction and EventHistory
 * tables, and NextSaid scans the lines Next printed. AuctionBody creates a customer and builds the
 * auction JSON, which tests edit before Create posts it.
 */
using alveLix.Api;
using alveLix.Core.Domain.Auctions;
using alveLix.Services.Audit;
using alveLix.Services.Auctions;
using alveLix.Services.Models;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Auctions: creation, reads, state changes, the timer and what Next is told
    /// </summary>
    [Collection("api")]
    public class AuctionTests
    {
        /// <summary>
        /// Fixed reference date in January, when Europe/Paris is one hour ahead of UTC. Auctions
        /// dated from it lie in the future, so the timer leaves them Pending.
        /// </summary>
        private static readonly DateTime Jan2030 = new DateTime(2030, 1, 10, 10, 0, 0, DateTimeKind.Utc);
        private readonly ApiFixture _api;
        /// <summary>
        /// Eight hex characters of a new Guid keep the company code unique per test instance, e.g.
        /// 'own3f9a1c2e'.
        /// </summary>
        private readonly string _owner = "own" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _token;

        public AuctionTests(ApiFixture api)
        {
            _api = api;
            _token = ApiFixture.Token(_owner);
        }

        private static string Iso(DateTime date)
        {
            // Dates of unspecified kind are formatted as they stand; others are converted to UTC
            // first. The Z is literal, e.g. 10 Jan 2030 10:00 UTC gives 2030-01-10T10:00:00Z.
            // Asserts compare through Iso, so they match to the second.
            return (date.Kind == DateTimeKind.Unspecified ? date : date.ToUniversalTime()).ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// A customer and an auction body: owner and two suppliers; by lot each supplier has its own lot
        /// </summary>
        private JObject AuctionBody(string version, string pauseOptions, DateTime start, DateTime end)
        {
            // The customer is created over HTTP. The count query then waits until its row exists,
            // because a count of 0 makes Scalar retry.
            var customerId = Guid.NewGuid();
            Post("v1/Common/CreateCustomer", JsonConvert.SerializeObject(new { Id = customerId, Name = "Customer " + _owner }));
            ApiFixture.Scalar("select count(*) from \"Customer\" where \"Id\" = '" + customerId + "'");
            // A lot auction gets two lots, LOT1 and LOT2. Other versions get one entry, L1, with
            // an empty LotInternalId.
            var lots = version == "Lot" ? new[] { "LOT1", "LOT2" } : new[] { "L1" };
            // Entry i gets price list item 'i'+i of 10 boxes at 100 each (1000 in all) and
            // quantitative item 'q'+i with value 5. Supplier s2 carries the Europe/Paris time zone
            // that the time zone test relies on.
            return JObject.FromObject(new
            {
                CustomerId = customerId, Title = version + " " + Guid.NewGuid(), AuctionStateCode = "Pending", AuctionTypeCode = "Reverse",
                AuctionVersionCode = version, AuctionEvaluationTypeCode = "Price", PauseOptions = pauseOptions,
                StartDate = Iso(start), EndDate = Iso(end), StartPrice = "0", TestAuction = false, TestAuctionRealValues = false, DecimalNum = 3, TotalNum = 10,
                Bidders = new object[]
                {
                    new { InternalId = "b0", CompanyCode = _owner, CompanyName = "Owner", LanguageCode = "en", IsOwner = true },
                    new { InternalId = "b1", CompanyCode = _owner + "s1", CompanyName = "Supplier 1", LanguageCode = "en", IsOwner = false },
                    new { InternalId = "b2", CompanyCode = _owner + "s2", CompanyName = "Supplier 2", LanguageCode = "pt", IsOwner = false, TimesZoneCode = "Europe/Paris" }
                },
                BiddingList = lots.Select((lot, i) => new
                {
                    InternalId = lot, LotInternalId = version == "Lot" ? lot : "", DisplayOrder = i, ContaintItems = true,
                    BiddingPriceListItems = new[] { new { InternalId = "i" + i, ItemDescription = "Paper", ItemUnit = "box", ItemQuantity = 10, ItemInitialUnitPrice = 100, ItemInitialPrice = 1000 } },
                    BiddingQuantitativeItems = new[] { new { InternalId = "q" + i, ItemQuestionContent = "Delivery days", ItemQuestionValue = 5 } }
                }),
                EvaluationRules = new[] { new { EvaluationTypeCode = "Price", IsTotalEvaluationFormula = true, Formula = "P", Weight = 1, EvaluationItemRules = new[] { new { Key = "P", Value = "1" } } } },
                AuctionSuppliersLots = version == "Lot" ? new[] { new { SupplierId = _owner + "s1", LotId = "LOT1" }, new { SupplierId = _owner + "s2", LotId = "LOT2" } } : new object[0]
            });
        }

        private string Create(JObject body)
        {
            // CreateAuction must answer 201 Created with the new id as a JSON string;
            // deserializing it as a string removes the quotes.
            return JsonConvert.DeserializeObject<string>(Post("v1/Auction/CreateAuction", body.ToString(), HttpStatusCode.Created));
        }

        private string Post(string path, string json = "", HttpStatusCode? status = null)
        {
            var response = _api.Send(HttpMethod.Post, path, _token, json);
            var body = response.Content.ReadAsStringAsync().Result;
            // With a status given the answer must match it exactly; otherwise any success passes.
            // The body is returned either way for further asserts.
            Assert.True(status.HasValue ? response.StatusCode == status : response.IsSuccessStatusCode, path + ": " + response.StatusCode + " " + body);
            return body;
        }

        private string ExecutionState(string id, string state, DateTime? start = null, DateTime? end = null, string comments = "")
        {
            // Missing dates are sent as empty query values. Comments are not escaped, so callers
            // pass plain words.
            return Post("v1/Auction/UpdateAuctionExecutionState?auctionId=" + id + "&auctionExecutionState=" + state + "&startDateTime=" +
                (start.HasValue ? Iso(start.Value) : "") + "&endDateTime=" + (end.HasValue ? Iso(end.Value) : "") + "&comments=" + comments);
        }

        private static object Column(string id, string column)
        {
            // Identifiers are quoted because the tables use mixed-case names. A missing row makes
            // Scalar wait its full retry time and return null.
            return ApiFixture.Scalar("select \"" + column + "\" from \"Auction\" where \"Id\" = '" + id + "'");
        }

        /// <summary>
        /// Waits until the auction's state (as the subscriber persists it) is the expected one
        /// </summary>
        private static void WaitForState(string id, string state, int seconds = 10)
        {
            // Each check goes through Scalar, which returns quickly once the row exists, and the
            // loop polls every 250 ms. seconds * 4 checks therefore give about the timeout in
            // seconds, 10 by default.
            for (var i = 0; (string)Column(id, "AuctionStateCode") != state; i++)
            {
                Assert.True(i < seconds * 4, id + " never reached " + state + ", is " + Column(id, "AuctionStateCode"));
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Waits until the auction's event log (type:description;... in order) holds the text
        /// </summary>
        private static void EventLogged(string id, string text)
        {
            for (var i = 0; ; i++)
            {
                // Joins the sub type code and description of each event in RegisterDate order,
                // e.g. 'ExtendAuction:3;OpenAuction:;BackOfficeUserAction:'. A single text can
                // therefore assert several consecutive events. With no events the aggregate is
                // NULL, Scalar retries, and Convert.ToString gives "".
                var events = Convert.ToString(ApiFixture.Scalar("select string_agg(\"EventHistorySubTypeCode\" || ':' || coalesce(\"Description\", ''), ';' order by \"RegisterDate\") from \"EventHistory\" where \"AuctionId\" = '" + id + "'"));
                if (events.Contains(text))
                    return;
                // Up to 40 rechecks 250 ms apart, about 10 seconds after Scalar's own wait for a
                // first row.
                Assert.True(i < 40, "No event '" + text + "' for " + id + ": " + events);
                Thread.Sleep(250);
            }
        }

        private void NextSaid(string id, string told)
        {
            for (var i = 0; ; i++)
            {
                string output;
                // Copies the text under the same lock the process output handlers take, so a line
                // being appended is not read halfway.
                lock (_api.NextOutput) output = _api.NextOutput.ToString();
                // Only lines Next printed for this auction count, i.e. those starting 'Auction
                // {id}: '. The expected text may appear anywhere on the line. 60 checks give about
                // 15 seconds.
                if (output.Split('\n').Any(l => l.StartsWith("Auction " + id + ": ") && l.Contains(told)))
                    return;
                Assert.True(i < 60, "Next was not told '" + told + "' for " + id + ":\n" + output);
                Thread.Sleep(250);
            }
        }

        [Fact]
        public void CreatedAuctionsAreReadBack()
        {
            var global = Create(AuctionBody("Global", "TimeSet", Jan2030, Jan2030.AddHours(1)));
            var lotBody = AuctionBody("Lot", "Comment", Jan2030.AddMonths(6), Jan2030.AddMonths(6).AddHours(1));
            var lot = Create(lotBody);

            Assert.Equal("Pending", JObject.Parse(_api.Get("v1/Auction/GetAuctionSimple/" + global, _token))["AuctionStateCode"]);
            // read after the simple read cached the auction without its children
            var edited = JObject.Parse(Post("v1/Auction/EditAuction?auctionId=" + global));
            // All three bidders, the price list item and the quantitative item must come back
            // through EditAuction.
            Assert.Equal(3, edited["Bidders"].Count());
            Assert.Equal("Paper", edited["BiddingList"][0]["BiddingPriceListItems"][0]["ItemDescription"]);
            Assert.Equal("Delivery days", edited["BiddingList"][0]["BiddingQuantitativeItems"][0]["ItemQuestionContent"]);
            // The StartPrice sent as 0 is read back as 1005, so the value is computed from the
            // auction on creation.
            Assert.Equal(1005m, (decimal)edited["StartPrice"]);

            var owned = JObject.Parse(_api.Get("v1/Output/GetAuction/" + lot, _token));
            // The owner sees both lots. Supplier s2 is linked only to LOT2 through
            // AuctionSuppliersLots, so it sees only that lot.
            Assert.Equal(new[] { "LOT1", "LOT2" }, owned["BiddingList"].Select(l => (string)l["LotInternalId"]));
            Assert.Equal("P", owned["EvaluationRules"][0]["Formula"]);
            var supplier = JObject.Parse(_api.Get("v1/Output/GetAuction/" + lot, ApiFixture.Token(_owner + "s2")));
            Assert.Equal(new[] { "LOT2" }, supplier["BiddingList"].Select(l => (string)l["LotInternalId"]));

            var bidders = JArray.Parse(_api.Get("v1/Auction/GetBiddersList/" + lot, _token));
            // Bidders b0, b1 and b2 get aliases A, B and C, the sequence
            // CommonHelper.GetCompanyAlias gives for 1, 2 and 3.
            Assert.Equal(new[] { "A", "B", "C" }, bidders.OrderBy(b => (string)b["InternalId"]).Select(b => (string)b["Alias"]));
            Assert.Equal("EUR", JObject.Parse(_api.Get("v1/Auction/GetAuctionCurrency/" + global, _token))["Code"]);
            var info = JObject.Parse(_api.Get("v1/Auction/GetAuctionAditionalInfo/" + lot, _token));
            Assert.Equal(3, (int)info["DefaultDecimalNum"]);
            // TotalNum 10 minus DecimalNum 3 gives 7.
            Assert.Equal(7, (int)info["TotalNumMinusDecimal"]);

            // Sorts on column 2 ascending and searches by the lot auction's unique title, so
            // exactly one row must come back. The sEcho of 7 must come back as draw.
            var list = JObject.Parse(_api.Get("v1/Auction/GetAuctions?sEcho=7&iDisplayStart=0&iDisplayLength=10&iColumns=3&iSortingCols=1&iSortCol_0=2&sSortDir_0=asc" +
                "&bSearchable_0=false&bSearchable_1=false&bSearchable_2=true&sSearch_0=&sSearch_1=&sSearch_2=&sSearch=" + Uri.EscapeDataString((string)lotBody["Title"]), _token));
            Assert.Equal(7, (int)list["draw"]);
            Assert.Equal(lot, (string)list["data"].Single()["id"]);
            Assert.Equal("Owner", (string)list["data"].Single()["companyName"]);
            EventLogged(lot, "CreateAuction");

            // an auction created without an evaluation type is read back
            var plainBody = AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1));
            plainBody.Remove("AuctionEvaluationTypeCode");
            // A missing evaluation type reads back as a JSON null description rather than as an
            // error.
            Assert.Null(JObject.Parse(Post("v1/Auction/EditAuction?auctionId=" + Create(plainBody)))["AuctionEvaluationTypeDescription"].Value<string>());
        }

        [Fact]
        public void CreateAuctionForUnknownCustomerAnswersTheError()
        {
            var body = AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1));
            body["CustomerId"] = Guid.NewGuid();
            // The unknown CustomerId makes the API answer 500 Internal Server Error.
            Post("v1/Auction/CreateAuction", body.ToString(), HttpStatusCode.InternalServerError);
            // Scalar waits its full 20 seconds here, because the expected count of 0 is a value it
            // retries on. The failure's message must still reach the Log table.
            Assert.Equal(0L, ApiFixture.Scalar("select count(*) from \"Auction\" where \"Title\" = '" + body["Title"] + "'"));
            Assert.Equal("Customer not exists", ApiFixture.Scalar("select \"Message\" from \"Log\" where \"Message\" = 'Customer not exists' limit 1"));
        }

        [Fact]
        public void CreateAuctionValidatesTheModel()
        {
            // Builds the API's container directly and opens a scope tagged AutofacWebRequest, so
            // services registered per request resolve without a real request.
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
            {
                var service = scope.Resolve<IAuctionService>();
                // Each call builds a fresh valid body (creating a new customer) and applies one
                // change before mapping it to AuctionModel, so each assert breaks a single field.
                Func<Action<JObject>, AuctionModel> model = change =>
                {
                    var body = AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1));
                    change(body);
                    return body.ToObject<AuctionModel>();
                };

                // An empty AuctionStateCode or a null bidder LanguageCode throws
                // ArgumentNullException. An unknown version or pause option, or an empty ItemUnit
                // or Formula, throws ArgumentException with the checked message.
                Assert.Throws<ArgumentNullException>(() => service.CreateAuction(model(b => b["AuctionStateCode"] = "")));
                Assert.Equal("Auction Version is not valid", Assert.Throws<ArgumentException>(() => service.CreateAuction(model(b => b["AuctionVersionCode"] = "Nope"))).Message);
                Assert.Equal("Auction Pause Option is not valid", Assert.Throws<ArgumentException>(() => service.CreateAuction(model(b => b["PauseOptions"] = "Sometimes"))).Message);
                Assert.Throws<ArgumentNullException>(() => service.CreateAuction(model(b => b["Bidders"][1]["LanguageCode"] = null)));
                Assert.StartsWith("ItemUnit is empty", Assert.Throws<ArgumentException>(() => service.CreateAuction(model(b => b["BiddingList"][0]["BiddingPriceListItems"][0]["ItemUnit"] = ""))).Message);
                Assert.Equal("Formula is empty", Assert.Throws<ArgumentException>(() => service.CreateAuction(model(b => b["EvaluationRules"][0]["Formula"] = ""))).Message);

                // an id already taken gets a new one
                var good = model(b => { });
                // CreateAuction writes the id it used back into the model, so a second create of
                // the same model shows a different Id.
                service.CreateAuction(good);
                var first = good.Id;
                service.CreateAuction(good);
                Assert.NotEqual(first, good.Id);
            }
        }

        [Fact]
        public void StartPauseExtendAndTheTimerFinishes()
        {
            var id = Create(AuctionBody("Global", "TimeSet", Jan2030, Jan2030.AddHours(1)));

            // Starting with only an end date opens the auction and stores that end; the check
            // matches it to the second.
            var end = DateTime.UtcNow.AddMinutes(5);
            ExecutionState(id, "Start", null, end);
            WaitForState(id, "Opened");
            Assert.Equal(Iso(end), Iso((DateTime)Column(id, "EndDate")));
            NextSaid(id, "AuctionState Running, NewEndDate");

            // time-set pause: resumes at the set start, ends at the set end
            var resume = DateTime.UtcNow.AddSeconds(5);
            // Resume in 5 seconds and end 4 seconds after that, so the timer can finish the
            // auction well within the 40-second wait below.
            ExecutionState(id, "Pause", resume, resume.AddSeconds(4));
            WaitForState(id, "Paused");
            Assert.Equal("Paused", Column(id, "AuctionExecutionStateCode"));
            Assert.Equal(Iso(resume), Iso((DateTime)Column(id, "StartDate")));
            NextSaid(id, "AuctionState Waiting");
            // Next receives the resume time as MM/dd/yyyy HH:mm:ss, formatted here from the same
            // UTC value.
            NextSaid(id, "PauseAuctionUpdate " + resume.ToString("MM/dd/yyyy HH:mm:ss"));

            // Three seconds move the end from resume+4 to resume+7. The query returns a row only
            // once EndDate is past resume+5, so Scalar waits until the extension is stored.
            Post("v1/Auction/ExtendAuctionTime", JsonConvert.SerializeObject(new { auctionId = id, seconds = 3 }));
            Assert.Equal(Iso(resume.AddSeconds(7)), Iso((DateTime)ApiFixture.Scalar("select \"EndDate\" from \"Auction\" where \"Id\" = '" + id + "' and \"EndDate\" > '" + resume.AddSeconds(5).ToString("s") + "'")));

            WaitForState(id, "Terminated", 40);
            NextSaid(id, "AuctionState Finished");
            // A time-set pause logs the kind PauseTime. Fields in the description are separated by
            // '|||'.
            EventLogged(id, "PauseAuction:PauseTime|||");
            // These three events must be logged one right after another, in this order.
            EventLogged(id, "ExtendAuction:3;OpenAuction:;BackOfficeUserAction:");

            // Once terminated, a start or a reopen answers success with a string ending in
            // |||BidWarn_Auction_Not_In_Progress rather than an error status.
            Assert.EndsWith("|||BidWarn_Auction_Not_In_Progress\"", ExecutionState(id, "Start", null, DateTime.UtcNow.AddMinutes(5)));
            Assert.EndsWith("|||BidWarn_Auction_Not_In_Progress\"", Post("v1/Auction/UpdatalveLixtate?auctionId=" + id + "&auctionState=Opened&comments=&notifyNext=true"));
        }

        [Fact]
        public void TimerOpensDueAuctionAndFinishesIt()
        {
            // Started a minute ago and ending in 4 seconds: no state call is made, so the timer
            // alone must open the auction and then finish it within the 30-second wait.
            var id = Create(AuctionBody("Lot", "None", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddSeconds(4)));
            NextSaid(id, "AuctionState Running");
            WaitForState(id, "Terminated", 30);
            NextSaid(id, "AuctionState Finished");
            EventLogged(id, "OpenAuction:;BackOfficeUserAction:");
        }

        [Fact]
        public void CommentAndPlainPausesResumeAndCancel()
        {
            var comment = Create(AuctionBody("Global", "Comment", Jan2030, Jan2030.AddHours(1)));
            ExecutionState(comment, "Start", null, DateTime.UtcNow.AddMinutes(10));
            WaitForState(comment, "Opened");
            // The comment 'lunch' reaches Next as the pause reason, followed by the owner's
            // company.
            ExecutionState(comment, "Pause", DateTime.UtcNow.AddMinutes(5), DateTime.UtcNow.AddMinutes(15), "lunch");
            NextSaid(comment, "PauseAuctionUpdate");
            NextSaid(comment, "Reason lunch (company " + _owner);
            WaitForState(comment, "Paused");
            EventLogged(comment, "PauseAuction:PauseCom|||lunch|||");
            // paused again with comments and no dates
            ExecutionState(comment, "Start", null, DateTime.UtcNow.AddMinutes(10));
            WaitForState(comment, "Opened");
            // A pause with comments and no dates still reaches Next with its reason.
            ExecutionState(comment, "Pause", null, null, "coffee");
            NextSaid(comment, "Reason coffee (company " + _owner);
            EventLogged(comment, "PauseAuction:PauseCom|||coffee|||");

            var plain = Create(AuctionBody("Lot", "None", Jan2030, Jan2030.AddHours(1)));
            // a pending auction is not cancelled
            Assert.EndsWith("|||Settings_Operation\"", Post("v1/Auction/CancelForAmendmentAuction", JsonConvert.SerializeObject(new { AuctionId = plain, Comments = "x" })));
            ExecutionState(plain, "Start", null, DateTime.UtcNow.AddMinutes(10));
            WaitForState(plain, "Opened");
            ExecutionState(plain, "Pause");
            // With no dates and no comments the Next line carries empty times and an empty reason,
            // hence ' - ' and the double spaces.
            NextSaid(plain, "PauseAuctionUpdate  - , Reason  (company");
            WaitForState(plain, "Paused");
            EventLogged(plain, "PauseAuction:Pause|||9|||");
            ExecutionState(plain, "Start", null, DateTime.UtcNow.AddMinutes(10));
            WaitForState(plain, "Opened");
            // Restarting a paused auction logs ActivateAuction.
            EventLogged(plain, "ActivateAuction");

            // Cancelling an opened auction for amendment succeeds, ends in Canceled and logs the
            // comment 'amend'.
            Post("v1/Auction/CancelForAmendmentAuction", JsonConvert.SerializeObject(new { AuctionId = plain, Comments = "amend" }));
            WaitForState(plain, "Canceled");
            EventLogged(plain, "CancelAuction:Cancel|||amend|||");

            // told to Next when asked
            ExecutionState(comment, "Start", null, DateTime.UtcNow.AddMinutes(10));
            WaitForState(comment, "Opened");
            // With notifyNext=true the cancel is sent to Next, with its comment as the reason.
            Post("v1/Auction/UpdatalveLixtate?auctionId=" + comment + "&auctionState=Canceled&comments=stop&notifyNext=true");
            NextSaid(comment, "CancelAuctionUpdate, Reason stop");
            WaitForState(comment, "Canceled");

            var unknown = Guid.NewGuid().ToString();
            // An unknown auction id answers success with a JSON string joining the id and 'Wrong
            // Auction' with '|||'.
            Assert.Equal("\"" + unknown + "|||Wrong Auction\"", Post("v1/Auction/UpdatalveLixtate?auctionId=" + unknown + "&auctionState=Opened&comments=&notifyNext=false"));
        }

        [Fact]
        public void ReportsAndFinishedParticipationReachNext()
        {
            var id = Create(AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1)));
            // ReportAuctionFinished reaches Next as Command 0 and ReportAuctionData as Command 1,
            // both for the calling owner's user1.
            Post("v1/Output/ReportAuctionFinished/" + id);
            NextSaid(id, "FinishNotification, Command 0 (company " + _owner + ", user user1)");
            Post("v1/Output/ReportAuctionData/" + id);
            NextSaid(id, "FinishNotification, Command 1 (company " + _owner + ", user user1)");
            // FinishParticipation reports Command 0 for the named supplier with user System and
            // logs the comment under End.
            Post("v1/Auction/FinishParticipation?auctionId=" + id + "&companyCode=" + _owner + "s1&comments=done");
            NextSaid(id, "FinishNotification, Command 0 (company " + _owner + "s1, user System)");
            EventLogged(id, "End:done");
            var unknown = Guid.NewGuid().ToString();
            Assert.Equal("\"" + unknown + "|||Wrong Auction\"", Post("v1/Auction/FinishParticipation?auctionId=" + unknown + "&companyCode=x&comments="));
        }

        [Fact]
        public void ExtraTimeAndTimezoneRules()
        {
            var body = AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1));
            body["AuctionExecutionStateCode"] = "Opened";
            var id = Create(body);
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
            {
                var service = scope.Resolve<IAuctionService>();
                var audit = scope.Resolve<IAuditService>();

                // Zero seconds is out of range. Sixty seconds move the end from Jan2030 plus one
                // hour to Jan2030 plus 61 minutes and return that end.
                Assert.Throws<ArgumentOutOfRangeException>(() => service.ManualExtendAuctionTime(id, 0));
                Assert.Equal(Jan2030.AddMinutes(61), service.ManualExtendAuctionTime(id, 60));

                // automatic extra time only in the last minutes (default 2), by the period (default 2 minutes), counting down the bids
                var auction = service.GetAuctionById(id);
                // With one hour and 30 seconds left the end is outside the last minutes.
                // AutomaticExtraTime leaves it unchanged and only sets the state Extra.
                auction.EndDate = DateTime.UtcNow.AddHours(1).AddSeconds(30);
                service.UpdateAuctionExecutionState(auction, AuctionExecutionStateEnum.Running, null, null, "");
                var first = service.AutomaticExtraTime(auction.Id, audit);
                Assert.Equal(Iso(auction.EndDate), Iso(first.EndDate));
                Assert.Equal("Extra", first.AuctionExecutionStateCode);
                // With 30 seconds left the end is inside the window. It grows by ExtraTimePeriod
                // 1, i.e. 60 seconds, and the remaining bids drop from 3 to 2.
                auction.EndDate = DateTime.UtcNow.AddSeconds(30);
                auction.ExtraTimeMaximumBids = 3;
                auction.ExtraTimePeriod = 1;
                service.UpdateAuctionExecutionState(auction, AuctionExecutionStateEnum.Extra, null, null, "");
                var extended = service.AutomaticExtraTime(auction.Id, audit);
                Assert.Equal(Iso(auction.EndDate.AddSeconds(60)), Iso(extended.EndDate));
                Assert.Equal(2, extended.ExtraTimeMaximumBids);

                // bidder's time zone when the auction has none, with daylight saving at the reference date
                Assert.Equal(1, service.GetTimezoneDifference(auction.Id, null, Jan2030, _owner + "s2"));
                // Six months after the January date, daylight saving puts Europe/Paris two hours
                // ahead. With Europe/Lisbon given the result is 0, and an unknown company gives
                // null.
                Assert.Equal(2, service.GetTimezoneDifference(auction.Id, null, Jan2030.AddMonths(6), _owner + "s2"));
                Assert.Equal(0, service.GetTimezoneDifference(auction.Id, "Europe/Lisbon", Jan2030, _owner + "s2"));
                Assert.Null(service.GetTimezoneDifference(auction.Id, null, Jan2030, "nobody"));
                Assert.Equal(1, service.GetAuctionTimezoneDifference(id, _owner + "s2"));
            }
            // The API reports the same one-hour difference to supplier s2.
            Assert.Equal(1, (int)JObject.Parse(_api.Get("v1/Auction/GetAuctionAditionalInfo/" + id, ApiFixture.Token(_owner + "s2")))["Difference"]);

            var manual = AuctionBody("Global", "None", Jan2030, Jan2030.AddHours(1));
            manual["ExtraTimeManualAllow"] = false;
            manual["AuctionExecutionStateCode"] = "Opened";
            var refused = Create(manual);
            // With ExtraTimeManualAllow false, a manual extension throws
            // UnauthorizedAccessException.
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
                Assert.Throws<UnauthorizedAccessException>(() => scope.Resolve<IAuctionService>().ManualExtendAuctionTime(refused, 60));
        }
    }
}
