/*
 * Records and reads two kinds of audit data: technical log entries (Log) and per-auction event
 * history (EventHistory). The two Create methods build a record stamped with the current UTC time
 * and hand it to the cache service's PublishMessage under the name "Log" or "EventLog". They
 * insert it through the repository only when that call returns 0, and any failure is written to
 * the Windows event log instead of being thrown. The grid methods query without tracking and
 * narrow rows by auction, viewer role and optional filters. DataTableFilter then pages, sorts and
 * searches, and the rows are wrapped in a JObject with draw, recordsTotal, recordsFiltered and
 * data, the shape a DataTables server-side grid reads. The export pair first builds a localized
 * JArray for one auction, then writes it to a spreadsheet file on a background task.
 */
using alveLix.Core.Data;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Common;
using alveLix.Core.Domain.Users;
using alveLix.Services.Auctions;
using alveLix.Services.Cache;
using alveLix.Services.Helpers;
using alveLix.Services.Localization;
using alveLix.Services.Models;
using alveLix.Services.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace alveLix.Services.Audit
{
    /// <summary>
    /// Audit service
    /// </summary>
    public class AuditService : IAuditService
    {
        #region fields

        private readonly IRepository<EventHistory> _eventHistoryRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Log> _logRepository;
        private readonly IRepository<Auction> _auctionRepository;
        private readonly IAuctionService _auctionService;
        private readonly IUserService _userService;
        private object pLock = new object();
        private readonly ICacheService _cacheService;
        private readonly ILocalizationService _localizationService;

        #endregion fields

        #region ctor

        public AuditService(IRepository<Customer> customerRepository, IRepository<EventHistory> eventHistoryRepository, IRepository<Log> logRepository, IRepository<Auction> auctionRepository,
                             IAuctionService auctionService, IUserService userService,
                             ICacheService cacheService, ILocalizationService localizationService)
        {
            this._customerRepository = customerRepository;
            this._eventHistoryRepository = eventHistoryRepository;
            this._logRepository = logRepository;
            this._auctionRepository = auctionRepository;
            this._auctionService = auctionService;
            this._userService = userService;
            this._cacheService = cacheService;
            this._localizationService = localizationService;
        }

        #endregion ctor

        #region Methods

        /// <summary>
        /// Never throws to the caller. exception may be null, in which case FullMessage is empty.
        /// auctionId is not stored on the Log record; it appears only in the event log text written
        /// when logging itself fails.
        /// </summary>
        public virtual void CreateLog(LogLevelEnum logLevel, Guid customerId, Guid auctionId, string ipAddress, string message, Exception exception = null)
        {
            try
            {
                // A ThreadAbortException is dropped without any record, so an aborted thread
                // leaves no log entry at all.
                if (exception != null && (exception is System.Threading.ThreadAbortException))
                    return;

                DateTime currentDate = DateTime.UtcNow;
                // Joins the innermost exception's message with the stack trace of the outer
                // exception passed in, separated by a space. A wrapper around an inner error
                // therefore yields the inner message followed by the wrapper's stack trace.
                string fullMessage = exception == null ? string.Empty : exception.GetBaseException().Message + " " + exception.StackTrace;

                // The Id is generated here, and the creation and update stamps share one timestamp
                // and the fixed author "System".
                var log = new Log()
                {
                    Id = Guid.NewGuid(),
                    LogLevel = logLevel.ToString(),
                    Message = message,
                    FullMessage = fullMessage,
                    IpAddress = ipAddress,
                    CustomerId = customerId,
                    CreatedOnUtc = currentDate,
                    UpdatedOnUtc = currentDate,
                    CreatedBy = "System",
                    UpdatedBy = "System"
                };

                // The record is inserted directly only when PublishMessage returns 0; for any
                // other return value the repository is not touched here.
                long publish = _cacheService.PublishMessage("Log", log);
                if (publish == 0)
                    _logRepository.Insert(log);
            }
            catch (Exception ex)
            {
                // Failures in building, publishing or inserting are swallowed after the auction id
                // and the whole exception chain are written under source "AuditService". If
                // writing to the event log also fails, that exception escapes.
                using (var eventLog = new EventLog())
                {
                    eventLog.Source = "AuditService";
                    eventLog.WriteEntry(auctionId.ToString() + System.Environment.NewLine + ex.GetAllMessagesAndStackTrace(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Customer and AuctionId are always projected as null, so those two grid columns come back
        /// empty. totalRecords counts the whole log table before any search.
        /// </summary>
        public virtual object GetLogs(DataTablesParam param)
        {
            // Column names and data types are matched by position and both arrays hold seven
            // entries. Adding a column means extending both arrays in the same order and setting a
            // JSON property of that name below.
            string[] arrSelectedCols = new string[] { "customer", "auctionId", "logLevel", "registerDate", "message", "fullMessage", "ipAddress" };
            DataType[] arrDataTypeCols = new DataType[] { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };
            int totalRecords = _logRepository.TableNoTracking.Count();
            var query = _logRepository.TableNoTracking.Select(l => new LogModel
            {
                Customer = null,
                AuctionId = null,
                LogLevel = l.LogLevel,
                RegisterDate = l.CreatedOnUtc,
                IpAddress = l.IpAddress,
                Message = l.Message,
                FullMessage = l.FullMessage
            });

            int totalFilteredRecords = 0;
            DataTableFilter dataTableFilter = new DataTableFilter();
            // The filter returns the narrowed query typed as object and reports the post-search
            // count through the out parameter. The cast back is needed before ToList runs the
            // query.
            query = (IQueryable<LogModel>)dataTableFilter.FilterPagingSortingSearch(param, query, out totalFilteredRecords, arrSelectedCols, arrDataTypeCols);
            List<LogModel> objLogList = query.ToList();

            dynamic viewModel = new Newtonsoft.Json.Linq.JObject();
            // draw echoes the request counter. Convert.ToInt32 gives 0 for a null sEcho and throws
            // FormatException for non-numeric text.
            viewModel.draw = Convert.ToInt32(param.sEcho);
            viewModel.recordsTotal = totalRecords;
            viewModel.recordsFiltered = totalFilteredRecords;
            viewModel.data = new JArray();

            // Each row is copied into a JObject whose property names match arrSelectedCols.
            for (int i = 0; i < objLogList.Count; i++)
            {
                dynamic log = new Newtonsoft.Json.Linq.JObject();
                log.customer = objLogList[i].Customer;
                log.auctionId = objLogList[i].AuctionId;
                log.logLevel = objLogList[i].LogLevel;
                log.registerDate = objLogList[i].RegisterDate;
                log.message = objLogList[i].Message;
                log.fullMessage = objLogList[i].FullMessage;
                log.ipAddress = objLogList[i].IpAddress;

                ((JArray)viewModel.data).Add(log);
            }

            return viewModel;
        }

        /// <summary>
        /// Gets the error logs registered between two dates, the newest first
        /// </summary>
        public virtual List<LogModel> GetErrorLogsByDate(DateTime startDate, DateTime endDate)
        {
            // The enum name is taken into a local first, so the query compares the stored LogLevel
            // text with a plain string. Both date bounds are inclusive.
            string error = LogLevelEnum.Error.ToString();
            return _logRepository.TableNoTracking
                .Where(l => l.LogLevel == error && l.CreatedOnUtc >= startDate && l.CreatedOnUtc <= endDate)
                .OrderByDescending(l => l.CreatedOnUtc)
                .Select(l => new LogModel
                {
                    LogLevel = l.LogLevel,
                    RegisterDate = l.CreatedOnUtc,
                    IpAddress = l.IpAddress,
                    Message = l.Message,
                    FullMessage = l.FullMessage
                }).ToList();
        }

        /// <summary>
        /// Gets the refused bids of an auction whose bidders were shown a warning message (BidErr, BidErrMin), the newest first
        /// </summary>
        public virtual List<EventHistory> GetAcknowledgeMessageWarningBids(Guid auctionId)
        {
            // StartsWith("BidErr") matches every refused-bid description with that prefix, which
            // covers both BidErr and BidErrMin.
            string bidRefused = EventHistorySubTypeEnum.BidRefused.ToString();
            return _eventHistoryRepository.TableNoTracking
                .Where(c => c.AuctionId == auctionId && c.EventHistorySubTypeCode == bidRefused && c.Description.StartsWith("BidErr"))
                .OrderByDescending(c => c.RegisterDate).ToList();
        }

        /// <summary>
        /// Resolves display names for the user and the company through the auction service, builds
        /// an EventHistory, and stores it with the same publish-then-insert fallback as CreateLog.
        /// UserCode holds the composed display name. CreatedBy and UpdatedBy hold the raw
        /// companyCode, which is the value the read methods filter on and show as the user.
        /// </summary>
        public virtual void CreateEventLog(EventHistoryTypeEnum eventType, EventHistorySubTypeEnum eventSubType, Guid auctionId, string companyCode, string userCode, string ipAddress, string description)
        {
            try
            {
                // author falls back to the raw userCode when userCode is empty or no user with
                // that code is found in the auction.
                var author = userCode;

                //Obtenemos los alias a utilizar
                string companyName = string.Empty;
                if (!string.IsNullOrEmpty(userCode))
                {
                    var user = _auctionService.GetUser(auctionId.ToString(), userCode);
                    if (user != null)
                        author = user.Alias;
                }

                BidderList bidder;
                // companyName stays empty when companyCode is empty or no bidder matches, which
                // drops the bracketed part below.
                if (!string.IsNullOrEmpty(companyCode))
                {
                    bidder = _auctionService.GetBidder(auctionId.ToString(), companyCode);
                    if (bidder != null)
                        companyName = bidder.Alias;
                }

                string finalUserName = string.Empty;
                // Suspension events are stored with an empty UserCode. For other events, alias U1
                // with company alias C1 gives "U1(C1)", and U1 without a company gives just "U1".
                if (eventSubType != EventHistorySubTypeEnum.Suspension)
                    finalUserName = string.IsNullOrEmpty(companyName)
                        ? author
                        : author + "(" + companyName + ")";

                DateTime currentDate = DateTime.UtcNow;
                var eventLog = new EventHistory
                {
                    AuctionId = auctionId,
                    UserCode = finalUserName,
                    EventHistoryTypeCode = eventType.ToString(),
                    EventHistorySubTypeCode = eventSubType.ToString(),
                    RegisterDate = currentDate,
                    Description = description,
                    IpAddress = ipAddress,
                    CreatedOnUtc = currentDate,
                    UpdatedOnUtc = currentDate,
                    CreatedBy = companyCode,
                    UpdatedBy = companyCode
                };

                // Same rule as in CreateLog: a direct insert happens only when PublishMessage
                // returns 0.
                long publish = _cacheService.PublishMessage("EventLog", eventLog);
                if (publish == 0)
                    _eventHistoryRepository.Insert(eventLog);
            }
            catch (Exception ex)
            {
                // Lookup, publish and insert failures are all swallowed here and reported to the
                // Windows event log together with the auction id.
                using (var eventLog = new EventLog())
                {
                    eventLog.Source = "AuditService";
                    eventLog.WriteEntry(auctionId.ToString() + System.Environment.NewLine + ex.GetAllMessagesAndStackTrace(), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// What a caller sees depends on its role. An owner sees every event of the auction, and a
        /// bidder of the auction sees its own events plus all Start, End, Suspension and
        /// OvertimeChanged events. Anyone else sees only events whose CreatedBy equals companyCode,
        /// ignoring case. recordsTotal counts rows after this scoping but before the grid's search.
        /// </summary>
        public virtual object GetEventLogs(string auctionId, bool isOwner, string companyCode, string languageCode, DataTablesParam param)
        {
            // Only emptiness is checked. The stored AuctionId is compared with this argument as
            // text, not parsed as a Guid.
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            string[] arrSelectedCols = new string[] { "registerDate",
                                                      "eventHistoryTypeCode",
                                                      "eventHistorySubTypeCode",
                                                      "description",
                                                      "userCode",
                                                      "ipAddress"
                                                    };

            DataType[] arrDataTypeCols = new DataType[] { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };
            IQueryable<EventHistory> query = null;
            // Computed for every caller. An owner who is also listed as a bidder still takes the
            // owner branch and is never masked below.
            bool isAuctionBidder = _auctionService.GetBiddersList(auctionId).Any(b => b.CompanyCode == companyCode);
            if (isOwner)
                query = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId);
            else
            {
                if (isAuctionBidder)
                    query = GetSupplierEventHistory(auctionId, companyCode);
                else
                    query = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId && c.CreatedBy.ToLower() == companyCode.ToLower());
            }

            // Counted before the grid's search, so recordsTotal reflects everything this caller
            // may see.
            int totalRecords = query.Count();

            int totalFilteredRecords = 0;
            DataTableFilter dataTableFilter = new DataTableFilter();
            // The language's resource strings and the localization service are passed to the
            // event-history variant of the filter, unlike GetLogs, which uses the plain variant.
            var resources = _localizationService.GetResourcesLocaleString(languageCode);

            query = (IQueryable<EventHistory>)dataTableFilter.FilterPagingSortingSearchForEventHistory(param, query, out totalFilteredRecords,
                                                                              arrSelectedCols, arrDataTypeCols, resources, _localizationService);
            List<EventHistory> objEventHistoryList = query.ToList();

            dynamic viewModel = new Newtonsoft.Json.Linq.JObject();
            viewModel.draw = Convert.ToInt32(param.sEcho);
            viewModel.recordsTotal = totalRecords;
            viewModel.recordsFiltered = totalFilteredRecords;
            viewModel.data = new JArray();

            for (int i = 0; i < objEventHistoryList.Count; i++)
            {
                dynamic eventHistory = new Newtonsoft.Json.Linq.JObject();
                eventHistory.eventHistoryTypeCode = EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode);
                eventHistory.eventHistorySubTypeCode = EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode);
                eventHistory.registerDate = objEventHistoryList[i].RegisterDate;

                string desc = "";
                // Deletion events in BiddingEvents first get their description rewritten for the
                // viewer by GetCompanyTextForMessageRecipient, which receives isOwner. The result
                // is then translated by subtype like every other row.
                if (objEventHistoryList[i].EventHistoryTypeCode == EventHistoryTypeEnum.BiddingEvents.ToString() && objEventHistoryList[i].EventHistorySubTypeCode == EventHistorySubTypeEnum.Deletion.ToString())
                {
                    desc = _localizationService.GetCompanyTextForMessageRecipient(auctionId, languageCode, isOwner, objEventHistoryList[i].Description);
                }
                else desc = objEventHistoryList[i].Description;

                eventHistory.description = _localizationService.GetTranslationForLogDescription(objEventHistoryList[i].EventHistorySubTypeCode, languageCode, desc);
                
                // A non-owner bidder sees Start, End, Suspension and OvertimeChanged rows with a
                // blank IP and user, including such rows it created itself. Its other rows, and
                // every row shown to owners and non-bidders, keep IpAddress and CreatedBy.
                if (isAuctionBidder && IsEventAvailableToSupplier(objEventHistoryList[i].EventHistorySubTypeCode) && !isOwner)
                {
                    eventHistory.ipAddress = string.Empty;
                    eventHistory.userCode = string.Empty;
                }

                else
                {
                    //Owner user can see all Ips from suppliers
                    eventHistory.ipAddress = objEventHistoryList[i].IpAddress;
                    // The userCode column shows CreatedBy, the company code stored at creation,
                    // not the composed UserCode name.
                    eventHistory.userCode = objEventHistoryList[i].CreatedBy;
                }


                ((JArray)viewModel.data).Add(eventHistory);
            }

            return viewModel;
        }

        /// <summary>
        /// Gets the event logs of all auctions for a DataTables grid
        /// </summary>
        public virtual object GetEventLogs(DataTablesParam param)
        {
            // Not scoped to any auction: every event history row is searchable. Descriptions are
            // returned untranslated, while type and subtype codes are turned into resource keys.
            string[] arrSelectedCols = new string[] { "auctionId", "registerDate", "eventHistoryTypeCode", "eventHistorySubTypeCode", "description", "createdBy", "ipAddress" };
            DataType[] arrDataTypeCols = new DataType[] { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };

            int totalRecords = _eventHistoryRepository.TableNoTracking.Count();
            int totalFilteredRecords = 0;
            // The unscoped table goes straight to the plain filter, and totalRecords is the count
            // of the whole table.
            var query = (IQueryable<EventHistory>)new DataTableFilter().FilterPagingSortingSearch(param, _eventHistoryRepository.TableNoTracking, out totalFilteredRecords, arrSelectedCols, arrDataTypeCols);
            List<EventHistory> objEventHistoryList = query.ToList();

            dynamic viewModel = new JObject();
            viewModel.draw = Convert.ToInt32(param.sEcho);
            viewModel.recordsTotal = totalRecords;
            viewModel.recordsFiltered = totalFilteredRecords;
            viewModel.data = new JArray();

            foreach (var item in objEventHistoryList)
            {
                dynamic eventHistory = new JObject();
                eventHistory.auctionId = item.AuctionId;
                eventHistory.registerDate = item.RegisterDate;
                eventHistory.eventHistoryTypeCode = EventHistoryHelpers.GetEventHistoryTypeKey(item.EventHistoryTypeCode);
                eventHistory.eventHistorySubTypeCode = EventHistoryHelpers.GetEventHistorySubTypeKey(item.EventHistorySubTypeCode);
                eventHistory.description = item.Description;
                eventHistory.userCode = item.CreatedBy;
                eventHistory.ipAddress = item.IpAddress;

                ((JArray)viewModel.data).Add(eventHistory);
            }

            return viewModel;
        }

        /// <summary>
        /// Works like the first overload but without bidder handling. An owner sees all events of
        /// the auction, and anyone else sees only rows whose CreatedBy equals userCode, ignoring
        /// case; the advanced filters then narrow the rows further. No column is masked and
        /// Deletion descriptions are not rewritten. filters is read without a null check, so
        /// callers must pass an instance.
        /// </summary>
        public object GetEventLogs(string auctionId, bool isOwner, string userCode, string languageCode, DataTablesParam param, AdvancedFilterModel filters)
        {
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            string[] arrSelectedCols = new string[] { "registerDate",
                                                      "eventHistoryTypeCode",
                                                      "eventHistorySubTypeCode",
                                                      "description",
                                                      "userCode",
                                                      "ipAddress"
                                                    };

            DataType[] arrDataTypeCols = new DataType[] { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };

            // recordsTotal counts every event of the auction, even when a non-owner's query is
            // narrower, so it can exceed what that caller can page through.
            int totalRecords = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId).Count();

            IQueryable<EventHistory> query = null;
            if (isOwner)
                query = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId);
            else
                query = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId
                    && c.CreatedBy.ToLower() == userCode.ToLower());


            // Both date bounds are exclusive and apply to CreatedOnUtc, not RegisterDate. For
            // example, a StartDate of 10:00 excludes an event created exactly at 10:00.
            if (filters.StartDate != null)
            {
                query = query.Where(c => c.CreatedOnUtc > filters.StartDate);
            }
            if (filters.EndDate != null)
            {
                query = query.Where(c => c.CreatedOnUtc < filters.EndDate);
            }

            // Company must equal CreatedBy as written; unlike the role scoping above, no ToLower
            // is applied.
            if (!string.IsNullOrEmpty(filters.Company))
            {
                query = query.Where(c => c.CreatedBy == filters.Company );
            }

            // A null or empty list means no restriction. Otherwise a row passes only if its stored
            // type code is in the list, and the subtype list narrows the result further in the
            // same way.
            if (filters.Events != null && filters.Events.Count > 0)
            {
                query = query.Where(d => filters.Events.Contains(d.EventHistoryTypeCode));
            }
            if (filters.SubEvents != null && filters.SubEvents.Count > 0)
            {
                query = query.Where(d => filters.SubEvents.Contains(d.EventHistorySubTypeCode));
            }






            int totalFilteredRecords = 0;
            DataTableFilter dataTableFilter = new DataTableFilter();
            var resources = _localizationService.GetResourcesLocaleString(languageCode);

            query = (IQueryable<EventHistory>)dataTableFilter.FilterPagingSortingSearchForEventHistory(param, query, out totalFilteredRecords,
                                                                              arrSelectedCols, arrDataTypeCols, resources, _localizationService);
            List<EventHistory> objEventHistoryList = query.ToList();

            dynamic viewModel = new Newtonsoft.Json.Linq.JObject();
            viewModel.draw = Convert.ToInt32(param.sEcho);
            viewModel.recordsTotal = totalRecords;
            viewModel.recordsFiltered = totalFilteredRecords;
            viewModel.data = new JArray();

            for (int i = 0; i < objEventHistoryList.Count; i++)
            {
                dynamic eventHistory = new Newtonsoft.Json.Linq.JObject();
                eventHistory.eventHistoryTypeCode = EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode);
                eventHistory.eventHistorySubTypeCode = EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode);
                eventHistory.userCode = objEventHistoryList[i].CreatedBy;
                eventHistory.registerDate = objEventHistoryList[i].RegisterDate;
                eventHistory.description = _localizationService.GetTranslationForLogDescription(objEventHistoryList[i].EventHistorySubTypeCode, languageCode, objEventHistoryList[i].Description);
                eventHistory.ipAddress = objEventHistoryList[i].IpAddress;

                ((JArray)viewModel.data).Add(eventHistory);
            }

            return viewModel;
        }


        /// <summary>
        /// Runs the export on a thread-pool task and returns it without awaiting, so errors from
        /// the lookups or the spreadsheet writer surface only when the caller observes the task.
        /// The auction must have a bidder flagged IsOwner. Otherwise FirstOrDefault returns null
        /// and reading CompanyCode throws inside the task.
        /// </summary>
        public Task GetEventLogsToExport(JArray data, string auctionId, string languageCode, AdvancedFilterModel filters, string filePath)
        {

            return Task.Run(() =>
            {
                var auction = _auctionService.GetAuctionById(auctionId);
                var users = _auctionService.GetAllUsers(auctionId);
                // The time zone difference comes from the auction's time zone code, start date and
                // owner company, and is handed to the writer together with the rows and users.
                var timesZoneDifference= _auctionService.GetTimezoneDifference(auction.Id, auction.TimeZoneCode, auction.StartDate, auction.Bidders.FirstOrDefault(bidder => bidder.IsOwner).CompanyCode);
                // Six localized column headers in the order date, type, event, description, user,
                // IP.
                var titles = new string[] { _localizationService.GetResource("Logs_Date", languageCode),
                                            _localizationService.GetResource("Logs_Type", languageCode),
                                            _localizationService.GetResource("Logs_Event", languageCode),
                                            _localizationService.GetResource("Logs_Description", languageCode),
                                            _localizationService.GetResource("Logs_User", languageCode),
                                            _localizationService.GetResource("Logs_IP", languageCode)
                                            };

                ExcelHelper excelHelper = new ExcelHelper();
                excelHelper.GenerateLogXLS(data, timesZoneDifference, titles, users, filePath);
            });

        }

        /// <summary>
        /// Builds the full, unpaged export set for one auction, with no role scoping or masking.
        /// The rows are every event of the auction, newest CreatedOnUtc first, narrowed by filters
        /// when it is not null. Type, subtype and description are already localized into
        /// languageCode.
        /// </summary>
        public JArray GetDataEventLogsToExport(string auctionId, string languageCode, AdvancedFilterModel filters)
        {
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            string[] arrSelectedCols = new string[] { "registerDate",
                                                      "eventHistoryTypeCode",
                                                      "eventHistorySubTypeCode",
                                                      "description",
                                                      "userCode",
                                                      "ipAddress"
                                                    };

            DataType[] arrDataTypeCols = new DataType[] { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };

            int totalRecords = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId).Count();

            IQueryable<EventHistory> query = null;

            query = _eventHistoryRepository.TableNoTracking.Where(c => c.AuctionId.ToString() == auctionId);

            // Unlike the grid overload, a null filters object is allowed and simply means the
            // auction's full history. Inside it the same rules apply: exclusive date bounds on
            // CreatedOnUtc and an exact Company match.
            if (filters != null)
            {
                if (filters.StartDate != null)
                {
                    query = query.Where(c => c.CreatedOnUtc > filters.StartDate);
                }
                if (filters.EndDate != null)
                {
                    query = query.Where(c => c.CreatedOnUtc < filters.EndDate);
                }

                if (!string.IsNullOrEmpty(filters.Company))
                {
                    query = query.Where(c => c.CreatedBy == filters.Company);
                }

                if (filters.Events != null && filters.Events.Count > 0)
                {
                    query = query.Where(d => filters.Events.Contains(d.EventHistoryTypeCode));
                }
                if (filters.SubEvents != null && filters.SubEvents.Count > 0)
                {
                    query = query.Where(d => filters.SubEvents.Contains(d.EventHistorySubTypeCode));
                }
            }

            // The query runs here once, and all matching rows are loaded into memory.
            List<EventHistory> objEventHistoryList = query.OrderByDescending(x => x.CreatedOnUtc).ToList();

            // A per-call cache of localized text, so each distinct resource key and each distinct
            // subtype-and-description pair is looked up only once. For example, 500 Start rows
            // with the same description cost one type lookup, one subtype lookup and one
            // translation. Type keys, subtype keys and composite keys all share this one
            // dictionary.
            var dicLocaleResources = new Dictionary<string, string>();

            JArray jsonResults = new JArray();
            for (int i = 0; i < objEventHistoryList.Count; i++)
            {
                dynamic eventHistory = new Newtonsoft.Json.Linq.JObject();

                if (!dicLocaleResources.ContainsKey(EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode)))
                {
                    dicLocaleResources.Add(EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode), _localizationService.GetResource(EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode), languageCode) );
                }
                eventHistory.eventHistoryTypeCode = dicLocaleResources[EventHistoryHelpers.GetEventHistoryTypeKey(objEventHistoryList[i].EventHistoryTypeCode)];

                if (!dicLocaleResources.ContainsKey(EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode)))
                {
                    dicLocaleResources.Add(EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode), _localizationService.GetResource(EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode), languageCode) );
                }
                eventHistory.eventHistorySubTypeCode = dicLocaleResources[EventHistoryHelpers.GetEventHistorySubTypeKey(objEventHistoryList[i].EventHistorySubTypeCode)]; 

                eventHistory.userCode = objEventHistoryList[i].CreatedBy;
                eventHistory.registerDate = objEventHistoryList[i].RegisterDate;
                
                // The composite key is the subtype code, an underscore and the raw description,
                // because the translation depends on both.
                if (!dicLocaleResources.ContainsKey(string.Format("{0}_{1}", objEventHistoryList[i].EventHistorySubTypeCode, objEventHistoryList[i].Description)))
                {
                    dicLocaleResources.Add(string.Format("{0}_{1}", objEventHistoryList[i].EventHistorySubTypeCode, objEventHistoryList[i].Description), _localizationService.GetTranslationForLogDescription(objEventHistoryList[i].EventHistorySubTypeCode, languageCode, objEventHistoryList[i].Description) );
                }
                eventHistory.description = dicLocaleResources[string.Format("{0}_{1}", objEventHistoryList[i].EventHistorySubTypeCode, objEventHistoryList[i].Description)]; 

                // ipAddress and userCode come straight from the row, so the export shows them for
                // every event.
                eventHistory.ipAddress = objEventHistoryList[i].IpAddress;

                jsonResults.Add(eventHistory);
            }

            return jsonResults;
        }


        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Returns rows of the auction that the given company created, compared ignoring case, plus
        /// every Suspension, Start, End and OvertimeChanged row regardless of creator. It stays an
        /// IQueryable, so counting, search and paging run on it afterwards.
        /// </summary>
        private IQueryable<EventHistory> GetSupplierEventHistory(string auctionId, string idCode)
        {
            return _eventHistoryRepository.TableNoTracking.Where(c =>
                c.AuctionId.ToString() == auctionId && (
                    c.CreatedBy.ToLower() == idCode.ToLower() ||
                    c.EventHistorySubTypeCode == EventHistorySubTypeEnum.Suspension.ToString() ||
                    c.EventHistorySubTypeCode == EventHistorySubTypeEnum.Start.ToString() ||
                    c.EventHistorySubTypeCode == EventHistorySubTypeEnum.End.ToString() ||
                    c.EventHistorySubTypeCode == EventHistorySubTypeEnum.OvertimeChanged.ToString()));
        }


        /// <summary>
        /// True for exactly the four subtypes GetSupplierEventHistory shows to every bidder.
        /// GetEventLogs uses it to blank IP and user on those rows for non-owner bidders, so both
        /// lists must change together when a shared subtype is added.
        /// </summary>
        private bool IsEventAvailableToSupplier(string eventType)
        {
            return eventType == EventHistorySubTypeEnum.End.ToString() ||
            eventType == EventHistorySubTypeEnum.Start.ToString() ||
            eventType == EventHistorySubTypeEnum.Suspension.ToString() ||
            eventType == EventHistorySubTypeEnum.OvertimeChanged.ToString();
        }
        #endregion Private Methods
    }
}
