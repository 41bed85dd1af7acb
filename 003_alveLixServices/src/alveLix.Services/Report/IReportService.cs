using System.Collections.Generic;
using System.Threading.Tasks;

namespace alveLix.Services.Report
{
    public interface IReportService
    {
        Task GetAuctionPDFReport(string auctionId, string filePath, string languageCode);

        Task GetAuctionExcelReport(string auctionId, string filePath, string languageCode, string marketCode);

        Task GetAuctionTableReport(string auctionId, string htmlStream, string filePath, List<string> cssList);

        void GetConversationReport(string conversation, string filePath);
    }
}
