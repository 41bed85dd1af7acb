/*
 * Serves localized text and its reference data (languages, resource markets and per-customer
 * resource strings) by reading the cache service first and falling back to the repositories,
 * writing what the database returns back into the cache. Resource strings are written to the cache
 * and announced with a published "Resource" message, and the repository is written directly only
 * when that publish returns zero. Reads of string sets compare how many entries the cache holds
 * against how many the database holds, and reload from the database when the cache holds fewer.
 * The same entries feed a DataTables JSON listing and an Excel export, and an Excel import maps
 * each row onto CreateResource or UpdateResource. GetResource returns the key itself when no value
 * exists, and the log-description translations and the recipient company text are built on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using alveLix.Core.Domain.Common;
using alveLix.Core.Domain.Localization;
using alveLix.Core.Data;
using alveLix.Services.Models;
using alveLix.Services.Auctions;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using alveLix.Services.Common;
using alveLix.Services.Cache;
using alveLix.Services.Helpers;
using Newtonsoft.Json.Linq;
using alveLix.Core.Helpers;
using System.Data;
using System.Transactions;

namespace alveLix.Services.Localization
{
    public class LocalizationService : ILocalizationService
    {
        #region Fields
        private readonly IRepository<Language> _languageRepository;
        private readonly IRepository<ResourceMarket> _resourceMarketRepository;
        private readonly IRepository<ResourceLocaleString> _resourceLocaleStringRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IAuctionService _auctionService;
        private readonly ICommonService _commonService;
        private readonly ICacheService _cacheService;

        /// <summary>
        /// Resource names that make up the Home scope. GetResourcesLocaleString(languageCode,
        /// scope) filters both the cache and the database by membership in this array, so adding a
        /// name here makes it part of the Home set.
        /// </summary>
        private readonly string[] homeResourceItems = {
                                                "Graph_Reset_Zoom", "Graph_Reset_Zoom", "Graph_Reset_Zoom_Title",
                                                "Graph_Other_Bidders", "Modal_Warning_Title", "Modal_Warning_Expired_Session",
                                                "Gen_Global", "Header_Test_Title", "Header_Test_Description", "Header_Test_Auction", "Settings_No_Auction_Selected"
                                             };

        /// <summary>
        /// Scope names accepted by GetResourcesLocaleString(languageCode, scope). The value is
        /// compared as a lowercased name string. Only Home is tested for, so All, null, empty or
        /// any unknown text all lead to the full language set.
        /// </summary>
        public enum LocalizationScope
        {
            Home,
            All
        }
        #endregion
        public LocalizationService(IRepository<Language> languageRepository,
            IRepository<ResourceMarket> resourceMarketRepository,
            IRepository<ResourceLocaleString> resourceLocaleStringRepository,
            IRepository<Customer> customerRepository,
            IAuctionService auctionService,
            ICommonService commonService,
            ICacheService cacheService)
        {
            _languageRepository = languageRepository;
            _resourceMarketRepository = resourceMarketRepository;
            _resourceLocaleStringRepository = resourceLocaleStringRepository;
            _customerRepository = customerRepository;
            _auctionService = auctionService;
            _commonService = commonService;
            _cacheService = cacheService;
        }

        #region ILanguageService Members

        /// <summary>
        /// Returns the language whose code matches, or null when none exists. Throws for a null or
        /// empty code before the cache or the database is touched.
        /// </summary>
        public virtual Language GetLanguage(string code)
        {
            //validation
            if (string.IsNullOrEmpty(code))
                throw new ArgumentNullException("LanguageCode parameter could not be null");

            // The cache is looked up with the code exactly as passed. The database query below
            // compares both sides lowercased, so "EN" can miss the cache but still find the "en"
            // row.
            Language language = _cacheService.Get<Language>(code);

            if (language == null)
            {
                // Runs only on a cache miss. A found language is put into the cache, so later
                // calls with the same code avoid the database. A missing language is not cached,
                // so every lookup of an unknown code goes to the database.
                language = _languageRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());

                //insert the found item in cache
                if (language != null)
                    _cacheService.Set(language);
            }

            return language;
        }

        /// <summary>
        /// Returns every language. The database is read only when the cache holds no languages at
        /// all, so a cache that holds any languages is returned as it is.
        /// </summary>
        public virtual List<Language> GetLanguages()
        {
            List<Language> languages = new List<Language>();
            List<Language> cachedLanguagesList = _cacheService.GetAll<Language>().ToList();

            // An empty cache triggers the database read. An empty table leaves the cache untouched
            // and returns an empty list.
            if (cachedLanguagesList.Count() == 0)
            {
                cachedLanguagesList = _languageRepository.TableNoTracking.ToList();

                if (cachedLanguagesList.Count() > 0)
                    _cacheService.SetAll(cachedLanguagesList);
            }
            return cachedLanguagesList.ToList();
        }

        #endregion

        #region ResourceMarket

        /// <summary>
        /// Same cache-then-database lookup as GetLanguage, applied to resource markets. The code is
        /// exact for the cache and case-insensitive for the database. Returns null when no market
        /// matches.
        /// </summary>
        public virtual ResourceMarket GetResourceMarket(string code)
        {
            //validation
            if (string.IsNullOrEmpty(code))
                throw new ArgumentNullException("ResourceMarketCode parameter could not be null");

            ResourceMarket res = _cacheService.Get<ResourceMarket>(code);

            if (res == null)
            {
                res = _resourceMarketRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());

                //insert the found item in cache
                if (res != null)
                    _cacheService.Set(res);
            }

            return res;
        }

        /// <summary>
        /// Returns every resource market. The database is queried, and the result cached, only when
        /// the cache holds no markets.
        /// </summary>
        public virtual List<ResourceMarket> GetResourceMarkets()
        {
            List<ResourceMarket> resourceMarkets = new List<ResourceMarket>();
            List<ResourceMarket> rMarkets = _cacheService.GetAll<ResourceMarket>().ToList();

            // Only a completely empty cache leads to the repository. Nothing is cached when the
            // table is also empty.
            if (rMarkets.Count() == 0)
            {
                rMarkets = _resourceMarketRepository.TableNoTracking.ToList();

                if (rMarkets.Count() > 0)
                    _cacheService.SetAll(rMarkets);
            }
            return rMarkets.ToList();
        }
        #endregion

        #region ResourceLocaleString

        /// <summary>
        /// Adds a new resource string. It assigns a fresh Guid Id, normalizes the market, stamps
        /// the audit fields, refuses a duplicate name, then writes the entry to the cache. A null
        /// resource throws ArgumentNullException.
        /// </summary>
        public virtual void CreateResource(ResourceLocaleString resource)
        {
            //validation
            if (resource == null)
                throw new ArgumentNullException("Resource parameter is null");
            //Configuramos los datos de la entidad
            resource.Id = Guid.NewGuid();

            // An empty market code is stored as null. The lookups in UploadResourceExcel also
            // compare a blank market as null, so both sides agree on what "no market" means.
            if (string.IsNullOrEmpty(resource.ResourceMarketCode))
                resource.ResourceMarketCode = null;

            // Creator and updater are both "System", and both timestamps get the same UtcNow
            // value.
            resource.CreatedBy = resource.UpdatedBy = "System";
            resource.CreatedOnUtc = resource.UpdatedOnUtc = DateTime.UtcNow;

            //ResourceName is unique and migth only be one
            if (GetResource(resource.ResourceName, resource.LanguageCode) != resource.ResourceName)
            {
                // GetResource returns the name itself when the language has no entry for it, so
                // any other return value means the name already exists in that language. The check
                // looks across all customers and markets of the language, not just this resource's
                // customer and market.
                throw new ArgumentException("Resource already exists");
            }

            // The entry is stored under its "Id" property together with three hash indexes
            // (customer, language and market) that take the values in the same order. It is then
            // published on the "Resource" channel. A publish result of zero is treated as no
            // receiver having taken the message, and only then is the row inserted through the
            // repository.
            _cacheService.Set(resource, new List<string> { "hash:resource:id>customerid", "hash:resource:id>languagecode", "hash:resource:id>resourcemarketcode" },
                                        new List<string> { resource.CustomerId.ToString(), resource.LanguageCode, resource.ResourceMarketCode }, "Id");

            //Enviamos el evento a redis para que actualice la bbdd
            long resultRedis = _cacheService.PublishMessage("Resource", resource);
            //Si el evento no se lanza en redis lo generamos nosotros
            if (resultRedis == 0)
                _resourceLocaleStringRepository.Insert(resource);
        }

        /// <summary>
        /// Stores changes to an existing resource by keeping the caller's Id, then follows the same
        /// cache set, publish and fall-back repository update as CreateResource. There is no null
        /// check, so a null argument fails on the first property access.
        /// </summary>
        public virtual void UpdateResource(ResourceLocaleString resource)
        {
            if (string.IsNullOrEmpty(resource.ResourceMarketCode))
                resource.ResourceMarketCode = null;

            // Both the created and the updated audit fields are overwritten with "System" and the
            // current UTC time, so the original creation stamp is not kept.
            resource.CreatedBy = resource.UpdatedBy = "System";
            resource.CreatedOnUtc = resource.UpdatedOnUtc = DateTime.UtcNow;

            //Configuramos los datos de la entidad
            _cacheService.Set(resource, new List<string> { "hash:resource:id>customerid", "hash:resource:id>languagecode", "hash:resource:id>resourcemarketcode" },
                                        new List<string> { resource.CustomerId.ToString(), resource.LanguageCode, resource.ResourceMarketCode }, "Id");

            //Enviamos el evento a redis para que actualice la bbdd
            long resultRedis = _cacheService.PublishMessage("Resource", resource);
            //Si el evento no se lanza en redis lo generamos nosotros
            if (resultRedis == 0)
                _resourceLocaleStringRepository.Update(resource);
        }

        /// <summary>
        /// Returns one resource joined to its customer's name, or null when no resource has that
        /// Id. Throws ArgumentNullException for a null or empty id and ArgumentException when the
        /// text is not a Guid.
        /// </summary>
        public virtual ResourceModel GetResourceLocaleStringById(string resourceId)
        {
            //validation
            if (string.IsNullOrEmpty(resourceId))
                throw new ArgumentNullException("ResourceId parameter could not be null");

            Guid lookupGuid;

            // TryParse avoids a FormatException and lets the method throw its own
            // ArgumentException. For example, "abc" fails the parse, while
            // "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses.
            bool goodParse = Guid.TryParse(resourceId, out lookupGuid);

            if (!goodParse)
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // The group join with DefaultIfEmpty is a left outer join, so a resource whose
            // CustomerId matches no customer row is still returned rather than dropped.
            var query = from r in _resourceLocaleStringRepository.TableNoTracking.Where(c => c.Id == lookupGuid)
                        join cr in _customerRepository.TableNoTracking on r.CustomerId equals cr.Id into customerResources
                        from c in customerResources.DefaultIfEmpty()
                        select new ResourceModel
                        {
                            Id = r.Id,
                            Customer = c.Name,
                            CustomerId = c.Id,
                            LanguageCode = r.LanguageCode,
                            RegisterDate = r.CreatedOnUtc,
                            ResourceMarketCode = r.ResourceMarketCode,
                            ResourceName = r.ResourceName,
                            ResourceValue = r.ResourceValue
                        };

            // The Id filter is applied before the join, so at most one resource feeds the
            // projection.
            return query.FirstOrDefault();
        }

        /// <summary>
        /// Returns name-to-value pairs for the customer that owns the auction, limited to one
        /// language and one market. An empty auctionId, an unknown auction, or an invalid customer,
        /// language or market code throws before any resource is read.
        /// </summary>
        public virtual Dictionary<string, string> GetResourcesLocaleString(string auctionId, string languageCode, string marketCode)
        {
            //validation
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            List<ResourceLocaleString> resources;
            // The auction supplies the CustomerId. The customer is never taken from the caller.
            var auction = _auctionService.GetAuction(auctionId);

            if (auction == null)
                throw new Exception("AuctionId not valid");

            // Validation runs after the auction lookup because the customer id it checks comes
            // from the auction.
            RunCommonValidation(auction.CustomerId, languageCode, marketCode);

            // The cache filter compares codes exactly, while the count and reload below compare
            // them lowercased.
            resources = _cacheService.GetAll<ResourceLocaleString>().Where(c => c.LanguageCode == languageCode && c.ResourceMarketCode == marketCode && c.CustomerId == auction.CustomerId).ToList();

            // When the cache holds fewer matching entries than the database, it is refreshed. For
            // example, 40 cached against 42 stored reloads all 42 and caches them. An equal or
            // higher cached count uses the cache as it is.
            if (resources.Count() < _resourceLocaleStringRepository.TableNoTracking.Count(c => c.LanguageCode.ToLower() == languageCode.ToLower() && c.ResourceMarketCode.ToLower() == marketCode.ToLower() && c.CustomerId == auction.CustomerId))
            {
                // A reload replaces the cached selection entirely with the database rows. These
                // are written back with SetAll only when there are any.
                resources = _resourceLocaleStringRepository.TableNoTracking.Where(c => c.LanguageCode.ToLower() == languageCode.ToLower() && c.ResourceMarketCode.ToLower() == marketCode.ToLower() && c.CustomerId == auction.CustomerId).ToList();

                if (resources.Count() > 0)
                {
                    _cacheService.SetAll(resources);
                }
            }

            // ToDictionary throws ArgumentException if two remaining entries share a ResourceName,
            // so the set is expected to hold each name once for a customer, language and market.
            return resources.Distinct().ToDictionary(c => c.ResourceName, c => c.ResourceValue);
        }

        /// <summary>
        /// Returns name-to-value pairs for one language across every customer and market.
        /// GetResource and, through it, CreateResource's duplicate check depend on this overload.
        /// </summary>
        public virtual Dictionary<string, string> GetResourcesLocaleString(string languageCode)
        {
            //validation
            if (string.IsNullOrEmpty(languageCode))
                throw new ArgumentNullException("LanguageCode parameter could not be null");

            List<ResourceLocaleString> resources;

            // The cache is filtered on the exact language code. The database count and reload
            // lowercase both sides, so a differently cased code yields zero cached entries and
            // forces a reload.
            resources = _cacheService.GetAll<ResourceLocaleString>().Where(c => c.LanguageCode == languageCode).ToList();

            // The cache is refreshed whenever it holds fewer entries for the language than the
            // database does.
            if (resources.Count() < _resourceLocaleStringRepository.TableNoTracking.Count(c => c.LanguageCode.ToLower() == languageCode.ToLower()))
            {
                resources = _resourceLocaleStringRepository.TableNoTracking.Where(c => c.LanguageCode.ToLower() == languageCode.ToLower()).ToList();

                if (resources.Count() > 0)
                {
                    _cacheService.SetAll(resources);
                }
            }

            // Grouping by name keeps the first value seen for each name. The same name under
            // several customers or markets therefore yields one pair instead of a duplicate-key
            // exception, and which value wins depends on the order the entries come back in.
            return resources.Distinct().GroupBy(c => c.ResourceName).ToDictionary(g => g.Key, g => g.First().ResourceValue);
        }

        /// <summary>
        /// Returns pairs for the Home subset when scope names Home (in any casing). Otherwise it
        /// delegates to the single-argument overload for the whole language.
        /// </summary>
        public virtual Dictionary<string, string> GetResourcesLocaleString(string languageCode, string scope)
        {
            List<ResourceLocaleString> resources;

            //validation
            if (string.IsNullOrEmpty(languageCode))
                throw new ArgumentNullException("LanguageCode parameter could not be null");

            // The scope is matched against the enum name lowercased, so "home", "HOME" and "Home"
            // all select the subset.
            if (!string.IsNullOrEmpty(scope) && scope.ToLower() == LocalizationScope.Home.ToString().ToLower())
            {
                // The cached Home entries are those in the language whose name appears in
                // homeResourceItems.
                resources = _cacheService.GetAll<ResourceLocaleString>().Where(c => c.LanguageCode == languageCode && homeResourceItems.Contains(c.ResourceName)).ToList();

                // The same count comparison as the other readers, restricted to Home names. A
                // cache holding fewer Home entries than the database leads to a reload of just
                // that subset.
                if (resources.Count() < _resourceLocaleStringRepository.TableNoTracking.Count(c => c.LanguageCode.ToLower() == languageCode.ToLower() && homeResourceItems.Contains(c.ResourceName)))
                {
                    resources = _resourceLocaleStringRepository.TableNoTracking.Where(c => c.LanguageCode.ToLower() == languageCode.ToLower() && homeResourceItems.Contains(c.ResourceName)).ToList();

                    if (resources.Count() > 0)
                    {
                        _cacheService.SetAll(resources);
                    }
                }

                // As in the full-language overload, the first value per name is kept when a name
                // repeats.
                return resources.GroupBy(c => c.ResourceName).ToDictionary(g => g.Key, g => g.First().ResourceValue);
            }
            else
                return GetResourcesLocaleString(languageCode);
        }

        /// <summary>
        /// Shared argument checks for customer-scoped reads. Each failure is raised as
        /// ArgumentNullException, including the length check.
        /// </summary>
        private static void RunCommonValidation(Guid customerId, string languageCode, string marketCode)
        {
            //validation
            if (customerId == Guid.Empty)
                throw new ArgumentNullException("Customer parameter is null");

            // A null or empty language code is rejected here, before the length check, so the
            // Length access below cannot meet null.
            if (string.IsNullOrEmpty(languageCode))
                throw new ArgumentNullException("Language parameter is null");

            // A market code is required in this path, unlike CreateResource, which accepts a
            // missing one.
            if (string.IsNullOrEmpty(marketCode))
                throw new ArgumentNullException("ResourceMarket parameter is null");

            // Codes shorter than two characters are rejected. For example, "e" fails and "en"
            // passes.
            if (languageCode.Length < 2)
                throw new ArgumentNullException("Language code not correct");
        }

        /// <summary>
        /// Finds the first resource matching the predicate, trying the cache before the repository
        /// and caching a database hit.
        /// </summary>
        private ResourceLocaleString GetResouceLocaleString(Func<ResourceLocaleString, bool> whereClause)
        {
            // The predicate is a Func, so it is applied to the cached items in memory.
            ResourceLocaleString c = _cacheService.GetAll<ResourceLocaleString>().Where(whereClause).FirstOrDefault();

            if (c == null)
            {
                // With a Func predicate, this Where binds to the Enumerable overload, so the table
                // rows are read and filtered in memory rather than in the database query.
                c = _resourceLocaleStringRepository.TableNoTracking.Where(whereClause).FirstOrDefault();

                //Insertamos en cachï¿½ lo encontrado por base de datos
                if (c != null)
                {
                    // Only a found item is cached, so a predicate that matches nothing reaches the
                    // database on every call.
                    _cacheService.Set(c);
                }
            }

            return c;
        }

        /// <summary>
        /// Builds the server-side DataTables response for the resources grid. Rows are mapped to
        /// ResourceModel, and the filter helper does the searching, sorting and paging. The result
        /// is a JObject carrying draw, recordsTotal, recordsFiltered and data.
        /// </summary>
        public virtual object GetResources(DataTablesParam param)
        {
            // The column names and types are parallel arrays in the grid's column order. Every
            // column, RegisterDate included, is declared as a string type for the filter helper.
            string[] colName = { "Id", "Customer", "LanguageCode", "ResourceMarketCode", "RegisterDate", "ResourceName", "ResourceValue" };
            DataType[] colType = { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };

            // The cache is the source unless it holds fewer resources than the table, in which
            // case the table is queried directly.
            var query = _cacheService.GetAll<ResourceLocaleString>();

            if (query.Count() < _resourceLocaleStringRepository.TableNoTracking.Count())
            {
                query = _resourceLocaleStringRepository.TableNoTracking;
            }

            // The total is counted before any search is applied, and it is what DataTables shows
            // as the unfiltered record count.
            var totalRecords = query.Count();

            // Customers are loaded once so that each row's name lookup happens in memory. A
            // resource without a matching customer gets an empty name, and a missing market
            // becomes an empty string.
            var customerList = _customerRepository.TableNoTracking.ToList();

            List<ResourceModel> result = new List<ResourceModel>();

            foreach (var item in query)
            {
                result.Add(new ResourceModel
                {
                    Id = item.Id,
                    Customer = customerList.FirstOrDefault(c => c.Id == item.CustomerId)?.Name ?? String.Empty,
                    LanguageCode = item.LanguageCode,
                    RegisterDate = item.CreatedOnUtc,
                    ResourceMarketCode = item.ResourceMarketCode != null ? item.ResourceMarketCode : String.Empty,
                    ResourceName = item.ResourceName,
                    ResourceValue = item.ResourceValue
                });
            }

            // Receives the number of rows left after the search is applied, before paging, through
            // the out parameter below.
            var count = 0;

            DataTableFilter filter = new DataTableFilter();

            // The helper returns an object that is cast to IQueryable<ResourceModel>. A different
            // return type would make filteredList null and fail at ToList.
            var filteredList = filter.FilterPagingSortingSearch(param, result.AsQueryable(), out count, colName, colType) as IQueryable<ResourceModel>;

            var results = filteredList.ToList();

            dynamic resultJson = new JObject();

            // DataTables sends a draw counter and expects it echoed back, so responses can be
            // matched to requests. Convert.ToInt32 throws FormatException when sEcho is not
            // numeric.
            resultJson.draw = Convert.ToInt32(param.sEcho);
            // The record count before searching, taken from the chosen source.
            resultJson.recordsTotal = totalRecords;
            // The record count after searching, from the filter helper, so paging controls reflect
            // the search.
            resultJson.recordsFiltered = count;
            resultJson.data = new JArray();

            for (int i = 0; i < results.Count; i++)
            {
                dynamic je = new JObject();

                je.Id = results[i].Id;
                je.Customer = results[i].Customer;
                je.LanguageCode = results[i].LanguageCode;
                je.ResourceMarketCode = results[i].ResourceMarketCode;
                je.RegisterDate = results[i].RegisterDate;
                je.ResourceName = results[i].ResourceName;
                je.ResourceValue = results[i].ResourceValue;
                resultJson.data.Add(je);
            }
            return resultJson;

        }

        /// <summary>
        /// Writes every resource to an Excel file at filePath on a thread-pool thread. The returned
        /// task completes when the file is written, and it faults if any step throws.
        /// </summary>
        public virtual Task GetResourcesExcelReport(string filePath)
        {
            // All the work, including the database reads, runs inside Task.Run, so the caller can
            // await it without blocking.
            return Task.Run(() =>
            {
                ExcelHelper excel = new ExcelHelper();

                var query = _cacheService.GetAll<ResourceLocaleString>();

                // Same source choice as GetResources: the database is used when the cache holds
                // fewer resources.
                if (query.Count() < _resourceLocaleStringRepository.TableNoTracking.Count())
                {
                    query = _resourceLocaleStringRepository.TableNoTracking;
                }

                List<ResourceModel> result = new List<ResourceModel>();

                foreach (var item in query)
                {
                    result.Add(new ResourceModel
                    {
                        Id = item.Id,
                        Customer = _commonService.GetCustomers().Where(c => c.Id == item.CustomerId).FirstOrDefault()?.Name,
                        LanguageCode = item.LanguageCode,
                        RegisterDate = item.CreatedOnUtc,
                        ResourceMarketCode = item.ResourceMarketCode != null ? item.ResourceMarketCode : String.Empty,
                        ResourceName = item.ResourceName,
                        ResourceValue = item.ResourceValue
                    });
                }

                // The column order of the sheet follows the property order of ResourceModel.
                DataTable dataTable = ConvertToDataTable(result);

                // CreateDirectory makes any missing folders on the path and does nothing when they
                // already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                excel.GenerateResourceXLS(dataTable, filePath);
            });

        }

        /// <summary>
        /// Turns a list into a DataTable with one column per public property of T and one row per
        /// item, values in the same property order.
        /// </summary>
        private DataTable ConvertToDataTable<T>(IEnumerable<T> source)
        {
            // Reflection supplies the properties, and their order sets both the column order and
            // the row value order.
            var props = typeof(T).GetProperties();
            var dt = new DataTable();
            // DataColumn cannot take a Nullable type, so a nullable property such as DateTime?
            // gets its underlying type (DateTime) as the column type.
            dt.Columns.AddRange(
                props.Select(p => new DataColumn(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
                    .ToArray());

            // Each row's values are read in the same order as the columns were added, which keeps
            // every value under its own column.
            source.ToList().ForEach(
                i => dt.Rows.Add(props.Select(p => p.GetValue(i, null)).ToArray()));
            return dt;
        }

        /// <summary>
        /// Removes one resource by its Guid text from the cache and then from the repository. A
        /// null or empty id throws ArgumentNullException, and a non-Guid id throws
        /// ArgumentException.
        /// </summary>
        public virtual void DeleteResource(string resourceId)
        {
            //validation
            if (string.IsNullOrEmpty(resourceId))
                throw new ArgumentNullException("ResourceId parameter could not be null");

            Guid lookupGuid;

            bool goodParse = Guid.TryParse(resourceId, out lookupGuid);

            if (!goodParse)
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // The entity is loaded from the repository rather than the cache, so it must exist in
            // the database for the deletes below to act on it.
            var result = _resourceLocaleStringRepository.GetById(lookupGuid);

            // The cache copy is removed before the database row.
            _cacheService.Delete(result);
            _resourceLocaleStringRepository.Delete(result);
        }

        /// <summary>
        /// Imports resource rows from each Excel file, creating or updating one resource per row,
        /// then deletes the file. The whole loop runs on a thread-pool thread.
        /// </summary>
        public virtual Task UploadResourceExcel(List<FileInfo> fileList)
        {
            return Task.Run(() =>
            {

                ExcelHelper excel = new ExcelHelper();

                // Files are processed in list order. A failure in one file stops the loop, and
                // later files are neither read nor deleted.
                foreach (var file in fileList)
                {
                    // Column use below: 1 customer name, 2 language code, 3 market code, 5
                    // resource name, 6 value. Columns 0 and 4 are not read.
                    System.Data.DataTable dtProcess = excel.UploadExcel(file);

                    // Suppress runs the body with no ambient transaction, so each create or update
                    // stands on its own, and rows saved before an error stay saved.
                    using (var scope = new TransactionScope(TransactionScopeOption.Suppress))
                    {
                        try
                        {
                            foreach (DataRow dr in dtProcess.Rows)
                            {
                                // Customers are matched by name, ignoring case with the invariant
                                // culture. A row naming an unknown customer is skipped without an
                                // error.
                                var customer = _commonService.GetCustomers().Where(c => c.Name.Equals(dr[1].ToString(), StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                if (customer == null)
                                    continue;
                                var customerId = customer.Id;

                                // A blank market cell is compared as null, the same form
                                // CreateResource and UpdateResource store for an empty market.
                                var item = GetResouceLocaleString(c => c.CustomerId == customerId && c.LanguageCode == dr[2].ToString() && c.ResourceMarketCode == (dr[3].ToString() == "" ? null : dr[3].ToString()) && c.ResourceName == dr[5].ToString());

                                // A row with no existing resource for the customer, language,
                                // market and name is created. Otherwise the existing Id is reused
                                // so the update replaces that entry.
                                if (item == null)
                                {
                                    CreateResource(new ResourceLocaleString
                                    {
                                        CustomerId = customerId,
                                        LanguageCode = dr[2].ToString(),
                                        ResourceMarketCode = dr[3].ToString(),
                                        ResourceName = dr[5].ToString(),
                                        ResourceValue = dr[6].ToString()
                                    });
                                }
                                else
                                {
                                    UpdateResource(new ResourceLocaleString
                                    {
                                        Id = item.Id,
                                        CustomerId = customerId,
                                        LanguageCode = dr[2].ToString(),
                                        ResourceMarketCode = dr[3].ToString(),
                                        ResourceName = dr[5].ToString(),
                                        ResourceValue = dr[6].ToString()
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while processing the rows is rethrown as a
                            // LocalizationException that carries only the inner message text. The
                            // file is then not deleted, because Delete follows this block.
                            throw new LocalizationException("Error uploading excel." + Environment.NewLine + "Inner erro:" + ex.Message);
                        }
                    }

                    // The file is deleted only after all its rows are processed.
                    file.Delete();

                }

                // Returning the list makes Task.Run produce a Task<List<FileInfo>>, which the
                // method returns as a plain Task.
                return fileList;
            });
        }

        /// <summary>
        /// Loads the resources of an uploaded Excel file: saves it to a temporary file and uploads it as UploadResourceExcel does
        /// </summary>
        public virtual Task LoadResourcesFromExcelAsync(string account, string fileName, Stream content)
        {
            // The temporary name is a new Guid plus the uploaded file's extension, so concurrent
            // uploads do not overwrite each other's files.
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(fileName)));
            // The using block closes the file before the import opens it.
            using (var fileStream = file.Create())
            {
                content.CopyTo(fileStream);
            }

            // The temporary file is deleted by UploadResourceExcel when its rows import without
            // error.
            return UploadResourceExcel(new List<FileInfo> { file });
        }

        /// <summary>
        /// Looks up one value in the language's full dictionary, built by
        /// GetResourcesLocaleString(languageCode). When there is no entry, the code itself is
        /// returned, so "Log_Message_Login" comes back unchanged if that language lacks it.
        /// </summary>
        public string GetResource(string resourceCode, string languageCode)
        {
            var dicResources = GetResourcesLocaleString(languageCode);

            if (dicResources.ContainsKey(resourceCode))
            {
                return dicResources[resourceCode];
            }
            else
            {
                // Returning the key rather than null lets callers pass the result straight to
                // string.Format, and CreateResource relies on it to tell a missing name from an
                // existing one.
                return resourceCode;
            }
        }

        /// <summary>
        /// Turns a log event subtype and its "|||"-separated parameter string into display text,
        /// with resources looked up per language. Each subtype alias pair maps to the same resource
        /// key. Subtypes not listed, and unmatched parameter shapes, give an empty string.
        /// </summary>
        public string GetTranslationForLogDescription(string eventSubtype, string languageCode, string parameters)
        {
            string observations = string.Empty;

            switch (eventSubtype)
            {
                // Subtypes without parameters return the resource text directly, or the key itself
                // when the language lacks it.
                case "NewAuction": case "CreateAuction":
                    {
                        return GetResource("Log_Message_NewAuction", languageCode);
                    }
                case "AuctionStart": case "OpenAuction":
                    {
                        return GetResource("Log_Message_AuctionStart", languageCode);
                    }
                case "AuctionFinished":
                    {
                        return GetResource("Log_Message_AuctionFinished", languageCode);
                    }
                case "AuctionCanceled": case "CancelAuction":
                    {
                        // Parameters are split on the literal "|||". For example,
                        // "Cancel|||r|||10|||12" gives four parts and uses the with-time message
                        // with parts 1 to 3.
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 4)
                        {
                            observations = string.Format(GetResource("Log_Message_AuctionCanceledWithDiffTime", languageCode), description[1], description[2], description[3]);
                        }
                        else
                        {
                            // Any part count other than four uses the plain message with part 1,
                            // so the parameter string is expected to contain at least one
                            // separator here.
                            observations = string.Format(GetResource("Log_Message_AuctionCanceled", languageCode), description[1]);
                        }
                        return observations;
                    }
                case "AuctionResumed": case "ActivateAuction":
                    {
                        return GetResource("Log_Message_AuctionResumed", languageCode);
                    }
                case "AuctionDeprecated": case "CloseAuction":
                    {
                        // Expects exactly "Deprecated|||reason". Any other shape returns an empty
                        // string.
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 2 && description[0].Equals("Deprecated"))
                        {
                            observations = string.Format(GetResource("Log_Message_AuctionDeprecated", languageCode), description[1]);

                        }
                        return observations;
                    }

                case "AuctionSuspense": case "PauseAuction":
                    {
                        // The first part selects the pause message. "PauseTime" with two values,
                        // "PauseCom" with three, "Pause" with two, or "Pause" alone with none.
                        // Other shapes return empty text.
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 3 && description[0].Equals("PauseTime"))
                        {
                            observations = string.Format(GetResource("Log_Message_AuctionPause_Time", languageCode), description[1], description[2]);
                        }
                        else if (description.Length == 4 && description[0].Equals("PauseCom"))
                        {
                            observations = string.Format(GetResource("Log_Message_AuctionPause_Time_Comments", languageCode), description[1], description[2], description[3]);
                        }
                        else if (description.Length == 3 && description[0].Equals("Pause"))
                        {
                            observations = string.Format(GetResource("Log_Message_AuctionPauseWithDiffTime", languageCode), description[1], description[2]);
                        }
                        else if (description.Length == 1 && description[0].Equals("Pause"))
                        {
                            observations = GetResource("Log_Message_AuctionPause", languageCode);
                        }
                        return observations;
                    }
                // The whole parameter string, unsplit, fills placeholder {0} of the extended
                // message.
                case "AuctionExtended": case "ExtendAuction": case "AutomaticAuctionExtended":
                    {
                        observations = string.Format(GetResource("Log_Message_AuctionExtended", languageCode), parameters);
                        return observations;
                    }

                case "StartBidding":
                    {
                        return GetResource("Log_Message_StartBidding", languageCode);
                    }
                case "SubmitBidding":
                    {
                        return GetResource("Log_Message_SubmitBidding", languageCode);
                    }
                case "NewBid": case "BidRefused":
                    {
                        // For example, "Bid|||100|||Acme" splits into three parts and formats the
                        // new-bid message with 100 and Acme.
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 3 && description[0].Equals("Bid"))
                        {
                            observations = string.Format(GetResource("Log_Message_NewBid", languageCode), description[1], description[2]);
                        }
                        else if (description.Length == 2 && description[0].Equals("BidErr"))
                        {
                            // With "BidErr", part 1 is itself a resource key, and its translation
                            // is placed into the bid-error message.
                            string tempMsg = GetResource(description[1], languageCode);
                            observations = string.Format(GetResource("Log_Message_BidError", languageCode), tempMsg);
                        }
                        else if (description.Length == 3 && description[0].Equals("BidErrMin"))
                        {
                            // With "BidErrMin", part 1 is a resource key whose text is formatted
                            // with part 2, for example a minimum amount, before being wrapped in
                            // the min-bid message.
                            string tempMsg = string.Format(GetResource(description[1], languageCode), description[2]);
                            observations = string.Format(GetResource("Log_Message_BidError_MinBid", languageCode), tempMsg);
                        }
                        return observations;
                    }
                case "NewMessage": case "CreateChatMessage":
                    {
                        return GetResource("Log_Message_NewMessage", languageCode);
                    }

                case "NewUser": case "CreateUser":
                    {
                        return GetResource("Log_Message_NewUser", languageCode);
                    }
                case "Message": case "SentChatMessage":
                    {
                        // Shape "MessageSent|||r1|||r2|||text": the middle parts are recipients
                        // and the last part is the message. Any other shape formats the whole
                        // string into the plain message.
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length > 1 && description[0].Equals("MessageSent"))
                        {
                            observations = string.Empty;
                            // The recipients are joined as "r1; r2; ", with the trailing separator
                            // kept. With only "MessageSent|||text", the loop does not run and the
                            // recipient list is empty.
                            for (int i = 1; i < description.Length - 1; i++)
                                observations += description[i] + "; ";

                            observations = string.Format(GetResource("Log_Message_Message_With_Recipients", languageCode), observations, description[description.Length - 1]);
                        }
                        else
                            observations = string.Format(GetResource("Log_Message_Message", languageCode), parameters);
                        return observations;
                    }
                case "Login":
                    {
                        return GetResource("Log_Message_Login", languageCode);
                    }
                case "Logout":
                    {
                        return GetResource("Log_Message_Logout", languageCode);
                    }
                case "MessengerLogin": case "JoinChat":
                    {
                        return GetResource("Log_Message_Connected", languageCode);
                    }
                case "MessengerLogout": case "LeftChat":
                    {
                        return GetResource("Log_Message_Disconnected", languageCode);
                    }
                case "NewBidAll": case "BidAll":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        // Only part 1 is used, so the parameter string must contain at least one
                        // "|||" separator.
                        return string.Format(GetResource("Log_Message_NewBidAll", languageCode), description[1]);
                    }
                case "NewBidLot": case "BidLot":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        return string.Format(GetResource("Log_Message_NewBidLot", languageCode), description[1]);
                    }
                default:
                    break;
            }
            // Reached only from the default branch, for subtypes this method does not translate.
            return string.Empty;
        }

        /// <summary>
        /// Same translation as the language-code overload, but it reads from a dictionary the
        /// caller has already loaded. A missing key throws KeyNotFoundException instead of falling
        /// back to the key. It covers fewer subtypes: Logout, the chat connect and disconnect
        /// events, deprecation and the bid-all and bid-lot events give an empty string here.
        /// </summary>
        public string GetTranslationForLogDescription(string eventSubtype, Dictionary<string, string> languages, string parameters)
        {
            string observations = string.Empty;

            switch (eventSubtype)
            {
                case "NewAuction": case "CreateAuction":
                    {
                        // The indexer throws when the key is absent, so the dictionary must
                        // contain every key of the subtypes it is used for.
                        return languages["Log_Message_NewAuction"];
                    }
                case "AuctionStart": case "OpenAuction":
                    {
                        return languages["Log_Message_AuctionStart"];
                    }
                case "AuctionFinished":
                    {
                        return languages["Log_Message_AuctionFinished"];
                    }
                case "AuctionCanceled": case "CancelAuction":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 4)
                        {
                            observations = string.Format(languages["Log_Message_AuctionCanceledWithDiffTime"], description[1], description[2], description[3]);
                        }
                        else
                        {
                            observations = string.Format(languages["Log_Message_AuctionCanceled"], description[1]);
                        }
                        return observations;
                    }
                case "AuctionResumed": case "ActivateAuction":
                    {
                        return languages["Log_Message_AuctionResumed"];
                    }
                case "AuctionSuspense": case "PauseAuction":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 3 && description[0].Equals("PauseTime"))
                        {
                            observations = string.Format(languages["Log_Message_AuctionPause_Time"], description[1], description[2]);
                        }
                        else if (description.Length == 4 && description[0].Equals("PauseCom"))
                        {
                            observations = string.Format(languages["Log_Message_AuctionPause_Time_Comments"], description[1], description[2], description[3]);
                        }
                        else if (description.Length == 3 && description[0].Equals("Pause"))
                        {
                            observations = string.Format(languages["Log_Message_AuctionPauseWithDiffTime"], description[1], description[2]);
                        }
                        else if (description.Length == 1 && description[0].Equals("Pause"))
                        {
                            observations = languages["Log_Message_AuctionPause"];
                        }
                        return observations;
                    }
                case "AuctionExtended": case "ExtendAuction": case "AutomaticAuctionExtended":
                    {
                        observations = string.Format(languages["Log_Message_AuctionExtended"], parameters);
                        return observations;
                    }

                case "StartBidding":
                    {
                        return languages["Log_Message_StartBidding"];
                    }
                case "SubmitBidding":
                    {
                        return languages["Log_Message_SubmitBidding"];
                    }
                case "NewBid": case "BidRefused":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        if (description.Length == 3 && description[0].Equals("Bid"))
                        {
                            observations = string.Format(languages["Log_Message_NewBid"], description[1], description[2]);
                        }
                        else if (description.Length == 2 && description[0].Equals("BidErr"))
                        {
                            // Part 1 of the parameters is used as a dictionary key, so it too must
                            // be present in the supplied dictionary.
                            string tempMsg = languages[description[1]];
                            observations = string.Format(languages["Log_Message_BidError"], tempMsg);
                        }
                        else if (description.Length == 3 && description[0].Equals("BidErrMin"))
                        {
                            string tempMsg = string.Format(languages[description[1]], description[2]);
                            observations = string.Format(languages["Log_Message_BidError_MinBid"], tempMsg);
                        }
                        return observations;
                    }
                case "NewMessage": case "CreateChatMessage":
                    {
                        return languages["Log_Message_NewMessage"];
                    }

                case "NewUser": case "CreateUser":
                    {
                        return languages["Log_Message_NewUser"];
                    }
                case "Message": case "SentChatMessage":
                    {
                        string[] description = parameters.Split(new string[1] { "|||" }, StringSplitOptions.None);
                        // This overload needs more than two parts (at least one recipient and the
                        // text) before treating the string as a recipient message, whereas the
                        // language-code overload accepts two.
                        if (description.Length > 2 && description[0].Equals("MessageSent"))
                        {
                            observations = string.Empty;
                            for (int i = 1; i < description.Length - 1; i++)
                                observations += description[i] + "; ";

                            observations = string.Format(languages["Log_Message_Message_With_Recipients"], observations, description[description.Length - 1]);
                        }
                        else
                            observations = string.Format(languages["Log_Message_Message"], parameters);
                        return observations;
                    }
                case "Login":
                    {
                        return languages["Log_Message_Login"];
                    }
                default:
                    break;
            }
            // Unlisted subtypes yield an empty string rather than an exception.
            return string.Empty;
        }

        /// <summary>
        /// Rewrites the recipient identifiers in a "MessageSent|||id1|||...|||text" description
        /// into names the viewer may see: the company name, or the localized company label plus the
        /// bidder alias. The auction's visibility flags and the viewer's ownership decide which.
        /// Other descriptions come back unchanged.
        /// </summary>
        public string GetCompanyTextForMessageRecipient(string auctionId, string languageCode, bool IsOwner, string description)
        {
            var auction = _auctionService.GetAuction(auctionId);
            // The label gets a trailing space so that it reads as "label alias" when an alias is
            // substituted.
            string companyText = GetResource("Settings_Company", languageCode) + " ";
            // Splitting gives the marker, then the recipient ids, then the message text as the
            // last part, which the loop below leaves out.
            string[] desc = description.Split(new string[1] { "|||" }, StringSplitOptions.None);

            // At least one recipient and the text are required. Unknown recipients, for which
            // GetBidder returns null, are left as they are.
            if (desc.Length > 2 && desc[0].Equals("MessageSent"))
            {
                for (int i = 1; i < desc.Length - 1; i++)
                {
                    // The auction is read once above. The bidder is looked up per recipient id
                    // within the same auction.
                    var bidder = _auctionService.GetBidder(auctionId, desc[i]);
                    if (bidder != null)
                    {
                        // Checked in order: an owner's name is always shown. The name is then
                        // shown to an owning viewer when ShowBidderNameForOwner is set, then to
                        // anyone when ShowBidderNameForOtherBidders is set. Otherwise the alias is
                        // shown with the company label.
                        if (bidder.IsOwner)
                        {
                            // Replace acts on the whole description, so every occurrence of the id
                            // text is substituted, including any inside the message part.
                            description = description.Replace(desc[i], bidder.CompanyName);
                        }
                        else if (IsOwner && auction.ShowBidderNameForOwner)
                        {
                            description = description.Replace(desc[i], bidder.CompanyName);
                        }
                        else if (auction.ShowBidderNameForOtherBidders)
                            description = description.Replace(desc[i], bidder.CompanyName);
                        else
                            description = description.Replace(desc[i], companyText + bidder.Alias);
                    }
                }
            }

            return description;
        }

        #endregion
    }
}
