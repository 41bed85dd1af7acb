using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Data;
using Microsoft.EntityFrameworkCore;

namespace alveLix.Services.Helper
{
    /// <summary>
    /// Helpers shared by the bid, report and Excel code: bid counts and last bids read from the database, resources and currency formatting
    /// </summary>
    public static class AuxHelper
    {
        /// <summary>
        /// Number of bids (distinct bid ids) submitted on an auction
        /// </summary>
        public static int GetAuctionBidsCount(Guid auctionId)
        {
            // Distinct over BidId, because one bid can be stored as several rows.
            return ReadBids(auctionId, bids => bids.Select(c => c.BidId).Distinct().Count());
        }

        /// <summary>
        /// Number of bids (distinct bid ids) a company submitted on an auction
        /// </summary>
        public static int GetBidderBidsCount(Guid auctionId, string companyCode)
        {
            return ReadBids(auctionId, bids => bids.Where(c => c.CompanyCode == companyCode).Select(c => c.BidId).Distinct().Count());
        }

        /// <summary>
        /// Number of bids a company submitted on an item (price list or quantitative)
        /// </summary>
        public static int GetBidderItemBidsCount(Guid auctionId, Guid itemId, string companyCode)
        {
            // This counts rows, not distinct bid ids, so a bid stored as several rows on this item
            // counts once per row.
            return ReadBids(auctionId, bids => bids.Count(c => (c.BiddingPriceListItemId == itemId || c.BiddingQuantitativeItemId == itemId) && c.CompanyCode == companyCode));
        }

        /// <summary>
        /// Number of bids (distinct bid ids) a company submitted on a lot
        /// </summary>
        public static int GetBidderLotBidsCount(Guid auctionId, string lotInternalId, string companyCode)
        {
            return ReadBids(auctionId, bids => bids.Where(c => c.LotInternalId == lotInternalId && c.CompanyCode == companyCode).Select(c => c.BidId).Distinct().Count());
        }

        /// <summary>
        /// Number of bids (distinct bid ids) submitted on a lot
        /// </summary>
        public static int GetLotBidsCount(Guid auctionId, string lotInternalId)
        {
            return ReadBids(auctionId, bids => bids.Where(c => c.LotInternalId == lotInternalId).Select(c => c.BidId).Distinct().Count());
        }

        /// <summary>
        /// Last bid of a company on a price list item, or null
        /// </summary>
        public static BiddingBid GetLastBiddingBidByPriceList(Guid auctionId, Guid itemId, string companyCode)
        {
            return ReadBids(auctionId, bids => bids.Where(c => c.BiddingPriceListItemId == itemId && c.CompanyCode == companyCode).OrderByDescending(c => c.Date).FirstOrDefault());
        }

        /// <summary>
        /// Last bid of a company on a quantitative item, or null
        /// </summary>
        public static BiddingBid GetLastBiddingBidByQuantitativeList(Guid auctionId, Guid itemId, string companyCode)
        {
            return ReadBids(auctionId, bids => bids.Where(c => c.BiddingQuantitativeItemId == itemId && c.CompanyCode == companyCode).OrderByDescending(c => c.Date).FirstOrDefault());
        }

        /// <summary>
        /// Last bid of each company on a price list item, ordered as the auction's type ranks them, then by date
        /// </summary>
        public static List<BiddingBid> GetLastBidsOnItemByPriceList(Guid auctionId, Guid itemId, string auctionType)
        {
            return LastBidOfEachCompany(auctionType, ReadBids(auctionId, bids => bids.Where(c => c.BiddingPriceListItemId == itemId).ToList()));
        }

        /// <summary>
        /// Last bid of each company on a quantitative item, ordered as the auction's type ranks them, then by date
        /// </summary>
        public static List<BiddingBid> GetLastBidsOnItemByQuantitativeList(Guid auctionId, Guid itemId, string auctionType)
        {
            return LastBidOfEachCompany(auctionType, ReadBids(auctionId, bids => bids.Where(c => c.BiddingQuantitativeItemId == itemId).ToList()));
        }

        /// <summary>
        /// Translation of a resource, or the resource code when there is none
        /// </summary>
        public static string GetResource(Dictionary<string, string> resources, string resourceCode)
        {
            string value;
            // A missing key returns the code itself, so an untranslated label shows its key
            // instead of failing. A null code makes TryGetValue throw.
            return resources.TryGetValue(resourceCode, out value) ? value : resourceCode;
        }

        /// <summary>
        /// Translation of an auction type (resource Settings_Auction_Type_{code}), or the code
        /// </summary>
        public static string GetAuctionTypeResource(Dictionary<string, string> resources, string auctionTypeCode)
        {
            string value;
            return resources.TryGetValue("Settings_Auction_Type_" + auctionTypeCode, out value) ? value : auctionTypeCode;
        }

        /// <summary>
        /// Translation of an auction version (resource Settings_Auction_Version_{code}), or the code
        /// </summary>
        public static string GetAuctionVersionResource(Dictionary<string, string> resources, string auctionVersionCode)
        {
            string value;
            return resources.TryGetValue("Settings_Auction_Version_" + auctionVersionCode, out value) ? value : auctionVersionCode;
        }

        /// <summary>
        /// Value with two decimal places followed by the currency code
        /// </summary>
        public static string FormatCurrency(decimal value, string currencyCode)
        {
            return FormatCurrency(value, 2, currencyCode);
        }

        /// <summary>
        /// Value with the given decimal places followed by the currency code
        /// </summary>
        public static string FormatCurrency(decimal value, int decimalPlaces, string currencyCode)
        {
            // "N" uses the current culture's separators. For example, 1234.5 with 2 places and
            // "EUR" gives "1,234.50 EUR" under en-US.
            return value.ToString("N" + decimalPlaces) + " " + currencyCode;
        }

        /// <summary>
        /// Every bid helper reads through here: each call opens its own context on the
        /// "alveLixSqlDatabase" connection string, filtered to one auction. The read delegate must
        /// materialise its result (Count, FirstOrDefault, ToList) before it returns, because the
        /// context is disposed when this method exits and a deferred query would fail when first
        /// used.
        /// </summary>
        private static T ReadBids<T>(Guid auctionId, Func<IQueryable<BiddingBid>, T> read)
        {
            using (var context = new AuctionObjectContext(ConfigurationManager.ConnectionStrings["alveLixSqlDatabase"].ConnectionString))
            {
                // The bids are read with AsNoTracking, so the returned entities are detached and
                // this context never saves changes made to them.
                return read(context.Set<BiddingBid>().AsNoTracking().Where(c => c.AuctionId == auctionId));
            }
        }

        /// <summary>
        /// Keeps each company's latest bid by Date, then ranks them by auction type. Ascending puts
        /// the highest Total first, AscendingMultiService the lowest SumUnitPrice first, and every
        /// other type (null included) the lowest Total first. Equal amounts go to the earlier date.
        /// </summary>
        private static List<BiddingBid> LastBidOfEachCompany(string auctionType, List<BiddingBid> bids)
        {
            // If a company has two bids with the same Date, the sort is stable, so the one earlier
            // in the list is kept.
            var lastBids = bids.GroupBy(c => c.CompanyCode).Select(g => g.OrderByDescending(c => c.Date).First());
            if (auctionType == AuctionTypeEnum.Ascending.ToString())
                return lastBids.OrderByDescending(c => c.Total).ThenBy(c => c.Date).ToList();
            if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
                return lastBids.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date).ToList();
            return lastBids.OrderBy(c => c.Total).ThenBy(c => c.Date).ToList();
        }
    }
}
