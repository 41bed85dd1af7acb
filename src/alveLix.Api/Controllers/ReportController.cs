/*
 * Serves generated auction reports and event-log exports as file downloads. Each action builds a
 * download name from the auction id and maps a GUID-prefixed path under ~/Reports. It then awaits
 * the report service to write the file at that path and streams the file back as an attachment.
 * The GET actions take ids from the route, and two of them also read settings from the query
 * string of the referring page. The POST actions read fields from a dynamic JSON body.
 */
using alveLix.Api.Helpers;
using alveLix.Services;
using alveLix.Services.Audit;
using alveLix.Services.Models;
using alveLix.Services.Report;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Report")]
    public class ReportController : ApiController
    {
        private readonly IReportService _reportService;
        private readonly IAuditService _auditService;

        public ReportController(IReportService reportService, IAuditService auditService)
        {
            _reportService = reportService;
            _auditService = auditService;
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctionPDFReport/{auctionId}/{languageCode}")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetAuctionPDFReport(string auctionId, string languageCode)
        {
            // For auctionId "42" the client receives "PDF_42.pdf", while the disk copy is
            // "<guid>_PDF_42.pdf". The GUID keeps concurrent requests for the same auction from
            // overwriting each other's file.
            var fileNameToSave = "PDF_" + auctionId + ".pdf";
            var filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + fileNameToSave);

            // The service must finish writing the file before it is opened below, which is why the
            // call is awaited.
            await _reportService.GetAuctionPDFReport(auctionId, filePath, languageCode);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            // DeleteOnClose removes the file from disk once the response stream is disposed after
            // sending. FileShare.Read lets other readers open it meanwhile.
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileNameToSave;
            return result;
        }

        [HttpPost]
        [Authorize]
        [Route("GetAuctionAdminPDFReport")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetAuctionAdminPDFReport(dynamic data)
        {
            // The posted JSON must contain auctionId, languageCode and reportAdditionalInfo. A
            // missing property makes the dynamic .Value access fail at runtime.
            string auctionId = data.auctionId.Value;
            string languageCode = data.languageCode.Value;
            string reportAdditionalInfo = data.reportAdditionalInfo.Value;

            // GetFileName keeps only the text after the last path separator, so the attachment
            // name carries no directory part.
            var fileNameToSave = Path.GetFileName("Report_PDF_" + auctionId + ".pdf");
            var filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + fileNameToSave);

            await _reportService.GetAuctionAdminPDFReport(auctionId, filePath, languageCode, reportAdditionalInfo);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileNameToSave;
            return result;
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctionExcelReport/{auctionId}/{languageCode}")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetAuctionExcelReport(string auctionId, string languageCode)
        {
            var fileNameToSave = "XLS_" + auctionId + ".xlsx";
            var filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + fileNameToSave);
            
            // These values come from the query string of the page that made the request, not from
            // this request's URL. With no referrer, the query is empty and marketCode is null.
            var requestParameters = HttpUtility.ParseQueryString(HttpContext.Current.Request.UrlReferrer?.Query ?? string.Empty);
            var marketCode = requestParameters["marketCode"];

            await _reportService.GetAuctionExcelReport(auctionId, filePath, languageCode, marketCode);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileNameToSave;
            return result;
        }

        [HttpGet]
        [Authorize]
        [Route("GetEventLogsToExport/{auctionId}/{languageCode}/{advancedFilter}")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetEventLogsToExport(string auctionId, string languageCode, string advancedFilter)
        {
            var fileNameToSave = "EventLogs_" + auctionId + ".xlsx";
            var filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + fileNameToSave);

            var requestParameters = HttpUtility.ParseQueryString(HttpContext.Current.Request.UrlReferrer?.Query ?? string.Empty);
            var marketCode = requestParameters["marketCode"];
            var rightsHolderCode = requestParameters["rightsHolderCode"];
            // The referrer must carry a sports parameter holding a JSON array, because
            // JArray.Parse gets no fallback here.
            var sports = JArray.Parse(requestParameters["sports"]);
            // The route segment is decoded once more before JSON parsing. For example, "%7B%7D"
            // becomes "{}".
            advancedFilter = HttpUtility.UrlDecode(advancedFilter);

            FilterModel filter = null;
            // A filter is built only when the referrer query has a "filter" key. Otherwise null is
            // passed to the service.
            if (requestParameters.AllKeys.Any(x => x == "filter"))
            {
                // The raw filter text is wrapped so it deserializes as a dictionary with one
                // "filter" entry; for example, {"take":10,"page":1} becomes
                // {"filter":{"take":10,"page":1}}. Every occurrence of "assetRightCode" in the
                // text, keys and values alike, is rewritten to "AssetRightCode".
                var strJson = ("{\"filter\":" + requestParameters["filter"] + "}").Replace("assetRightCode", "AssetRightCode");
                var filterJson = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(strJson);
                // take and page go through ToString and int.Parse, so a non-integer value throws.
                // sort and filters are passed on as the deserialized dynamic objects.
                filter = new FilterModel
                {
                    take = int.Parse(filterJson["filter"]["take"].ToString()),
                    page = int.Parse(filterJson["filter"]["page"].ToString()),
                    sort = filterJson["filter"]["sort"],
                    filters = filterJson["filter"]["filters"]
                };
            }

            var advancedFilterModel = JsonConvert.DeserializeObject<AdvancedFilterModel>(advancedFilter);
            await _reportService.GetEventLogsToExport(auctionId, filePath, languageCode, marketCode, rightsHolderCode, sports, filter, advancedFilterModel);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileNameToSave;
            return result;
        }

        [HttpPost]
        [Authorize]
        [Route("GetAuctionTableReport")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> GetAuctionTableReport(dynamic data)
        {
            // Declared with var, auctionId stays dynamic here, unlike the string locals in the
            // admin PDF action.
            var auctionId = data.auctionId.Value;
            string bidHtmlStream = data.htmlStream.Value;
            // string.Concat joins the already-built name with ".pdf". For id 7 this gives
            // "AuctionHtmlTable_7.pdf".
            string pdfFileName = Path.GetFileName(string.Concat("AuctionHtmlTable_" + auctionId, ".pdf"));
            string filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + pdfFileName);

            List<string> stylesPath = new List<string>();
            // The three root-relative stylesheet paths are mapped to absolute disk paths and
            // handed to the service alongside the posted HTML.
            stylesPath.Add(HttpContext.Current.Server.MapPath("/content/site.css"));
            stylesPath.Add(HttpContext.Current.Server.MapPath("/content/bootstrap.css"));
            stylesPath.Add(HttpContext.Current.Server.MapPath("/content/datatables-angular.bootstrap.css"));

            await _reportService.GetAuctionTableReport(auctionId, bidHtmlStream, filePath, stylesPath);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = pdfFileName;
            return result;
        }
    }
}
