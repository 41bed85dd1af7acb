/*
 * Reads bid totals for an auction and creates new bids, using the injected bidding repositories
 * and the auction, cache and localization services. GetBidsTotalInfo combines three separate
 * lookups for one company: its last bid, the top bid and its score. GetFinalBidsTotalInfo builds a
 * per-bidder, per-item result table from global and item rankings plus each bidder's last bid
 * values. CreateBid rejects auctions that are not open or have ended, then hands the whole bid to
 * the price-list or quantitative creation path.
 */
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Users;
using alveLix.Services.Auctions;
using alveLix.Services.Cache;
using alveLix.Services.Helpers;
using alveLix.Services.Localization;
using alveLix.Services.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {

        #region Private Properties
        /// <summary>
        /// Dependencies set once by the constructor and only read afterwards by the query and
        /// bid-creation methods.
        /// </summary>
        private readonly IRepository<BiddingBid> _biddingBidRepository;
        private readonly IRepository<BiddingList> _biddingListRepository;
        private readonly IRepository<BiddingPriceListItem> _biddingPriceListItemRepository;
        private readonly IRepository<BiddingQuantitativeItem> _biddingQuantitativeItemRepository;
        private readonly IRepository<User> _userRepository;
        private readonly ILocalizationService _localizationService;
        private readonly IAuctionService _auctionService;
        private readonly ICacheService _cacheService;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores each argument in its matching field; nothing is validated or called here.
        /// </summary>
        public BidService(
            IRepository<BiddingBid> biddingBidRepository,
            IRepository<BiddingList> biddingListRepository,
            IRepository<BiddingPriceListItem> biddingPriceListItemRepository,
            IRepository<BiddingQuantitativeItem> biddingQuantitativeItemRepository,
            IRepository<User> userRepository,
            IAuctionService auctionService,
            ICacheService cacheService,
            ILocalizationService localizationService
            )
        {
            _biddingBidRepository = biddingBidRepository;
            _biddingListRepository = biddingListRepository;
            _biddingPriceListItemRepository = biddingPriceListItemRepository;
            _biddingQuantitativeItemRepository = biddingQuantitativeItemRepository;
            _userRepository = userRepository;
            _auctionService = auctionService;
            _cacheService = cacheService;
            _localizationService = localizationService;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the total number of bids given a specific auction id.
        /// </summary>
        public virtual int GetTotalBids(string auctionId)
        {
            // Counts whatever sequence GetBiddingBids returns for this auction id, so the
            // enumeration happens at this call.
            return GetBiddingBids(auctionId).Count();
        }

        public virtual BidTotalModel GetBidsTotalInfo(string auctionId, string companyCode, string auctionType, int decimalPlaces)
        {
            // The two bid values are formatted with the same auctionType and decimalPlaces, while
            // the score lookup takes neither.
            return new BidTotalModel
            {
                AuctionId = auctionId,
                MyLastBid = GetMyLastBidOnAuction(companyCode, auctionId, auctionType, decimalPlaces),
                LastBid = GetTopBidOnAuction(auctionId, auctionType, decimalPlaces),
                Score = GetMyLastScoreOnAuction(companyCode, auctionId)
            };
        }

        public virtual List<BidFinalInfoModel> GetFinalBidsTotalInfo(Auction auction)
        {
            List<BidFinalInfoModel> result = new List<BidFinalInfoModel>();
            string auctionid = auction.Id.ToString();
            var itempricelist = GetBiddingPriceListItems(auctionid);
            var itemquantitative = GetBiddingQuantitativeItems(auctionid);
            // An auction without DecimalNum falls back to two decimal places; the same fallback is
            // repeated inline in the calls below.
            int decPlaces = auction.DecimalNum ?? 2;

            // Rankings are computed once per item and then looked up for every bidder, so this
            // loop adds items times bidders rows. For example, 3 price-list items and 4 bidders
            // give 12 rows.
            foreach (var biditem in itempricelist)
            {
                // The global ranking is keyed by the item's bidding list, so items that share a
                // list compute the same ranking again.
                var globalItemList = CalculateGlobalRanking(auction, biditem.BiddingListId.ToString(),null);
                // Passing true marks a price-list item; the quantitative loop passes false to the
                // same ranking and value methods.
                var itemList = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, biditem.Id.ToString(), true);

                foreach (var bidder in auction.Bidders)
                {
                    BidFinalInfoModel model = new BidFinalInfoModel();

                    model.AuctionId = auctionid;
                    model.BidderId = bidder.InternalId.ToString();
                    // Bidders are matched to ranking entries by CompanyCode; a bidder missing from
                    // the ranking gets position 0 just below.
                    var globalRanking = globalItemList.FirstOrDefault(x => x.CompanyCode.Equals(bidder.CompanyCode));

                    if (globalRanking != null) model.Rank = globalRanking.Position; else model.Rank = 0;

                    model.BiddingId = biditem.InternalId.ToString();
                    var itemRanking = itemList.FirstOrDefault(x => x.CompanyCode.Equals(bidder.CompanyCode));

                    if (itemRanking != null) model.BiddingRank = itemRanking.Position; else model.BiddingRank = 0;

                    // The bid value is rounded with decPlaces, and the total value uses the same
                    // fallback of two written inline.
                    model.BiddingBidValue = GetMyLastBidOnItem(bidder.CompanyCode, auctionid, biditem.Id.ToString(), true, auction.AuctionTypeCode, decPlaces);
                    model.BiddingTotalValue = GetMyTotalLastBidItem(bidder.CompanyCode, auctionid, biditem.Id.ToString(), true, auction.AuctionTypeCode, auction.DecimalNum ?? 2);

                    result.Add(model);
                }
            }

            // Quantitative items follow the same shape with the flag set to false, and their rows
            // are appended after all price-list rows.
            foreach (var biditem in itemquantitative)
            {
                var globalItemList = CalculateGlobalRanking(auction, biditem.BiddingListId.ToString(),null);
                var itemList = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, biditem.Id.ToString(), false);

                foreach (var bidder in auction.Bidders)
                {
                    BidFinalInfoModel model = new BidFinalInfoModel();

                    model.AuctionId = auctionid;
                    model.BidderId = bidder.InternalId.ToString();
                    var globalRanking = globalItemList.FirstOrDefault(x => x.CompanyCode.Equals(bidder.CompanyCode));

                    if (globalRanking != null) model.Rank = globalRanking.Position; else model.Rank = 0;

                    model.BiddingId = biditem.InternalId.ToString();
                    var itemRanking = itemList.FirstOrDefault(x => x.CompanyCode.Equals(bidder.CompanyCode));

                    if (itemRanking != null) model.BiddingRank = itemRanking.Position; else model.BiddingRank = 0;

                    model.BiddingBidValue = GetMyLastBidOnItem(bidder.CompanyCode, auctionid, biditem.Id.ToString(), false, auction.AuctionTypeCode, auction.DecimalNum ?? 2);
                    model.BiddingTotalValue = GetMyTotalLastBidItem(bidder.CompanyCode, auctionid, biditem.Id.ToString(), false, auction.AuctionTypeCode, auction.DecimalNum ?? 2);

                    result.Add(model);
                }
            }

            return result;
        }

        public virtual BidNotificationModel CreateBid(Auction auction, BidModel bidData, string companyCode, string userCode, string languageCode, bool StartingBid)
        {
            #region Auction is valid
            // A bid is accepted only while the state is Opened or InProgress and the end date is
            // still in the future in UTC. An end date exactly equal to the current time already
            // counts as ended.
            if ((auction.AuctionStateCode != AuctionStateEnum.Opened.ToString() && auction.AuctionStateCode != AuctionStateEnum.InProgress.ToString()) || auction.EndDate <= DateTime.UtcNow)
            {
                // On failure, the message is localized for languageCode and the raw resource key
                // is returned beside it. Ranking, total value and score are all zero.
                return new BidNotificationModel
                {
                    IsValid = false,
                    ErrorMessage = _localizationService.GetResource("BidWarn_Auction_Not_In_Progress", languageCode),
                    ErrorMessageLocale = "BidWarn_Auction_Not_In_Progress",
                    ErrorType = "BidErr",
                    CurrentRankingPosition = 0,
                    TotalValue = 0,
                    TotalScore = 0
                };
            }
            #endregion

            #region Price or Quantity bid?

            // Only the first item decides the path, so the whole bid goes either to price-list or
            // to quantitative creation. StartingBid is passed on unchanged.
            if (bidData.Items.FirstOrDefault().IsPriceListItem) return CreatePriceListBid(auction, bidData, companyCode, userCode, languageCode, StartingBid);
            else return CreateQuantitativeBid(auction, bidData, companyCode, userCode, languageCode, StartingBid);

            #endregion
        }

        #endregion

    }
}
