/*
 * Declares six report operations, each writing its output to the given filePath. Auction reports
 * come as PDF, admin PDF, Excel or table output, and event logs are exported with sport and filter
 * models. Five operations return a Task, while GetConversationReport is synchronous and returns
 * void.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using alveLix.Services.Models;
using Newtonsoft.Json.Linq;

namespace alveLix.Services.Report
{
    public interface IReportService
    {
        Task GetAuctionPDFReport(string auctionId, string filePath, string languageCode);

        Task GetAuctionAdminPDFReport(string auctionId, string filePath, string languageCode, string reportAdditionalInfo);

        Task GetEventLogsToExport(string auctionId, string filePath, string languageCode, string marketCode, string rightsHolderCode, JArray sports, FilterModel filter, AdvancedFilterModel advancedFilter);

        Task GetAuctionExcelReport(string auctionId, string filePath, string languageCode, string marketCode);

        /// <summary>
        /// The table report is built from an HTML string plus a list of CSS entries rather than
        /// from the auction data alone.
        /// </summary>
        Task GetAuctionTableReport(string auctionId, string htmlStream, string filePath, List<string> cssList);

        void GetConversationReport(string conversation, string filePath);
    }
}
