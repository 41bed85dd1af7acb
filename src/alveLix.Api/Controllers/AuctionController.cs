/*
 * Exposes authorized HTTP endpoints that create, list, read, pause, start, cancel and extend
 * auctions by delegating to IAuctionService. Each state-changing endpoint also writes an audit
 * event through IAuditService and then pushes a refresh to connected clients through AuctionHub.
 * Lookups that find no auction, or find one that is closed or past its end date, do not use error
 * codes. Instead they return a text body of the form "<auctionId>|||<key>", where the key is a
 * message key such as "Wrong Auction" or "BidWarn_Auction_Not_In_Progress".
 * CancelForAmendmentAuction reuses UpdateAuctionState, so both paths share the same guards.
 */
using alveLix.Api.Helpers;
using alveLix.Api.Hubs;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Common;
using alveLix.Services.Audit;
using alveLix.Services.Auctions;
using alveLix.Services.Localization;
using alveLix.Services.Models;
using alveLix.Services.Wcf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Auction")]
    public class AuctionController : ApiController
    {
        private readonly IAuctionService _auctionService;
        private readonly IAuditService _auditService;
        private readonly ILocalizationService _localizationService;
        /// <summary>
        /// Hub used after a state change or time extension to tell connected clients to refresh;
        /// the boolean flags passed to NotifyClients differ per endpoint.
        /// </summary>
        private readonly AuctionHub _hub;
        public AuctionController(IAuctionService auctionService,
                               IAuditService auditService,
                               ILocalizationService localizationService,
                               AuctionHub hub
                               )
        {
            this._auctionService = auctionService;
            this._auditService = auditService;
            this._localizationService = localizationService;
            this._hub = hub;
        }

        [HttpPost]
        [Authorize]
        [Route("CreateAuction")]
        public HttpResponseMessage CreateAuction([FromBody]AuctionModel model)
        {
            // The auction is stored first, so the bidder list read next can already include the
            // owner created with it.
            this._auctionService.CreateAuction(model);

            var bidders = _auctionService.GetBiddersList(model.Id.ToString());
            // If the bidder list has no owner, the company code falls back to the caller's company
            // taken from the request; the same code is then passed as both the company and user
            // arguments of the audit entry.
            var owner = bidders.FirstOrDefault(b => b.IsOwner);
            var companyCode = owner != null ? owner.CompanyCode : CommonHelper.GetCurrentCompanyCode(Request);
            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.CreateAuction, model.Id, companyCode, companyCode, string.Empty, string.Empty);

            // Returns 201 with only the new auction id as the body.
            return Request.CreateResponse(HttpStatusCode.Created, model.Id);
        }

        [HttpPost]
        [Authorize]
        [Route("CancelForAmendmentAuction")]
        public HttpResponseMessage CancelForAmendmentAuction([FromBody]JObject data)
        {
            string auctionId = string.Empty;
            string comments = string.Empty;

            // Keys are matched by exact, case-sensitive name; a missing key leaves its value as an
            // empty string.
            foreach (var prop in data)
            {
                if (prop.Key == "AuctionId")
                    auctionId = prop.Value.ToString();
                if (prop.Key == "Comments")
                    comments = prop.Value.ToString();
            }

            // Always cancels without notifying next, so it gets all the Opened, Closed and
            // end-date checks of UpdateAuctionState.
            return UpdateAuctionState(auctionId, AuctionStateEnum.Canceled, comments, false);
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctions")]
        public HttpResponseMessage GetAuctions(DataTablesParam param)
        {
            var model = this._auctionService.GetAuctions(param);
            var response = new HttpResponseMessage();
            // Serialized with Json.NET into a StringContent, which bypasses content negotiation;
            // the response keeps the default 200 status and a text/plain content type.
            response.Content = new StringContent(JsonConvert.SerializeObject(model));


            return response;
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctionSimple/{auctionId}")]
        public HttpResponseMessage GetAuctionSimple(string auctionId)
        {
            var model = this._auctionService.GetAuctionSimpleById(auctionId);

            // Unlike GetAuctions and GetAuctionCurrency, this goes through content negotiation, so
            // the format follows the request's Accept header.
            return Request.CreateResponse(HttpStatusCode.OK, model);
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctionCurrency/{auctionId}")]
        public HttpResponseMessage GetAuctionCurrency(string auctionId)
        {
            var model = this._auctionService.GetAuctionCurrency(auctionId);

            var response = new HttpResponseMessage();
            response.Content = new StringContent(JsonConvert.SerializeObject(model));

            return response;
        }

        [HttpPost]
        [Authorize]
        [Route("FinishParticipation")]
        public HttpResponseMessage FinishParticipation(string auctionId, string companyCode, string comments)
        {
            var model = this._auctionService.GetAuctionById(auctionId);
            if (model == null)
            {
                // A missing auction still gets 201, so callers must look for the "|||Wrong
                // Auction" suffix in the body rather than rely on the status code.
                return Request.CreateResponse(HttpStatusCode.Created, string.Format("{0}|||Wrong Auction", auctionId));
            }
            // The service receives the audit service itself, so logging for finishing a
            // participation happens inside that call rather than here.
            _auctionService.FinishParticipationAndNotifyBuyer(model, companyCode, comments, CommonHelper.GetIPAddress(), _auditService);
            return Request.CreateResponse(HttpStatusCode.Created, auctionId);
        }

        [HttpPost]
        [Authorize]
        [Route("UpdatalveLixtate")]
        public HttpResponseMessage UpdateAuctionState(string auctionId, AuctionStateEnum auctionState, string comments, bool notifyNext)
        {
            var model = this._auctionService.GetAuctionById(auctionId);
            if (model == null)
            {
                return Request.CreateResponse(HttpStatusCode.Created, string.Format("{0}|||Wrong Auction", auctionId));
            }
            //Buyer cannot be Canceled!
            if (auctionState == AuctionStateEnum.Canceled && model.AuctionStateCode != AuctionStateEnum.Opened.ToString())
                return Request.CreateResponse(HttpStatusCode.Created, string.Format("{0}|||Settings_Operation", auctionId));

            // Checked after the cancel guard and against UTC; an Opened auction whose EndDate has
            // already passed returns 200 with the not-in-progress key and is not updated.
            if (model.AuctionStateCode == AuctionStateEnum.Closed.ToString() || model.EndDate <= DateTime.UtcNow)
                return Request.CreateResponse(HttpStatusCode.OK, string.Format("{0}|||BidWarn_Auction_Not_In_Progress", auctionId));

            //Send Notification to Bid Page to refresh
            if (notifyNext)
                _auctionService.UpdateAuctionStateAndNotifyNext(model, auctionState, comments, CommonHelper.GetIPAddress(), _auditService);
            else
                _auctionService.UpdateAuctionState(model, auctionState, comments, CommonHelper.GetIPAddress(), _auditService);

            //chiamare e notificare
            _hub.NotifyClients(auctionId, false, false, true);

            return Request.CreateResponse(HttpStatusCode.Created, auctionId);
        }

        [HttpPost]
        [Authorize]
        [Route("UpdateAuctionExecutionState")]
        public HttpResponseMessage UpdateAuctionExecutionState(string auctionId, AuctionExecutionStateEnum auctionExecutionState, DateTime? startDateTime, DateTime? endDateTime, string comments)
        {
            var model = this._auctionService.GetAuctionById(auctionId);
            if (model == null)
            {
                return Request.CreateResponse(HttpStatusCode.Created, string.Format("{0}|||Wrong Auction", auctionId));
            }

            //Close - Not Closed or Time<end time
            if (model.AuctionStateCode == AuctionStateEnum.Closed.ToString() || model.AuctionStateCode != AuctionStateEnum.Pending.ToString() && model.EndDate <= DateTime.UtcNow)
                return Request.CreateResponse(HttpStatusCode.OK, string.Format("{0}|||BidWarn_Auction_Not_In_Progress", auctionId));
            switch (auctionExecutionState)
            {
                case AuctionExecutionStateEnum.Start:
                    {
                        //user wants to Open(Start) auction, if the old state was pending, it will be replaced with Create, Else stays as it is!
                        var oldState = model.AuctionStateCode;
                        // The state is read before this call so that the audit choice below
                        // reflects the state the auction had before this request.
                        this._auctionService.UpdateAuctionStateAndExecutionState(model,AuctionStateEnum.Opened, AuctionExecutionStateEnum.Opened, startDateTime, endDateTime, comments);

                        // Starting a Pending auction is logged as CreateAuction; starting one from
                        // any other state is logged as ActivateAuction.
                        if (oldState == AuctionStateEnum.Pending.ToString())
                        {
                            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.CreateAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), string.Empty);
                        }
                        else
                        {
                            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.ActivateAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), string.Empty);
                        }
                        break;
                    }
                case AuctionExecutionStateEnum.Pause:
                    {
                        //Notify all Buyers and Bidders to Pause the Auction
                        //Maybe we shouldn't update the auction state to pause!
                        this._auctionService.UpdateAuctionStateAndExecutionState(model, AuctionStateEnum.Paused, AuctionExecutionStateEnum.Paused, startDateTime, endDateTime, comments);

                        // PauseOptions is compared with enum names as strings, so a stored value
                        // must match an enum member name exactly.
                        if (model.PauseOptions == AuctionPauseOptionEnum.TimeSet.ToString())
                        {
                            //Notify Buyers and Bidders to sync their pause to this start and end dates!
                            CommunicateWithNext.NotifyNext_Pause(Guid.Parse(auctionId), startDateTime.Value.ToUniversalTime(), endDateTime.Value.ToUniversalTime(), "", CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request));
                            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.PauseAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(),
                                       "PauseTime|||"+(startDateTime.HasValue ? startDateTime.Value.ToUniversalTime().ToString() : "")+"|||"+ (endDateTime.HasValue ? endDateTime.Value.ToUniversalTime().ToString() : ""));
                        }
                        else if (model.PauseOptions == AuctionPauseOptionEnum.Comment.ToString())
                        {
                            // The null-conditional ?. passes a missing date on as null instead of
                            // throwing.
                            CommunicateWithNext.NotifyNext_Pause(Guid.Parse(auctionId), startDateTime?.ToUniversalTime(), endDateTime?.ToUniversalTime(), comments, CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request));
                            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.PauseAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), "PauseCom|||" + comments + "|||" +(startDateTime.HasValue ? startDateTime.Value.ToUniversalTime().ToString() : "") + "|||" + (endDateTime.HasValue ? endDateTime.Value.ToUniversalTime().ToString() : ""));
                        }
                        else
                        {
                            //notify Clients for pause - Resume is handled by clientside setTimeout
                            CommunicateWithNext.NotifyNext_Pause(Guid.Parse(auctionId), null, null, string.Empty, CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request));
                            // Remaining time is measured from now in UTC. For example, an EndDate
                            // of 10:07:30 at 10:00:00 gives 7.5 total minutes, truncated to 7, and
                            // 30 seconds, so the text is "Pause|||7|||30". A Pending auction
                            // already past its end gives negative parts: 90 seconds late yields
                            // "Pause|||-1|||-30".
                            var time = model.EndDate.Subtract(DateTime.UtcNow);
                            string comm = "Pause|||"+((int)time.TotalMinutes).ToString() +"|||"+ time.Seconds.ToString();
                            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.PauseAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), comm);
                        }
                        break;
                    }
                default:
                    {
                        // Any other requested state, including values not named in the enum,
                        // returns 501 with the requested value as the body; no update, audit entry
                        // or hub notification happens.
                        return Request.CreateResponse(HttpStatusCode.NotImplemented, auctionExecutionState);
                    }
            }
            //chiamare e notificare
            _hub.NotifyClients(auctionId, false, true, true);

            return Request.CreateResponse(HttpStatusCode.Created, auctionId);
        }

        [HttpPost]
        [Authorize]
        [Route("EditAuction")]
        public HttpResponseMessage EditAuction(string auctionId)
        {
            // Despite being a POST, this only reads the auction; auctionId binds from the query
            // string.
            var auction = this._auctionService.GetAuction(auctionId);
            return Request.CreateResponse(HttpStatusCode.OK, auction);
        }

        [HttpGet]
        [Authorize]
        [Route("GetBiddersList/{auctionId}")]
        public HttpResponseMessage GetBiddersList(string auctionId)
        {
            var bidderList = this._auctionService.GetBiddersList(auctionId);
            return Request.CreateResponse(HttpStatusCode.OK, bidderList);
        }

        [HttpGet]
        [Authorize]
        [Route("GetAuctionAditionalInfo/{auctionId}")]
        public HttpResponseMessage GetAuctionAditionalInfo(string auctionId)
        {
            
            // The caller's company code from the request is passed along, so the result can depend
            // on who asks.
            var result = this._auctionService.GetAuctionAditionalInfo(auctionId, CommonHelper.GetCurrentCompanyCode(Request));
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        [HttpPost]
        [Authorize]
        [Route("ExtendAuctionTime")]
        public HttpResponseMessage ExtendAuctionTime(dynamic data)
        {
            // data is a dynamic Json.NET object, so .Value takes the raw value out of each JValue;
            // a missing property makes the member access fail at run time.
            var auctionId = data.auctionId.Value;
            var seconds = data.seconds.Value;

            // The explicit int cast is needed because a JSON integer arrives as a long.
            _auctionService.ManualExtendAuctionTime(auctionId, (int)seconds);
            // The order is extend, then notify clients, then audit. Guid.Parse in the audit call
            // runs last, so a non-GUID id fails only after the first two steps have completed.
            _hub.NotifyClients(auctionId, false, true, false);
            _auditService.CreateEventLog(EventHistoryTypeEnum.Auction, EventHistorySubTypeEnum.ExtendAuction, Guid.Parse(auctionId), CommonHelper.GetCurrentCompanyCode(Request),
                       CommonHelper.GetCurrentUserCode(Request), CommonHelper.GetIPAddress(), seconds.ToString());

            // Returns 200 with an empty body.
            return Request.CreateResponse(HttpStatusCode.OK);
        }
    }


}
