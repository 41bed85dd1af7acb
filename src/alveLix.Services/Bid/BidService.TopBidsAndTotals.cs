/*
 * Ranks the bids on a proposal or lot by auction type and computes bid and lot totals. Ascending
 * auctions rank by highest Total, AscendingMultiService by lowest SumUnitPrice, and every other
 * type by lowest Total. The ranking methods load rows through GetBiddingBidsOnProposal,
 * GetBiddingBidsByLot or GetGlobalBiddingBids, then sort and pick from them. CalculateTotal and
 * CalculateGlobalLotTotal add up a BidModel's item values, resolving price-list items from a
 * passed list or by lookup. CalculateGlobalLotInitialPrice gives a lot's starting value from
 * quantity times initial unit price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Common;
using alveLix.Services.Bid;
using alveLix.Services.Common;
using alveLix.Services.Auctions;
using alveLix.Services.Helpers;
using alveLix.Services.Models;
using alveLix.Core.Domain.Localization;
using alveLix.Services.Localization;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace alveLix.Services.Bid
{
    public partial class BidService
    {

        #region Methods (Additional) - Top Bid

        /// <summary>
        /// Goes through the suppliers in the order given and sorts each supplier's rows best first.
        /// For every global row of that supplier, in that order, it appends all of the supplier's
        /// rows with the same BidId, global or not. A supplier with no rows adds nothing, and an
        /// empty supplier list returns an empty list.
        /// </summary>
        public virtual List<BiddingBid> GetTopBiddingBidOnProposal(string auctionId, string auctionType, List<string> suppliers)
        {
            List<BiddingBid> topBid = new List<BiddingBid>();
            var allbidlist = GetBiddingBidsOnProposal(auctionId);
            IOrderedEnumerable<BiddingBid> biddingBidlistEnum;

            foreach (var companyCode in suppliers)
            {
                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    biddingBidlistEnum = allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.SumUnitPrice);
                }
                else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                {
                    biddingBidlistEnum = allbidlist.Where(c => c.CompanyCode == companyCode).OrderByDescending(c => c.Total);
                }
                else
                {
                    biddingBidlistEnum = allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.Total);
                }

                if (biddingBidlistEnum != null)
                {
                    foreach (BiddingBid bid in biddingBidlistEnum.Where(c => c.IsGlobal))
                    {
                        // This filters allbidlist again rather than the sorted sequence, so rows
                        // that share a BidId come out in load order, not in ranking order.
                        topBid.AddRange(allbidlist.Where(c => c.CompanyCode == companyCode && c.BidId == bid.BidId));
                    }
                }
            }
            return topBid;
        }



        /// <summary>
        /// Returns the rows of the best global bid, then the caller's own best bid if it is a
        /// different BidId. Example: best global BidId 7 and supplier's best BidId 9 gives the
        /// global rows of 7 followed by the supplier's rows of 9. If the supplier's best is also 7,
        /// only the global rows of 7 are returned.
        /// </summary>
        public virtual List<BiddingBid> GetSupplierTopBiddingBidOnProposal(string auctionId, string auctionType, string companyCode)
        {
            List<BiddingBid> topBid = new List<BiddingBid>();
            IOrderedEnumerable<BiddingBid> biddingBidlist, biddingBidlistPrivateOrdered;
            List<BiddingBid> allbidlist = GetBiddingBidsOnProposal(auctionId);

            if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                biddingBidlist = allbidlist.Where(c => c.IsGlobal == true).OrderBy(c => c.SumUnitPrice);
                biddingBidlistPrivateOrdered = allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.SumUnitPrice);
            }
            else if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                biddingBidlist = allbidlist.Where(c => c.IsGlobal == true).OrderByDescending(c => c.Total);
                biddingBidlistPrivateOrdered = allbidlist.Where(c => c.CompanyCode == companyCode).OrderByDescending(c => c.Total);
            }
            else
            {
                biddingBidlist = allbidlist.Where(c => c.IsGlobal == true).OrderBy(c => c.Total);
                biddingBidlistPrivateOrdered = allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.Total);
            }

            // 0 marks "not found". When there are no global bids, both values stay 0, so the check
            // below is false and none of the supplier's own bids are added either.
            int bestBidId = 0;
            int supplierBidId = 0;

            if (biddingBidlist != null && biddingBidlist.Count() > 0)
            {
                // The first BidId of each ordered sequence is the top-ranked one for this auction
                // type.
                bestBidId = biddingBidlist.Select(c => c.BidId).FirstOrDefault();
                supplierBidId = biddingBidlistPrivateOrdered.Select(c => c.BidId).FirstOrDefault();

                // Only global rows are taken for the best bid, so another supplier's private rows
                // with that BidId are left out.
                topBid.AddRange(allbidlist.Where(c => c.IsGlobal == true && c.BidId == bestBidId));
            }

            if (biddingBidlistPrivateOrdered != null && biddingBidlistPrivateOrdered.Count() > 0
                && supplierBidId != bestBidId)
            {
                topBid.AddRange(allbidlist.Where(c => c.CompanyCode == companyCode && c.BidId == supplierBidId));
            }

            return topBid;
        }

        /// <summary>
        /// Returns every row of one supplier, sorted best first with the same rule as the other
        /// ranking methods. The list is empty when the supplier has no rows.
        /// </summary>
        public virtual List<BiddingBid> GetSupplierBiddingBidsOnProposal(string auctionId, string auctionType, string companyCode)
        {
            var allbidlist = GetBiddingBidsOnProposal(auctionId);
            if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                return allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.SumUnitPrice).ToList();
            }
            else if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                return allbidlist.Where(c => c.CompanyCode == companyCode).OrderByDescending(c => c.Total).ToList();
            }
            else
            {
                return allbidlist.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.Total).ToList();
            }
        }

        /// <summary>
        /// Returns the best value on one lot, rounded to decimalPlaces, or 0 when the lot has no
        /// bids. The sort by Total ascending is the default and is replaced only for the two
        /// ascending types. Example: totals 120.456 and 98.1 with 2 places give 98.1, but 120.46
        /// for an Ascending auction. AscendingMultiService returns SumUnitPrice instead of Total.
        /// </summary>
        public virtual decimal GetTopBidOnLot(string auctionId, string lotInternalId, string auctionType, int decimalPlaces)
        {
            var bidlist = GetBiddingBidsByLot(auctionId, lotInternalId).OrderBy(c => c.Total);

            if (bidlist.Count() > 0)
            {
                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    bidlist = bidlist.OrderBy(c => c.SumUnitPrice);
                }
                else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                {
                    bidlist = bidlist.OrderByDescending(c => c.Total);
                }

                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                    return Decimal.Round(bidlist.FirstOrDefault().SumUnitPrice, decimalPlaces);
                else
                    return Decimal.Round(bidlist.FirstOrDefault().Total, decimalPlaces);
            }
            else
                return 0;
        }

        /// <summary>
        /// Same ranking and rounding as GetTopBidOnLot, but over the global bids of the whole
        /// auction. It returns 0 when there are none.
        /// </summary>
        public virtual decimal GetTopBidOnAuction(string auctionId, string auctionType, int decimalPlaces)
        {
            //Get Global Bid
            var bidlist = GetGlobalBiddingBids(auctionId, null).OrderBy(c => c.Total);

            if (bidlist.Count() > 0)
            {
                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    bidlist = bidlist.OrderBy(c => c.SumUnitPrice);
                }
                else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                {
                    bidlist = bidlist.OrderByDescending(c => c.Total);
                }
                else
                {
                    bidlist = bidlist.OrderBy(c => c.Total);
                }

                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                    return Decimal.Round(bidlist.FirstOrDefault().SumUnitPrice, decimalPlaces);
                else
                    return Decimal.Round(bidlist.FirstOrDefault().Total, decimalPlaces);
            }
            else
                return 0;
        }

        //generater the total amount for specified bid which matches with the bidding price list item.
        private decimal CalculateTotal(String auctionVersion, BidModel bidData, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            // Passing a null language code means the overflow branch never fills the message
            // fields, so these ref values are thrown away.
            string errorMessage = String.Empty;
            string errorMessageLocale = String.Empty;
            string errorType = String.Empty;
            return CalculateTotal(auctionVersion, bidData, null, ref errorMessage, ref errorMessageLocale, ref errorType, BiddingPriceListItems);
        }

        //generater the total amount for specified bid which matches with the bidding price list item.
        private decimal CalculateTotal(String auctionVersion, BidModel bidData, string languageCode, ref string errorMessage, ref string errorMessageLocale, ref string errorType, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            // Price-list items are valued by auctionVersion: Item adds the bid value as is, and
            // the AscendingMultiService name adds the item's InitialPrice and ignores the bid. Any
            // other version adds quantity times bid, e.g. 3 × 12.50 = 37.50. Non-price-list items
            // then add their BidValue under every version.
            decimal totalBidSum = 0;

            foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem == true))
            {
                BiddingPriceListItem priceListItem;

                // A passed list is used only when it holds the item. With a null list, or when the
                // item is missing from it, the item is loaded by auction and item id.
                if (BiddingPriceListItems?.Exists(c => c.ItemInternalId == bidDataPriceListItem.ItemId) ?? false)
                    priceListItem = BiddingPriceListItems?.FirstOrDefault(c => c.ItemInternalId == bidDataPriceListItem.ItemId);
                else
                    priceListItem = GetBiddingPriceListItems(bidData.AuctionId, bidDataPriceListItem.ItemId);

                if (auctionVersion == AuctionVersionEnum.Item.ToString())  //Unit Price
                {
                    totalBidSum = totalBidSum + bidDataPriceListItem.BidValue;
                }                  
                else if(auctionVersion == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    totalBidSum = totalBidSum + priceListItem.InitialPrice;
                }
                else  // Standard
                {
                    try
                    {
                        totalBidSum = totalBidSum + ((priceListItem.Quantity * bidDataPriceListItem.BidValue));
                    }
                    catch (OverflowException)
                    {
                        if (languageCode != null && languageCode != String.Empty)
                        {
                            errorMessage = _localizationService.GetResource("BidWarn_Wrong_Decimal", languageCode);
                            errorMessageLocale = "BidWarn_Wrong_Decimal";
                            errorType = "BidErr";
                        }
                    }
                }
            }

            foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem == false))
            {
                totalBidSum = totalBidSum + bidDataPriceListItem.BidValue;
            }

            return totalBidSum;
        }

        /// <summary>
        /// Sums one lot's items, as CalculateTotal does, but branches on the auction's type code
        /// rather than on a version. An empty lot id gives 0, and the result is rounded to
        /// DecimalNum, or 2 places when that is null.
        /// </summary>
        private decimal CalculateGlobalLotTotal(Auction auction, string lotInternalId, BidModel bidData, string companyCode, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            decimal lotTotal = 0;

            if (!string.IsNullOrEmpty(lotInternalId))
            {
                foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem == true && c.LotInternalId == lotInternalId))
                {
                    BiddingPriceListItem priceListItem;

                    // The passed list is matched on both lot and item, while the fallback lookup
                    // uses only auction and item ids.
                    if (BiddingPriceListItems?.Exists(c => c.LotInternalId == lotInternalId && c.ItemInternalId == bidDataPriceListItem.ItemId) ?? false)
                        priceListItem = BiddingPriceListItems?.FirstOrDefault(c => c.LotInternalId == lotInternalId && c.ItemInternalId == bidDataPriceListItem.ItemId);
                    else
                        priceListItem = GetBiddingPriceListItems(bidData.AuctionId, bidDataPriceListItem.ItemId);
                    if (auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
                        lotTotal = lotTotal + (priceListItem.Quantity * bidDataPriceListItem.BidValue);
                    else
                        lotTotal = lotTotal + priceListItem.InitialPrice;
                }

                foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem == false && c.LotInternalId == lotInternalId))
                {
                    lotTotal = lotTotal + bidDataPriceListItem.BidValue;
                }
            }

            return decimal.Round(lotTotal, auction.DecimalNum ?? 2);
        }

        /// <summary>
        /// Sums quantity times InitialUnitPrice over the lot's price-list items and rounds to
        /// DecimalNum, or 2 places. Example: (2 × 10.00) + (5 × 3.333) = 36.665, which
        /// Decimal.Round's default to-even rule makes 36.66. An empty lot id returns 0.
        /// </summary>
        private decimal CalculateGlobalLotInitialPrice(Auction auction, string lotId)
        {
            decimal lotInitialPrice = 0;

            if (!string.IsNullOrEmpty(lotId))
            {
                // Only the first bidding entry for the lot is summed, and having none throws
                // instead of returning 0.
                var bidItem = auction.BiddingsList.FirstOrDefault(x => x.LotInternalId == lotId);
                if (bidItem == null)
                {
                    throw new ArgumentNullException("Invalid lot's in the given auction");
                }
                else
                {
                    foreach (var item in bidItem.BiddingPriceListItems)
                    {
                        lotInitialPrice = lotInitialPrice + ((item.Quantity * item.InitialUnitPrice));
                    }
                }

            }

            return decimal.Round(lotInitialPrice, auction.DecimalNum ?? 2);
        }

        #endregion
    }
}
