/*
 * Drives the chat and auction hubs end to end through plain HTTP calls: Open gets a connection id
 * from signalr/connect, Invoke posts a hub method with its arguments, Poll fetches the client
 * calls queued for a connection, and Disconnect ends it. The tests rely on each poll returning
 * only the calls queued since the previous one, which is why several tests poll once to clear the
 * queue before acting. Each test creates its own auction through the API, so its rows and
 * broadcasts stay apart from other tests. Effects that can land after a call returns, such as
 * history rows and error logs, are checked by AssertCount and WaitFor, which retry for about ten
 * seconds before asserting.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// The chat and auction hubs over the SignalR stand-in's HTTP transport of the started API
    /// </summary>
    [Collection("api")]
    public class HubTests
    {
        /// <summary>
        /// Fixture shared by the "api" collection; every call here goes through it.
        /// </summary>
        private readonly ApiFixture _api;
        /// <summary>
        /// Tokens for companies hub1 and hub2. CreateAuction lists both as bidders, while the owner
        /// hub0 never connects in these tests.
        /// </summary>
        private readonly string _t1 = ApiFixture.Token("hub1", "hubuser1");
        private readonly string _t2 = ApiFixture.Token("hub2", "hubuser2");

        public HubTests(ApiFixture api)
        {
            _api = api;
        }

        [Fact]
        public void ConnectTellsCallerAndOthersAndRegistersEachUserOnce()
        {
            var auctionId = CreateAuction();
            var c1 = Open(_t1, "chat");
            var c2 = Open(_t2, "chat");

            // The first connection passes the upper-cased id. The onConnected lists below show
            // that it still joins the same auction as the lower-case id.
            Invoke(c1, "Connect", auctionId.ToUpper());
            Invoke(c2, "Connect", auctionId);

            // c1 joined first, so its onConnected list holds only hub1 and it then receives
            // onNewUserConnected for hub2. c2 joined second, so its list holds both companies.
            var first = Poll(c1);
            Assert.Equal(new[] { "hub1" }, first.First(c => (string)c["Method"] == "onConnected")["Args"][0].Select(u => (string)u["companyCode"]));
            Assert.Contains(first, c => (string)c["Method"] == "onNewUserConnected" && (string)c["Args"][0]["companyCode"] == "hub2");
            Assert.Equal(new[] { "hub1", "hub2" }, Poll(c2).First(c => (string)c["Method"] == "onConnected")["Args"][0].Select(u => (string)u["companyCode"]));

            // a second connection of a known user joins the chat without registering the user again
            Invoke(Open(_t1, "chat"), "Connect", auctionId);
            // The where clause "true" adds no filter, so this counts every User row of the
            // auction. That gives two, one per company, even though three connections joined.
            AssertCount(2, "User", auctionId, "true");
            // Every connection logs a JoinChat, giving three events, while BidderRegister stays at
            // one per user.
            AssertCount(3, "EventHistory", auctionId, "\"EventHistorySubTypeCode\" = 'JoinChat'");
            AssertCount(2, "EventHistory", auctionId, "\"EventHistorySubTypeCode\" = 'BidderRegister'");
        }

        [Fact]
        public void SendMessageToReachesBothCompaniesSavesAndLogsIt()
        {
            var auctionId = CreateAuction();
            var c1 = Open(_t1, "chat");
            var c2 = Open(_t2, "chat");
            Invoke(c1, "Connect", auctionId);
            Invoke(c2, "Connect", auctionId);
            Poll(c1);
            Poll(c2);

            // Arguments are the text, the auction id and the recipient company codes. A null Error
            // means the hub accepted the call.
            Assert.Null(Invoke(c1, "SendMessageTo", "hello hub2", auctionId, new[] { "hub2" })["Error"]);

            foreach (var calls in new[] { Poll(c1), Poll(c2) })
            {
                // The sender and the recipient each receive exactly one messageReceived call.
                var args = (JArray)calls.Single(c => (string)c["Method"] == "messageReceived")["Args"];
                // The first argument is a conversation key: the auction id, the sender and the
                // recipient joined by semicolons, for example "<id>;hub1;hub2".
                Assert.Equal(auctionId + ";hub1;hub2", (string)args[0]);
                Assert.Equal("hub1", (string)args[1]);
                Assert.Equal("hello hub2", (string)args[3]);
            }
            // The message is stored once in ChatHistory, under the sender's company.
            AssertCount(1, "ChatHistory", auctionId, "\"Content\" = 'hello hub2' and \"CompanyCode\" = 'hub1'");

            // to a company not connected yet: the sender gets the message once
            Assert.Null(Invoke(c2, "SendMessageTo", "hello owner", auctionId, new[] { "hub0" })["Error"]);
            // hub0 has no connection, so the only call goes to the sender's own connection,
            // exactly once.
            Assert.Single(Poll(c2), c => (string)c["Method"] == "messageReceived");
            // Checks the logged event of the first message. Its Description joins "MessageSent",
            // the recipient code and the text with "|||".
            AssertCount(1, "EventHistory", auctionId, "\"EventHistorySubTypeCode\" = 'SentChatMessage' and \"Description\" = 'MessageSent|||hub2|||hello hub2'");
        }

        [Fact]
        public void DisconnectTellsOthersOnlyWhenTheCompanysLastConnectionLeaves()
        {
            var auctionId = CreateAuction();
            var c1 = Open(_t1, "chat");
            var c2 = Open(_t2, "chat");
            // c2b is a second connection of hub2, so hub2 stays present until both of its
            // connections are gone.
            var c2b = Open(_t2, "chat");
            foreach (var c in new[] { c1, c2, c2b })
                Invoke(c, "Connect", auctionId);
            Poll(c1);

            Disconnect(c2b);
            // Dropping c2b leaves hub2 connected through c2, so c1 hears nothing.
            Assert.Empty(Poll(c1));
            Disconnect(c2);
            Assert.Equal("hub2", (string)Poll(c1).Single(c => (string)c["Method"] == "onUserDisconnected")["Args"][0]["companyCode"]);
            // Both departures log LeftChat, although only the second one was announced to c1.
            AssertCount(2, "EventHistory", auctionId, "\"EventHistorySubTypeCode\" = 'LeftChat'");

            // a connection that never joined an auction answers the hub's error, logged with no auction
            var logs = ErrorLogs("User does not connected previously on this hub");
            // This fresh connection never called Connect.
            Assert.Equal("User does not connected previously on this hub", (string)Disconnect(Open(_t1, "chat"))["Error"]);
            WaitFor(() => ErrorLogs("User does not connected previously on this hub") > logs);
        }

        [Fact]
        public void HubMistakesAnswerTheirErrorAndAreLoggedThroughThePipelineModule()
        {
            var c1 = Open(_t1, "chat");
            // Baselines, so the test counts only the rows it adds, whatever earlier tests logged.
            var noAuction = ErrorLogs("No auction specified");
            var invalid = ErrorLogs("Invalid auction");

            // An empty auction id is refused, and ErrorData echoes the id that was given.
            var error = Invoke(c1, "Connect", "");
            Assert.Equal("No auction specified", (string)error["Error"]);
            Assert.Equal("", (string)error["ErrorData"]["AuctionId"]);
            Assert.Equal("No auction specified", (string)Invoke(c1, "SendMessageTo", "hi", "", new[] { "hub2" })["Error"]);
            var unknown = Guid.NewGuid().ToString();
            // A well-formed id with no matching auction gives Invalid auction, and so does a
            // string that is not a Guid.
            error = Invoke(c1, "SendMessageTo", "hi", unknown, new[] { "hub2" });
            Assert.Equal("Invalid auction", (string)error["Error"]);
            Assert.Equal(unknown, (string)error["ErrorData"]["AuctionId"]);
            Assert.Equal("Invalid auction", (string)Invoke(c1, "SendMessageTo", "hi", "not-a-guid", new[] { "hub2" })["Error"]);
            // Two new rows of each message are expected: the empty Connect and the empty send,
            // then the unknown id and the malformed id.
            WaitFor(() => ErrorLogs("No auction specified") >= noAuction + 2 && ErrorLogs("Invalid auction") >= invalid + 2);

            // a company that did not join a joined auction may not send there
            var auctionId = CreateAuction();
            // Only hub2 joins this auction. c1, for hub1, never connects to it, so hub1 is refused
            // even though it is a listed bidder.
            Invoke(Open(_t2, "chat"), "Connect", auctionId);
            Assert.Equal("Authenticated user does not exist in current auction", (string)Invoke(c1, "SendMessageTo", "hi", auctionId, new[] { "hub2" })["Error"]);
        }

        [Fact]
        public void StateChangesAndBidsReachTheAuctionsConnections()
        {
            var auctionId = CreateAuction();
            // A second auction, joined only by the connection named elsewhere, shows that
            // broadcasts stay within their own auction.
            var other = CreateAuction();
            var h1 = Open(_t1, "auction");
            var h2 = Open(_t2, "auction");
            var elsewhere = Open(_t2, "auction");
            Invoke(h1, "Connect", auctionId.ToUpper());
            Invoke(h2, "Connect", auctionId);
            Invoke(elsewhere, "Connect", other);
            // The auction hub refuses an empty id with the same message as the chat hub.
            Assert.Equal("No auction specified", (string)Invoke(h1, "Connect", "")["Error"]);

            // Moves the auction to Opened. The loop below expects this to reach both connections
            // as an updateAuction whose only set flag is state.
            Send(HttpMethod.Post, "v1/Auction/UpdatalveLixtate?auctionId=" + auctionId + "&auctionState=Opened&comments=go&notifyNext=false", _t1, "");
            // Reads the id of the price-list item created with the auction, which the bid must
            // name.
            var item = ApiFixture.Scalar("select \"Id\" from \"BiddingPriceListItem\" where \"AuctionId\" = '" + auctionId + "'");
            // hub2 bids 900 in total, 90 per unit over 10 units, below the start price of 1000.
            var bid = JObject.Parse(Send(HttpMethod.Post, "v1/Bid/CreateBid", _t2, "{\"AuctionId\":\"" + auctionId +
                "\",\"LanguageCode\":\"en\",\"TotalValue\":900,\"Items\":[{\"ItemId\":\"" + item + "\",\"BidValue\":90,\"IsChanged\":true}]}"));
            Assert.True((bool)bid["IsValid"], bid.ToString());

            foreach (var connection in new[] { h1, h2 })
            {
                var updates = Poll(connection).Where(c => (string)c["Method"] == "updateAuction").Select(c => c["Args"][0]).ToList();
                // Each update carries three flags, joined here as bids,time,state. The state
                // change gives "False,False,True" and the bid gives "True,False,False".
                var flags = updates.Select(u => string.Join(",", (bool)u["bids"], (bool)u["time"], (bool)u["state"])).ToList();
                Assert.All(updates, u => Assert.Equal(auctionId, (string)u["auctionId"]));
                Assert.Contains("False,False,True", flags);
                Assert.Contains("True,False,False", flags);
            }
            // The other auction's connection received nothing.
            Assert.Empty(Poll(elsewhere));
        }

        [Fact]
        public void TimerOpeningADueAuctionReachesItsConnections()
        {
            // The auction starts in 0.1 minutes, about six seconds, so the server's timer opens it
            // while the test waits.
            var auctionId = CreateAuction(0.1);
            var connection = Open(_t1, "auction");
            Invoke(connection, "Connect", auctionId);

            var calls = new JArray();
            // Polls every 250 ms, at most 120 times (about 30 seconds), and stops once a collected
            // call has a set state flag. Merge keeps the calls from earlier polls.
            for (var i = 0; i < 120 && !calls.Any(c => (bool)c["Args"][0]["state"]); i++)
            {
                Thread.Sleep(250);
                calls.Merge(Poll(connection));
            }
            Assert.Contains(calls, c => (string)c["Method"] == "updateAuction" && (bool)c["Args"][0]["state"]);
        }

        /// <summary>
        /// Creates a customer and a pending descending auction for it. hub0 is the owner, hub1 and
        /// hub2 are bidders, and the single item is 10 units at 100. Returns the auction id read
        /// from the JSON response.
        /// </summary>
        private string CreateAuction(double startMinutes = 30)
        {
            var customerId = Guid.NewGuid();
            Send(HttpMethod.Post, "v1/Common/CreateCustomer", _t1, "{\"Id\":\"" + customerId + "\",\"Name\":\"Hub customer\"}");
            // starts later, so the timer leaves its state to the test
            var start = DateTime.UtcNow.AddMinutes(startMinutes).ToString("o");
            // The end is two hours out, later than any start the tests pass.
            var end = DateTime.UtcNow.AddHours(2).ToString("o");
            return JToken.Parse(Send(HttpMethod.Post, "v1/Auction/CreateAuction", _t1, "{\"CustomerId\":\"" + customerId +
                "\",\"AuctionVersionCode\":\"Global\",\"AuctionTypeCode\":\"Descending\",\"AuctionEvaluationTypeCode\":\"Price\",\"AuctionStateCode\":\"Pending\"," +
                "\"Title\":\"Hub auction\",\"StartDate\":\"" + start + "\",\"EndDate\":\"" + end + "\",\"StartPrice\":\"1000\",\"TestAuction\":false," +
                "\"TestAuctionRealValues\":false,\"ExtraTimeAutomaticAllow\":false,\"AuctionSuppliersLots\":[],\"AuctionBidderLots\":[]," +
                "\"Bidders\":[{\"CompanyCode\":\"hub0\",\"CompanyName\":\"Owner\",\"LanguageCode\":\"en\",\"IsOwner\":true}," +
                "{\"CompanyCode\":\"hub1\",\"CompanyName\":\"hub1 company\",\"LanguageCode\":\"en\"},{\"CompanyCode\":\"hub2\",\"CompanyName\":\"hub2 company\",\"LanguageCode\":\"en\"}]," +
                "\"BiddingList\":[{\"InternalId\":\"L1\",\"BiddingPriceListItems\":[{\"InternalId\":\"I1\",\"ItemDescription\":\"Item\",\"ItemUnit\":\"u\"," +
                "\"ItemQuantity\":10,\"ItemInitialUnitPrice\":100,\"ItemInitialPrice\":1000,\"MinBidDifference\":1}]}]}")).ToString();
        }

        private string Send(HttpMethod method, string path, string token, string json)
        {
            return _api.Call(method, path, token, json);
        }

        private string Open(string token, string hub)
        {
            // The hub name selects "chat" or "auction". The returned ConnectionId identifies the
            // connection in every later call.
            return (string)JObject.Parse(Send(HttpMethod.Get, "signalr/connect?hub=" + hub, token, null))["ConnectionId"];
        }

        private JObject Invoke(string connectionId, string method, params object[] args)
        {
            // No token is sent: the connection id alone identifies the caller. Arguments become a
            // JSON array in order, for example ["hi","<id>",["hub2"]].
            return JObject.Parse(Send(HttpMethod.Post, "signalr/invoke?connectionId=" + connectionId + "&method=" + method, null, JArray.FromObject(args).ToString()));
        }

        private JArray Poll(string connectionId)
        {
            return JArray.Parse(Send(HttpMethod.Get, "signalr/poll?connectionId=" + connectionId, null, null));
        }

        private JObject Disconnect(string connectionId)
        {
            return JObject.Parse(Send(HttpMethod.Get, "signalr/disconnect?connectionId=" + connectionId, null, null));
        }

        private static void AssertCount(long expected, string table, string auctionId, string where)
        {
            // The where argument is raw SQL appended after the auction filter, so callers pass
            // "true" when they need no extra condition.
            var sql = "select count(*) from \"" + table + "\" where \"AuctionId\" = '" + auctionId + "' and " + where;
            // Retries up to 40 times at 250 ms, about ten seconds, because rows may land after the
            // call returns. The final assert reports the last count seen.
            for (var i = 0; i < 40 && (long)ApiFixture.Scalar(sql) != expected; i++)
                Thread.Sleep(250);
            Assert.Equal(expected, (long)ApiFixture.Scalar(sql));
        }

        private static long ErrorLogs(string message)
        {
            // Adds one to the count. Callers only compare two readings, so the offset cancels out.
            return (long)ApiFixture.Scalar("select count(*) + 1 from \"Log\" where \"LogLevel\" = 'Error' and \"Message\" = '" + message + "'");
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Same retry budget as AssertCount. A condition that is still false afterwards fails
            // the test.
            for (var i = 0; i < 40 && !condition(); i++)
                Thread.Sleep(250);
            Assert.True(condition());
        }
    }
}
