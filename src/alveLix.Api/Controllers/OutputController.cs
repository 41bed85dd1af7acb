/*
 * Serves the v1/Output endpoints. The two POST endpoints pass the auction id, a numeric flag and
 * the caller's company and user codes to CommunicateWithNext.NotifyNext_FinishNotification, then
 * reply 201 echoing the id. GetAuction returns the auction from the auction service.
 */
using alveLix.Api.Helpers;
using alveLix.Services.Auctions;
using alveLix.Services.Audit;
using alveLix.Services.Wcf;
using System;
using System.Net.Http;
using System.Web.Http;


namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Output")]
    public class OutputController : ApiController
    {
        #region Attributes

        private readonly IAuctionService _auctionService;
        private readonly IAuditService _auditService;

        #endregion Attributes

        #region Constructors

        public OutputController(IAuctionService auctionService, IAuditService auditService)
        {
            _auctionService = auctionService;
            _auditService = auditService;
        }

        #endregion Constructors

        [HttpPost, Authorize]
        [Route("ReportAuctionFinished/{auctionId}")]
        public System.Net.Http.HttpResponseMessage ReportAuctionFinished(string auctionId)
        {            
            // Guid.Parse throws on a non-Guid id before any call is made. This passes 0 where
            // ReportAuctionData passes 1; the two are otherwise identical.
            CommunicateWithNext.NotifyNext_FinishNotification(Guid.Parse(auctionId), 0, this.Request.GetCurrentCompanyCode(), this.Request.GetCurrentUserCode());

            return Request.CreateResponse(System.Net.HttpStatusCode.Created, auctionId);
        }

        [HttpPost, Authorize]
        [Route("ReportAuctionData/{auctionId}")]
        public System.Net.Http.HttpResponseMessage ReportAuctionData(string auctionId)
        {            
            // The same call as ReportAuctionFinished, but with 1 as the second argument.
            CommunicateWithNext.NotifyNext_FinishNotification(Guid.Parse(auctionId), 1, this.Request.GetCurrentCompanyCode(), this.Request.GetCurrentUserCode());
            
            return Request.CreateResponse(System.Net.HttpStatusCode.Created, auctionId);
        }


        #region Web API

        [HttpGet, Authorize]
        [Route("GetAuction/{auctionId}")]
        public System.Net.Http.HttpResponseMessage GetAuction(string auctionId)
        {            
            // The raw route string goes to GetAuction, and its result is returned with 200.
            var auction = _auctionService.GetAuction(auctionId);
            
            return Request.CreateResponse(System.Net.HttpStatusCode.OK, auction);
        }
                
        #endregion Web API
    }
}
