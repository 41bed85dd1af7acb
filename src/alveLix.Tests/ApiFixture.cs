/*
 * Prepares one shared environment for the API tests. It empties the PostgreSQL public schema and
 * every Redis database, then starts two helper processes under mono: the Next service on the port
 * of the first configured WCF client endpoint, and the IIS host serving src/alveLix.Api at the
 * WebApi address. It then polls GetAllCustomers until the API answers. The output of both
 * processes is collected in NextOutput, which tests search for lines Next printed. Send, Call and
 * Get wrap HttpClient with an optional bearer token, and Scalar polls the database until
 * asynchronous writers have stored a value; ApiCollection lets xUnit build the fixture once and
 * dispose it, killing the processes.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Starts the API as the README's start command does (Next stand-in, IIS stand-in on the API folder) once for all tests
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// Base address of the API; both the HttpClient and the IIS host are given it.
        /// </summary>
        public static readonly string BaseUrl = ConfigurationManager.AppSettings["WebApi"];
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString;
        /// <summary>
        /// Repository root, found once by walking up from the test binaries to the folder holding
        /// alveLix.slnx; Start resolves each executable and the working directory against it.
        /// </summary>
        private static readonly string Root = FindRoot();
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Collects the output of every started process, not only Next. Handlers append on
        /// thread-pool threads under a lock on this builder, so readers must take the same lock.
        /// </summary>
        public readonly StringBuilder NextOutput = new StringBuilder();
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(2) };

        public ApiFixture()
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                // Dropping the public schema with CASCADE removes every table in it, so each run
                // starts from an empty database.
                new NpgsqlCommand("DROP SCHEMA public CASCADE; CREATE SCHEMA public", connection).ExecuteNonQuery();
            }
            // The port is the part of RedisUri after ':', e.g. 'localhost:6379' gives '-p 6379'.
            // WaitForExit makes sure the flush is finished before the API starts.
            Process.Start("redis-cli", "-p " + ConfigurationManager.AppSettings["RedisUri"].Split(':')[1] + " flushall").WaitForExit();
            var next = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            // Next listens on the port of the first client endpoint in system.serviceModel, which
            // is where the API's WCF client connects.
            Start("stubs/NextService/bin/Debug/net48/NextService.exe", next.Endpoints[0].Address.Port.ToString());
            Start("stubs/IisHost/bin/IisHost.exe", "src/alveLix.Api " + BaseUrl);
            // Polls once a second. The exception filter lets the failure through from attempt 120
            // on, so the constructor throws after about two minutes if the API never answers. Any
            // HTTP answer, even an error status, ends the wait, because only a failed connection
            // throws here.
            for (var i = 0; ; i++)
            {
                try
                {
                    Client.GetAsync("v1/Common/GetAllCustomers").Result.Dispose();
                    break;
                }
                catch (Exception) when (i < 120)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private void Start(string exe, string arguments)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", Path.Combine(Root, exe) + " " + arguments)
                {
                    WorkingDirectory = Root,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            process.OutputDataReceived += (s, e) => { lock (NextOutput) NextOutput.AppendLine(e.Data); };
            process.Start();
            // Must come after Start; without it the redirected output raises no events.
            process.BeginOutputReadLine();
            _processes.Add(process);
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Trims the trailing '/' before taking the parent, so '/a/b/' moves up to '/a'. If no
            // ancestor holds alveLix.slnx, dir eventually becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "alveLix.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Makes a sign-in token for the sign-in stand-in
        /// </summary>
        public static string Token(string companyCode, string userCode = "user1")
        {
            // The token is only the base64 of a JSON object, e.g. companyCode 'own1' gives
            // CompanyName 'own1 company'. Values are inserted without escaping, so codes must not
            // contain quotes.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"UserCode\":\"" + userCode + "\",\"CompanyCode\":\"" + companyCode +
                "\",\"UserName\":\"" + userCode + " name\",\"CompanyName\":\"" + companyCode + " company\"}"));
        }

        /// <summary>
        /// Calls the API, signed in as the token's user when one is given
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string token, string json = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks until the response arrives and does not check its status; Call and the tests'
            // own Post do that.
            return Client.SendAsync(request).Result;
        }

        public string Get(string path, string token)
        {
            return Call(HttpMethod.Get, path, token);
        }

        /// <summary>
        /// Calls the API and asserts that it answered a success; gives the answer's body
        /// </summary>
        public string Call(HttpMethod method, string path, string token, string json = null)
        {
            var response = Send(method, path, token, json);
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode + " " + body);
            return body;
        }

        /// <summary>
        /// Id of an auction's price list or quantitative item given by its internal id
        /// </summary>
        public static string ItemId(string auctionId, string internalId)
        {
            // union all finds the id whether the internal id belongs to a price list item or a
            // quantitative item. When neither table has it, Scalar returns null after its retries
            // and ToString throws.
            return ApiFixture.Scalar("select \"Id\"::text from \"BiddingPriceListItem\" where \"AuctionId\" = '" + auctionId + "' and \"InternalId\" = '" + internalId +
                "' union all select \"Id\"::text from \"BiddingQuantitativeItem\" where \"AuctionId\" = '" + auctionId + "' and \"InternalId\" = '" + internalId + "'").ToString();
        }

        /// <summary>
        /// Reads one value from the database, waiting for the subscribers to write it
        /// </summary>
        public static object Scalar(string sql)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                for (var i = 0; ; i++)
                {
                    var value = new NpgsqlCommand(sql, connection).ExecuteScalar();
                    // Retries every 250 ms while the result is null, DBNull or a bigint zero such
                    // as count(*) = 0, for at most 81 reads (about 20 seconds). On the last read
                    // it returns whatever it got. An int zero is not equal to 0L and ends the wait
                    // at once.
                    if (i == 80 || (value != null && !(value is DBNull) && !Equals(value, 0L)))
                        return value;
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Kills every process the fixture started; nothing waits for them to exit.
        /// </summary>
        public void Dispose()
        {
            foreach (var process in _processes)
                process.Kill();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("api")] share one ApiFixture and, being in one xUnit
    /// collection, do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
