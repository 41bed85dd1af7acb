/*
 * Picks the leading bids of an auction per item and per lot, ranking them by the auction type
 * string: AscendingMultiService puts the lowest SumUnitPrice first, Ascending the highest Total,
 * and any other type the lowest Total. The quantitative branch of the decimal GetTopBidOnItem is
 * the one exception, where AscendingMultiService ranks by lowest Total. The item methods read bids
 * through AuxHelper or GetBiddingBids and group them by price-list or quantitative item id. The
 * lot methods fetch each lot through GetBiddingBidsOnLot and split its rows by IsLot, then return
 * the rows that share a chosen BidId. No state is kept between calls, and each method builds a new
 * list.
 */
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Helper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace alveLix.Services.Bid
{
    /// <summary>
    /// Bid Service
    /// </summary>
    public partial class BidService : IBidService
    {
        /// <summary>
        /// Get Top bidding bid on item
        /// </summary>
        /// <param name="auctionId"></param>
        /// <param name="itemId"></param>
        /// <param name="isPriceList"></param>
        /// <returns></returns>
        public virtual decimal GetTopBidOnItem(string auctionId, string itemId, bool isPriceList, string auctionType, int decimalPlaces)
        {
            // Guid.Parse throws FormatException if either id is not a GUID string, before any bids
            // are read.
            IEnumerable<BiddingBid> bids = null;
            if (isPriceList)
                bids = AuxHelper.GetLastBidsOnItemByPriceList(Guid.Parse(auctionId), Guid.Parse(itemId), auctionType);
            else
                bids = AuxHelper.GetLastBidsOnItemByQuantitativeList(Guid.Parse(auctionId), Guid.Parse(itemId), auctionType);


            // With no bids the method falls through to return 0, so a 0 result means either no
            // bids or a zero price.
            if (bids.Count() > 0)
            {
                if (isPriceList)
                {
                    if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                    {
                        // Multi-service price lists rank on the per-unit sum, lowest first, and
                        // return that sum rather than Total.
                        bids = bids.OrderBy(c => c.SumUnitPrice);
                    }
                    else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                    {
                        bids = bids.OrderByDescending(c => c.Total);
                    }
                    else
                    {
                        bids = bids.OrderBy(c => c.Total);
                    }
                    // decimal.Round uses banker's rounding, so with decimalPlaces 2 the value
                    // 12.345 becomes 12.34 and 12.355 becomes 12.36.
                    if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                        return decimal.Round(bids.FirstOrDefault().SumUnitPrice, decimalPlaces);
                    else
                        return decimal.Round(bids.FirstOrDefault().Total , decimalPlaces);
                }
                else
                {
                    // Quantitative lists have no SumUnitPrice branch, so AscendingMultiService
                    // falls to the lowest-Total rule here.
                    if (auctionType == AuctionTypeEnum.Ascending.ToString())
                    {
                        bids = bids.OrderByDescending(c => c.Total);
                    }
                    else
                    {
                        bids = bids.OrderBy(c => c.Total);
                    }
                    return decimal.Round(bids.FirstOrDefault().Total , decimalPlaces);

                }

            }

            return 0;

        }


        /// <summary>
        /// Get Top bid(Best and Company)on Item
        /// </summary>
        /// <param name="auctionId"></param>
        /// <param name="auctionType"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        public virtual List<BiddingBid> GetTopBidOnItem(string auctionId, string auctionType, string companyCode)
        {
            var listOfBid = new List<BiddingBid>();
            IOrderedEnumerable<BiddingBid> bids, companyBids;
            // All bids of the auction are loaded once and split per item below.
            var auctionBids = GetBiddingBids(auctionId);

            IEnumerable<IGrouping<Guid?, BiddingBid>> query;
            // If even one bid carries a price-list item id, grouping is by that id, and any bids
            // without one land together in a single group with a null key.
            if (auctionBids.Count(c => c.BiddingPriceListItemId != null) > 0)
                query = auctionBids.GroupBy(c => c.BiddingPriceListItemId);
            else
                query = auctionBids.GroupBy(c => c.BiddingQuantitativeItemId);


            foreach (var itemBids in query)
            {


                // The company's own bids are ranked with the same rule as the whole item, so the
                // first elements of both sequences are comparable.
                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    bids = itemBids.OrderBy(c => c.SumUnitPrice);
                    //get bidding bid which is related to company
                    companyBids = itemBids.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.SumUnitPrice);

                }
                else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                {
                    bids = itemBids.OrderByDescending(c => c.Total);
                    //get bidding bid which is related to company
                    companyBids = itemBids.Where(c => c.CompanyCode == companyCode).OrderByDescending(c => c.Total);

                }
                else
                {
                    bids = itemBids.OrderBy(c => c.Total);
                    //get bidding bid which is related to company
                    companyBids = itemBids.Where(c => c.CompanyCode == companyCode).OrderBy(c => c.Total);

                }
                // Ids start at 0, and FirstOrDefault on an empty company sequence also yields 0;
                // the Count check before the second add keeps that 0 from being used.
                int bestBidId = 0;
                int companyBidId = 0;
                // A group produced by GroupBy is never empty, so the item's best bid is added for
                // every group.
                if (bids != null && bids.Count() > 0)
                {
                    bestBidId = bids.Select(c => c.BidId).FirstOrDefault();
                    companyBidId = companyBids.Select(c => c.BidId).FirstOrDefault();
                    listOfBid.Add(bids.FirstOrDefault());
                }

                // The company's best bid is added only when it is not already the overall best.
                // For example, with type Ascending, A bids Total 100 (BidId 5) and B bids 90
                // (BidId 7): for company B the list gets bid 5 then bid 7, and for company A only
                // bid 5.
                if (companyBids != null && companyBids.Count() > 0 && companyBidId != bestBidId)
                {
                    listOfBid.Add(companyBids.FirstOrDefault());
                }
            }
            return listOfBid;
        }


        /// <summary>
        /// Get Supplier top bidding bid on lot
        /// </summary>
        /// <param name="auctionId"></param>
        /// <param name="Lots"></param>
        /// <param name="auctionType"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        public virtual List<BiddingBid> GetSupplierTopBiddingBidOnLot(string auctionId, List<string> Lots, string auctionType, string companyCode)
        {
            var listOfBid = new List<BiddingBid>();
            IOrderedEnumerable<BiddingBid> bids, companyBids;
            // Each lot is fetched and ranked on its own, and results are appended lot by lot.
            foreach (var lotId in Lots)
            {
                var supplierBids = GetBiddingBidsOnLot(auctionId, lotId);

                // The overall best is taken from the lot-level rows (IsLot true), while the
                // company's best is taken from its item-level rows (IsLot false).
                if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    //get Best Bid and Bidding bid which is related to company
                    bids = supplierBids.Where(c => c.IsLot).OrderBy(c => c.SumUnitPrice);
                    companyBids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == companyCode).OrderBy(c => c.SumUnitPrice);


                }
                else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                {
                    bids = supplierBids.Where(c => c.IsLot).OrderByDescending(c => c.Total);
                    companyBids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == companyCode).OrderByDescending(c => c.Total);


                }
                else
                {
                    bids = supplierBids.Where(c => c.IsLot).OrderBy(c => c.Total);
                    companyBids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == companyCode).OrderBy(c => c.Total);

                }
                //store bidId
                int bestBidId = 0;
                int companyBidId = 0;
                // Only the BidId of each winner is kept, and the rows added are the IsLot rows
                // carrying that id, so one id can add several rows.
                if (bids != null && bids.Count() > 0)
                {
                    bestBidId = bids.Select(c => c.BidId).FirstOrDefault();
                    companyBidId = companyBids.Select(c => c.BidId).FirstOrDefault();
                    listOfBid.AddRange(supplierBids.Where(c => c.IsLot == true && c.BidId == bestBidId));
                }

                // When the lot has no IsLot rows, both ids stay 0 and this condition fails too, so
                // nothing is added for that lot. The company rows added here are lot-level rows
                // matched by the company's item-level best BidId.
                if (companyBids != null && companyBids.Count() > 0 && companyBidId != bestBidId)
                {
                    listOfBid.AddRange(supplierBids.Where(c => c.IsLot == true && c.CompanyCode == companyCode && c.BidId == companyBidId));
                }
            }
            return listOfBid;
        }

        /// <summary>
        /// Get all suppliers all Bids on lot
        /// </summary>
        /// <param name="auctionId"></param>
        /// <param name="Lots"></param>
        /// <param name="auctionType"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        public virtual List<BiddingBid> GetSupplierBiddingBidsOnLot(string auctionId, List<string> Lots, string auctionType, string companyCode)
        {
            var listOfBid = new List<BiddingBid>();

            // Rows from all lots are pooled before ranking, so the result is one ranking across
            // lots rather than one per lot.
            foreach (var lotId in Lots)
            {
                var supplierBids = GetBiddingBidsOnLot(auctionId, lotId);
                listOfBid.AddRange(supplierBids);
            }

            // Only item-level rows (IsLot false) are returned, and lot-level rows are dropped
            // after being fetched.
            if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {

                return listOfBid.Where(c => c.IsLot == false).OrderBy(c => c.SumUnitPrice).ToList();
            }
            else if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {

                return listOfBid.Where(c => c.IsLot == false).OrderByDescending(c => c.Total).ToList();

            }
            else
            {
                return listOfBid.Where(c => c.IsLot == false).OrderBy(c => c.Total).ToList();
            }
        }

        /// <summary>
        /// Get Top bidding bid on lot
        /// </summary>
        /// <param name="auctionId"></param>
        /// <param name="Lots"></param>
        /// <param name="auctionType"></param>
        /// <returns></returns>
        public virtual List<BiddingBid> GetTopBiddingBidOnLot(string auctionId, List<string> Lots, string auctionType, List<string> suppliers)
        {
            var listOfBid = new List<BiddingBid>();
            IOrderedEnumerable<BiddingBid> bids;
            foreach (var lotId in Lots)
            {
                var supplierBids = GetBiddingBidsOnLot(auctionId, lotId);
                // Output is ordered by lot, then by the order of suppliers, then by each
                // supplier's ranked bids; a supplier listed twice contributes its rows twice.
                foreach (var supplier in suppliers)
                {

                    if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                    {
                        bids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == supplier).OrderBy(c => c.SumUnitPrice);
                    }
                    else if (auctionType == AuctionTypeEnum.Ascending.ToString())
                    {
                        bids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == supplier).OrderByDescending(c => c.Total);

                    }
                    else
                    {
                        bids = supplierBids.Where(c => c.IsLot == false && c.CompanyCode == supplier).OrderBy(c => c.Total);
                    }
                    if (bids != null)
                    {
                        // GroupBy keeps the order in which each BidId first appears in the ranked
                        // sequence, so ids are visited best first and only once per supplier.
                        foreach (var bid in bids.GroupBy(c => c.BidId).Select(g => g.First()))
                        {
                            // For each id, every row of the lot with that BidId is added,
                            // lot-level and item-level alike, not just the ranked row.
                            listOfBid.AddRange(supplierBids.Where(c => c.BidId == bid.BidId));
                        }
                    }
                }

            }

            // Lots or suppliers with no matching rows add nothing, so the list is empty when
            // nothing matches.
            return listOfBid;
        }

    }
}
