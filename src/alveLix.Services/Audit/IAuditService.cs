/*
 * Declares audit operations: writing error logs and event-history entries keyed by auction,
 * company, user and IP address, and reading them back for data tables, date ranges and exports.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using alveLix.Core.Domain.Audit;
using alveLix.Services.Models;

namespace alveLix.Services.Audit
{
    public interface IAuditService
    {
        void CreateLog(LogLevelEnum logLevel, Guid customerId, Guid auctionId, String ipAddress, String message, Exception exception);

        object GetLogs(DataTablesParam param);

        List<LogModel> GetErrorLogsByDate(DateTime startDate, DateTime endDate);

        List<EventHistory> GetAcknowledgeMessageWarningBids(Guid auctionId);

        void CreateEventLog(EventHistoryTypeEnum eventType, EventHistorySubTypeEnum eventSubType, Guid auctionId, string companyCode, string userCode, string ipAddress,
            string description);

        /// <summary>
        /// This overload and the one taking AdvancedFilterModel scope results by auction, owner
        /// flag, user and language. The overload below takes only DataTablesParam.
        /// </summary>
        object GetEventLogs(string auctionId, bool isOwner, string userCode, string languageCode, DataTablesParam param);

        object GetEventLogs(DataTablesParam param);

        object GetEventLogs(string auctionId, bool isOwner, string userCode, string languageCode, DataTablesParam param, AdvancedFilterModel filters);

        /// <summary>
        /// This is the only asynchronous member. It takes a JArray of the same shape that
        /// GetDataEventLogsToExport returns for the same auction, language and filters, together
        /// with a target file path.
        /// </summary>
        Task GetEventLogsToExport(JArray data, string auctionId, string languageCode, AdvancedFilterModel filters, string filePath);

        JArray GetDataEventLogsToExport(string auctionId, string languageCode, AdvancedFilterModel filters);
    }
}
