/*
 * Serves the bid endpoints of the auction API under v1/Bid. Read endpoints pass the route values
 * to IBidService and return the result with status 200, ordering bid lists by Date first.
 * CreateBid and CreateStartingBid load the auction, take the company and user codes from the
 * request, and ask the bid service to create the bid. AuditBidNotification then runs. For an
 * accepted bid it writes the audit entries, may apply automatic extra time or terminate the
 * auction, and pushes an update through AuctionHub. For a refused bid it writes a BidRefused
 * entry. Audit event texts are fields joined by "|||".
 */
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Auctions;
using alveLix.Services.Auctions;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using alveLix.Services.Bid;
using alveLix.Services.Models;
using alveLix.Services.Audit;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Helper;
using alveLix.Api.Hubs;

namespace alveLix.Api.Controllers
{
    [GlobalExceptionFilter]
    [RoutePrefix("v1/Bid")]
    public class BidController : ApiController
    {
        #region Attributes
        /// <summary>
        /// Set once by the constructor. The hub is used only on the bid-creation path, to push
        /// updates after an accepted bid.
        /// </summary>
        private readonly IAuctionService _auctionService;
        private readonly IAuditService _auditService;
        private readonly IBidService _bidService;
        private readonly AuctionHub _hub;
        #endregion Attributes

        public BidController(IAuctionService auctionService, IAuditService auditService,
            IBidService bidService, AuctionHub hub)
        {
            _auctionService = auctionService;
            _auditService = auditService;
            _bidService = bidService;
            _hub = hub;
        }
               
        #region Web API

        [HttpGet, Authorize]
        [Route("GetTotalBids/{auctionId}")]
        public System.Net.Http.HttpResponseMessage GetTotalBids(string auctionId)
        {            
            // The service result is returned unchanged with 200.
            var totalBids = _bidService.GetTotalBids(auctionId);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, totalBids);
        }

