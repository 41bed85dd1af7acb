/*
 * Turns an auction's stored bid rows into one notification per bid, with one variant for
 * quantitative items and one for price-list items. Both variants group the rows by BidId and take
 * the company from the group's first row. Each item row fills two objects: a BidModel, which feeds
 * the total and score calculations, and a BidNotificationModel, which carries the item view with
 * its rankings. For non-Item auctions, per-lot summaries are built from those items; ranking,
 * totals and score come last. Bid counts per bidder are computed once per call and passed into
 * every global ranking calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Bidders;
using alveLix.Services.Models;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        #region private methods

        /// <summary>
        /// Returns one notification per distinct BidId in biddingBids, in the order each BidId
        /// first appears. Only rows with both IsLot and IsGlobal false become items, so lot-level
        /// and global-level rows are never read.
        /// </summary>
        private List<BidNotificationModel> GetAllQuantitativeBids(Auction auction, List<BidderList> bidders, List<BiddingBid> biddingBids, List<EvaluationRule> evaluationRules)
        {
            var notifications = new List<BidNotificationModel>();

            // Computed once before the loop rather than per bid; for Lot auctions it is null (see
            // GetAuctionBidCountsByBidder).
            var auctionBidCountsByBidder = GetAuctionBidCountsByBidder(auction, bidders);

            // Auction-wide count fetched once and copied unchanged into every notification.
            var auctionTotalBiddings = Helper.AuxHelper.GetAuctionBidsCount(auction.Id);

            // A GroupBy group always has at least one row, so FirstOrDefault below never yields
            // null; only the first row's CompanyCode is read.
            foreach (var biddings in biddingBids.GroupBy(c => c.BidId))
            {
                var companyCode = biddings.FirstOrDefault().CompanyCode;

                // Null when no bidder has this company code; the null is passed on to the score
                // calculations as it is.
                var owner = bidders.FirstOrDefault(b => b.CompanyCode == companyCode);

                var bidData = new BidModel();
                bidData.Items = new List<BidItemModel>();
                bidData.AuctionId = auction.Id.ToString();
                bidData.Currency = auction.CurrencyCode;

                // Bid notification
                var notification = new BidNotificationModel();
                notification.GlobalRanking = new List<BidNotificationRankingModel>();
                notification.Items = new List<BidNotificationItemModel>();
                notification.Lots = new List<BidNotificationLotModel>();
                notification.AuctionId = auction.Id.ToString();
                notification.Company = companyCode;

                // Date, ItemId, LotInternalId and InternalId are reassigned by every row, so the
                // last item row of the bid decides them. If the version code matches none of the
                // three branches, itemInternalId stays empty and those fields are not set.
                foreach (var item in biddings.Where(c => c.IsLot == false && c.IsGlobal == false))
                {
                    var biddingItem = new BidNotificationItemModel();

                    var itemInternalId = string.Empty;
                    var lot_id = string.Empty;

                    // The version code is a string compared with the enum member's name.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
                    {
                        itemInternalId = item.BiddingQuantitativeItemId.ToString();
                        bidData.Date = notification.Date = item.Date;
                        bidData.ItemId = itemInternalId;
                        notification.InternalId = itemInternalId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        itemInternalId = item.BiddingQuantitativeItemId.ToString();
                        lot_id = item.LotInternalId.ToString();
                        bidData.Date = notification.Date = item.Date;
                        bidData.LotInternalId = lot_id;
                        // In Lot auctions the notification is keyed by lot, not item, so the
                        // global ranking reuse check below matches on company plus lot.
                        notification.InternalId = lot_id;

                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        itemInternalId = item.BiddingQuantitativeItemId.ToString();
                        bidData.Date = notification.Date = item.Date;
                        // Global auctions key the notification by the auction id, and neither
                        // ItemId nor LotInternalId is assigned on bidData here.
                        notification.InternalId = auction.Id.ToString();
                    }

                    // Bid notification costumization
                    var bidNotificationItem = new BidItemModel();
                    bidNotificationItem.BidValue = item.Total;
                    bidNotificationItem.IsChanged = item.IsChanged;
                    bidNotificationItem.IsPriceListItem = false;
                    bidNotificationItem.ItemId = itemInternalId;
                    bidNotificationItem.LotInternalId = item.LotInternalId.ToString();
                    bidNotificationItem.LotName = item.LotName;

                    bidData.Items.Add(bidNotificationItem);

                    biddingItem.IsPriceListItem = false;
                    biddingItem.ItemId = itemInternalId;
                    biddingItem.ItemRanking = new List<BidNotificationRankingModel>();

                    // Replaces the empty list just created.
                    biddingItem.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, itemInternalId, false);
                    biddingItem.LotInternalId = item.LotInternalId.ToString();
                    biddingItem.Value = item.Total;
                    // Reading .Value on a Nullable throws InvalidOperationException if
                    // BiddingQuantitativeItemId has no value.
                    biddingItem.SupplierTotalBids = Helper.AuxHelper.GetBidderItemBidsCount(auction.Id, item.BiddingQuantitativeItemId.Value, companyCode);

                    var quantitativeItem = GetBiddingQuantitativeItems(auction.Id.ToString(), itemInternalId);

                    // Quantitative items carry no quantity here; it is always 0, and the initial
                    // price comes from the question's QuestionValue.
                    biddingItem.Quantity = 0;
                    biddingItem.ItemInitialPrice = quantitativeItem.QuestionValue;


                    notification.Items.Add(biddingItem);
                }

                // Lot summaries exist only for Lot and Global auctions: one per distinct
                // LotInternalId among this bid's items. For example, items in lots A, A and B give
                // two summaries, A with two items and B with one.
                if (auction.AuctionVersionCode != AuctionVersionEnum.Item.ToString())
                {
                    var distinctLotInternalId = bidData.Items.Select(c => c.LotInternalId).Distinct().ToList();
                    foreach (var lotInternalId in distinctLotInternalId)
                    {
                        var bidNotificationLot = new BidNotificationLotModel();
                        bidNotificationLot.InternalId = lotInternalId;
                        bidNotificationLot.TotalScore = CalculateGlobalLotScore(auction, lotInternalId, bidData, evaluationRules, owner);
                        bidNotificationLot.TotalValue = CalculateGlobalLotTotal(auction, lotInternalId, bidData, companyCode);
                        bidNotificationLot.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, companyCode);
                        bidNotificationLot.LotRanking = new List<BidNotificationRankingModel>();

                        // Replaces the empty list set just above.
                        bidNotificationLot.LotRanking = CalculateLotRanking(auction, lotInternalId);

                        bidNotificationLot.SupplierTotalBids = Helper.AuxHelper.GetBidderLotBidsCount(auction.Id, lotInternalId, companyCode);
                        bidNotificationLot.LotTotalBids = Helper.AuxHelper.GetLotBidsCount(auction.Id, lotInternalId);


                        bidNotificationLot.Items = new List<BidNotificationItemModel>();
                        // Picks this lot's entries out of the bid's whole item list, matching by
                        // LotInternalId string.
                        bidNotificationLot.Items.AddRange(notification.Items.Where(c => c.LotInternalId == lotInternalId));

                        notification.Lots.Add(bidNotificationLot);
                    }
                }

                // If an earlier notification in this call has the same company and InternalId, its
                // global ranking is copied instead of recalculated. For example, a second bid by
                // one company on lot 7 reuses the first bid's ranking.
                if (notifications.Count(c => c.Company == notification.Company && c.InternalId == notification.InternalId) > 0)
                {
                    notification.GlobalRanking = notifications.FirstOrDefault(c => c.Company == notification.Company && c.InternalId == notification.InternalId).GlobalRanking;
                }
                else
                {
                    // Only bidData.LotInternalId is passed, and it is assigned only in Lot
                    // auctions.
                    notification.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId, auctionBidCountsByBidder);
                }

                // The total is stored on bidData before CalculateCurrentRanking and
                // CalculateScore, which both receive bidData.
                bidData.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData);
                notification.CurrentRankingPosition = CalculateCurrentRanking(auction, notification.GlobalRanking, bidData, companyCode);

                notification.TotalScore = CalculateScore(auction, bidData, evaluationRules, owner);
                notification.TotalValue = bidData.TotalValue;
                notification.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData);

                notification.AuctionTotalBids = auctionTotalBiddings;

                notifications.Add(notification);
            }

            return notifications;
        }

        /// <summary>
        /// Follows the same steps as GetAllQuantitativeBids, with these differences: items are
        /// keyed by BiddingPriceListItemId, quantity and initial price come from the price-list
        /// questions, those questions are passed to the total calculations, and supplier bid counts
        /// per item are cached across bids.
        /// </summary>
        private List<BidNotificationModel> GetAllPriceListBids(Auction auction, List<BidderList> bidders, List<BiddingBid> biddingBids, List<EvaluationRule> evaluationRules)
        {
            var notifications = new List<BidNotificationModel>();

            // Loaded once per call; each item row is matched against it by the item id string.
            var priceListQuestions = GetBiddingPriceListItems(auction.Id.ToString());

            var auctionBidCountsByBidder = GetAuctionBidCountsByBidder(auction, bidders);

            var auctionTotalBiddings = Helper.AuxHelper.GetAuctionBidsCount(auction.Id);

            // Maps company code to a second map from price-list item id string to that company's
            // bid count on the item. It lives for the whole call, so a company bidding on the same
            // item in several bids triggers only one count query.
            var companyItemBidsCounters = new Dictionary<string, Dictionary<string, int>>();

            foreach (var biddings in biddingBids.GroupBy(c => c.BidId))
            {
                var companyCode = biddings.FirstOrDefault().CompanyCode;

                var owner = bidders.FirstOrDefault(b => b.CompanyCode == companyCode);

                var bidData = new BidModel();
                bidData.Items = new List<BidItemModel>();
                bidData.AuctionId = auction.Id.ToString();
                bidData.Currency = auction.CurrencyCode;

                // Bid notification
                var notification = new BidNotificationModel();
                notification.GlobalRanking = new List<BidNotificationRankingModel>();
                notification.Items = new List<BidNotificationItemModel>();
                notification.Lots = new List<BidNotificationLotModel>();
                notification.AuctionId = auction.Id.ToString();
                notification.Company = companyCode;

                foreach (var bidItem in biddings.Where(c => c.IsLot == false && c.IsGlobal == false))
                {
                    var biddingItem = new BidNotificationItemModel();

                    var itemInternalId = string.Empty;
                    var lot_id = string.Empty;

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
                    {
                        itemInternalId = bidItem.BiddingPriceListItemId.ToString();
                        bidData.Date = notification.Date = bidItem.Date;
                        bidData.ItemId = itemInternalId;
                        notification.InternalId = itemInternalId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        itemInternalId = bidItem.BiddingPriceListItemId.ToString();
                        lot_id = bidItem.LotInternalId.ToString();
                        bidData.Date = notification.Date = bidItem.Date;
                        bidData.LotInternalId = lot_id;
                        notification.InternalId = lot_id;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        itemInternalId = bidItem.BiddingPriceListItemId.ToString();
                        bidData.Date = notification.Date = bidItem.Date;
                        notification.InternalId = auction.Id.ToString();
                    }

                    // Bid notification costumization
                    var bidNotificationItem = new BidItemModel();
                    bidNotificationItem.BidValue = bidItem.Total;
                    bidNotificationItem.IsChanged = bidItem.IsChanged;
                    bidNotificationItem.IsPriceListItem = true;
                    bidNotificationItem.ItemId = itemInternalId;
                    bidNotificationItem.LotInternalId = bidItem.LotInternalId.ToString();
                    bidNotificationItem.LotName = bidItem.LotName;

                    bidData.Items.Add(bidNotificationItem);

                    biddingItem.IsPriceListItem = true;
                    biddingItem.ItemId = itemInternalId;
                    biddingItem.ItemRanking = new List<BidNotificationRankingModel>();

                    biddingItem.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, itemInternalId, true);
                    biddingItem.LotInternalId = bidItem.LotInternalId.ToString();
                    biddingItem.Value = bidItem.Total; 
                    
                    // True when the company has no entry yet, or has one without this item; only
                    // then is the count fetched.
                    if (!companyItemBidsCounters.ContainsKey(companyCode) || !companyItemBidsCounters.FirstOrDefault(c => c.Key == companyCode).Value.ContainsKey(bidItem.BiddingPriceListItemId.Value.ToString()))
                    {
                        var totalBidsBySupplierForCurrentItem = Helper.AuxHelper.GetBidderItemBidsCount(auction.Id, bidItem.BiddingPriceListItemId.Value, companyCode);

                        if (companyItemBidsCounters.ContainsKey(companyCode))
                        {
                            // The company key is known to exist here, so FirstOrDefault finds its
                            // map and the new item count is added to it.
                            companyItemBidsCounters.FirstOrDefault(c => c.Key == companyCode).Value.Add(bidItem.BiddingPriceListItemId.Value.ToString(), totalBidsBySupplierForCurrentItem);
                        }
                        else
                        {
                            // First item counted for this company: a new inner map is created
                            // holding just this count.
                            var counters = new Dictionary<string, int>();
                            counters.Add(bidItem.BiddingPriceListItemId.Value.ToString(), totalBidsBySupplierForCurrentItem);
                            companyItemBidsCounters.Add(companyCode, counters);
                        }
                    }

                    // After the block above the entry always exists, so this reads the cached
                    // count. For example, bids 1 and 2 from company X on item 5 query once and
                    // both get the same number.
                    biddingItem.SupplierTotalBids = companyItemBidsCounters.FirstOrDefault(c => c.Key == companyCode).Value.FirstOrDefault(c => c.Key == bidItem.BiddingPriceListItemId.Value.ToString()).Value;

                    // Matched by comparing the question's ItemId with the price-list item id as a
                    // string.
                    var priceListItem = priceListQuestions.FirstOrDefault(c => c.ItemId == bidItem.BiddingPriceListItemId.Value.ToString());

                    // Unlike quantitative items, quantity and initial price come from the matched
                    // price-list question.
                    biddingItem.Quantity = priceListItem.Quantity;
                    biddingItem.ItemInitialPrice = priceListItem.InitialPrice;

                    notification.Items.Add(biddingItem);
                }

                if (auction.AuctionVersionCode != AuctionVersionEnum.Item.ToString())
                {
                    var distinctLotInternalId = bidData.Items.Select(c => c.LotInternalId).Distinct().ToList();
                    foreach (var lotInternalId in distinctLotInternalId)
                    {
                        var bidNotificationLot = new BidNotificationLotModel();
                        bidNotificationLot.InternalId = lotInternalId;
                        bidNotificationLot.TotalScore = CalculateGlobalLotScore(auction, lotInternalId, bidData, evaluationRules, owner);
                        // The lot total and unit-price total overloads here also receive the
                        // price-list questions.
                        bidNotificationLot.TotalValue = CalculateGlobalLotTotal(auction, lotInternalId, bidData, companyCode, priceListQuestions);
                        bidNotificationLot.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, companyCode, priceListQuestions);
                        bidNotificationLot.LotRanking = new List<BidNotificationRankingModel>();

                        bidNotificationLot.LotRanking = CalculateLotRanking(auction, lotInternalId);

                        bidNotificationLot.SupplierTotalBids = Helper.AuxHelper.GetBidderLotBidsCount(auction.Id, lotInternalId, companyCode);
                        bidNotificationLot.LotTotalBids = Helper.AuxHelper.GetLotBidsCount(auction.Id, lotInternalId);

                        bidNotificationLot.Items = new List<BidNotificationItemModel>();
                        // Collects this lot's entries from the bid's item list by LotInternalId.
                        bidNotificationLot.Items.AddRange(notification.Items.Where(c => c.LotInternalId == lotInternalId));

                        notification.Lots.Add(bidNotificationLot);
                    }
                }

                // Same reuse as in the quantitative variant: the first earlier notification with
                // equal company and InternalId supplies the global ranking.
                if (notifications.Count(c => c.Company == notification.Company && c.InternalId == notification.InternalId) > 0)
                {
                    notification.GlobalRanking = notifications.FirstOrDefault(c => c.Company == notification.Company && c.InternalId == notification.InternalId).GlobalRanking;
                }
                else
                {
                    notification.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId, auctionBidCountsByBidder);
                }

                // Set on bidData before the ranking and score calls, which receive bidData; this
                // overload also takes the price-list questions.
                bidData.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData, priceListQuestions);
                notification.CurrentRankingPosition = CalculateCurrentRanking(auction, notification.GlobalRanking, bidData, companyCode);
                notification.TotalScore = CalculateScore(auction, bidData, evaluationRules, owner);
                notification.TotalValue = bidData.TotalValue;
                notification.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData, priceListQuestions);

                // Same auction-wide count for every notification in the result.
                notification.AuctionTotalBids = auctionTotalBiddings;

                notifications.Add(notification);

            }

            return notifications;
        }

        /// <summary>
        /// Returns each non-owner bidder's bid count for the auction, keyed by company code, or
        /// null for Lot auctions. Dictionary.Add throws ArgumentException if two non-owner bidders
        /// share a company code.
        /// </summary>
        private Dictionary<string, int> GetAuctionBidCountsByBidder(Auction auction, IEnumerable<BidderList> bidders)
        {
            Dictionary<string, int> auctionBidCountsByBidder;
            if (auction.AuctionVersionCode != AuctionVersionEnum.Lot.ToString())
            {
                auctionBidCountsByBidder = new Dictionary<string, int>();

                // Bidders flagged IsOwner are left out, so the map holds only the other bidders.
                foreach (var bidder in bidders.Where(b => b.IsOwner == false))
                {
                    auctionBidCountsByBidder.Add(bidder.CompanyCode, Helper.AuxHelper.GetBidderBidsCount(auction.Id, bidder.CompanyCode));
                }
            }
            else
            {
                // Lot auctions get no counts; the callers pass this null straight to
                // CalculateGlobalRanking.
                auctionBidCountsByBidder = null;
            }
            return auctionBidCountsByBidder;
        }

        #endregion
    }
}
