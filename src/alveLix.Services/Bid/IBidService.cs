/*
 * Declares bid operations for an auction: counting and listing bids, validating and creating them,
 * and reading the bidding lists and items. It also finds the top, last and first bid amounts on an
 * item, lot or whole auction, and computes rankings and minimum bids. Most amount queries take an
 * auction type and a decimalPlaces count, and the item queries add an isPriceList flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Models;

namespace alveLix.Services.Bid
{
    public interface IBidService
    {
        /// <summary>
        /// Get the total bids submitted on a auction
        /// </summary>
        /// <param name="auctionId">Auction Identifier</param>
        /// <returns>the number of total bids submitted</returns>
        int GetTotalBids(String auctionId);

        /// <summary>
        /// Returns a BidTotalModel for one company, so callers get per-company totals rather than
        /// auction-wide totals.
        /// </summary>
        BidTotalModel GetBidsTotalInfo(String auctionId, string companyCode, string auctionType, int decimalPlaces);
        List<BidFinalInfoModel> GetFinalBidsTotalInfo(Auction auction);


        /// <summary>
        /// Takes the same arguments as CreateBid except the StartingBid flag, and both return a
        /// BidNotificationModel.
        /// </summary>
        BidNotificationModel ValidateBid(Auction auction, BidModel bidData, string companyCode, string userCode, string languageCode);
        BidNotificationModel CreateBid(Auction auction, BidModel bidData, string companyCode, string userCode, string languageCode, bool StartingBid);

        List<BidNotificationModel> GetAllBids(String auctionId);

        List<BidNotificationModel> GetSupplierBids(String auctionId, string companyCode);

        /// <summary>
        /// The lastBidId overloads take a bid id alongside the auction, and the second one is also
        /// filtered by company.
        /// </summary>
        List<BidNotificationModel> GetBids(string auctionId, string lastBidId);

        List<BidNotificationModel> GetSupplierBids(string auctionId, string companyCode, string lastBidId);

        List<BidNotificationModel> GetGraphBids(string auctionId);

        /// <summary>
        /// This is the only member that returns an IQueryable; the other list readers return List
        /// values.
        /// </summary>
        IQueryable<BiddingList> GetBiddingList(String auctionId);

        List<BiddingBid> GetBiddingBids(String auctionId);

        List<BiddingPriceListItem> GetBiddingPriceListItems(String auctionId);

        List<BiddingQuantitativeItem> GetBiddingQuantitativeItems(String auctionId);

        /// <summary>
        /// These overloads add an itemId and return a single item instead of a list.
        /// </summary>
        BiddingPriceListItem GetBiddingPriceListItems(String auctionId, String itemId);

        BiddingQuantitativeItem GetBiddingQuantitativeItems(String auctionId, String itemId);


        /// <summary>
        /// This overload returns a list of BiddingBid for a company. The overload below returns one
        /// decimal for a single item.
        /// </summary>
        List<BiddingBid> GetTopBidOnItem(string auctionId, string auctionType, string companyCode);
        Decimal GetTopBidOnItem(string auctionId, string itemId, bool isPriceList, string auctionType, int decimalPlaces);
        Decimal GetTopBidOnLot(string auctionId, string lotInternalId, string auctionType, int decimalPlaces);
        Decimal GetTopBidOnAuction(string auctionId, string auctionType, int decimalPlaces);


        decimal GetMyLastBidOnItem(string companyCode, string auctionId, String itemId, bool isPriceList, string auctionType, int decimalPlaces);
        decimal GetMyLastBidOnLot(string companyCode, string auctionId, string lotInternalId, string auctionType, int decimalPlaces);
        decimal GetMyLastBidOnAuction(string companyCode, string auctionId, string auctionType, int decimalPlaces);

        decimal GetMyFirstBidOnItem(string companyCode, string auctionId, String itemId, bool isPriceList, string auctionType, int decimalPlaces);
        decimal GetMyFirstBidOnLot(string companyCode, string auctionId, string lotInternalId, string auctionType, int decimalPlaces);
        /// <summary>
        /// This overload of GetMyFirstBidOnLot takes no companyCode, unlike every other GetMy
        /// member.
        /// </summary>
        decimal GetMyFirstBidOnLot(string auctionId, string lotInternalId, string auctionType, int decimalPlaces);
        decimal GetMyFirstBidOnAuction(string companyCode, string auctionId, string auctionType, int decimalPlaces);


        /// <summary>
        /// The ranking members return an int. The third one takes a pending BidModel along with the
        /// Auction entity.
        /// </summary>
        int CalculateCompanyLotRanking(string companyCode, string auctionId, string lotId);
        int CalculateCompanyItemRanking(string companyCode, string auctionId, string auctionVersion, string auctionType, string itemId, bool isPriceListItem);
        int CalculateCurrentRanking_BidAdded(Auction auction, BidModel bidData, string companyCode);

        /// <summary>
        /// Takes both the Auction entity and the BidModel being placed, with the decimal places to
        /// use.
        /// </summary>
        MinBidModel GetMinBid(Auction auction, BidModel bidData, int decimalPlaces, string companyCode);
    }
}
