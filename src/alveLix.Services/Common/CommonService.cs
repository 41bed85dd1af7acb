/*
 * Serves colors, currencies, time zones and customers through a read-through cache: each lookup
 * tries the cache service first, queries the matching repository only on a miss, and stores any
 * hit in the cache. Color and customer writes stamp audit fields, write the cache, publish the
 * entity on the "Common" channel, and touch the repository only when the publish returns zero. The
 * DataTables overloads count, filter and page a repository query and shape the rows into a JSON
 * object for a grid. A health report reads endpoint settings from the application configuration.
 */
using alveLix.Core.Data;
using alveLix.Core.Domain.Common;
using alveLix.Services.Cache;
using alveLix.Services.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace alveLix.Services.Common
{
    public class CommonService : ICommonService
    {
        /// <summary>
        /// Queries go through TableNoTracking. The one cache service holds entities of every type
        /// handled here.
        /// </summary>
        private readonly IRepository<Color> _colorRepository;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<TimesZone> _timesZoneRepository;
        private readonly ICacheService _cacheService;

        public CommonService(IRepository<Color> colorRepository, IRepository<Currency> currencyRepository
            , IRepository<Customer> customerRepository, IRepository<TimesZone> timeZoneRepository, ICacheService cacheService)
        {
            this._colorRepository = colorRepository;
            this._currencyRepository = currencyRepository;
            this._customerRepository = customerRepository;
            this._timesZoneRepository = timeZoneRepository;
            this._cacheService = cacheService;
        }

        #region Color
        public virtual Color GetColor(string code)
        {
            Color _tmp = null;
            // Null or empty codes are rejected before any cache or database access.
            if (String.IsNullOrEmpty(code))
                throw new ArgumentNullException("ColorCode parameter could not be null");

            // A database miss leaves the cache untouched, so an unknown code is queried in the
            // database again on every call.
            _tmp = _cacheService.Get<Color>(code);
            if (_tmp == null)
            {
                // Both sides are lower-cased, so a request for "RED" finds a row stored as "red".
                _tmp = _colorRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (_tmp != null)
                    _cacheService.Set<Color>(_tmp);
            }

            return _tmp;
        }

        public virtual List<Color> GetColors()
        {
            // An empty cache result counts as a miss. The whole table is loaded, stored with
            // SetAll, and the loaded list is returned.
            var colors = _cacheService.GetAll<Color>().ToList();
            if (colors.Count == 0)
            {
                colors = _colorRepository.TableNoTracking.ToList();
                if (colors != null)
                    _cacheService.SetAll<Color>(colors);
            }
            return colors;
        }

        public virtual object GetColors(DataTablesParam param)
        {
            // The column names and their data types are given as two arrays of equal length, one
            // entry per searchable column; here that is only the code column.
            string[] filterColumns = new string[] { "code" };
            DataType[] dataTypes = new DataType[] { DataType.tString };

            // recordsTotal is counted on the unfiltered table before the query goes through the
            // filter.
            int totalRecods = _colorRepository.TableNoTracking.Count();
            IQueryable<Color> queryCollection = _colorRepository.TableNoTracking;
            int recordsFilter = 0;
            // The query passes through DataTableFilter together with the grid parameters, and the
            // filtered count comes back through recordsFilter.
            queryCollection = new DataTableFilter().FilterPagingSortingSearch(param, queryCollection, out recordsFilter, filterColumns, dataTypes) as IQueryable<Color>;

            List<Color> colors = queryCollection.ToList();
            dynamic result = new JObject();
            // draw echoes the request's sEcho as an integer. A null sEcho gives 0, and non-numeric
            // text makes Convert throw FormatException.
            result.draw = Convert.ToInt32(param.sEcho);
            result.recordsTotal = totalRecods;
            result.recordsFiltered = recordsFilter;
            result.data = new JArray();
            // Only the code of each color is sent to the grid.
            for (int i = 0; i < colors.Count; i++)
            {
                dynamic record = new JObject();
                record.code = colors[i].Code;
                result.data.Add(record);
            }

            return result;
        }

        public virtual void CreateColor(Color color)
        {
            if (color == null)
                throw new ArgumentNullException("Color parameter is null");

            // Set system informations
            color.CreatedBy = color.UpdatedBy = "System";
            // Created and updated fields get the same instant, so a new color starts with equal
            // timestamps.
            color.CreatedOnUtc = color.UpdatedOnUtc = DateTime.UtcNow;

            // Save to cache
            _cacheService.Set(color);

            // publish to another cache nodes
            long flag = _cacheService.PublishMessage("Common", color);
            // When the publish returns a non-zero count, this method does not write to the
            // repository; the color is then only in the cache as far as this code goes.
            if (flag == 0)
                // If there's no subscribers, save now
                _colorRepository.Insert(color);
        }

        public virtual void UpdateColor(Color color)
        {
            // Set system informations
            color.CreatedBy = color.UpdatedBy = "System";
            // Follows the same cache, publish and conditional-save steps as CreateColor, ending in
            // Update instead of Insert.
            color.CreatedOnUtc = color.UpdatedOnUtc = DateTime.UtcNow;

            // Save to cache
            _cacheService.Set(color);

            // publish to another cache node
            long flag = _cacheService.PublishMessage("Common", color);
            if (flag == 0)
                // If there's no subscribers, save now
                _colorRepository.Update(color);
        }

        public virtual void DeleteColor(string code)
        {
            if (String.IsNullOrEmpty(code))
                throw new ArgumentNullException("Code parameter could not be null");

            // The row is deleted in the database first and removed from the cache afterwards.
            // Unlike create and update, nothing is published on delete.
            var color = _colorRepository.GetById(code);
            _colorRepository.Delete(color);
            _cacheService.Delete(color);
        }
        #endregion

        #region Currency
        public virtual Currency GetCurrency(string code)
        {
            Currency _tmp = null;
            if (String.IsNullOrEmpty(code))
                throw new ArgumentNullException("CurrencyCode parameter could not be null");

            _tmp = _cacheService.Get<Currency>(code);
            if (_tmp == null)
            {
                // Uses the same cache-then-database lookup as GetColor, with case-insensitive code
                // matching.
                _tmp = _currencyRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (_tmp != null)
                    _cacheService.Set<Currency>(_tmp);
            }

            return _tmp;
        }
        #endregion

        #region TimesZone
        public virtual TimesZone GetTimeZone(string code)
        {
            TimesZone _tmp = null;
            if (String.IsNullOrEmpty(code))
                throw new ArgumentNullException("TimeZoneCode parameter could not be null");

            // Same pattern again: on a cache miss the code is matched case-insensitively in the
            // database, and only a found row is cached.
            _tmp = _cacheService.Get<TimesZone>(code);
            if (_tmp == null)
            {
                // Search in database only
                _tmp = _timesZoneRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (_tmp != null)
                {
                    // Caching result
                    _cacheService.Set<TimesZone>(_tmp);
                }
            }

            return _tmp;
        }
        #endregion

        #region Customer
        public virtual Customer GetCustomer(string customerId)
        {
            Customer _tmp = null;
            Guid lookupGuid;
            if (String.IsNullOrEmpty(customerId))
                throw new ArgumentNullException("CustomerId parameter could not be null");

            // The id format is checked before the cache is touched, so a malformed id throws
            // ArgumentException and never reaches the cache or the database.
            if (!Guid.TryParse(customerId, out lookupGuid))
                // Couldn't parse the Guid - bad customer id
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // The cache is looked up with the id string as passed, while the database is searched
            // by the parsed Guid.
            _tmp = _cacheService.Get<Customer>(customerId);
            if (_tmp == null)
            {
                // Search in database
                _tmp = _customerRepository.TableNoTracking.FirstOrDefault(c => c.Id == lookupGuid);
                if (_tmp != null)
                    _cacheService.Set<Customer>(_tmp);
            }

            return _tmp;
        }

        public virtual List<Customer> GetCustomers()
        {
            // Unlike GetColors, this reads the table on every call and never uses the cache.
            var query = from c in _customerRepository.TableNoTracking
                        select c;
            return query.ToList();
        }

        public virtual object GetCustomers(DataTablesParam param)
        {
            // Id and name are both searched as strings, and both are returned in each row.
            string[] filterColumns = new string[] { "id", "name" };
            DataType[] dataTypes = new DataType[] { DataType.tString, DataType.tString };


            // As with colors, the total is counted before filtering, and recordsFiltered comes
            // from the filter's out value.
            int totalRecods = _customerRepository.TableNoTracking.Count();
            IQueryable<Customer> queryCollection = _customerRepository.TableNoTracking;
            int recordsFilter = 0;
            queryCollection = new DataTableFilter().FilterPagingSortingSearch(param, queryCollection, out recordsFilter, filterColumns, dataTypes) as IQueryable<Customer>;

            List<Customer> customers = queryCollection.ToList();

            dynamic result = new JObject();
            result.draw = Convert.ToInt32(param.sEcho);
            result.recordsTotal = totalRecods;
            result.recordsFiltered = recordsFilter;
            result.data = new JArray();
            for (int i = 0; i < customers.Count; i++)
            {
                dynamic record = new JObject();
                record.id = customers[i].Id;
                record.name = customers[i].Name;
                result.data.Add(record);
            }

            return result;
        }

        public virtual void CreateCustomer(Customer customer)
        {
            if (customer == null)
                throw new ArgumentNullException("Customer parameter is null");

            // Set system information
            customer.CreatedBy = customer.UpdatedBy = "System";
            // Created and updated fields share one UTC timestamp, and "System" is recorded as both
            // author and last editor.
            customer.CreatedOnUtc = customer.UpdatedOnUtc = DateTime.UtcNow;

            // Save to cache
            _cacheService.Set<Customer>(customer);

            // Publish to another cache nodes
            long flag = _cacheService.PublishMessage("Common", customer);
            // As with colors, the repository insert happens here only when the publish reports
            // zero.
            if (flag == 0)
                // If there's no subscribers, save now
                _customerRepository.Insert(customer);
        }

        public virtual void UpdateCustomer(Customer customer)
        {
            // Set system information
            customer.CreatedBy = customer.UpdatedBy = "System";
            customer.CreatedOnUtc = customer.UpdatedOnUtc = DateTime.UtcNow;

            // Save to cache
            _cacheService.Set<Customer>(customer);

            // Publish to another cache nodes
            long flag = _cacheService.PublishMessage("Common", customer);
            // The repository update happens here only when the publish returns zero. Otherwise the
            // cache holds the new values and this method writes nothing to the database.
            if (flag == 0)
                // If there's no subscribers, save now
                _customerRepository.Update(customer);
        }

        public virtual void DeleteCustomer(string code)
        {
            if (String.IsNullOrEmpty(code))
                throw new ArgumentNullException("Code parameter could not be null");

            // Same order as DeleteColor: the database delete comes first, then the cache removal,
            // and nothing is published.
            var customer = _customerRepository.GetById(code);
            _customerRepository.Delete(customer);
            _cacheService.Delete(customer);
        }
        #endregion

        #region Reports
        public virtual List<SystemHealthModel> GetSystemHealth()
        {
            // Four entries are returned in a fixed order. Each call reads the settings from
            // configuration again.
            return new List<SystemHealthModel>()
            {
                new SystemHealthModel(){Module = ModuleEnum.SQLServer.ToString(), Connection = GetConnection(ModuleEnum.SQLServer)},
                new SystemHealthModel(){Module = ModuleEnum.Redis.ToString(),  Connection = GetConnection(ModuleEnum.Redis)},
                new SystemHealthModel(){Module = ModuleEnum.WebApi.ToString(), Connection = GetConnection(ModuleEnum.WebApi)},
                new SystemHealthModel(){Module = ModuleEnum.STS.ToString(), Connection = GetConnection(ModuleEnum.STS)}
            };
        }

        private string GetConnection(ModuleEnum module)
        {
            switch (module)
            {
                case ModuleEnum.SQLServer:
                    {
                        string connection = ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString;
                        // Only the text before the first semicolon is kept; for example
                        // "Server=db1;Database=x;..." is reported as "Server=db1", leaving the
                        // rest of the connection string out of the report.
                        return connection.Substring(0, connection.IndexOf(";"));
                    }
                case ModuleEnum.Redis:
                    return "http://" + ConfigurationManager.AppSettings["RedisUri"];
                case ModuleEnum.WebApi:
                    return ConfigurationManager.AppSettings["WebApi"];
                case ModuleEnum.STS:
                    return ConfigurationManager.AppSettings["Issuer"];
                // Any module value without its own case yields an empty string.
                default:
                    return "";
            }
        }
        #endregion
    }
}