        [HttpGet, Authorize]
        [Route("GetGraphBids/{auctionId}")]
        public System.Net.Http.HttpResponseMessage GetGraphBids(string auctionId)
        {            
            // Sorting ascending by Date gives the client chronological points, whatever order the
            // service returns them in.
            var bidNotifications = _bidService.GetGraphBids(auctionId).OrderBy(t => t.Date);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotifications);
        }

        #region Client
        [HttpGet, Authorize]
        [Route("GetBids/{auctionId}/{lastBidId}")]
        public System.Net.Http.HttpResponseMessage GetBids(string auctionId, string lastBidId)
        {            
            // lastBidId is passed through unchanged; the service decides how it limits the
            // returned bids.
            var bidNotifications = _bidService.GetBids(auctionId, lastBidId).OrderBy(t => t.Date);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotifications);
            
        }

        [HttpGet, Authorize]
        [Route("GetSupplierBids/{auctionId}/{companyCode}/{lastBidId}")]
        public System.Net.Http.HttpResponseMessage GetSupplierBids(string auctionId, string companyCode, string lastBidId)
        {
            // The company in the route must match the caller's company, ignoring case. A caller
            // asking for another company's bids gets 403 with no body.
            if (!companyCode.Equals(this.Request.GetCurrentCompanyCode(), System.StringComparison.InvariantCultureIgnoreCase))
                return Request.CreateResponse(System.Net.HttpStatusCode.Forbidden);

            var bidNotifications = _bidService.GetSupplierBids(auctionId, companyCode, lastBidId).OrderBy(t => t.Date);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotifications);

        }
        #endregion Client

        #region Operator
        [HttpGet, Authorize]
        [Route("GetFinalBidsTotalInfo/{auctionId}")]
        public System.Net.Http.HttpResponseMessage GetFinalBidsTotalInfo(string auctionId)
        {
            // The whole auction entity is handed to the service, not just its id.
            var auction = _auctionService.GetAuctionById(auctionId);
            
            var viewData = _bidService.GetFinalBidsTotalInfo(auction);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, viewData);
            
        }
        #endregion Operator

        [HttpGet, Authorize]
        [Route("GetBidsTotalInfo/{auctionId}")]
        public System.Net.Http.HttpResponseMessage GetBidsTotalInfo(string auctionId)
        {            
            // The company comes from the request, not the route, so the totals are always those of
            // the caller's company.
            var companyCode = this.Request.GetCurrentCompanyCode();

            var auction = _auctionService.GetAuctionById(auctionId);
                        
            // The id is taken from the loaded auction rather than the route string. The number of
            // decimal places falls back to 2 when DecimalNum is null.
            var totalInfo = _bidService.GetBidsTotalInfo(auction.Id.ToString(), companyCode,auction.AuctionTypeCode, auction.DecimalNum ?? 2);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, totalInfo);
        }

        [HttpPost, Authorize]
        [Route("ValidateBid")]
        public System.Net.Http.HttpResponseMessage ValidateBid(Services.Models.BidModel bidData)
        {
            // Get Auction
            var auction = _auctionService.GetAuctionById(bidData.AuctionId);
            var companyCode = this.Request.GetCurrentCompanyCode();
            var userCode = this.Request.GetCurrentUserCode();
            
            // Only validates; no bid is stored here. A refused result is still logged as
            // BidRefused.
            var bidNotification = _bidService.ValidateBid(auction, bidData, companyCode, userCode, bidData.LanguageCode);

            if (!bidNotification.IsValid)
            {                            
                AuditError(auction, bidNotification);
            }            

            // Valid and invalid results both return 200; the client reads IsValid from the body.
            return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotification);
        }

        [HttpPost, Authorize]
        [Route("CreateBid")]
        public System.Net.Http.HttpResponseMessage CreateBid(Services.Models.BidModel bidData)
        {
            // The id is lowercased before the lookup and stays lowercased on bidData, which the
            // audit helpers later parse.
            bidData.AuctionId = bidData.AuctionId.ToLower();
            
            var auction = _auctionService.GetAuctionById(bidData.AuctionId);
            var companyCode = this.Request.GetCurrentCompanyCode();
            var userCode = this.Request.GetCurrentUserCode();
            
            // The final false marks an ordinary bid. CreateStartingBid is identical except that it
            // passes true.
            var bidNotification = _bidService.CreateBid(auction, bidData, companyCode, userCode, bidData.LanguageCode, false);
                        
            return AuditBidNotification(bidNotification, auction, bidData);
        }

        [HttpPost, Authorize]
        [Route("CreateStartingBid")]
        public System.Net.Http.HttpResponseMessage CreateStartingBid(Services.Models.BidModel bidData)
        {
            bidData.AuctionId = bidData.AuctionId.ToLower();
            
            var auction = _auctionService.GetAuctionById(bidData.AuctionId);
            var companyCode = this.Request.GetCurrentCompanyCode();
            var userCode = this.Request.GetCurrentUserCode();
            
            // Same flow as CreateBid, but the flag is true, which makes this a starting bid.
            var bidNotification = _bidService.CreateBid(auction, bidData, companyCode, userCode, bidData.LanguageCode, true);
            
            return AuditBidNotification(bidNotification, auction, bidData);
        }

        /// <summary>
        /// Shared tail of both create endpoints. Order matters: the bid is audited, extra time and
        /// termination are applied, and only then are clients notified. Both outcomes answer 200
        /// with the notification.
        /// </summary>
        private System.Net.Http.HttpResponseMessage AuditBidNotification(Services.Models.BidNotificationModel bidNotification, Core.Domain.Auctions.Auction auction, BidModel bidData)
        {
            // These flags are forwarded to the hub. auditHub records that extra time was applied,
            // and finishAuction records that the auction was terminated.
            bool finishAuction = false;
            bool auditHub = false;
            
            if (bidNotification.IsValid)
            {
                // Registar a Licitação
                Audit(bidNotification, auction, bidData);
                
                // Auctions with AuctionExecutionState = 2 do not have MaximumBids and TimeInterval
                int checkLastMinutesStartPeriod = auction.ExtraTimeLastMinutesStartPeriod ?? 2;
                // Extra time is considered when the auction is already in the Extra execution
                // state, or when automatic extra time is allowed and ExtraTimeMaximumBids is unset
                // or positive. Fewer than checkLastMinutesStartPeriod minutes (default 2) must
                // also remain before EndDate in UTC. Example: EndDate 10:00 and a bid at 09:58:30
                // leaves 1.5 minutes, so it qualifies; a bid at 09:57 leaves 3 minutes, so it does
                // not.
                if ((auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString() ||
                    ((!auction.ExtraTimeMaximumBids.HasValue || auction.ExtraTimeMaximumBids.Value > 0) && auction.ExtraTimeAutomaticAllow.Value)) &&
                    (auction.EndDate - DateTime.UtcNow).TotalMinutes < checkLastMinutesStartPeriod)
                {
                    // The caller's company is read again for the ranking check.
                    var companyCode = this.Request.GetCurrentCompanyCode();
                    // If ActivateExtraTimeWinner is null, any qualifying bid triggers extra time.
                    // If it is true, the bid triggers extra time only when it leaves the bidder
                    // ranked 1. If it is false, extra time is never triggered here.
                    if (auction.ActivateExtraTimeWinner == null || (auction.ActivateExtraTimeWinner.HasValue && (auction.ActivateExtraTimeWinner.Value &&
                        _bidService.CalculateCurrentRanking_BidAdded(auction, bidData, companyCode) == 1)))
                    {
                        // Bid deve ativar extra - time
                        var newAuction = _auctionService.AutomaticExtraTime(auction.Id, _auditService);

                        // The check uses the auction returned after extra time is applied, so
                        // BidsInExtraTime already counts this bid. Example: a maximum of 3 with a
                        // count of 3 terminates the auction. If ExtraTimeMaximumBids is null, the
                        // lifted comparison is false and the auction is never terminated here.
                        if (newAuction.BidsInExtraTime >= newAuction.ExtraTimeMaximumBids)
                        {
                            // finish the auction when reaching the maximum bids
                            _auctionService.UpdateAuctionStateAndNotifyNext(newAuction, AuctionStateEnum.Terminated, string.Empty, CommonHelper.GetIPAddress(), _auditService);
                            // Set only after the state update has run, so clients are told of a
                            // finish that has already been stored.
                            finishAuction = true;
                        }

                        // Set whenever extra time was applied, whether or not the auction was then
                        // terminated.
                        auditHub = true;
                    }
                }

                // Runs only for accepted bids and uses the original auction's id. Refused bids
                // notify no client.
                _hub.NotifyClients(auction.Id.ToString(), true, auditHub, finishAuction);

                return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotification);
            }
            else
            {
                // A refused bid is logged, and the auction state and the hub are left untouched.
                AuditError(auction, bidNotification);

                return Request.CreateResponse(System.Net.HttpStatusCode.OK, bidNotification);
            }
        }

        [HttpPost, Authorize]
        [Route("GetMinBid")]
        public System.Net.Http.HttpResponseMessage GetMinBid(Services.Models.BidModel bidData)
        {            
            // Get Auction
            var auction = _auctionService.GetAuctionById(bidData.AuctionId);
            var companyCode = this.Request.GetCurrentCompanyCode();
            
            // The same 2-decimal fallback used by the other endpoints.
            int decimalCases = auction.DecimalNum ?? 2;
            var minBid = _bidService.GetMinBid(auction, bidData, decimalCases, companyCode);

            return Request.CreateResponse(System.Net.HttpStatusCode.OK, minBid);
        }

        #region Auxiliary Methods

        /// <summary>
        /// The log text depends on ErrorType. "BidErr" gives "BidErr|||message". "BidErrMin" gives
        /// "BidErrMin|||message|||minBid". Any other type still writes a BidRefused entry, with an
        /// empty text.
        /// </summary>
        void AuditError(Core.Domain.Auctions.Auction auction, BidNotificationModel bidNotification)
        {
            string eventLog = string.Empty;

            if (bidNotification.ErrorType.Equals("BidErr"))
            {
                eventLog = "BidErr|||" + bidNotification.ErrorMessageLocale;
            }
            else if (bidNotification.ErrorType.Equals("BidErrMin"))
            {
                eventLog = "BidErrMin|||" + bidNotification.ErrorMessageLocale + "|||" + bidNotification.MinBid;
            }

            _auditService.CreateEventLog(EventHistoryTypeEnum.Bid, EventHistorySubTypeEnum.BidRefused, auction.Id, this.Request.GetCurrentCompanyCode(),
                this.Request.GetCurrentUserCode(), CommonHelper.GetIPAddress(), eventLog);
        }

        void Audit(BidNotificationModel bidNotification, Core.Domain.Auctions.Auction auction, BidModel bidData)
        {
            var companyCode = this.Request.GetCurrentCompanyCode();

            // The caller's bidder record is matched by company code, ignoring case; its Alias is
            // handed to the helpers below.
            var bidder = auction.Bidders.FirstOrDefault(c => c.CompanyCode.Equals(companyCode, System.StringComparison.InvariantCultureIgnoreCase));
            
            int decimalCases = auction.DecimalNum.HasValue ? auction.DecimalNum.Value : 2;
            
            // Only multicriteria auctions put scores into the log text.
            bool isMulticriteria = auction.AuctionTypeCode == AuctionTypeEnum.MultiCriteria.ToString();

            // The version code sets how finely the bid is logged. Global writes one BidAll entry
            // when every item changed, and otherwise one Bid entry per changed item. Lot writes
            // one BidLot entry with the total. Item writes one entry per changed item. Any other
            // code writes nothing.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                // With 3 items all changed, this is true and one proposal entry is written; with 2
                // of 3 changed, two item entries are written. An empty Items list also satisfies 0
                // == 0.
                if (bidData.Items.Count() == bidData.Items.Where(c => c.IsChanged).Count())
                {
                    AuditProposal(bidNotification, bidData, bidder.Alias, decimalCases, isMulticriteria, auction.CurrencyCode);
                }
                else
                {
                    foreach (var item in bidData.Items)
                    {
                        if (item.IsChanged)
                            AuditItem(bidNotification, bidData, item, bidder.Alias, decimalCases, isMulticriteria, auction.CurrencyCode);
                    }
                }
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                AuditLot(bidData, bidder.Alias, decimalCases, auction.CurrencyCode);
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
            {
                foreach (var item in bidData.Items)
                {
                    if (item.IsChanged)
                        AuditItem(bidNotification, bidData, item, bidder.Alias, decimalCases, isMulticriteria, auction.CurrencyCode);
                }                
            }            
        }

        void AuditLot(BidModel bidData, string bidderName, int decimalCases, string currencyCode)
        {
            // The total is rounded to the auction's decimals before currency formatting.
            string value = AuxHelper.FormatCurrency(Decimal.Round(bidData.TotalValue, decimalCases), decimalCases, currencyCode);
            string eventLog = "BidLot|||" + value;
                         
                // bidData.AuctionId must parse as a Guid here, or Guid.Parse throws a
                // FormatException.
                _auditService.CreateEventLog(EventHistoryTypeEnum.Bid, EventHistorySubTypeEnum.BidLot, Guid.Parse(bidData.AuctionId), this.Request.GetCurrentCompanyCode(),
                    this.Request.GetCurrentUserCode(), CommonHelper.GetIPAddress(), eventLog);
        }

        /// <summary>
        /// The text has the form "Bid|||name|||value". For multicriteria auctions
        /// "Score|||score|||" comes before the value. A price-list item takes the notification's
        /// PriceListScore; any other item takes the Score of the notification item with the same
        /// ItemId.
        /// </summary>
        void AuditItem(BidNotificationModel bidNotification, BidModel bidData, BidItemModel item, string bidderName, int decimalCases, bool isMulticriteria, string currencyCode)
        {            
                // Empty when the item lookup finds nothing.
                string itemName = GetItemName(bidData, item);
                string eventLog = "Bid|||" + itemName + "|||";
                if (isMulticriteria)
                {
                    if (item.IsPriceListItem)
                    {
                        eventLog += "Score|||" + bidNotification.PriceListScore.ToString() + "|||";
                        // Decimal.Round uses banker's rounding by default, so 2.345 becomes 2.34.
                        // The "N" format then adds culture-dependent group separators, e.g.
                        // 1,234.57.
                        eventLog += Decimal.Round(item.BidValue, decimalCases).ToString("N" + decimalCases.ToString());

                    }
                    else
                    {
                        eventLog += "Score|||" + bidNotification.Items.FirstOrDefault(i => i.ItemId == item.ItemId).Score.ToString() + "|||";
                        eventLog += Decimal.Round(item.BidValue, decimalCases).ToString("N" + decimalCases.ToString());
                    }
                }
                else
                    eventLog += Decimal.Round(item.BidValue, decimalCases).ToString("N" + decimalCases.ToString());
                                
                _auditService.CreateEventLog(EventHistoryTypeEnum.Bid, EventHistorySubTypeEnum.NewBid, Guid.Parse(bidData.AuctionId), this.Request.GetCurrentCompanyCode(), 
                    this.Request.GetCurrentUserCode(), CommonHelper.GetIPAddress(), eventLog);                        
        }

        /// <summary>
        /// Sums price-list values and other item values separately over all items, not only changed
        /// ones. Multicriteria item scores are summed as well. The changed-item flags then choose
        /// which totals are logged.
        /// </summary>
        void AuditProposal(BidNotificationModel bidNotification, BidModel bidData, string bidderName, int decimalCases, bool isMulticriteria, string currencyCode)
        {
            decimal totalValuePriceList = 0;
            decimal totalValue = 0;
            decimal totalScore = 0;
            // Example: a price-list item of 100 and items of 50 and 25, with only one
            // non-price-list item changed, in a non-multicriteria auction. Only changesItems is
            // true, so "BidAll|||75.00" is logged with 2 decimals.
            bool changesPriceList = bidData.Items.Count(i => i.IsPriceListItem && i.IsChanged) > 0;
            bool changesItems = bidData.Items.Count(i => !i.IsPriceListItem && i.IsChanged) > 0;

            foreach (var item in bidData.Items)
            {
                if (item.IsPriceListItem)
                    totalValuePriceList += item.BidValue;
                if (!item.IsPriceListItem)
                {
                    totalValue += item.BidValue;
                    if (isMulticriteria)
                    {
                        totalScore += bidNotification.Items.FirstOrDefault(i => i.ItemId == item.ItemId).Score;
                    }
                }
            }

            //Audit
            string eventLog = "BidAll|||";
            if (isMulticriteria)
            {
                // If neither kind changed, the text stays "BidAll|||" with no values.
                if (changesPriceList && changesItems)
                {
                    // When both kinds changed, the log holds the notification's TotalScore, then
                    // the price-list total, then the items total. Scores are always rounded to 2
                    // places, whatever decimalCases is.
                    eventLog += "Score|||" + Decimal.Round(bidNotification.TotalScore, 2).ToString() + "|||";
                    eventLog += Decimal.Round(totalValuePriceList, decimalCases).ToString("N" + decimalCases.ToString()) + "|||";
                    eventLog += Decimal.Round(totalValue, decimalCases).ToString("N" + decimalCases.ToString());
                }
                else if (changesPriceList)
                {

                    eventLog += "Score|||" + Decimal.Round(bidNotification.PriceListScore, 2).ToString() + "|||";
                    eventLog += Decimal.Round(totalValuePriceList, decimalCases).ToString("N" + decimalCases.ToString());
                }
                else if (changesItems)
                {
                    eventLog += "Score|||" + Decimal.Round(totalScore, 2).ToString() + "|||";
                    eventLog += Decimal.Round(totalValue, decimalCases).ToString("N" + decimalCases.ToString());
                }
            }
            else
            {
                // When price-list items changed, their total is logged even if other items changed
                // too.
                if (changesPriceList)
                    eventLog += Decimal.Round(totalValuePriceList, decimalCases).ToString("N" + decimalCases.ToString());
                else
                    eventLog += Decimal.Round(totalValue, decimalCases).ToString("N" + decimalCases.ToString());
            }
                        
            _auditService.CreateEventLog(EventHistoryTypeEnum.Bid, EventHistorySubTypeEnum.BidAll, Guid.Parse(bidData.AuctionId), this.Request.GetCurrentCompanyCode(), 
                this.Request.GetCurrentUserCode(), CommonHelper.GetIPAddress(), eventLog);
            
        }
        
        /// <summary>
        /// A price-list item is named by its Description, and any other item by its
        /// QuestionContent. The result is an empty string when the lookup returns null.
        /// </summary>
        private string GetItemName(BidModel bidData, BidItemModel item)
        {            
            string itemName = string.Empty;
            if (item.IsPriceListItem)
            {
                BiddingPriceListItem bli = _bidService.GetBiddingPriceListItems(bidData.AuctionId, item.ItemId);
                if(bli != null)
                    itemName = bli.Description;
            }
            else
            {
                BiddingQuantitativeItem bqi = _bidService.GetBiddingQuantitativeItems(bidData.AuctionId, item.ItemId);
                if(bqi != null)
                    itemName = bqi.QuestionContent;
            }
            return itemName;
        }
        #endregion Auxiliary Methods          

        #endregion Web API
    }    
}
