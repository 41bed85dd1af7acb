/*
 * Exercises the localization endpoints of the started API. Resources are created per customer,
 * language and market, then read back through GetResourceLocaleString in three forms: by auction,
 * by language alone, and by language with a scope. They are also listed as a DataTables page and
 * round-tripped through the Excel export and upload. Each test makes its own customer and gives
 * resources names from Unique, so tests can share one database. NewAuction inserts auctions
 * through the repository rather than the API. Stored state is checked with ApiFixture.Scalar, and
 * one test deletes a Redis key so the resource must be read from the database.
 */
using alveLix.Api;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Data;
using Autofac;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace alveLix.Tests
{
    /// <summary>
    /// Localization: resources, the three dictionary forms, DataTables list, languages, markets, Excel export and upload
    /// </summary>
    [Collection("api")]
    public class LocalizationTests
    {
        /// <summary>
        /// The two market codes used throughout. LanguagesLanguageFileAndMarketsAreSeeded checks
        /// that both exist.
        /// </summary>
        private const string Gov = "FenlalioGov";
        private const string Private = "FenlalioPrivate";
        private readonly ApiFixture _api;
        /// <summary>
        /// Token of user "loc", sent on every call that needs one.
        /// </summary>
        private readonly string _token = ApiFixture.Token("loc");

        public LocalizationTests(ApiFixture api)
        {
            _api = api;
        }

        private Guid NewCustomer()
        {
            var id = Guid.NewGuid();
            // The customer is named "Loc <id>", which later appears as the Customer field of a
            // resource and the Customer column of the export.
            Assert.Equal(HttpStatusCode.Created, _api.Send(HttpMethod.Post, "v1/Common/CreateCustomer", _token, "{\"Id\":\"" + id + "\",\"Name\":\"Loc " + id + "\"}").StatusCode);
            return id;
        }

        private HttpResponseMessage Create(Guid customerId, string language, string market, string name, string value)
        {
            // The response is returned unchecked, so tests can assert on refused creates. A 201
            // body is the created resource, including its Id.
            return _api.Send(HttpMethod.Post, "v1/Localization/CreateResource", _token, new JObject { ["CustomerId"] = customerId,
                ["LanguageCode"] = language, ["ResourceMarketCode"] = market, ["ResourceName"] = name, ["ResourceValue"] = value }.ToString());
        }

        // An auction of the customer, put where GetAuction looks first (the cache)
        private static Guid NewAuction(Guid customerId)
        {
            var auction = new Auction { Id = Guid.NewGuid(), CustomerId = customerId, AuctionTypeCode = "Descending", AuctionEvaluationTypeCode = "Price" };
            // Uses the application's own container, in a scope tagged as a web request, so that
            // per-request registrations can be resolved here.
            using (var scope = WebApiApplication.BuildContainer().BeginLifetimeScope("AutofacWebRequest"))
                scope.Resolve<IRepository<Auction>>().Insert(auction);
            return auction.Id;
        }

        private JObject Dictionary(string query, string token = null)
        {
            // The token is optional: only the auction form is called with it, while the language
            // forms are read anonymously.
            return JObject.Parse(_api.Get("v1/Localization/GetResourceLocaleString?" + query, token));
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Unique(string prefix)
        {
            // A Guid in "N" form is 32 hex digits without dashes, so "Create" becomes "Create_"
            // followed by 32 digits.
            return prefix + "_" + Guid.NewGuid().ToString("N");
        }

        private ExcelPackage Export()
        {
            var response = _api.Send(HttpMethod.Get, "v1/Localization/GetResourceExcelReport", _token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The caller disposes the package.
            return new ExcelPackage(response.Content.ReadAsStreamAsync().Result);
        }

        private HttpResponseMessage Upload(byte[] workbook, string fileName)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "v1/Localization/UploadResourceExcel");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _token);
            var form = new MultipartFormDataContent();
            // With a null workbook the form is sent without a file part, which the upload answers
            // with BadRequest.
            if (workbook != null)
                form.Add(new ByteArrayContent(workbook), "file", fileName);
            request.Content = form;
            // Sent on the fixture's client directly, with the bearer header set above.
            return _api.Client.SendAsync(request).Result;
        }

        [Fact]
        public void CreateResourceIsPersistedAndItsNameIsUniqueInALanguage()
        {
            var customer = NewCustomer();
            var name = Unique("Create");
            var response = Create(customer, "en", Gov, name, "created");
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            var id = JObject.Parse(Body(response))["Id"];

            // Reads the stored value straight from the table, using the returned Id.
            Assert.Equal("created", ApiFixture.Scalar("select \"ResourceValue\" from \"ResourceLocaleString\" where \"Id\" = '" + id + "'"));
            // The same name in the same language is refused with 500 even under the other market,
            // so uniqueness covers name and language but not market.
            Assert.Equal(HttpStatusCode.InternalServerError, Create(customer, "en", Private, name, "again").StatusCode);
        }

        [Fact]
        public void UpdateResourceChangesTheValueReadById()
        {
            var customer = NewCustomer();
            var resource = JObject.Parse(Body(Create(customer, "pt", Private, Unique("Update"), "old")));
            // The whole resource object is sent back with only its value changed.
            resource["ResourceValue"] = "new";

            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Post, "v1/Localization/UpdateResource", _token, resource.ToString()).StatusCode);

            var read = JObject.Parse(_api.Get("v1/Localization/GetResourceLocaleStringById/" + resource["Id"], _token));
            Assert.Equal("new", (string)read["ResourceValue"]);
            // Customer reads as the customer's name, not its id.
            Assert.Equal("Loc " + customer, (string)read["Customer"]);
            Assert.Equal(1L, ApiFixture.Scalar("select count(*) from \"ResourceLocaleString\" where \"ResourceValue\" = 'new' and \"Id\" = '" + resource["Id"] + "'"));
            // An id that is not a Guid gives a non-success status.
            Assert.False(_api.Send(HttpMethod.Get, "v1/Localization/GetResourceLocaleStringById/not-a-guid", _token).IsSuccessStatusCode);

            // renamed to the name another customer's resource has in the language: the language's resources are still read
            var language = Unique("u").Substring(0, 8);
            var first = JObject.Parse(Body(Create(customer, language, Private, Unique("Shared"), "first")));
            var second = JObject.Parse(Body(Create(NewCustomer(), language, Private, Unique("Other"), "second")));
            second["ResourceName"] = first["ResourceName"];
            // After the rename, two resources of different customers share one name in the
            // language, and the dictionary still answers with that name as a key.
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Post, "v1/Localization/UpdateResource", _token, second.ToString()).StatusCode);
            Assert.NotNull(Dictionary("languageCode=" + language)[(string)first["ResourceName"]]);
        }

        [Fact]
        public void AuctionFormReadsTheAuctionCustomersMarketAndOverridesAMarketWithoutResources()
        {
            var customer = NewCustomer();
            string gov = Unique("Gov"), priv = Unique("Priv");
            Create(customer, "en", Gov, gov, "gov");
            Create(customer, "en", Private, priv, "priv");
            var auction = NewAuction(customer);

            // By auction, the dictionary comes from the auction's customer in the requested market
            // only: the Private value is present and the Gov value is absent.
            var dictionary = Dictionary("auctionId=" + auction + "&languageCode=en&marketCode=" + Private, _token);
            Assert.Equal("priv", (string)dictionary[priv]);
            Assert.Null(dictionary[gov]);

            // a customer with resources in FenlalioGov only gets them for any market
            var govOnly = NewCustomer();
            Create(govOnly, "en", Gov, gov + "_only", "gov only");
            dictionary = Dictionary("auctionId=" + NewAuction(govOnly) + "&languageCode=en&marketCode=" + Private, _token);
            // Assert.Single also shows that nothing from other customers appears in the auction
            // form.
            Assert.Equal("gov only", (string)Assert.Single(dictionary.Properties()).Value);

            // The auction form without a token is answered Unauthorized.
            Assert.Equal(HttpStatusCode.Unauthorized, _api.Send(HttpMethod.Get, "v1/Localization/GetResourceLocaleString?auctionId=" + auction + "&languageCode=en&marketCode=" + Gov, null).StatusCode);
        }

        [Fact]
        public void AuctionFormFallsBackToTheDefaultLanguage()
        {
            var customer = NewCustomer();
            string en = Unique("En"), pt = Unique("Pt");
            Create(customer, "en", Gov, en, "english");
            Create(customer, "pt", Private, pt, "portugues");
            var auction = NewAuction(customer);

            // pt exists only under Private, so pt with Private gives the Portuguese value. Under
            // Gov there is no pt resource, so the English one is returned.
            Assert.Equal("portugues", (string)Assert.Single(Dictionary("auctionId=" + auction + "&languageCode=pt&marketCode=" + Private, _token).Properties()).Value);
            Assert.Equal("english", (string)Assert.Single(Dictionary("auctionId=" + auction + "&languageCode=pt&marketCode=" + Gov, _token).Properties()).Value);
        }

        [Fact]
        public void AnonymousLanguageFormsAndHomeScopeKeepsOnlyHomeItems()
        {
            var customer = NewCustomer();
            var other = Unique("Other");
            // Gen_Global is a fixed name rather than a Unique one, so it may already exist from an
            // earlier run. A repeated create is then refused, but the value read is still
            // "Global".
            Create(customer, "en", Gov, "Gen_Global", "Global");
            Create(customer, "en", Private, other, "other");

            // Scope Home keeps Gen_Global and drops the other name. Scope All, and no scope at
            // all, return both.
            var home = Dictionary("languageCode=en&scope=Home");
            Assert.Equal("Global", (string)home["Gen_Global"]);
            Assert.Null(home[other]);
            Assert.Equal("other", (string)Dictionary("languageCode=en&scope=All")[other]);
            var language = Dictionary("languageCode=en");
            Assert.Equal("Global", (string)language["Gen_Global"]);
            Assert.Equal("other", (string)language[other]);

            // a resource no longer cached (evicted, Redis restarted) is read from the database
            var evicted = JObject.Parse(Body(Create(customer, "en", Private, Unique("Evicted"), "evicted")));
            ApiFixture.Scalar("select count(*) from \"ResourceLocaleString\" where \"Id\" = '" + evicted["Id"] + "'");
            // The port is the part of RedisUri after the colon, so "localhost:6379" gives 6379.
            // redis-cli then deletes this resource's key, urn:ResourceLocaleString:<id>.
            Process.Start("redis-cli", "-p " + ConfigurationManager.AppSettings["RedisUri"].Split(':')[1] + " del urn:ResourceLocaleString:" + evicted["Id"]).WaitForExit();
            Assert.Equal("evicted", (string)Dictionary("languageCode=en")[(string)evicted["ResourceName"]]);
        }

        [Fact]
        public void GetResourcesAnswersADataTablesPage()
        {
            var name = Unique("Listed");
            Create(NewCustomer(), "pt", Gov, name, "listed");
            // a resource of no customer is listed too
            Create(Guid.Empty, "pt", Gov, Unique("NoCustomer"), "none");
            // Legacy DataTables parameters. sEcho comes back as draw, the global search is the
            // unique name, and column 5 is sorted ascending. The loop gives each of the seven
            // columns searchable and sortable flags and an empty column search.
            var query = "sEcho=7&iDisplayStart=0&iDisplayLength=10&iColumns=7&sSearch=" + name + "&iSortingCols=1&iSortCol_0=5&sSortDir_0=asc";
            for (var i = 0; i < 7; i++)
                query += "&bSearchable_" + i + "=true&bSortable_" + i + "=true&sSearch_" + i + "=&bEscapeRegex_" + i + "=false";

            var page = JObject.Parse(_api.Get("v1/Localization/GetResources?" + query, _token));
            Assert.Equal(7, (int)page["draw"]);
            // The search matches only this one resource, while recordsTotal counts resources
            // without the search.
            Assert.Equal(1, (int)page["recordsFiltered"]);
            Assert.True((int)page["recordsTotal"] >= 1);
            Assert.Equal("listed", (string)Assert.Single(page["data"])["ResourceValue"]);
        }

        [Fact]
        public void LanguagesLanguageFileAndMarketsAreSeeded()
        {
            var languages = JArray.Parse(_api.Get("v1/Localization/GetLanguages", _token)).Select(l => (string)l["Code"]).ToList();
            Assert.Contains("en", languages);
            Assert.Contains("pt", languages);
            // The language file endpoint answers a JSON string holding the file name, quotes
            // included.
            Assert.Equal("\"pt.json\"", _api.Get("v1/Localization/GetLanguageFile/pt", _token));
            var markets = JArray.Parse(_api.Get("v1/Localization/GetResourceMarkets", _token)).Select(m => (string)m["Code"]).ToList();
            Assert.Contains(Gov, markets);
            Assert.Contains(Private, markets);
        }

        [Fact]
        public void ExportedWorkbookChangedAndUploadedUpdatesTheResource()
        {
            var customer = NewCustomer();
            var name = Unique("Excel");
            Create(customer, "pt", Private, name, "before");

            byte[] changed;
            using (var package = Export())
            {
                var sheet = package.Workbook.Worksheets["Resources"];
                // Columns are 1 CustomerId, 2 Customer, 3 LanguageCode, 4 ResourceMarketCode, 5
                // RegisterDate, 6 ResourceName and 7 ResourceValue, the same order as the header
                // written in the upload test.
                Assert.Equal("ResourceName", sheet.Cells[1, 6].Text);
                // Data rows start at 2, under the header. The search covers Dimension.End.Row - 1
                // rows, and the name must appear exactly once.
                var row = Enumerable.Range(2, sheet.Dimension.End.Row - 1).Single(r => sheet.Cells[r, 6].Text == name);
                Assert.Equal(new[] { "Loc " + customer, "pt", Private, "before" },
                    new[] { sheet.Cells[row, 2].Text, sheet.Cells[row, 3].Text, sheet.Cells[row, 4].Text, sheet.Cells[row, 7].Text });

                // keep only this resource's row, with a new value
                sheet.Cells[row, 7].Value = "after";
                // Deleting from the bottom up keeps the indexes of rows not yet visited valid,
                // including row itself.
                for (var r = sheet.Dimension.End.Row; r >= 2; r--)
                    if (r != row)
                        sheet.DeleteRow(r);
                changed = package.GetAsByteArray();
            }

            // The workbook is uploaded under a ".xls" name.
            Assert.Equal(HttpStatusCode.OK, Upload(changed, "resources.xls").StatusCode);
            // The uploaded row changes the value of the existing resource.
            Assert.Equal("after", (string)Dictionary("languageCode=pt")[name]);
        }

        [Fact]
        public void UploadWithoutFileIsRefusedAndOtherFilesAreSkipped()
        {
            var response = Upload(null, null);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The error body is a JSON string.
            Assert.Equal("\"No file provided.\"", Body(response));

            var customer = NewCustomer();
            var name = Unique("Skipped");
            Create(customer, "pt", Gov, name, "kept");
            byte[] workbook;
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("Resources");
                // Seven header cells, then one data row whose CustomerId is Guid.Empty and whose
                // Customer is the real customer's name.
                var cells = new object[] { "CustomerId", "Customer", "LanguageCode", "ResourceMarketCode", "RegisterDate", "ResourceName", "ResourceValue",
                    Guid.Empty, "Loc " + customer, "pt", Gov, "", name, "changed" };
                for (var i = 0; i < cells.Length; i++)
                    sheet.Cells[i / 7 + 1, i % 7 + 1].Value = cells[i];
                workbook = package.GetAsByteArray();
            }

            // A ".txt" name is answered OK but not loaded, so the value stays "kept". The same
            // bytes under ".xlsx" are loaded.
            Assert.Equal(HttpStatusCode.OK, Upload(workbook, "resources.txt").StatusCode);
            Assert.Equal("kept", (string)Dictionary("languageCode=pt")[name]);
            Assert.Equal(HttpStatusCode.OK, Upload(workbook, "resources.xlsx").StatusCode);
            Assert.Equal("changed", (string)Dictionary("languageCode=pt")[name]);

            // a row of a customer that does not exist is skipped, the rows after it are loaded
            using (var package = new ExcelPackage(new System.IO.MemoryStream(workbook)))
            {
                var sheet = package.Workbook.Worksheets["Resources"];
                // The inserted row pushes the data row down to 3. Row 2 now names a customer that
                // does not exist.
                sheet.InsertRow(2, 1);
                sheet.Cells[2, 1, 2, 7].LoadFromArrays(new[] { new object[] { Guid.Empty, "Nobody " + name, "pt", Gov, "", name, "lost" } });
                // Row 3 keeps the real customer with a new value, and that value is the one
                // expected after the upload.
                sheet.Cells[3, 7].Value = "again";
                workbook = package.GetAsByteArray();
            }
            Assert.Equal(HttpStatusCode.OK, Upload(workbook, "resources.xlsx").StatusCode);
            Assert.Equal("again", (string)Dictionary("languageCode=pt")[name]);
        }
    }
}
