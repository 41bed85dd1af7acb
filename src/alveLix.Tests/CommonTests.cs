/*
 * Checks the common endpoints (customers, colours, system health and users) and the write path
 * behind them, against the running API and its PostgreSQL database. All requests go with one token
 * for a fixed company and user. Unique tags keep each test's rows distinct, so its counts and
 * pages see only its own data. Now reads the database at once, ApiFixture.Scalar is used where a
 * subscriber's write must be waited for, and CountAbove polls for rows written after the answer.
 * Two tests resolve services from the Autofac container directly instead of going through HTTP.
 */
using alveLix.Api;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Chat;
using alveLix.Core.Domain.Localization;
using alveLix.Core.Domain.Users;
using alveLix.Services.Cache;
using alveLix.Services.Users;
using Autofac;
using Newtonsoft.Json.Linq;
using Npgsql;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Customers, colours, system health, users and the write path
    /// </summary>
    [Collection("api")]
    public class CommonTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// One token shared by every request of the class.
        /// </summary>
        private readonly string _token = ApiFixture.Token("common-c1", "common-u1");

        public CommonTests(ApiFixture api)
        {
            _api = api;
        }

        /// <summary>
        /// Ten hex characters of a new Guid, used as a suffix that LIKE '%tag' queries can match.
        /// </summary>
        private static string Unique()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        // Reads one value at once, without waiting for a subscriber
        private static object Now(string sql)
        {
            // Opens a connection of its own for each call and disposes of it once the value is
            // read.
            using (var connection = new NpgsqlConnection(ApiFixture.ConnectionString))
            {
                connection.Open();
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
            }
        }

        // Waits until the count the query gives is above the one given
        private static long CountAbove(string sql, long before)
        {
            // Starting at before makes the loop read at least once.
            var count = before;
            // Reads, then sleeps 250 ms after each read, for at most 20 reads. With before 10 and
            // reads of 10 then 11, it returns 11; on timeout it returns the last count, which is
            // not above before.
            for (var i = 0; i < 20 && count <= before; i++, Thread.Sleep(250))
                count = (long)Now(sql);
            return count;
        }

        private HttpResponseMessage Post(string path, string json)
        {
            // Sends the JSON text as given, so a test can post an empty body.
            return _api.Send(HttpMethod.Post, path, _token, json);
        }

        // The query string the DataTables plug-in sends for a page sorted on one column
        private static string DataTablesQuery(string[] columns, int start, int length, string search, int sortColumn)
        {
            // sEcho=7 is echoed back as draw, which the customer test checks. The search goes in
            // unescaped, and the tags passed are hex.
            var query = "?sEcho=7&iColumns=" + columns.Length + "&sColumns=" + string.Join(",", columns) + "&iDisplayStart=" + start +
                "&iDisplayLength=" + length + "&sSearch=" + search + "&bRegex=false&iSortingCols=1&iSortCol_0=" + sortColumn + "&sSortDir_0=asc";
            // For each column: its data property, an empty column search, and flags that make it
            // searchable and sortable.
            for (var i = 0; i < columns.Length; i++)
                query += "&mDataProp_" + i + "=" + columns[i] + "&sSearch_" + i + "=&bRegex_" + i + "=false&bSearchable_" + i + "=true&bSortable_" + i + "=true";
            return query;
        }

        [Fact]
        public void CustomersAreCreatedReadListedUpdatedAndDeleted()
        {
            var tag = Unique();
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            Assert.Equal(HttpStatusCode.Created, Post("v1/Common/CreateCustomer", "{\"Id\":\"" + ids[0] + "\",\"Name\":\"Acme " + tag + "\"}").StatusCode);
            Assert.Equal(HttpStatusCode.Created, Post("v1/Common/CreateCustomer", "{\"Id\":\"" + ids[1] + "\",\"Name\":\"Beta " + tag + "\"}").StatusCode);
            // No subscriber listens on the Common channel: the service's fallback has written both rows before answering
            Assert.Equal(2L, Now("select count(*) from \"Customer\" where \"Name\" like '%" + tag + "'"));

            // Read back by id through GetCustomer.
            Assert.Equal("Beta " + tag, (string)JObject.Parse(_api.Get("v1/Common/GetCustomer/" + ids[1], _token))["Name"]);
            Assert.Equal(2, JArray.Parse(_api.Get("v1/Common/GetAllCustomers", _token)).Count(c => ((string)c["Name"]).EndsWith(tag)));
            // Start 1, length 1, sorted on column 1 (name) ascending: the order is Acme, Beta, so
            // the single row is Beta, while recordsFiltered still counts both.
            var page = JObject.Parse(_api.Get("v1/Common/GetCustomers" + DataTablesQuery(new[] { "id", "name" }, 1, 1, tag, 1), _token));
            Assert.Equal(7, (int)page["draw"]);
            Assert.Equal(2, (int)page["recordsFiltered"]);
            Assert.Equal("Beta " + tag, (string)page["data"].Single()["name"]);

            // Update and delete are checked in the table itself with Now.
            Assert.Equal(HttpStatusCode.OK, Post("v1/Common/UpdateCustomer", "{\"Id\":\"" + ids[0] + "\",\"Name\":\"Renamed " + tag + "\"}").StatusCode);
            Assert.Equal("Renamed " + tag, Now("select \"Name\" from \"Customer\" where \"Id\" = '" + ids[0] + "'"));
            Assert.Equal(HttpStatusCode.OK, Post("v1/Common/DeleteCustomer/" + ids[0], "").StatusCode);
            Assert.Equal(1L, Now("select count(*) from \"Customer\" where \"Name\" like '%" + tag + "'"));
            // the deleted customer is not read back from the cache
            Assert.Equal("null", _api.Get("v1/Common/GetCustomer/" + ids[0], _token));
            // an unknown customer reaches the repository's null check: 400, not the cache's NullReferenceException
            var unknown = Post("v1/Common/DeleteCustomer/" + Guid.NewGuid(), "");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("entity", unknown.ReasonPhrase);
        }

        [Fact]
        public void ColorsAreCreatedReadListedUpdatedAndDeleted()
        {
            var tag = Unique();
            // Colours are keyed by their code.
            Assert.Equal(HttpStatusCode.Created, Post("v1/Common/CreateColor", "{\"Code\":\"red-" + tag + "\"}").StatusCode);
            Assert.Equal(HttpStatusCode.Created, Post("v1/Common/CreateColor", "{\"Code\":\"blue-" + tag + "\"}").StatusCode);
            Assert.Equal(2L, Now("select count(*) from \"Color\" where \"Code\" like '%" + tag + "'"));

            Assert.Equal("red-" + tag, (string)JObject.Parse(_api.Get("v1/Common/GetColor/red-" + tag, _token))["Code"]);
            // Sorted on code ascending, blue- comes before red-, so the one-row page holds blue.
            var page = JObject.Parse(_api.Get("v1/Common/GetColors" + DataTablesQuery(new[] { "code" }, 0, 1, tag, 0), _token));
            Assert.Equal(2, (int)page["recordsFiltered"]);
            Assert.Equal("blue-" + tag, (string)page["data"].Single()["code"]);
            // a page asked without sort columns
            page = JObject.Parse(_api.Get("v1/Common/GetColors" + DataTablesQuery(new[] { "code" }, 0, 10, tag, 0).Replace("iSortingCols=1", "iSortingCols=0"), _token));
            // Both colours still come back when iSortingCols=0.
            Assert.Equal(2, page["data"].Count());

            // The update sends the same code, so only its answer is checked.
            Assert.Equal(HttpStatusCode.OK, Post("v1/Common/UpdateColor", "{\"Code\":\"blue-" + tag + "\"}").StatusCode);
            Assert.Equal(HttpStatusCode.OK, Post("v1/Common/DeleteColor/red-" + tag, "").StatusCode);
            // string_agg joins the remaining codes, and only blue- is left.
            Assert.Equal("blue-" + tag, Now("select string_agg(\"Code\", ',') from \"Color\" where \"Code\" like '%" + tag + "'"));
            Assert.Equal("null", _api.Get("v1/Common/GetColor/red-" + tag, _token));
            var unknown = Post("v1/Common/DeleteColor/none-" + tag, "");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Contains("entity", unknown.ReasonPhrase);
        }

        [Fact]
        public void ColorNotCachedIsReadFromTheRepositoryAndThenCached()
        {
            var code = "grey-" + Unique();
            // Inserted straight into the table with positional values, so the API has never served
            // this colour.
            Now("insert into \"Color\" values ('" + code + "', 'sql', now(), 'sql', now())");

            // Asked for in upper case, the colour is still found and returned with its stored
            // lower-case code.
            Assert.Equal(code, (string)JObject.Parse(_api.Get("v1/Common/GetColor/" + code.ToUpper(), _token))["Code"]);
            Now("delete from \"Color\" where \"Code\" = '" + code + "'");
            // The row is gone, yet the colour is still returned, so the first read must have
            // cached it.
            Assert.Equal(code, (string)JObject.Parse(_api.Get("v1/Common/GetColor/" + code, _token))["Code"]);
        }

        [Fact]
        public void SystemHealthNamesTheConnectionOfEachSetting()
        {
            var health = JArray.Parse(_api.Get("v1/Common/GetSystemHealth", _token));

            // One module per setting, in this order.
            Assert.Equal(new[] { "SQLServer", "Redis", "WebApi", "STS" }, health.Select(h => (string)h["Module"]));
            Assert.Equal(new[] { "Host=127.0.0.1", "http://" + ConfigurationManager.AppSettings["RedisUri"], ApiFixture.BaseUrl, ConfigurationManager.AppSettings["Issuer"] },
                health.Select(h => (string)h["Connection"]));
        }

        [Fact]
        public void UserIsCreatedOnceAndListedWithItsAlias()
        {
            var auctionId = Guid.NewGuid();
            var userCode = "user-" + Unique();
            var json = "{\"AuctionId\":\"" + auctionId + "\",\"UserCode\":\"" + userCode + "\",\"CompanyCode\":\"c-" + userCode + "\",\"Name\":\"Ann\"}";

            var created = Post("v1/User/CreateUser", json);
            Assert.Equal(HttpStatusCode.Created, created.StatusCode);
            // The first user of its company in the auction gets alias "User 1", both in the answer
            // and in the row.
            Assert.Equal("User 1", (string)JObject.Parse(created.Content.ReadAsStringAsync().Result)["Alias"]);
            Assert.Equal("User 1", ApiFixture.Scalar("select \"Alias\" from \"User\" where \"UserCode\" = '" + userCode + "'"));

            // Posting the same user again answers 200 and adds no row.
            Assert.Equal(HttpStatusCode.OK, Post("v1/User/CreateUser", json).StatusCode);
            Assert.Equal(1L, Now("select count(*) from \"User\" where \"AuctionId\" = '" + auctionId + "'"));

            var last = JArray.Parse(_api.Get("v1/User/GetLastUserConnections", _token));
            // GetLastUserConnections lists the user with the same alias.
            Assert.Equal("User 1", (string)last.Single(u => (string)u["UserCode"] == userCode)["Alias"]);
        }

        [Fact]
        public void UserAliasCountsTheUsersOfTheSameCompanyInTheAuction()
        {
            var auctionId = Guid.NewGuid();
            var tag = Unique();
            Func<string, string, string> create = (userCode, companyCode) =>
            {
                // The tag is appended to both codes, so the alias count covers only this test's
                // users.
                var response = Post("v1/User/CreateUser", "{\"AuctionId\":\"" + auctionId + "\",\"UserCode\":\"" + userCode + tag + "\",\"CompanyCode\":\"" + companyCode + tag + "\"}");
                // The result is dropped; the call only holds the next creation back until this
                // user's row exists, so the next alias counts it.
                ApiFixture.Scalar("select count(*) from \"User\" where \"UserCode\" = '" + userCode + tag + "'");
                return (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["Alias"];
            };

            // a opens company c1- as User 1; b is in C1-, the same company apart from case, so it
            // becomes User 2; c in c2- starts again at User 1.
            Assert.Equal("User 1", create("a", "c1-"));
            Assert.Equal("User 2", create("b", "C1-"));
            Assert.Equal("User 1", create("c", "c2-"));
        }

        [Fact]
        public void DuplicateUserCodeOnTheAuctionIsRefused()
        {
            // The container is built outside any request; the AutofacWebRequest tag lets
            // per-request registrations resolve in this scope.
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
            {
                var userService = scope.Resolve<IUserService>();
                var auctionId = Guid.NewGuid();
                var userCode = "dup-" + Unique();
                userService.CreateUser(new User { AuctionId = auctionId, UserCode = userCode, CompanyCode = "c1" });
                // Holds the second creation back until the first user's row exists, as in the
                // alias test.
                ApiFixture.Scalar("select count(*) from \"User\" where \"UserCode\" = '" + userCode + "'");

                // The second user differs in case and company, yet it is refused as the same
                // UserCode on the same auction.
                var error = Assert.Throws<Exception>(() => userService.CreateUser(new User { AuctionId = auctionId, UserCode = userCode.ToUpper(), CompanyCode = "c2" }));
                Assert.Equal("UserCode already exists on this auction", error.Message);
            }
        }

        [Fact]
        public void MistakesAnswerThroughTheExceptionFilterAndLeaveALogRow()
        {
            const string logCount = "select count(*) from \"Log\"";
            var before = (long)Now(logCount);
            // An empty body to CreateUser is answered with 500 and adds a log row.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("v1/User/CreateUser", "").StatusCode);
            Assert.True(CountAbove(logCount, before) > before);

            const string colorLogCount = "select count(*) from \"Log\" where \"Message\" like '%Color parameter is null'";
            before = (long)Now(colorLogCount);
            var response = Post("v1/Common/CreateColor", "");
            // An empty colour is answered with 400, and the reason phrase ends with the
            // null-parameter message.
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.EndsWith("Color parameter is null", response.ReasonPhrase);
            // Exactly one log row with that message is added.
            Assert.Equal(before + 1, CountAbove(colorLogCount, before));
        }

        [Fact]
        public void EachChannelWriteIsPersistedByItsSubscriber()
        {
            var tag = Unique();
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
            {
                var cache = scope.Resolve<ICacheService>();
                // Inserted through the repository first, so the Auction channel message updates an
                // existing row; the title is changed only in memory before publishing.
                var auction = new Auction { Id = Guid.NewGuid(), Title = "before " + tag };
                scope.Resolve<IRepository<Auction>>().Insert(auction);
                auction.Title = "after " + tag;

                // Each publish must report a count above zero.
                Assert.True(cache.PublishMessage("Auction", auction) > 0);
                Assert.True(cache.PublishMessage("User", new User { Id = Guid.NewGuid(), AuctionId = auction.Id, UserCode = tag }) > 0);
                Assert.True(cache.PublishMessage("Log", new Log { Id = Guid.NewGuid(), Message = tag }) > 0);
                Assert.True(cache.PublishMessage("EventLog", new EventHistory { Id = Guid.NewGuid(), AuctionId = auction.Id, Description = tag }) > 0);
                Assert.True(cache.PublishMessage("Bid", new BiddingBid { Id = Guid.NewGuid(), AuctionId = auction.Id, UserCode = tag }) > 0);
                Assert.True(cache.PublishMessage("Resource", new ResourceLocaleString { Id = Guid.NewGuid(), LanguageCode = "en", ResourceName = tag }) > 0);
                var chat = new ChatHistory { Id = Guid.NewGuid(), AuctionId = auction.Id, Content = tag };
                // The recipient goes into the message's own collection, and its row is checked
                // through the join below.
                chat.ChatHistoryRecipients.Add(new ChatHistoryRecipient { Id = Guid.NewGuid(), ChatHistoryId = chat.Id, CompanyCode = tag });
                Assert.True(cache.PublishMessage("Chat", chat) > 0);

                // Scalar waits for the subscriber's write, so the rows can be checked right after
                // publishing; the Auction row must show the changed title.
                Assert.Equal("after " + tag, ApiFixture.Scalar("select \"Title\" from \"Auction\" where \"Id\" = '" + auction.Id + "' and \"Title\" like 'after%'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"User\" where \"UserCode\" = '" + tag + "'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"Log\" where \"Message\" = '" + tag + "'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"EventHistory\" where \"Description\" = '" + tag + "'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"BiddingBid\" where \"UserCode\" = '" + tag + "'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"ResourceLocaleString\" where \"ResourceName\" = '" + tag + "'"));
                Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"ChatHistoryRecipient\" r join \"ChatHistory\" c on c.\"Id\" = r.\"ChatHistoryId\" where c.\"Content\" = '" + tag + "'"));

                // These bare rows would break the other tests' listings of the shared database
                using (var connection = new NpgsqlConnection(ApiFixture.ConnectionString))
                {
                    connection.Open();
                    // Removes the Auction, BiddingBid and ResourceLocaleString rows this test
                    // wrote.
                    new NpgsqlCommand("delete from \"Auction\" where \"Id\" = '" + auction.Id + "'; delete from \"BiddingBid\" where \"UserCode\" = '" + tag +
                        "'; delete from \"ResourceLocaleString\" where \"ResourceName\" = '" + tag + "'", connection).ExecuteNonQuery();
                }
            }
        }
    }
}
