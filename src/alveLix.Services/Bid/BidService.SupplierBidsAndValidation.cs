/*
 * Builds ranking and total notifications from a supplier's stored bids, and checks a submitted bid
 * before it is accepted. GetSupplierQuantitativeBids and GetSupplierPriceListBids group stored bid
 * rows by BidId and rebuild a BidModel and a BidNotificationModel for each group. They then fill
 * in item rankings, per-lot figures, a global ranking, totals and a score through the Calculate
 * helpers of this partial class. Validate copies the incoming bid and passes the copy to
 * ValidateData, which checks auction state, the extra-time bid cap, totals and rules. The two
 * CalculateCompany methods look up one company's position in a computed ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Localization;
using alveLix.Services.Localization;
using alveLix.Services.Helper;
using alveLix.Core.Domain.Common;
using alveLix.Services.Common;

using alveLix.Services.Models;
using alveLix.Services.Auctions;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data;
using System.Net.Http;
using System.Web;

namespace alveLix.Services.Bid
{
    /// <summary>
    /// Bid service
    /// </summary>
    public partial class BidService : IBidService
    {
        /// <summary>
        /// Returns one notification per distinct BidId, in the order each BidId first appears in
        /// biddingBids. Only rows flagged neither IsLot nor IsGlobal become items. Per-lot entries
        /// are built afterwards from those items, and the global ranking and totals come last.
        /// Quantitative items carry no price-list quantity, so Quantity is set to 0 and the initial
        /// price comes from the item's QuestionValue.
        /// </summary>
        private List<BidNotificationModel> GetSupplierQuantitativeBids(Auction auction, BidderList bidder, List<BiddingBid> biddingBids, List<EvaluationRule> evaluationRules, string companyCode)
        {
            var notifications = new List<BidNotificationModel>();

            // Counted once for the companyCode parameter and reused for every notification. A
            // notification's Company comes from its group's first row instead, so the two can
            // differ when rows from several companies are passed in.
            int counter = AuxHelper.GetBidderBidsCount(auction.Id, companyCode);

            foreach (var bids in biddingBids.GroupBy(c=> c.BidId))
            {
                // GroupBy never yields an empty group, so the first row exists. Its company is
                // used for Company and for the lot total calculations below.
                var currentCompanyCode = bids.FirstOrDefault().CompanyCode;

                var bidData = new BidModel();
                bidData.Items = new List<BidItemModel>();
                bidData.AuctionId = auction.Id.ToString();
                bidData.Currency = auction.CurrencyCode;

                var notification = new BidNotificationModel();
                notification.GlobalRanking = new List<BidNotificationRankingModel>();
                notification.Items = new List<BidNotificationItemModel>();
                notification.Lots = new List<BidNotificationLotModel>();
                notification.AuctionId = auction.Id.ToString();
                notification.Company = currentCompanyCode;

                foreach (var b in bids.Where(c=> c.IsLot == false && c.IsGlobal == false))
                {
                    var notificationItem = new BidNotificationItemModel();

                    var bidItemId = string.Empty;
                    var bidLotId = string.Empty;

                    // The auction version decides what identifies the notification. Item stores
                    // the item id, Lot stores the lot id, and Global stores the auction id. Date
                    // is overwritten on each row, so the last row's date wins. If the version
                    // matches none of the three, bidItemId stays empty and Date and InternalId are
                    // not set.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
                    {
                        bidItemId = b.BiddingQuantitativeItemId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        bidData.ItemId = bidItemId;
                        notification.InternalId = bidItemId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        bidItemId = b.BiddingQuantitativeItemId.ToString();
                        bidLotId = b.LotInternalId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        bidData.LotInternalId = bidLotId;
                        notification.InternalId = bidLotId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        bidItemId = b.BiddingQuantitativeItemId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        notification.InternalId = auction.Id.ToString();
                    }

                    var bidItem = new BidItemModel();

                    bidItem.BidValue = b.Total;
                    bidItem.IsChanged = b.IsChanged;
                    bidItem.IsPriceListItem = false;
                    bidItem.ItemId = bidItemId;
                    bidItem.LotInternalId = b.LotInternalId.ToString();
                    bidItem.LotName = b.LotName;

                    bidData.Items.Add(bidItem);

                    notificationItem.IsPriceListItem = false;
                    notificationItem.ItemId = bidItemId;
                    notificationItem.LotInternalId = b.LotInternalId.ToString();
                    notificationItem.Value = b.Total;
                    notificationItem.ItemRanking = new List<BidNotificationRankingModel>();
                    // The ranking returned here replaces the empty list created on the line above.
                    // The final false argument marks the item as quantitative rather than
                    // price-list.
                    notificationItem.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, bidItemId, false);

                    // The item is looked up by auction id and item id only to read its
                    // QuestionValue, which is reported as the item's initial price.
                    var biddingQuantitativeItem = GetBiddingQuantitativeItems(auction.Id.ToString(), bidItemId);
                    notificationItem.Quantity = 0;
                    notificationItem.ItemInitialPrice = biddingQuantitativeItem.QuestionValue;

                    notification.Items.Add(notificationItem);
                }

                // Lot and Global auctions get one lot entry per distinct LotInternalId among the
                // items, in first-appearance order. For example, items in lots A, A and B give two
                // entries, A then B. Item auctions get no lot entries.
                if (auction.AuctionVersionCode != AuctionVersionEnum.Item.ToString())
                {
                    foreach (var lotInternalId in bidData.Items.Select(c => c.LotInternalId).Distinct().ToList())
                    {
                        var lot = new BidNotificationLotModel();

                        lot.InternalId = lotInternalId;
                        lot.TotalScore = CalculateGlobalLotScore(auction, lotInternalId, bidData, evaluationRules, bidder);
                        // Null is passed for the price-list items because quantitative bids have
                        // none. The price-list path passes its loaded list in this position.
                        lot.TotalValue = CalculateGlobalLotTotal(auction, lotInternalId, bidData, currentCompanyCode, null);
                        lot.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, currentCompanyCode, null);
                        lot.LotRanking = new List<BidNotificationRankingModel>();
                        lot.LotRanking = CalculateLotRanking(auction, lotInternalId);
                        // SupplierTotalBids counts only the companyCode parameter's bids on this
                        // lot, while LotTotalBids counts every bidder's bids on it.
                        lot.SupplierTotalBids = AuxHelper.GetBidderLotBidsCount(auction.Id, lotInternalId, companyCode);
                        lot.LotTotalBids = AuxHelper.GetLotBidsCount(auction.Id, lotInternalId);

                        lot.Items = new List<BidNotificationItemModel>();
                        // The same item objects are added here and remain in notification.Items,
                        // so changing one affects both lists.
                        lot.Items.AddRange(notification.Items.Where(c => c.LotInternalId == lotInternalId));

                        notification.Lots.Add(lot);
                    }
                }


                // If an earlier notification in this call has the same auction and an InternalId
                // equal to bidData.LotInternalId, its global ranking is reused rather than
                // computed again. For example, two bid groups on lot "7" in a Lot auction compute
                // the ranking once and share it. bidData.LotInternalId is assigned only in the Lot
                // branch.
                if (notifications.Count(c => c.AuctionId == bidData.AuctionId && c.InternalId == bidData.LotInternalId) > 0)
                {
                    notification.GlobalRanking = notifications.FirstOrDefault(c => c.AuctionId == bidData.AuctionId && c.InternalId == bidData.LotInternalId).GlobalRanking;
                }
                else
                {
                    notification.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId, null);
                }
                // TotalValue must be set before the next lines run. CalculateCurrentRanking
                // receives bidData with the total filled in, and notification.TotalValue copies
                // it.
                bidData.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData, null);
                notification.CurrentRankingPosition = CalculateCurrentRanking(auction, notification.GlobalRanking, bidData, companyCode);
                notification.TotalScore = CalculateScore(auction, bidData, evaluationRules, bidder);
                notification.TotalValue = bidData.TotalValue;
                notification.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData, null);
                notification.SupplierTotalBids = counter;
                notifications.Add(notification);
            }


            return notifications;
        }

        /// <summary>
        /// Price-list counterpart of GetSupplierQuantitativeBids. The price-list items are loaded
        /// once and used for each item's quantity and initial price, and they are also passed to
        /// the lot and total calculations. The global ranking is computed only for non-Item
        /// auctions. For Item auctions GlobalRanking stays the empty list created below and is
        /// passed to CalculateCurrentRanking in that state.
        /// </summary>
        private List<BidNotificationModel> GetSupplierPriceListBids(Auction auction, BidderList bidder, List<BiddingBid> biddingBids, List<EvaluationRule> evaluationRules, string companyCode)
        {
            var notifications = new List<BidNotificationModel>();

            // Loaded once per call and shared by every row lookup, lot total and notification
            // total below.
            var biddingPriceListItems = GetBiddingPriceListItems(auction.Id.ToString());

            // Same rule as the quantitative path: counted for companyCode and given to every
            // notification.
            int counter = AuxHelper.GetBidderBidsCount(auction.Id, companyCode);

            foreach (var bids in biddingBids.GroupBy(c => c.BidId))
            {
                var currentCompanyCode = bids.FirstOrDefault().CompanyCode;

                var bidData = new BidModel();
                bidData.Items = new List<BidItemModel>();
                bidData.AuctionId = auction.Id.ToString();
                bidData.Currency = auction.CurrencyCode;

                var notification = new BidNotificationModel();
                notification.GlobalRanking = new List<BidNotificationRankingModel>();
                notification.Items = new List<BidNotificationItemModel>();
                notification.Lots = new List<BidNotificationLotModel>();
                notification.AuctionId = auction.Id.ToString();
                notification.Company = currentCompanyCode;

                foreach (var b in bids.Where(c => c.IsLot == false && c.IsGlobal == false))
                {
                    var notificationItem = new BidNotificationItemModel();

                    var itemInternalId = string.Empty;
                    var lotInternalId = string.Empty;

                    // Same version branching as the quantitative path, but the item id comes from
                    // BiddingPriceListItemId.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
                    {
                        itemInternalId = b.BiddingPriceListItemId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        bidData.ItemId = itemInternalId;
                        notification.InternalId = itemInternalId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        itemInternalId = b.BiddingPriceListItemId.ToString();
                        lotInternalId = b.LotInternalId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        bidData.LotInternalId = lotInternalId;
                        notification.InternalId = lotInternalId;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        itemInternalId = b.BiddingPriceListItemId.ToString();
                        notification.Date = bidData.Date = b.Date;
                        notification.InternalId = auction.Id.ToString();
                    }

                    var bidItem = new BidItemModel();

                    bidItem.BidValue = b.Total;
                    bidItem.IsChanged = b.IsChanged;
                    bidItem.IsPriceListItem = true;
                    bidItem.ItemId = itemInternalId;
                    bidItem.LotInternalId = b.LotInternalId.ToString();
                    bidItem.LotName = b.LotName;

                    bidData.Items.Add(bidItem);

                    notificationItem.IsPriceListItem = true;
                    notificationItem.ItemId = itemInternalId;
                    notificationItem.ItemRanking = new List<BidNotificationRankingModel>();
                    // The final true argument marks the item as a price-list item for the ranking
                    // calculation.
                    notificationItem.ItemRanking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, itemInternalId, true);
                    notificationItem.LotInternalId = b.LotInternalId.ToString();
                    notificationItem.Value = b.Total;

                    // Matched by comparing the string form of each BiddingPriceListItemId with the
                    // id taken from the bid row.
                    var priceListItem = biddingPriceListItems.FirstOrDefault(c => c.BiddingPriceListItemId.ToString() == itemInternalId); 
                    notificationItem.Quantity = priceListItem.Quantity;
                    notificationItem.ItemInitialPrice = priceListItem.InitialPrice;

                    notification.Items.Add(notificationItem);
                }


                // Unlike the quantitative path, the global-ranking lookup below sits inside this
                // block, so it runs only for Lot and Global auctions.
                if (auction.AuctionVersionCode != AuctionVersionEnum.Item.ToString())
                {
                    foreach (var lotInternalId in bidData.Items.Select(c => c.LotInternalId).Distinct().ToList())
                    {
                        var lot = new BidNotificationLotModel();

                        lot.InternalId = lotInternalId;
                        lot.TotalScore = CalculateGlobalLotScore(auction, lotInternalId, bidData, evaluationRules, bidder);
                        lot.TotalValue = CalculateGlobalLotTotal(auction, lotInternalId, bidData, currentCompanyCode, biddingPriceListItems);
                        lot.TotalSumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, currentCompanyCode, biddingPriceListItems);
                        lot.LotRanking = new List<BidNotificationRankingModel>();
                        lot.LotRanking = CalculateLotRanking(auction, lotInternalId);
                        lot.SupplierTotalBids = AuxHelper.GetBidderLotBidsCount(auction.Id, lotInternalId, companyCode);
                        lot.LotTotalBids = AuxHelper.GetLotBidsCount(auction.Id, lotInternalId);

                        lot.Items = new List<BidNotificationItemModel>();
                        lot.Items.AddRange(notification.Items.Where(c => c.LotInternalId == lotInternalId));

                        notification.Lots.Add(lot);
                    }

                    // Reuses the ranking of an earlier notification in this call with the same
                    // auction and InternalId, as in the quantitative path.
                    if (notifications.Count(c => c.AuctionId == bidData.AuctionId && c.InternalId == bidData.LotInternalId) > 0)
                    {
                        notification.GlobalRanking = notifications.FirstOrDefault(c => c.AuctionId == bidData.AuctionId && c.InternalId == bidData.LotInternalId).GlobalRanking;
                    }
                    else
                    {
                        notification.GlobalRanking = CalculateGlobalRanking(auction, bidData.LotInternalId, null);
                    }
                }

                // The loaded price-list items are passed so the total can draw on their data
                // rather than receiving null.
                bidData.TotalValue = CalculateTotal(auction.AuctionVersionCode, bidData, biddingPriceListItems);
                notification.CurrentRankingPosition = CalculateCurrentRanking(auction, notification.GlobalRanking, bidData, companyCode);
                notification.TotalScore = CalculateScore(auction, bidData, evaluationRules, bidder);
                notification.TotalValue = bidData.TotalValue;
                notification.TotalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData, biddingPriceListItems);
                notification.SupplierTotalBids = counter;
                notifications.Add(notification);
            }


            return notifications;
        }


        /// <summary>
        /// Loads the auction, computes its global ranking for the lot without price-list items, and
        /// returns the company's Position. If the company is absent the result is 0; if it appears
        /// more than once, the first entry wins.
        /// </summary>
        public int CalculateCompanyLotRanking(string companyCode, string auctionId, string lotId)
        {
            var auction = _auctionService.GetAuctionSimpleById(auctionId);

            var rankings = CalculateGlobalRanking(auction, lotId, null);
            var myRank = rankings.FirstOrDefault(c => c.CompanyCode == companyCode);

            if (myRank == null)
            {
                return 0;
            }

            return myRank.Position;
        }

        /// <summary>
        /// Works like CalculateCompanyLotRanking but for one item. Version and type are given as
        /// strings, so no auction is loaded. The result is 0 when the company is not ranked.
        /// </summary>
        public int CalculateCompanyItemRanking(string companyCode, string auctionId, string auctionVersion, string auctionType, string itemId, bool isPriceListItem)
        {
            var rankings = CalculateItemRanking(auctionId, auctionVersion, auctionType, itemId, isPriceListItem);
            var myRank = rankings.FirstOrDefault(c => c.CompanyCode == companyCode);

            if (myRank == null)
            {
                return 0;
            }

            return myRank.Position;
        }

        /// <summary>
        /// Copies the bid's scalar fields into a new BidModel with a new Items list holding the
        /// same BidItemModel instances. Adding or removing items in the copy leaves the caller's
        /// list unchanged, but changes to an item's properties are shared with the caller.
        /// </summary>
        private BidNotificationModel Validate(Auction auction, BidModel bidData, string companyCode, string languageCode, bool StartingBid)
        {
            var bidModelValues = new BidModel();
            bidModelValues.AuctionId = bidData.AuctionId;
            bidModelValues.Currency = bidData.Currency;
            bidModelValues.Date = bidData.Date;
            bidModelValues.ItemId = bidData.ItemId;
            bidModelValues.Items = new List<BidItemModel>();
            bidModelValues.LotInternalId = bidData.LotInternalId;
            bidModelValues.LotName = bidData.LotName;
            bidModelValues.TotalValue = bidData.TotalValue;
            bidModelValues.TotalAuctionValue = bidData.TotalAuctionValue;


            foreach (var item in bidData.Items)
            {
                bidModelValues.Items.Add(item);
            }

            return ValidateData(auction, bidModelValues, companyCode, languageCode, StartingBid);
        }

        /// <summary>
        /// Runs its checks in a fixed order, and the first failure decides the response. Auction
        /// state and end date come first, then the extra-time bid cap. Only after both pass are
        /// totals, scores, rules and projected rankings computed. On the two early failures,
        /// ranking, value and score are zeroed and Items is left unset.
        /// </summary>
        private BidNotificationModel ValidateData(Auction auction, BidModel bidData, string companyCode, string languageCode, bool StartingBid)
        {
            var response = new BidNotificationModel();

            // The auction must be Opened or InProgress, and its EndDate must still be after the
            // current UTC time. For example, an InProgress auction whose EndDate passed one second
            // ago is rejected as not in progress.
            if (!(auction.AuctionStateCode == AuctionStateEnum.Opened.ToString() || auction.AuctionStateCode == AuctionStateEnum.InProgress.ToString())
                || auction.EndDate <= DateTime.UtcNow)
            {
                response.IsValid = false;
                response.ErrorMessage = _localizationService.GetResource("BidWarn_Auction_Not_In_Progress", languageCode);
                response.ErrorMessageLocale = "BidWarn_Auction_Not_In_Progress";
                response.ErrorType = "BidErr";
                response.CurrentRankingPosition = 0;
                response.TotalValue = 0;
                response.TotalScore = 0;
            }
            else
            {
                // The cap applies only during extra time and only when it is positive. For
                // example, with ExtraTimeMaximumBids 3, a BidsInExtraTime of 3 rejects the bid,
                // while 2 lets it through.
                if (auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString()
                    && auction.ExtraTimeMaximumBids > 0
                    && auction.ExtraTimeMaximumBids != null
                    && auction.BidsInExtraTime != null
                    && auction.BidsInExtraTime >= auction.ExtraTimeMaximumBids)
                {
                    response.IsValid = false;
                    response.ErrorMessage = _localizationService.GetResource("BidWarn_MaximumBids_Reached", languageCode);
                    response.ErrorMessageLocale = "BidWarn_MaximumBids_Reached";
                    response.ErrorType = "BidErr";
                    response.CurrentRankingPosition = 0;
                    response.TotalValue = 0;
                    response.TotalScore = 0;
                }
                else
                {
                    var biddingPriceListItems = new List<BiddingPriceListItem>();
                    var errorMessage = string.Empty;
                    var errorMessageLocal = string.Empty;
                    var minBid = string.Empty;
                    var errorType = string.Empty;
                    var isValid = false;

                    // bidData.Items must hold at least one item here. The first item's
                    // IsPriceListItem flag decides for the whole bid whether price-list items are
                    // loaded; otherwise an empty list is passed to the totals.
                    if (bidData.Items.FirstOrDefault().IsPriceListItem)
                        biddingPriceListItems = GetBiddingPriceListItems(bidData.AuctionId);

                    // This uses the companyCode overload of CalculateScore, unlike the
                    // notification builders, which pass evaluation rules and the bidder.
                    var totalScore = CalculateScore(auction, bidData, companyCode);

                    var totalValue = CalculateTotal(auction.AuctionVersionCode, bidData, biddingPriceListItems);
                    var totalSumUnitPrice = CalculateUnitPriceTotal(auction, bidData, biddingPriceListItems);

                    // A starting bid in an Opened auction is accepted without checking totals or
                    // rules, and no error message is set.
                    if (StartingBid && auction.AuctionStateCode == AuctionStateEnum.Opened.ToString())
                    {
                        isValid = true;
                    }
                    else
                    {
                        if (errorMessage == string.Empty)
                        {
                            // AscendingMultiService auctions check only the rules, against the
                            // summed unit prices. Other types must first pass ValidateTotals, and
                            // only then are the rules checked against totalValue. The ref
                            // arguments carry back the message, locale key, error type and minimum
                            // bid of the failing check.
                            if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                            {
                                isValid = ValidateRules(auction, bidData, companyCode, totalSumUnitPrice, languageCode, ref errorMessage, ref errorMessageLocal, ref errorType, ref minBid);
                            }
                            else
                            {
                                isValid = ValidateTotals(auction, bidData, totalValue, companyCode, languageCode, ref errorMessage, ref errorMessageLocal, ref errorType);
                                if (isValid)
                                {
                                    isValid = ValidateRules(auction, bidData, companyCode, totalValue, languageCode, ref errorMessage, ref errorMessageLocal, ref errorType, ref minBid);
                                }
                            }
                        }
                    }



                    response.IsValid = isValid;
                    response.ErrorMessage = errorMessage;
                    // The projected ranking, totals and score are filled in whether or not the bid
                    // is valid.
                    response.CurrentRankingPosition = CalculateNextRanking(auction, bidData, companyCode);
                    response.TotalValue = totalValue;
                    response.TotalScore = totalScore;
                    response.TotalSumUnitPrice = totalSumUnitPrice;
                    response.ErrorMessageLocale = errorMessageLocal;
                    response.MinBid = minBid;
                    response.ErrorType = errorType;
                    // Only Item auctions with at least one item get per-item entries. Only items
                    // with IsChanged set are included, each with its own projected ranking. Other
                    // versions leave response.Items unset here.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString()
                        && bidData.Items.Count() > 0)
                    {
                        response.Items = new List<BidNotificationItemModel>();
                        foreach (var item in bidData.Items.Where(c=> c.IsChanged == true)) {
                            var currentItem = new BidNotificationItemModel();

                            currentItem.ItemId = item.ItemId;
                            currentItem.Value = item.BidValue;
                            currentItem.IsPriceListItem = item.IsPriceListItem;
                            currentItem.ItemRanking = new List<BidNotificationRankingModel>();
                            currentItem.CurrentRankingPosition = CalculateNextItemRanking(auction, item, companyCode);
                            currentItem.LotInternalId = item.LotInternalId;

                            response.Items.Add(currentItem);
                        }
                    }
                }

            }
            return response;
        }

        /// <summary>
        /// Compares the total submitted with the bid against the total computed on the server,
        /// after rounding both to the auction's DecimalNum (2 when null). decimal.Round rounds
        /// midpoints to even. For example, 100.004 and 100.001 both round to 100.00 and pass, while
        /// 100.01 against 100.004 fails with BidWarn_Sum. Only Lot and Global auctions are checked;
        /// every other version returns true.
        /// </summary>
        private bool ValidateTotals(Auction auction, BidModel bidData, decimal totalValue, string companyCode, string languageCode, ref string errorMessage, ref string errorMessageLocale, ref string errorType)
        {
            var decimalNum = auction.DecimalNum ?? 2;
            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                if (decimal.Round(bidData.TotalValue, decimalNum) != decimal.Round(totalValue, decimalNum))
                {
                    errorMessage = _localizationService.GetResource("BidWarn_Sum", languageCode);
                    errorMessageLocale = "BidWarn_Sum";
                    errorType = "BidErr";
                    return false;
                }
            }
            else
            {
                if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                {
                    if (decimal.Round(bidData.TotalValue, decimalNum) != decimal.Round(totalValue, decimalNum))
                    {
                        errorMessage = _localizationService.GetResource("BidWarn_Sum", languageCode);
                        errorMessageLocale = "BidWarn_Sum";
                        errorType = "BidErr";
                        return false;
                    }
                }
            }
            return true;
        }

    }
}
