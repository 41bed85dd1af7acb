/*
 * Records a supplier's bid on a price-list auction and builds the notifications that report bids
 * back. CreatePriceListBid first turns item references given as internal ids into price-list item
 * GUIDs. It then validates the bid and writes item, price-list item, global and lot bid records
 * that share one UTC timestamp and a bidding id, and fills the returned notification with totals,
 * counts and rankings. GetAllBids and GetSupplierBids read bid rows according to the auction's
 * version and split them between a price-list reader and a quantitative reader. The lastBidId
 * overloads narrow those results to bids newer than a given bid, and GetMinBid sums the minimum
 * increment owed over the changed price-list items.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Models;
using alveLix.Core.Data;
using alveLix.Services.Auctions;
using alveLix.Services.Localization;
using alveLix.Core.Domain.Bidders;
using Microsoft.Reporting.WebForms;
using System.Data;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using alveLix.Services.Users;
using alveLix.Services.Helper;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        /// <summary>
        /// Create price list bid
        /// </summary>
        private BidNotificationModel CreatePriceListBid(Auction auction, BidModel bidData, string companyCode, string userCode, 
			string languageCode, bool StartingBid)
        {
            #region Variables

            // The auction version decides the flow: Global shares one bidding id across items and
            // writes lot and global bids, Lot shares one id and writes a global bid but no lot
            // bids, and Item gives each item its own bidding id and writes no global bid.
            bool isComercialAuction = auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString();
            bool isTechnicalAuction = auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString();
            bool isFinancialAuction = auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString();

            // ModelAux receives only the eight fields copied below, and it is what Validate
            // checks; bidData itself is what gets saved.
            var ModelAux = new BidModel();

			#endregion

			#region Validations

			// Global bids, and Lot bids when StartingBid is set, carry a list of items that may
			// each name their price-list item by internal id instead of by GUID. In the other
			// cases the reference is in bidData.ItemId or, for bids with a lot name, in the first
			// item.
			if (isComercialAuction || (isTechnicalAuction && StartingBid))
			{
				//When is bid o exxtra time bid, it is already configurated. Its just necessary to get price list item ID
				foreach (var bid in bidData.Items)
				{
                    Guid testGuid = new Guid();
                    // An ItemId that already parses as a GUID is left alone. Otherwise the
                    // internal id is looked up within this auction and replaced by the item's Id,
                    // and the lot is taken from its BiddingListId. SingleOrDefault throws when
                    // more than one item of the auction matches.
                    if (!Guid.TryParse(bid.ItemId, out testGuid))
                    {
                        var item = _biddingPriceListItemRepository.TableNoTracking
                            .Where(i => i.InternalId.Equals(bid.ItemId) && i.AuctionId.Equals(auction.Id))
                            .SingleOrDefault();

                        bid.ItemId = item.Id.ToString();
                        bid.LotInternalId = item.BiddingListId;
                    }
				}
            }
			else
			{
                Guid testGuid = new Guid();
                // A single internal id in bidData.ItemId is resolved once and written to each
                // price-list entry of Items and to bidData.ItemId, so those entries carry the GUID
                // that the later Guid.Parse calls expect.
                if (bidData.ItemId != null && !Guid.TryParse(bidData.ItemId, out testGuid))
                {
                    var item = _biddingPriceListItemRepository.TableNoTracking
                        .Where(i => i.InternalId.Equals(bidData.ItemId) && i.AuctionId.Equals(auction.Id))
                        .SingleOrDefault();

                    var selectedItems = bidData.Items.Where(c => c.IsPriceListItem);

                    foreach (var selectedItem in selectedItems)
                    {
                        selectedItem.ItemId = item.Id.ToString();
                    }
                    bidData.ItemId = item.Id.ToString();
                }
                else if (!string.IsNullOrEmpty(bidData.LotName)) //Leilão por lote, obtém os dados do item da listagem de preços
                {
                    // Only the first item is resolved here, and the match accepts either its
                    // internal id or the string form of its Id.
                    var bidItem = bidData.Items.FirstOrDefault();
                    var item = _biddingPriceListItemRepository.TableNoTracking
                        .Where(i => (i.InternalId.Equals(bidItem.ItemId) || i.Id.ToString().Equals(bidItem.ItemId)) && i.AuctionId.Equals(auction.Id))
                        .SingleOrDefault();

                    bidData.Items.FirstOrDefault().ItemId = item.Id.ToString();
                }
            }

            ModelAux.AuctionId = bidData.AuctionId;
            ModelAux.Currency = bidData.Currency;
            ModelAux.Date = bidData.Date;
            ModelAux.ItemId = bidData.ItemId;
            ModelAux.Items = bidData.Items;
            ModelAux.LotInternalId = bidData.LotInternalId;
            ModelAux.LotName = bidData.LotName;
            ModelAux.TotalValue = bidData.TotalValue;

            //Bid validations
            BidNotificationModel result = this.Validate(auction, ModelAux, companyCode, languageCode, StartingBid);
            // When validation fails, the result from Validate is returned unchanged, with nothing
            // saved and no totals, rankings or counts filled in.
            if (result.IsValid)
			{
                #region Save Values

                // internalId names what the bid targets: the auction for Global, the lot for Lot
                // and the item for Item. lotID is set only for Lot and is the lot passed to the
                // item records of non-Global auctions.
                string internalId = string.Empty;
                string lotID = string.Empty;
                if (isComercialAuction)
                {
                    internalId = auction.Id.ToString();
                }
                else if (isTechnicalAuction)
                {
                    internalId = bidData.LotInternalId;
                    lotID = bidData.LotInternalId;
                }
                else if (isFinancialAuction)
                {
                    internalId = bidData.ItemId;
                }

                // One UTC timestamp is used for every record this bid writes and for result.Date,
                // so all parts of the bid share the same time that GetBidsAfter compares against.
                var now = DateTime.UtcNow;
                var biddingPriceListItems = GetBiddingPriceListItems(bidData.AuctionId.ToString());

                result.InternalId = internalId;
                result.AuctionId = bidData.AuctionId;
                result.Company = companyCode;
                result.Date = now;
                result.TotalScore = CalculateScore(auction, bidData, companyCode);
                result.PriceListScore = result.TotalScore;
                result.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData, biddingPriceListItems);
                result.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData, biddingPriceListItems);
                result.Items = new List<BidNotificationItemModel>();
                result.Lots = new List<BidNotificationLotModel>();
                result.GlobalRanking = new List<BidNotificationRankingModel>();

                // Records are saved under this id. In the Item version it grows after each item,
                // and its current value is also passed to SetGlobalBid and SetLotBid.
                int biddingId = this.GetBiddingIdAggregation(auction);
                // A Global bid counts as closed when each item is flagged IsChanged. For example,
                // 3 of 3 changed gives true and 2 of 3 gives false; an empty Items list also gives
                // true, since 0 equals 0.
                bool isGlobalBidClosed = isComercialAuction && bidData.Items.Count() == bidData.Items.Where(c => c.IsChanged).Count();
                foreach (var bidItem in bidData.Items)
                {
                    // Guid.Parse throws unless ItemId was a GUID or was resolved above. itemPL is
                    // null for quantitative items that are not in the price list, which the
                    // null-coalescing below handles.
                    var itemPL = biddingPriceListItems.FirstOrDefault(p => p.Id == Guid.Parse(bidItem.ItemId));

                    // the quantitative items the bid form sends with the price list items belong to the same bid
                    if (!bidItem.IsPriceListItem)
                        this.SetItemBid(auction, bidData, bidItem, companyCode, userCode, biddingId, now, isComercialAuction ? bidItem.LotInternalId : lotID, isGlobalBidClosed);

                    // SetPriceListItemBid is called for every item, quantitative ones included.
                    // Only the Global call receives the item's own lot and the closed flag.
                    if (isComercialAuction)
                    {
                        this.SetPriceListItemBid(auction, bidData, bidItem, companyCode, userCode, biddingId, now, bidItem.LotInternalId, biddingPriceListItems, isGlobalBidClosed);
                    }
                    else if (isTechnicalAuction)
                    {
                        this.SetPriceListItemBid(auction, bidData, bidItem, companyCode, userCode, biddingId, now, lotID, biddingPriceListItems);
                    }
                    else
                    {
                        this.SetPriceListItemBid(auction, bidData, bidItem, companyCode, userCode, biddingId, now, lotID, biddingPriceListItems);
                        // The increment gives the next Item-version item a new bidding id.
                        biddingId++;
                    }

                    var dataItem = new BidNotificationItemModel();
                    dataItem.ItemId = bidItem.ItemId;
                    dataItem.Value = bidItem.BidValue;
                    dataItem.IsPriceListItem = bidItem.IsPriceListItem;
                    // This count is read after the records for this item have been written above.
                    dataItem.SupplierTotalBids = AuxHelper.GetBidderItemBidsCount(auction.Id, Guid.Parse(bidItem.ItemId), companyCode);
                    dataItem.Quantity = itemPL?.Quantity ?? 0;
                    // Items missing from the price list take their initial price from the
                    // quantitative item's QuestionValue, and their quantity falls back to 0.
                    dataItem.ItemInitialPrice = itemPL?.InitialPrice ?? GetBiddingQuantitativeItems(bidData.AuctionId, bidItem.ItemId).QuestionValue;
                    dataItem.ItemRanking = new List<BidNotificationRankingModel>();
                    dataItem.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode,
                        auction.AuctionTypeCode, bidItem.ItemId, bidItem.IsPriceListItem);
                    dataItem.LotInternalId = bidItem.LotInternalId;
                    result.Items.Add(dataItem);
                }

                // Extra-time bids are counted only when the Global bid is closed, meaning all
                // items changed, and the auction is in the Extra execution state.
                if (isGlobalBidClosed && auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString()) _auctionService.IncrementBidsInExtraTime(auction);
                
                
                // The score and total passed here are the ones computed for the whole bid above.
                if (!isFinancialAuction)
                    SetGlobalBid(auction, bidData, companyCode, userCode, result.TotalScore, result.TotalValue, biddingId, now);

                if (isComercialAuction || isTechnicalAuction)
                {
                    // Lots come from the distinct LotInternalId values of the submitted items. For
                    // example, a Global bid spanning lots A and B yields two lot entries, each
                    // listing the result items with that lot id.
                    var lotsId = bidData.Items.Select(c => c.LotInternalId).Distinct().ToList();

                    foreach (var lotId in lotsId)
                    {
                        var dataLot = new BidNotificationLotModel();
                        dataLot.InternalId = lotId;
                        dataLot.TotalScore = CalculateGlobalLotScore(auction, lotId, bidData, companyCode);
                        dataLot.TotalValue = CalculateGlobalLotTotal(auction, lotId, bidData, companyCode, biddingPriceListItems);
                        dataLot.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotId, bidData, companyCode, biddingPriceListItems);
                        dataLot.SupplierTotalBids = AuxHelper.GetBidderLotBidsCount(auction.Id, lotId, companyCode);
                        dataLot.LotTotalBids = AuxHelper.GetLotBidsCount(auction.Id, lotId);

                        // Lot bid records are written only for Global; Lot-version bids record
                        // their lot through lotID on the item records instead.
                        if (isComercialAuction) SetLotBid(auction, bidData, companyCode, userCode, dataLot.TotalScore, dataLot.TotalValue, biddingId, now, lotId);
                        dataLot.LotRanking = new List<BidNotificationRankingModel>();
                        dataLot.LotRanking = CalculateLotRanking(auction, lotId);
                        dataLot.Items = new List<BidNotificationItemModel>();
                        dataLot.Items.AddRange(result.Items.Where(c => c.LotInternalId == lotId));
                        result.Lots.Add(dataLot);
                    }
                }
                // The global ranking is computed after all records are written, and the supplier's
                // current position is derived from it.
                result.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId);
                result.CurrentRankingPosition = CalculateCurrentRanking(auction, result.GlobalRanking, bidData, companyCode);

                // These counts are read after every write above.
                result.SupplierTotalBids = AuxHelper.GetBidderBidsCount(auction.Id, companyCode);
                result.AuctionTotalBids = AuxHelper.GetAuctionBidsCount(auction.Id);

                #endregion
            }

            return result;
        }

		/// <summary>
		/// Runs the same validation as bid creation with StartingBid false and saves nothing;
		/// userCode is not passed on.
		/// </summary>
		public virtual BidNotificationModel ValidateBid(Auction auction, BidModel bidData, string companyCode, string userCode, string languageCode)
		{
			return Validate(auction, bidData, companyCode, languageCode, false);
		}

		public virtual List<BidNotificationModel> GetAllBids(string auctionId)
        {
            #region Settings

            var auction = this._auctionService.GetAuctionSimpleById(auctionId);

            var biddersList = this._auctionService.GetBiddersList(auctionId);
            var bidderCodes = biddersList.Select(c => c.CompanyCode).ToList();

            var evaluationRules = _auctionService.GetEvaluationRulesList(auctionId);

            #endregion

            #region Obtain top supplier bids            

            List<BiddingBid> bidOut;
            // The top bids are read differently per version: Lot passes the auction's bidding ids
            // and the bidder codes, Global passes the bidder codes, and other versions pass only
            // the auction type.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                bidOut = GetTopBiddingBidOnLot(auctionId, GetBiddingIdsList(auctionId), auction.AuctionTypeCode.ToString(), bidderCodes);
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                bidOut = GetTopBiddingBidOnProposal(auctionId, auction.AuctionTypeCode.ToString(), bidderCodes);
            else
                bidOut = GetTopBiddingBidOnItems(auctionId, auction.AuctionTypeCode.ToString());

            #endregion

            #region Validations 1

            // Having no bids yields an empty list rather than null.
            if (bidOut.Count == 0)
            {
                return new List<alveLix.Services.Models.BidNotificationModel>();
            }

            #endregion

            #region Build Model

            // an auction with price list and quantitative items holds bids of both kinds, each read by its kind
            var priceListBidIds = bidOut.Where(c => c.BiddingPriceListItemId.HasValue).Select(c => c.BidId).ToList();
            // The two filters are complements, so each row goes to exactly one reader: rows of a
            // bid that has any price-list row go to the price-list reader unless they carry a
            // quantitative item id. For example, bid 7 with one price-list row and one
            // quantitative row is split between both readers, while bid 8 with only a quantitative
            // row goes wholly to the quantitative one. Price-list notifications come first in the
            // result.
            return GetAllPriceListBids(auction, biddersList, bidOut.Where(c => priceListBidIds.Contains(c.BidId) && !c.BiddingQuantitativeItemId.HasValue).ToList(), evaluationRules)
                .Concat(GetAllQuantitativeBids(auction, biddersList, bidOut.Where(c => !priceListBidIds.Contains(c.BidId) || c.BiddingQuantitativeItemId.HasValue).ToList(), evaluationRules)).ToList();

            #endregion
        }

        public virtual List<BidNotificationModel> GetSupplierBids(string auctionId, string companyCode)
        {
            #region Settings

            var auction = this._auctionService.GetAuctionSimpleById(auctionId);
            // bidder is the supplier's bidder entry and is handed to both readers below.
            var bidder = _auctionService.GetBidder(auctionId, companyCode);
            var evaluationRules = _auctionService.GetEvaluationRulesList(auctionId);

            #endregion

            #region Obtain Bids

            List<BiddingBid> bidOut;  
            // Same version switch as GetAllBids, but it reads only this supplier's rows; other
            // versions read the supplier's top bid on each item.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                bidOut = GetSupplierBiddingBidsOnLot(auctionId, GetBiddingIdsList(auctionId), auction.AuctionTypeCode.ToString(), companyCode);
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                bidOut = GetSupplierBiddingBidsOnProposal(auctionId, auction.AuctionTypeCode.ToString(), companyCode);
            else
                bidOut = GetSupplierTopBiddingBidOnItems(auctionId, auction.AuctionTypeCode.ToString(), companyCode);

            #endregion

            #region Validations 1

            if (bidOut.Count == 0)
            {
                return new List<alveLix.Services.Models.BidNotificationModel>();
            }

            #endregion

            #region Build Model

            // an auction with price list and quantitative items holds bids of both kinds, each read by its kind
            var priceListBidIds = bidOut.Where(c => c.BiddingPriceListItemId.HasValue).Select(c => c.BidId).ToList();
            // Same complementary split as in GetAllBids, with price-list notifications placed
            // first.
            return GetSupplierPriceListBids(auction, bidder, bidOut.Where(c => priceListBidIds.Contains(c.BidId) && !c.BiddingQuantitativeItemId.HasValue).ToList(), evaluationRules, companyCode)
                .Concat(GetSupplierQuantitativeBids(auction, bidder, bidOut.Where(c => !priceListBidIds.Contains(c.BidId) || c.BiddingQuantitativeItemId.HasValue).ToList(), evaluationRules, companyCode)).ToList();

            #endregion
        }       

        /// <summary>
        /// Gets the bid notifications of an auction placed after the bid lastBidId (all of them when it is not a bid id of the auction)
        /// </summary>
        public virtual List<BidNotificationModel> GetBids(string auctionId, string lastBidId)
        {
            // Builds every notification of the auction first and then filters them by date.
            return GetBidsAfter(auctionId, lastBidId, GetAllBids(auctionId));
        }

        /// <summary>
        /// Gets the bid notifications of a supplier placed after the bid lastBidId (all of them when it is not a bid id of the auction)
        /// </summary>
        public virtual List<BidNotificationModel> GetSupplierBids(string auctionId, string companyCode, string lastBidId)
        {
            return GetBidsAfter(auctionId, lastBidId, GetSupplierBids(auctionId, companyCode));
        }

        /// <summary>
        /// Gets the bid notifications of an auction for its bids graph
        /// </summary>
        public virtual List<BidNotificationModel> GetGraphBids(string auctionId)
        {
            // The graph uses the unfiltered list from GetAllBids.
            return GetAllBids(auctionId);
        }

        private List<BidNotificationModel> GetBidsAfter(string auctionId, string lastBidId, List<BidNotificationModel> notifications)
        {
            int bidId;
            // lastBidId must parse as an integer and match a BidId of the auction. Otherwise
            // lastBid is null and nothing is filtered.
            var lastBid = int.TryParse(lastBidId, out bidId) ? GetBiddingBids(auctionId).FirstOrDefault(c => c.BidId == bidId) : null;

            // Only notifications strictly later than the last bid's date are kept. For example,
            // lastBidId "42" dated 10:00:05 keeps a notification at 10:00:06 but not one at
            // 10:00:05, while "abc" returns the list unchanged.
            return lastBid == null ? notifications : notifications.Where(c => c.Date > lastBid.Date).ToList();
        }

        public virtual MinBidModel GetMinBid(Auction auction, BidModel bidData, int decimalPlaces, string companyCode)
        {
            #region Variables

            var model = new MinBidModel();
            // value starts at zero and accumulates the returned minimum. It stays zero for a
            // supplier's first bid, for a bid without price-list items, or when MinimumBidType is
            // neither Value nor Percentage.
            var value = new decimal();

            #endregion

            #region Build Model

            var bidsCount = alveLix.Services.Helper.AuxHelper.GetBidderBidsCount(auction.Id, companyCode);
            var priceListItemCount = bidData.Items.Where(c=>c.IsPriceListItem).Count(); 

            if (bidsCount > 0 && priceListItemCount > 0)
            {
                var biddingPriceListItems = GetBiddingPriceListItems(auction.Id.ToString());

                // Only price-list items flagged as changed contribute.
                foreach (var item in bidData.Items.Where(c => c.IsPriceListItem && c.IsChanged))
                {
                    // ShowBestBidsForSelfBids makes the reference value the supplier's own last
                    // bid on the item rather than the item's top bid.
                    var topBidValue = auction.ShowBestBidsForSelfBids ? GetMyLastBidOnItem(companyCode, auction.Id.ToString(), item.ItemId, 
                        item.IsPriceListItem, decimalPlaces) : GetTopBidOnItem(auction.Id.ToString(), 
                        item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);

                    // itemPL is looked up by GUID, so ItemId must parse as one.
                    var itemPL = biddingPriceListItems.FirstOrDefault(p => p.Id == Guid.Parse(item.ItemId));

                    // Items without a positive minimum difference add nothing.
                    if (itemPL.MinBidDiference.HasValue && itemPL.MinBidDiference.Value > 0)
                    {
                        if (auction.MinimumBidType == MinimumBidTypeEnum.Value)
                        {
                            // The Value type adds the fixed per-unit difference times the
                            // quantity. For example, a difference of 0.50 and a quantity of 3 at 2
                            // decimal places adds 1.50.
                            value += decimal.Round(itemPL.MinBidDiference.Value * itemPL.Quantity, decimalPlaces, MidpointRounding.AwayFromZero);
                        }
                        if (auction.MinimumBidType == MinimumBidTypeEnum.Percentage)
                        {
                            if (topBidValue != 0)
                            {
                                // The Percentage type takes that share of the reference bid per
                                // unit. For example, a reference of 200, 5 percent and a quantity
                                // of 2 adds 200 * 5 / 100 * 2 = 20. Each item is rounded away from
                                // zero before it is summed.
                                value += decimal.Round(((topBidValue * itemPL.MinBidDiference.Value / 100) * itemPL.Quantity), decimalPlaces, MidpointRounding.AwayFromZero);
                            }
                            else
                            {
                                //First Bid is different on Quantitative and Price List kind of Auctions
                                //On PriceList First Bid, Unit Price is Equal to Quantity
                                if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                                {
                                    // With no reference bid, AscendingMultiService uses the item's
                                    // quantity as the base unit price. For example, a quantity of
                                    // 4 at 10 percent adds 4 * 10 / 100 * 4 = 1.6.
                                    value += decimal.Round(((itemPL.Quantity * itemPL.MinBidDiference.Value / 100) * itemPL.Quantity), decimalPlaces, MidpointRounding.AwayFromZero);
                                }
                                else
                                {
                                    // Other auction types use the item's initial unit price as the
                                    // base when there is no reference bid.
                                    value += decimal.Round(((itemPL.InitialUnitPrice * itemPL.MinBidDiference.Value / 100) * itemPL.Quantity), decimalPlaces, MidpointRounding.AwayFromZero);
                                }
                            }
                        }
                    }
                }
            }
            
            // The sum is returned as text through decimal.ToString, which uses the current
            // culture's decimal separator.
            model.Value = value.ToString();

            #endregion

            return model;
        }

		#endregion

    }
}
