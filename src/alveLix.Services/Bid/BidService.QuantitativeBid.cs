/*
 * Records one bid on a quantitative auction, in one of three modes read from AuctionVersionCode:
 * Global, Item or Lot. It first turns item ids given as internal ids into the stored item Guids,
 * then copies the bid into a new model for Validate. Only if validation passes does it write the
 * item bids, the global bid and the lot bids through the Set* helpers. It then fills the
 * validation object with scores, totals, rankings and bid counts. That validation object is also
 * the notification returned to the caller; an invalid bid is returned with only what Validate put
 * in it.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Data;
using alveLix.Services.Helper;
using alveLix.Services.Auctions;
using alveLix.Services.Models;
using alveLix.Services.Users;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        /// <summary>
        /// StartingBid changes the path for Lot auctions: with it set, they resolve each item's id
        /// like Global auctions do. It is also passed to Validate.
        /// </summary>
        private BidNotificationModel CreateQuantitativeBid(Auction auction, BidModel bidData, string companyCode, string userCode, string languageCode, bool StartingBid)
        {
            var isQuantitative = auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString();
            var isInvertedQuantitative = auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString();
            var isLotizedPriceList = auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString();
            var bid = new BidModel();

            // In this branch, each item whose ItemId is not a Guid is looked up by InternalId
            // within this auction. Its ItemId is replaced with the stored Id, and its
            // LotInternalId is taken from BiddingListId. SingleOrDefault throws if two items in
            // the auction share that InternalId.
            if (isQuantitative || (isLotizedPriceList && StartingBid))
            {
                foreach (var item in bidData.Items)
                {
                    Guid gUid;
                    if (!Guid.TryParse(item.ItemId, out gUid))
                    {
                        var biddingQuantitativeItem =
                           _biddingQuantitativeItemRepository.TableNoTracking.SingleOrDefault(i => i.InternalId.Equals(item.ItemId) && i.AuctionId.Equals(auction.Id));

                        item.ItemId = biddingQuantitativeItem.Id.ToString();
                        item.LotInternalId = biddingQuantitativeItem.BiddingListId;
                    }
                }
            }
            else
            {
                // Reached for Item auctions and for Lot auctions without StartingBid. Every item
                // carrying the top-level internal id is rewritten, and so is bidData.ItemId, so
                // they keep the same Guid. This matters because Item auctions later use
                // bidData.ItemId as the bidding id.
                Guid gUid;
                if (bidData.ItemId != null && !Guid.TryParse(bidData.ItemId, out gUid))
                {
                    var biddingQuantitativeItem =
                        _biddingQuantitativeItemRepository.TableNoTracking.Where(i => i.InternalId.Equals(bidData.ItemId) && i.AuctionId.Equals(auction.Id)).SingleOrDefault();
                    var itemIds = from item in bidData.Items where item.ItemId == bidData.ItemId select item;
                    foreach (var itemId in itemIds)
                    {
                        itemId.ItemId = biddingQuantitativeItem.Id.ToString();
                    }
                    bidData.ItemId = biddingQuantitativeItem.Id.ToString();
                }
                else if (!string.IsNullOrEmpty(bidData.LotName))
                {
                    // Only the first item is resolved here, and it may match by either InternalId
                    // or the Id string.
                    var bidItem = bidData.Items.FirstOrDefault();
                    var biddingQuantitativeItem =
                           _biddingQuantitativeItemRepository.TableNoTracking.SingleOrDefault(i => (i.InternalId.Equals(bidItem.ItemId) || i.Id.ToString().Equals(bidItem.ItemId)) && i.AuctionId.Equals(auction.Id));
                    bidItem.ItemId = biddingQuantitativeItem.Id.ToString();
                }
            }

            // Validate receives this copy carrying the resolved ids. Items is assigned, not
            // cloned, so the copy shares the same collection as bidData.
            bid.AuctionId = bidData.AuctionId;
            bid.Currency = bidData.Currency;
            bid.Date = bidData.Date;
            bid.ItemId = bidData.ItemId;
            bid.Items = bidData.Items;
            bid.LotInternalId = bidData.LotInternalId;
            bid.LotName = bidData.LotName;
            bid.TotalValue = bidData.TotalValue;
            #region Validation

            var validation = Validate(auction, bid, companyCode, languageCode, StartingBid);
            #endregion

            if (validation.IsValid)
            {
                // Insert Bidding in Database
                // Insert Sequential Bid 

                var biddingId = string.Empty;
                var lotId = string.Empty;

                // The bidding id depends on the mode: the auction Id for Global, the lot internal
                // id for Lot, and the resolved item Guid for Item. Only Lot auctions set lotId,
                // which then goes to every item bid.
                if (isQuantitative)
                    biddingId = auction.Id.ToString();
                else if (isLotizedPriceList)
                {
                    biddingId = bidData.LotInternalId;
                    lotId = bidData.LotInternalId;
                }
                else if (isInvertedQuantitative)
                {
                    biddingId = bidData.ItemId;
                }

                // One UTC timestamp is shared by every row written for this bid and by the
                // notification.
                var bidDate = DateTime.UtcNow;

                // The auction's items are loaded once here. The per-item calls below and the
                // initial-price lookup both use this list.
                var lotItems = GetBiddingQuantitativeItems(bidData.AuctionId.ToString());
               
                validation.InternalId = biddingId;
                validation.AuctionId = bidData.AuctionId;
                validation.Company = companyCode;
                validation.Date = bidDate;
                validation.TotalScore = CalculateScore(auction, bidData, companyCode);
                validation.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData);
                validation.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData);
                validation.Items = new List<BidNotificationItemModel>();
                validation.Lots = new List<BidNotificationLotModel>();
                validation.GlobalRanking = new List<BidNotificationRankingModel>();

                var biddingIdAggregation = GetBiddingIdAggregation(auction);

                // Only Global bids can count as extra-time bids, and only when every item has
                // IsChanged set. Three items all changed gives true; two of three gives false. An
                // empty item list gives 0 == 0, which is true.
                var isBidInExtraTime = isQuantitative && bidData.Items.Count() == bidData.Items.Where(c => c.IsChanged).Count();

                foreach (var bidItem in bidData.Items)
                {
                    if (isQuantitative)
                    {
                        // Global passes each item's own LotInternalId and the extra-time flag,
                        // while the Lot and Item calls omit the flag.
                        SetQuantitativeItemBid(auction, bidData, bidItem, companyCode, userCode, biddingIdAggregation, bidDate, bidItem.LotInternalId, lotItems, isBidInExtraTime);
                    }
                    else if (isLotizedPriceList)
                    {
                        SetQuantitativeItemBid(auction, bidData, bidItem, companyCode, userCode, biddingIdAggregation, bidDate, lotId, lotItems);
                    }
                    else
                    {
                        SetQuantitativeItemBid(auction, bidData, bidItem, companyCode, userCode, biddingIdAggregation, bidDate, lotId, lotItems);
                        // Item mode advances the aggregation value after each item, so every item
                        // bid gets its own successive value.
                        biddingIdAggregation++;
                    }

                    var itemModel = new BidNotificationItemModel
                    {
                        ItemId = bidItem.ItemId,
                        Value = bidItem.BidValue,
                        IsPriceListItem = bidItem.IsPriceListItem,
                        SupplierTotalBids = AuxHelper.GetBidderItemBidsCount(auction.Id, Guid.Parse(bidItem.ItemId), companyCode),
                        Score = CalculateScore(auction, new BidModel { AuctionId = bidData.AuctionId, Items = new List<BidItemModel> { bidItem } }, _auctionService.GetEvaluationRulesList(bidData.AuctionId), null)
                    };

                    // The initial price comes from QuestionValue of the matching loaded item, and
                    // Quantity is always reported as 0.
                    var item = lotItems.FirstOrDefault(i => i.Id.Equals(Guid.Parse(bidItem.ItemId)));
                    itemModel.Quantity = 0;
                    itemModel.ItemInitialPrice = item.QuestionValue;
                    itemModel.ItemRanking = new List<BidNotificationRankingModel>();

                    itemModel.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, bidItem.ItemId, bidItem.IsPriceListItem);

                    itemModel.LotInternalId = bidItem.LotInternalId;
                    validation.Items.Add(itemModel);
                }

                // The auction's extra-time counter moves only for a qualifying Global bid made
                // while the execution state is Extra.
                if (isBidInExtraTime && auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString())
                    _auctionService.IncrementBidsInExtraTime(auction);

                // Item auctions write no global bid, and Global and Lot auctions do.
                if (!isInvertedQuantitative)
                    SetGlobalBid(auction, bidData, companyCode, userCode, validation.TotalScore, validation.TotalValue, biddingIdAggregation, bidDate);

                // One lot model is built per distinct LotInternalId among the items; items in lots
                // A, A and B give two lot models. Only Global auctions write a lot bid here. Each
                // lot lists the item models already collected with the same LotInternalId.
                if (isQuantitative || isLotizedPriceList)
                {
                    //Lots
                    foreach (var lotInternalId in bidData.Items.Select(c => c.LotInternalId).Distinct().ToList())
                    {
                        var lotModel = new BidNotificationLotModel() { InternalId = lotInternalId };
                        lotModel.TotalScore = CalculateGlobalLotScore(auction, lotInternalId, bidData, companyCode);
                        lotModel.TotalValue = CalculateGlobalLotTotal(auction, lotInternalId, bidData, companyCode);
                        lotModel.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, companyCode);
                        lotModel.SupplierTotalBids = AuxHelper.GetBidderLotBidsCount(auction.Id, lotInternalId, companyCode);
                        lotModel.LotTotalBids = AuxHelper.GetLotBidsCount(auction.Id, lotInternalId);

                        if (isQuantitative)
                            SetLotBid(auction, bidData, companyCode, userCode, lotModel.TotalScore, lotModel.TotalValue, biddingIdAggregation, bidDate, lotInternalId);
                        lotModel.LotRanking = new List<BidNotificationRankingModel>();
                        lotModel.LotRanking = CalculateLotRanking(auction, lotInternalId);

                        lotModel.Items = new List<BidNotificationItemModel>();
                        lotModel.Items.AddRange(validation.Items.Where(i => i.LotInternalId.Equals(lotInternalId)));
                        validation.Lots.Add(lotModel);
                    }
                }

                // Global
                validation.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId);

                // Current Global Ranking Position
                validation.CurrentRankingPosition = CalculateCurrentRanking(auction, validation.GlobalRanking, bidData, companyCode);

                // These counts are read after this bid's rows have been written above.
                validation.SupplierTotalBids = AuxHelper.GetBidderBidsCount(auction.Id, companyCode);
                validation.AuctionTotalBids = AuxHelper.GetAuctionBidsCount(auction.Id);
            }
            // The same object is returned whether or not validation passed.
            return validation;
        }
    }
}
