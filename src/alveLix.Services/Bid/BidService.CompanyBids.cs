/*
 * Reads bids and reduces them to one rounded figure for an item, lot or auction. For the current
 * company's bids, or for all bids, it takes either the latest or the earliest bid by Date and
 * returns its Total or SumUnitPrice, depending on the method and the auction type. Each of these
 * lookups returns 0 when no matching bid exists. Two private helpers rank bids per item instead.
 * One keeps each company's best bid, and the other keeps the overall best bid plus the given
 * company's best.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Helper;
using alveLix.Data;
using alveLix.Services;
using alveLix.Services.Helper;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {

        /// <summary>
        /// Gets the last bid on item.
        /// </summary>
        /// <param name="companyCode">The company code.</param>
        /// <param name="itemId">The item id.</param>
        /// <param name="isPriceList">if set to <c>true</c> [is price list].</param>
        /// <param name="auctionType">The auction type.</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <returns></returns>
        public virtual decimal GetMyLastBidOnItem(string companyCode, string auctionId, string itemId, bool isPriceList, string auctionType, int decimalPlaces)
        {
            // Always assigned by one of the two branches below, so it is never null when ordered.
            IEnumerable<BiddingBid> myBids = null;

            // The flag selects the bid source: price-list item bids or quantitative item bids for
            // this company.
            if (isPriceList)
                myBids = GetBiddingBidsByPriceList(auctionId, itemId, companyCode);
            else
                myBids = GetBiddingBidsByQuantitativeList(auctionId, itemId, companyCode);

            // Newest first, so the first element is the company's latest bid on the item.
            myBids = myBids.OrderByDescending(c => c.Date);

            // With no bids the method returns 0, so a caller cannot tell "no bid" apart from a bid
            // whose Total is 0.
            if (myBids.Count() > 0)
            {
                // decimal.Round with a digit count uses banker's rounding, e.g. Total 12.345 with
                // decimalPlaces 2 gives 12.34, while 12.355 gives 12.36.
                return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces);
            }
            return 0;
        }

        /// <summary>
        /// Gets the last bid on item.
        /// </summary>
        /// <param name="companyCode">The company code.</param>
        /// <param name="auctionId">The auction id.</param>
        /// <param name="itemId">The item id.</param>
        /// <param name="isPriceList">if set to <c>true</c> [is price list].</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <returns></returns>
        public virtual decimal GetMyLastBidOnItem(string companyCode, string auctionId, string itemId, bool isPriceList, int decimalPlaces)
        {
            // This overload lets AuxHelper fetch the single latest bid directly instead of sorting
            // a list here. Guid.Parse throws if either id is null or not a GUID.
            BiddingBid myBid = null;

            if (isPriceList)
                myBid = AuxHelper.GetLastBiddingBidByPriceList(Guid.Parse(auctionId), Guid.Parse(itemId), companyCode);
            else
                myBid = AuxHelper.GetLastBiddingBidByQuantitativeList(Guid.Parse(auctionId), Guid.Parse(itemId), companyCode);

            // A null result means the company has no bid on the item, which is reported as 0.
            if (myBid != null)
            {
                return decimal.Round(myBid.Total, decimalPlaces);
            }
            return 0;
        }

        /// <summary>
        /// Same selection as GetMyLastBidOnItem but returns the latest bid's SumUnitPrice instead
        /// of its Total.
        /// </summary>
        public virtual decimal GetMyTotalLastBidItem(string companyCode, string auctionId, string itemId, bool isPriceList, string auctionType, int decimalPlaces)
        {
            IEnumerable<BiddingBid> myBids = null;
            if (isPriceList)
                myBids = GetBiddingBidsByPriceList(auctionId, itemId, companyCode);
            else
                myBids = GetBiddingBidsByQuantitativeList(auctionId, itemId, companyCode);

            myBids = myBids.OrderByDescending(c => c.Date);

            if (myBids.Count() > 0)
            {
                return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces); ;
            }
            return 0;
        }

        /// <summary>
        /// Gets my first bid on item.
        /// </summary>
        /// <param name="companyCode">The company code.</param>
        /// <param name="itemId">The item id.</param>
        /// <param name="isPriceList">if set to <c>true</c> [is price list].</param>
        /// <param name="auctionType">Type of the auction.</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <returns></returns>
        public virtual decimal GetMyFirstBidOnItem(string companyCode, string auctionId, string itemId, bool isPriceList, string auctionType, int decimalPlaces)
        {
            // Always assigned by one of the two branches below.
            IEnumerable<BiddingBid> myBids = null;
            if (isPriceList)
                myBids = GetBiddingBidsByPriceList(auctionId, itemId, companyCode);
            else
                myBids = GetBiddingBidsByQuantitativeList(auctionId, itemId, companyCode);

            // Oldest first, so the first element is the company's opening bid on the item.
            myBids = myBids.OrderBy(c => c.Date);
            if (myBids.Count() > 0)
            {
                // SumUnitPrice is used only for price-list items in an AscendingMultiService
                // auction; quantitative items always report Total regardless of auctionType.
                if (isPriceList)
                {
                    // auctionType is compared with the enum member's name, so it must match that
                    // name exactly, including case.
                    if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())
                        return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces);
                    else
                        return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces);
                }
                else
                    return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces); //First Total For Item;
            }
            return 0;
        }
        /// <summary>
        /// Lot bids are fetched for all companies and then narrowed to this company before picking
        /// the latest.
        /// </summary>
        public virtual decimal GetMyLastBidOnLot(string companyCode, string auctionId, string lotInternalId, string auctionType, int decimalPlaces)
        {
            // Only this company's bids on the lot are kept.
            IEnumerable<BiddingBid> myBids = GetBiddingBidsByLot(auctionId, lotInternalId).Where(c => c.CompanyCode == companyCode);

            // Newest first so the first element is the latest bid.
            myBids = myBids.OrderByDescending(c => c.Date);

            if (myBids.Count() > 0)
            {
                return decimal.Round(myBids.FirstOrDefault().Total,decimalPlaces); ;
            }
            return 0;
        }
        /// <summary>
        /// Same selection as GetMyLastBidOnLot but returns SumUnitPrice of the latest bid.
        /// </summary>
        public virtual decimal GetMyTotalLastBidOnLot(string companyCode, string auctionId, string lotInternalId, string auctionType, int decimalPlaces)
        {
            IEnumerable<BiddingBid> myBids = GetBiddingBidsByLot(auctionId, lotInternalId).Where(c => c.CompanyCode == companyCode);

            myBids = myBids.OrderByDescending(c => c.Date);

            if (myBids.Count() > 0)
            {
                return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces); ;
            }
            return 0;
        }

        /// <summary>
        /// GetGlobalBiddingBids already receives the company code, so no further company filter is
        /// applied here; the latest bid's Total is returned.
        /// </summary>
        public virtual decimal GetMyLastBidOnAuction(string companyCode, string auctionId, string auctionType, int decimalPlaces)
        {
            var myBids = GetGlobalBiddingBids(auctionId, companyCode).OrderByDescending(c => c.Date);

            if (myBids.Count() > 0)
            {
                return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces);
            }
            return 0;
        }

        /// <summary>
        /// Gets my first bid on lot.
        /// </summary>
        /// <param name="companyCode">The company code.</param>
        /// <param name="auctionId">The auction id.</param>
        /// <param name="lotInternalId">The lot internal id.</param>
        /// <param name="auctionType">Type of the auction.</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <returns></returns>
        public virtual decimal GetMyFirstBidOnLot(string companyCode, string auctionId, string lotInternalId, string auctionType, int decimalPlaces)
        {
            // Company filter first, then oldest first, giving the company's opening bid on the
            // lot.
            IEnumerable<BiddingBid> myBids = GetBiddingBidsByLot(auctionId, lotInternalId).Where(c => c.CompanyCode == companyCode);

            myBids = myBids.OrderBy(c => c.Date);

            if (myBids.Count() > 0)
            {
                // AscendingMultiService reports the opening SumUnitPrice; every other auction type
                // reports the opening Total.
                if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())
                    return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces);
                else
                    return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces); 
            }
            return 0;
        }

        /// <summary>
        /// Without a company code this returns the earliest bid on the lot placed by any company.
        /// </summary>
        public virtual decimal GetMyFirstBidOnLot(string auctionId, string lotInternalId, string auctionType, int decimalPlaces)
        {
            var myBids = GetBiddingBidsByLot(auctionId, lotInternalId).OrderBy(c => c.Date);

            if (myBids.Count() > 0)
            {
                if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())
                    return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces);
                else
                    return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces); ;
            }
            return 0;
        }

        /// <summary>
        /// Gets my first bid on auction.
        /// </summary>
        /// <param name="companyCode">The company code.</param>
        /// <param name="auctionId">The auction id.</param>
        /// <param name="auctionType">Type of the auction.</param>
        /// <param name="decimalPlaces">The decimal places.</param>
        /// <returns></returns>
        public virtual decimal GetMyFirstBidOnAuction(string companyCode, string auctionId, string auctionType, int decimalPlaces)
        {
            // All auction bids are narrowed to this company and ordered oldest first.
            var myBids = GetBiddingBids(auctionId).Where(c => c.CompanyCode == companyCode).OrderBy(c => c.Date);

            if (myBids.Count() > 0)
            {
                if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())
                    return decimal.Round(myBids.FirstOrDefault().SumUnitPrice, decimalPlaces);
                else
                    return decimal.Round(myBids.FirstOrDefault().Total, decimalPlaces);
            }
            return 0;
        }

        /// <summary>
        /// Returns the Score of the company's latest bid on the auction, unrounded, or 0 when it
        /// has none.
        /// </summary>
        private decimal GetMyLastScoreOnAuction(string companyCode, string auctionId)
        {
            var myBids = GetBiddingBids(auctionId).Where(c => c.CompanyCode == companyCode).OrderByDescending(c => c.Date);

            if (myBids.Count() > 0)
            {
                return myBids.FirstOrDefault().Score;
            }
            return 0;
        }

        /// <summary>
        /// Builds, for every item in the auction, one best bid per company, concatenated across
        /// items.
        /// </summary>
        private List<BiddingBid> GetTopBiddingBidOnItems(string auctionId, string auctionType)
        {
            List<BiddingBid> bids = new List<BiddingBid>();
            var auxBids = GetBiddingBids( auctionId);

            // Group By ItemId and ItemType
            IEnumerable<IGrouping<Guid?, BiddingBid>> bidGroup;
            // If any bid carries a price-list item id, all bids are grouped by that key; otherwise
            // by quantitative item id. Bids lacking the chosen key fall together into a group with
            // a null key.
            if (auxBids.Count(c => c.BiddingPriceListItemId.HasValue) > 0)
                bidGroup = auxBids.GroupBy(b => b.BiddingPriceListItemId);
            else
                bidGroup = auxBids.GroupBy(b => b.BiddingQuantitativeItemId);

            foreach (var itemBids in bidGroup)
            {
                IOrderedEnumerable<BiddingBid> orderBids;
                IEnumerable<BiddingBid> groupBids;

                // Best-first ordering per auction type: AscendingMultiService puts the lowest
                // SumUnitPrice first, Ascending puts the highest Total first, and any other type
                // puts the lowest Total first.
                if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())  // Ascending Order by SumUnitPrice
                {
                    orderBids = from c in itemBids orderby c.SumUnitPrice ascending select c;
                }
                else if (auctionType == (AuctionTypeEnum.Ascending).ToString()) // Descending Order by Total
                {
                    orderBids = from c in itemBids orderby c.Total descending select c;
                }
                else // Ascending Order by Total
                {
                    orderBids = from c in itemBids orderby c.Total ascending select c;
                }
                // GroupBy keeps the source order inside each group, so taking First from each
                // company's group yields that company's best bid. Example: in a non-Ascending
                // auction, A bids Totals 100 and 90 and B bids 95, giving A's 90 and B's 95.
                groupBids = from l in orderBids group l by l.CompanyCode into group1 select (from x in group1 select x).First();
                if (groupBids != null)
                {
                    bids.AddRange(groupBids);
                }
            }
            return bids;
        }

        /// <summary>
        /// Builds, for every item, the overall best bid and, when different, the given company's
        /// own best bid, so a supplier sees the leading bid next to its own.
        /// </summary>
        private List<BiddingBid> GetSupplierTopBiddingBidOnItems(string auctionId, string auctionType, string companyCode)
        {
            List<BiddingBid> bids = new List<BiddingBid>();
            var auxBids = GetBiddingBids(auctionId);

            // Group By ItemId and ItemType
            IEnumerable<IGrouping<Guid?, BiddingBid>> bidGroup;
            if (auxBids.Count(c => c.BiddingPriceListItemId.HasValue) > 0)
                bidGroup = auxBids.GroupBy(b => b.BiddingPriceListItemId);
            else
                bidGroup = auxBids.GroupBy(b => b.BiddingQuantitativeItemId);

            foreach (var itemBids in bidGroup)
            {
                // Both sequences use the same best-first ordering, one over all bids on the item
                // and one over this company's bids only.
                IOrderedEnumerable<BiddingBid> orderBids, companyBids;
                // Bid ids used to detect whether the overall best bid is the company's own.
                int? firstBidId = 0;
                int? secondBidId = 0;

                if (auctionType == (AuctionTypeEnum.AscendingMultiService).ToString())  // Ascending Order by SumUnitPrice
                {
                    orderBids = from c in itemBids orderby c.SumUnitPrice ascending select c;
                    companyBids = from c in itemBids where c.CompanyCode == companyCode orderby c.SumUnitPrice ascending select c;
                }
                else if (auctionType == (AuctionTypeEnum.Ascending).ToString()) // Descending Order by Total
                {
                    orderBids = from c in itemBids orderby c.Total descending select c;
                    companyBids = from c in itemBids where c.CompanyCode == companyCode orderby c.Total descending select c;
                }
                else // Ascending Order by Total
                {
                    orderBids = from c in itemBids orderby c.Total ascending select c;
                    companyBids = from c in itemBids where c.CompanyCode == companyCode orderby c.Total ascending select c;
                }
                // Each GroupBy group holds at least one bid, so the overall best bid of the item
                // is always added.
                if (orderBids != null && orderBids.Count() > 0)
                {
                    // If the company has no bid on the item, secondBidId takes the default value
                    // of BidId and its list is empty, so nothing more is added below.
                    firstBidId = orderBids.Select(c => c.BidId).FirstOrDefault();
                    secondBidId = companyBids.Select(c => c.BidId).FirstOrDefault();
                    bids.Add(orderBids.FirstOrDefault());
                }
                // The company's best is added only when it is not the overall best. Example: B
                // leads with BidId 7 and A's best is BidId 4, so both are added; if A holds BidId
                // 7, only that bid appears.
                if (companyBids != null && companyBids.Count() > 0 && firstBidId != secondBidId)
                {
                    bids.Add((companyBids.FirstOrDefault()));
                }
            }
            return bids;
        }
    }
}
