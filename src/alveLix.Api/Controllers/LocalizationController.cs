/*
 * Serves localized resource strings and languages under v1/Localization, passing each lookup,
 * edit, report and import to the injected localization service. Resource dictionaries are turned
 * into JSON objects before they are returned, and empty language codes are replaced with the
 * DefaultLanguageCode app setting. The Excel export writes a uniquely named temporary file under
 * ~/Reports and streams it back, deleting it when the stream closes. The import takes multipart
 * uploads, filters them by extension and hands each one to the service in turn. Three actions
 * share the GetResourceLocaleString route and differ by query parameters and by whether anonymous
 * callers may use them.
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Localization;
using alveLix.Services.Audit;
using alveLix.Services.Localization;
using alveLix.Services.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Localization")]
    public class LocalizationController : ApiController
    {
        private readonly ILocalizationService _localizationService;
        private readonly IAuditService _auditService;

        public LocalizationController(ILocalizationService localizationService, IAuditService auditService)
        {
            _localizationService = localizationService;
            _auditService = auditService;
        }

        [HttpPost]
        [Authorize]
        [Route("CreateResource")]
        public HttpResponseMessage CreateResource([FromBody]ResourceLocaleString resource)
        {
            _localizationService.CreateResource(resource);
            return Request.CreateResponse(HttpStatusCode.Created, resource);
        }

        [HttpPost]
        [Authorize]
        [Route("UpdateResource")]
        public HttpResponseMessage UpdateResource(ResourceLocaleString resource)
        {
            _localizationService.UpdateResource(resource);
            return Request.CreateResponse(HttpStatusCode.OK, resource);
        }

        [HttpGet]
        [Authorize]
        [Route("GetResourceLocaleStringById/{id}")]
        public HttpResponseMessage GetResourceLocaleStringById(string id)
        {
            var resource = _localizationService.GetResourceLocaleStringById(id);
            return Request.CreateResponse(HttpStatusCode.OK, resource);
        }

        [HttpGet]
        [Authorize]
        [Route("GetResourceLocaleString")]
        public HttpResponseMessage GetResourceLocaleString(string auctionId, string languageCode, string marketCode)
        {
            var dictionary = _localizationService.GetResourcesLocaleString(auctionId, languageCode, marketCode);
            //if nothing was found, fall back to the default language and market
            if (dictionary.Count() == 0)
            {
                // Only the language comes from configuration; auctionId is kept and the market
                // becomes a fixed code, so the retry stays scoped to the same auction.
                languageCode = ConfigurationManager.AppSettings["DefaultLanguageCode"];
                dictionary = _localizationService.GetResourcesLocaleString(auctionId, languageCode, "FenlalioGov");
            }

            // Serializing and reparsing into a JObject makes the body a JSON object rather than a
            // quoted string; JObject.Parse throws if the serialized text is not an object at the
            // top level.
            var jsonResult = JObject.Parse(JsonConvert.SerializeObject(dictionary, new KeyValuePairConverter()));
            return Request.CreateResponse(HttpStatusCode.OK, jsonResult);
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("GetResourceLocaleString")]
        public HttpResponseMessage GetResourceLocaleString(string languageCode)
        {
            // A missing or empty languageCode query value falls back to the configured default
            // before the lookup.
            if (string.IsNullOrEmpty(languageCode))
                languageCode = ConfigurationManager.AppSettings["DefaultLanguageCode"];

            var dictionary = _localizationService.GetResourcesLocaleString(languageCode);
            var jsonResult = JObject.Parse(JsonConvert.SerializeObject(dictionary, new KeyValuePairConverter()));
            return Request.CreateResponse(HttpStatusCode.OK, jsonResult);
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("GetResourceLocaleString")]
        public HttpResponseMessage GetResourceLocaleString(string languageCode, string scope)
        {
            if (string.IsNullOrEmpty(languageCode))
                languageCode = ConfigurationManager.AppSettings["DefaultLanguageCode"];

            // Same flow as the single-argument overload, with scope passed through unchanged and
            // never defaulted.
            var dictionary = _localizationService.GetResourcesLocaleString(languageCode, scope);
            var jsonResult = JObject.Parse(JsonConvert.SerializeObject(dictionary, new KeyValuePairConverter()));
            return Request.CreateResponse(HttpStatusCode.OK, jsonResult);
        }

        [HttpGet]
        [Authorize]
        [Route("GetResources")]
        public HttpResponseMessage GetResources(DataTablesParam param)
        {
           var resources = _localizationService.GetResources(param);

            var response = new HttpResponseMessage()
            {
                Content = new StringContent(JsonConvert.SerializeObject(resources))
            };
            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetResourceExcelReport")]
        public async Task<HttpResponseMessage> GetResourceExcelReport()
        {
            string fileName = "ResourcesXLS.xls";
            // The Guid prefix gives each request its own file, so concurrent exports do not
            // overwrite one another, while the download name stays the fixed fileName.
            string filePath = HttpContext.Current.Server.MapPath("~/Reports/" + Guid.NewGuid() + "_" + fileName);

            await _localizationService.GetResourcesExcelReport(filePath);

            var result = Request.CreateResponse(HttpStatusCode.OK);
            // DeleteOnClose removes the temporary file once the stream is disposed after the
            // response is sent.
            result.Content = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose));
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = fileName;
            return result;
        }

        [HttpPost]
        [Authorize]
        [Route("UploadResourceExcel")]
        public async Task<HttpResponseMessage> UploadResourceExcel()
        {
            string[] formats = new string[] { ".xls", ".xlsx" };
            HttpRequest httpRequest = HttpContext.Current.Request;
            List<FileInfo> files = new List<FileInfo>();
            string account = HttpContext.Current.User.Identity.Name;

            // A request with no files gets 400; when files are present the result is 200 even if
            // every one was skipped for its extension.
            if (httpRequest.Files.Count > 0)
            {
                // Enumerating Files yields the form field names, which are then used to fetch each
                // posted file.
                foreach (string file in httpRequest.Files)
                {
                    var postedFile = httpRequest.Files[file];

                    //validate file format
                    bool formatCheck = formats.Any(x => x.Equals(Path.GetExtension(postedFile.FileName.ToLower()), StringComparison.OrdinalIgnoreCase));

                    if (formatCheck)
                    {
                        var fileInfo = new FileInfo(account, postedFile.FileName, postedFile.InputStream, 0);

                        files.Add(fileInfo);
                    }
                }

                // Files are collected first and then imported one at a time, each import awaited
                // before the next starts.
                foreach (var file in files)
                {
                    await _localizationService.LoadResourcesFromExcelAsync(HttpContext.Current.User.Identity.Name, file.FileName, file.Content);
                }
            }
            else
                return Request.CreateResponse(HttpStatusCode.BadRequest, "No file provided.");

           return Request.CreateResponse(HttpStatusCode.OK);           
        }

        [HttpGet]
        [Authorize]
        [Route("GetLanguages")]
        public HttpResponseMessage GetLanguages()
        {
            var languages = _localizationService.GetLanguages();
            return Request.CreateResponse(HttpStatusCode.OK, languages);
        }

        [HttpGet]
        [Authorize]
        [Route("GetLanguageFile/{languageCode}")]
        public HttpResponseMessage GetLanguageFile(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode))
                languageCode = ConfigurationManager.AppSettings["DefaultLanguageCode"];

             // Only the LocaleFile of the language record goes into the response, not the whole
             // record.
             var result = _localizationService.GetLanguage(languageCode);
             return Request.CreateResponse(HttpStatusCode.OK, result.LocaleFile);
        }

        [HttpGet]
        [Authorize]
        [Route("GetResourceMarkets")]
        public HttpResponseMessage GetResourceMarkets()
        {
            var markets = _localizationService.GetResourceMarkets();
            return Request.CreateResponse(HttpStatusCode.OK, markets);
        }
    }
}
