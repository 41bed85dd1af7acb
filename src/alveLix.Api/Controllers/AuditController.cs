/*
 * Serves audit data over HTTP under the v1/Audit route prefix, and every action requires an
 * authenticated caller. Read actions pass their query input to the injected audit service and
 * return its result, serialized with Json.NET, as the response body. Write actions record auction
 * event entries stamped with the caller's company code, user code and IP address. Actions that
 * take an auction id parse it as a Guid first and answer 406 Not Acceptable when it does not
 * parse, before the service is reached.
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Audit;
using alveLix.Services.Audit;
using alveLix.Services.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Audit")]
    public class AuditController : ApiController
    {
        private readonly IAuditService _auditService;
        public AuditController(IAuditService auditService)
        {
            _auditService = auditService;
        }

        [HttpGet]
        [Authorize]
        [Route("GetLogs")]
        public HttpResponseMessage GetLogs(DataTablesParam param)
        {
            var result = _auditService.GetLogs(param);
            var response = new HttpResponseMessage();
            // StringContent built from a bare string is sent as text/plain with UTF-8, not
            // application/json, and the message keeps its default 200 status.
            response.Content = new StringContent(JsonConvert.SerializeObject(result));
            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetErrorLogsByDate")]
        public HttpResponseMessage GetErrorLogsByDate(DateTime startdate, DateTime endDate)
        {
            // Both dates go to the service unchanged, with no check here that startdate comes
            // before endDate.
            var result = _auditService.GetErrorLogsByDate(startdate, endDate);
            var response = new HttpResponseMessage();
            response.Content = new StringContent(JsonConvert.SerializeObject(result));
            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetEventLogs")]
        public HttpResponseMessage GetEventLogs(string auctionId, bool isOwner, string languageCode, string advancedFilter, DataTablesParam param)
        {
            // The filter is deserialized before the check below, but only the exact literal "{}"
            // selects the unfiltered overload; "{ }" with a space goes to the filtered call even
            // though it yields an empty model.
            AdvancedFilterModel filter = JsonConvert.DeserializeObject<AdvancedFilterModel>(advancedFilter);
            dynamic result;
            if (string.Equals(advancedFilter, "{}"))
            {
                // The company code is taken from the request through the helper rather than from a
                // query parameter.
                result = _auditService.GetEventLogs(auctionId, isOwner, CommonHelper.GetCurrentCompanyCode(this.Request), languageCode, param);
            }
            else
            {
                result = _auditService.GetEventLogs(auctionId, isOwner, CommonHelper.GetCurrentCompanyCode(this.Request), languageCode, param, filter);
            }
            var response = new HttpResponseMessage();
            response.Content = new StringContent(JsonConvert.SerializeObject(result));
            return response;
        }
        /// <summary>
        /// This action shares the GetEventLogs route with the one above, and Web API picks between
        /// them from the query values supplied. This one serves requests that lack the auctionId,
        /// isOwner, languageCode and advancedFilter values.
        /// </summary>
        [HttpGet]
        [Authorize]
        [Route("GetEventLogs")]
        public HttpResponseMessage GetEventLogs(DataTablesParam param)
        {
            var result = _auditService.GetEventLogs(param);
            var response = new HttpResponseMessage();
            response.Content = new StringContent(JsonConvert.SerializeObject(result));
            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetAcknowledgeMessageWarningBids")]
        public HttpResponseMessage GetAcknowledgeMessageWarningBids(string auctionId)
        {
            Guid _auctionId;
            // A missing or malformed id gets 406 and never reaches the service.
            if (!Guid.TryParse(auctionId, out _auctionId))
                return Request.CreateResponse(HttpStatusCode.NotAcceptable);
            var result = _auditService.GetAcknowledgeMessageWarningBids(_auctionId);
            var response = new HttpResponseMessage();
            response.Content = new StringContent(JsonConvert.SerializeObject(result));
            return response;
        }

        [HttpPost]
        [Authorize]
        [Route("SetStartBiddingAudit")]
        public HttpResponseMessage SetStartBiddingAudit(string auctionId)
        {
            Guid _auctionId;
            if (!Guid.TryParse(auctionId, out _auctionId))
                return Request.CreateResponse(HttpStatusCode.NotAcceptable);
            // Records a StartBidding entry of type Auction for the parsed auction, with an empty
            // string as the last argument.
            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.StartBidding, _auctionId,
                                         CommonHelper.GetCurrentCompanyCode(this.Request), CommonHelper.GetCurrentUserCode(this.Request),
                                         CommonHelper.GetIPAddress(), string.Empty);
            // After the entry is recorded, the response is 200 with no body.
            return Request.CreateResponse(HttpStatusCode.OK);
        }

        [HttpPost]
        [Authorize]
        [Route("SetSubmitBiddingAudit")]
        public HttpResponseMessage SetSubmitBiddingAudit(string auctionId)
        {
            Guid _auctionId;
            if (!Guid.TryParse(auctionId, out _auctionId))
                return Request.CreateResponse(HttpStatusCode.NotAcceptable);
            // Same as the start entry above, but recorded with the SubmitBidding subtype.
            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.SubmitBidding, _auctionId,
                                         CommonHelper.GetCurrentCompanyCode(this.Request), CommonHelper.GetCurrentUserCode(this.Request),
                                         CommonHelper.GetIPAddress(), string.Empty);
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }
}
