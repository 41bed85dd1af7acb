/*
 * Builds supplier rankings for bid notifications by sorting bids according to the auction type and
 * grouping them by company code. The Calculate methods choose a bid source by the auction version
 * code (whole auction, lot or item), call one of the Order Bids helpers, and turn each group into
 * a model whose Position counts up from 1 in group order. LINQ grouping keeps the order in which
 * each company first appears, so the groups come out in the order of each company's best-sorted
 * bid, and that bid is each group's First(). The Next variants add a prospective bid before
 * sorting, to show where a company would land if that bid were placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Helper;
using alveLix.Services.Models;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        #region Private Members
        /// <summary>
        /// The three version checks are separate ifs, but the enum names differ, so at most one
        /// branch runs. A version code that matches none of them returns an empty list. Item also
        /// returns an empty list when no counts are passed.
        /// </summary>
        private List<BidNotificationRankingModel> CalculateGlobalRanking(Auction auction, string internalLotId, Dictionary<string, int> biddersBidsCount = null)
        {
            List<BidNotificationRankingModel> rankingModelList = new List<BidNotificationRankingModel>();

            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                #region Bids on Auction
                // Order last total price and last bid
                int position = 1;
                // Example for a Descending auction: bids A:100 at t1, B:90 at t2 and A:80 at t3
                // sort as A80, B90, A100. They group as A(80,100) and B(90), so A gets position 1
                // with value 80 and B gets position 2 with value 90.
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetLastBidsOnAuction(auction.Id.ToString(), auction.AuctionTypeCode);

                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    // With a supplied dictionary, a company missing from it yields the default
                    // pair, so its count is 0 and no exception is thrown. Without a dictionary,
                    // each company costs a separate AuxHelper lookup.
                    model.SupplierTotalBids = biddersBidsCount == null 
                        ? AuxHelper.GetBidderBidsCount(auction.Id, supplierBid.Key)
                        : biddersBidsCount.FirstOrDefault(x => x.Key == supplierBid.Key).Value;
                    rankingModelList.Add(model);
                    position++;
                }
                #endregion
            }

            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                #region Bids on Lot
                // Order last total price and last bid
                int position = 1;
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetLastBidsOnLot(auction.Id.ToString(), internalLotId, auction.AuctionTypeCode);

                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    // The Lot branch ignores biddersBidsCount and always asks AuxHelper for the
                    // per-lot count of each company.
                    model.SupplierTotalBids = AuxHelper.GetBidderLotBidsCount(auction.Id, internalLotId, supplierBid.Key);
                    rankingModelList.Add(model);
                    position++;
                }
                #endregion
            }

            // Item auctions get no ranking here. Each dictionary entry becomes a model with only
            // the company code and bid count, and Position, Value and SumUnitPrice keep their
            // default values.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString() && biddersBidsCount != null)
            {
                foreach (var supplierBidCount in biddersBidsCount)
                {
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBidCount.Key;
                    model.SupplierTotalBids = supplierBidCount.Value;
                    rankingModelList.Add(model);
                }
            }
            return rankingModelList;
        }

        /// <summary>
        /// The Global branch ranks the stored bids only. bidData and companyCode are used only by
        /// the Lot branch, where the prospective bid is merged in before sorting. Neither branch
        /// fills SupplierTotalBids, and other version codes return an empty list.
        /// </summary>
        private List<BidNotificationRankingModel> CalculateNextGlobalRanking(Auction auction, BidModel bidData, string companyCode)
        {
            List<BidNotificationRankingModel> rankingModelList = new List<BidNotificationRankingModel>();

            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                #region Bids on Auction
                // Order last total price and last bid
                int position = 1;
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetLastBidsOnAuction(auction.Id.ToString(), auction.AuctionTypeCode);

                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    rankingModelList.Add(model);
                    position++;
                }
                #endregion
            }

            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                #region Bids on Lot
                // Order last total price and last bid
                int position = 1;

                //Validate with next bid
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetNextBidWithLastBidsOnLot(auction.Id.ToString(), bidData, auction.AuctionTypeCode, companyCode);


                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    rankingModelList.Add(model);
                    position++;
                }
                #endregion
            }
            return rankingModelList;
        }

        private List<BidNotificationRankingModel> CalculateLotRanking(Auction auction, string lotId)
        {
            List<BidNotificationRankingModel> rankingModelList = new List<BidNotificationRankingModel>();

            // Ranks a single lot inside a Global-version auction. Any other version, or a null or
            // empty lotId, returns an empty list without querying bids.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString() && !string.IsNullOrEmpty(lotId))
            {
                #region Bids on Lot
                // Order last total price and last bid
                int position = 1;
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetLastBidsOnLot(auction.Id.ToString(), lotId, auction.AuctionTypeCode);

                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    rankingModelList.Add(model);
                    position++;
                }
                #endregion
            }

            return rankingModelList;
        }

        /// <summary>
        /// Two paths rank items. Item-version auctions use grouped bids, so there is one entry per
        /// company. Other versions take a flat bid list from AuxHelper and number every entry in
        /// turn.
        /// </summary>
        private List<BidNotificationRankingModel> CalculateItemRanking(string auctionId, string auctionVersion, string auctionType, string itemId, bool isPriceListItem)
        {
            List<BidNotificationRankingModel> rankingModelList = new List<BidNotificationRankingModel>();

            #region Bids on Items
            // Order last total price and last bid
            int position = 1;

            if (auctionVersion == AuctionVersionEnum.Item.ToString())
            {
                List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = null;

                // The price-list flag picks which bid source GetLastBidsOnItem reads; the auction
                // type then sets the sort.
                orderedBiddingGrouped = GetLastBidsOnItem(auctionId, itemId, isPriceListItem, auctionType);


                //Compare order, grouping by CompanyCode
                foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.Key;
                    model.Position = position;
                    model.Value = supplierBid.First().Total;
                    model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                    rankingModelList.Add(model);
                    position++;
                }
            }
            else
            {
                List<BiddingBid> orderedBiddingGrouped = null;
                if (isPriceListItem)
                {
                    // Guid.Parse throws FormatException if either id is not a GUID string. These
                    // helpers return individual bids rather than groups. Positions follow the
                    // returned order exactly, so any sorting or per-company reduction must already
                    // be done by the helper.
                    orderedBiddingGrouped = AuxHelper.GetLastBidsOnItemByPriceList(Guid.Parse(auctionId), Guid.Parse(itemId), auctionType);
                }
                else
                {
                    orderedBiddingGrouped = AuxHelper.GetLastBidsOnItemByQuantitativeList(Guid.Parse(auctionId), Guid.Parse(itemId), auctionType);
                }

                //Compare order, grouping by CompanyCode
                foreach (BiddingBid supplierBid in orderedBiddingGrouped)
                {
                    // Fill ranking list
                    BidNotificationRankingModel model = new BidNotificationRankingModel();
                    model.CompanyCode = supplierBid.CompanyCode;
                    model.Position = position;
                    model.Value = supplierBid.Total;
                    model.SumUnitPrice = supplierBid.SumUnitPrice;
                    rankingModelList.Add(model);
                    position++;
                }
            }
            #endregion

            return rankingModelList;
        }

        /// <summary>
        /// Returns the position the given company would hold once its current item bid is included
        /// with the existing bids, instead of the full ranking list.
        /// </summary>
        private int CalculateNextItemRanking(Auction auction, BidItemModel currentBidItem, string companyCode)
        {
            List<BidNotificationRankingModel> rankingModelList = new List<BidNotificationRankingModel>();

            // Order last total price and last bid
            int position = 1;

            //Validate with next bid
            List<IGrouping<string, BiddingBid>> orderedBiddingGrouped = GetNextBidWithLastBidsOnItem(auction.Id.ToString(), currentBidItem, auction.AuctionTypeCode, companyCode);

            //Compare order, grouping by CompanyCode
            foreach (IGrouping<string, BiddingBid> supplierBid in orderedBiddingGrouped)
            {
                // Fill ranking list
                BidNotificationRankingModel model = new BidNotificationRankingModel();
                model.CompanyCode = supplierBid.Key;
                model.Position = position;
                model.Value = supplierBid.First().Total;
                model.SumUnitPrice = supplierBid.First().SumUnitPrice;
                rankingModelList.Add(model);
                position++;
            }

            // Returns 0 when the company has no group in the result. Real positions start at 1, so
            // callers can tell the two apart.
            BidNotificationRankingModel firstModelSupplier = rankingModelList.FirstOrDefault(x => x.CompanyCode == companyCode);

            return firstModelSupplier != null ? firstModelSupplier.Position : 0;            
        }
        #endregion
        #region Order Bids
        /// <summary>
        /// GetGlobalBiddingBids supplies the bids, and the where clause keeps only those whose
        /// AuctionId matches the parsed id. Other auction types skip the sort, and groups then
        /// follow the source order.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnAuction(string auctionId, string auctionType)
        {
            List<BiddingBid> biddingBids = GetGlobalBiddingBids(auctionId);

            // Guid.Parse sits inside the where clause, so it runs once per bid when the query is
            // enumerated. If auctionId is not a GUID, the FormatException surfaces at the ToList
            // call below.
            var orderedBidding = (from c in biddingBids
                                  where c.AuctionId == Guid.Parse(auctionId)
                                  select c);

            // Ascending ranks the highest Total first, Descending the lowest Total first, and
            // AscendingMultiService the lowest SumUnitPrice first. In every case the earlier Date
            // wins a tie, so the first company to reach a value outranks later ones.
            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                //Order by unit price sum and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            // Grouping by CompanyCode
            return (from c in orderedBidding group c by c.CompanyCode into g select g).ToList();
        }

        /// <summary>
        /// When biddingsBidList is given, it is filtered by LotInternalId in memory and no bids are
        /// loaded. Otherwise bids come from GetBiddingBidsByLot. The initial OrderBy by Total is
        /// the final order only for auction types that match none of the branches below.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnLot(string auctionId, string lotInternalId, string auctionType, List<BiddingBid> biddingsBidList = null)
        {
            //Select bids for specified lot
            var orderedBidding = biddingsBidList == null
                ? GetBiddingBidsByLot(auctionId, lotInternalId).OrderBy(c => c.Total)
                : biddingsBidList.Where(c => c.LotInternalId == lotInternalId).OrderBy(c => c.Total);

            // A later OrderBy sorts the whole sequence again rather than refining it. Because LINQ
            // sorting is stable, ties on the new keys keep the order from the previous sort.
            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                //Order by unit price sum and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            // Grouping by CompanyCode
            return (from c in orderedBidding group c by c.CompanyCode into g select g).ToList();
        }

        /// <summary>
        /// Loads the lot's stored bids, appends a bid that has not been saved, and ranks them
        /// together. This previews the company's standing before the bid is recorded.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetNextBidWithLastBidsOnLot(string auctionId, BidModel bidData, string auctionType, string companyCode)
        {
            List<BiddingBid> biddingBids = GetBiddingBidsByLot(auctionId, bidData.LotInternalId);
            // The prospective bid is dated UtcNow, so it loses any tie on Total to a stored bid.
            // SumUnitPrice is set to TotalValue, so AscendingMultiService ranks it by the total as
            // well. The bid goes into the list returned by GetBiddingBidsByLot.
            biddingBids.Add(new BiddingBid
            {
                AuctionId = Guid.Parse(auctionId),
                LotInternalId = bidData.LotInternalId,
                Total = bidData.TotalValue,
                SumUnitPrice = bidData.TotalValue,
                IsLot = true,
                Date = DateTime.UtcNow,
                CompanyCode = companyCode
            });

            // This Total ordering stays in effect only for auction types that match none of the
            // branches below.
            var orderedBidding = biddingBids.OrderBy(c => c.Total);

            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                //Order by unit price sum and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            // Grouping by CompanyCode
            return (from c in orderedBidding group c by c.CompanyCode into g select g).ToList();
        }

        /// <summary>
        /// A null third argument is passed to both bid sources. The initial ordering by Total then
        /// Date stays in effect only when the auction type matches none of the branches below.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnItem(string auctionId, string itemId, bool isPriceList, string auctionType)
        {
            //Select biddings for specified item
            var orderedBidding = isPriceList ? GetBiddingBidsByPriceList(auctionId, itemId, null).OrderBy(c => c.Total).ThenBy(c => c.Date) : GetBiddingBidsByQuantitativeList(auctionId, itemId, null).OrderBy(c => c.Total).ThenBy(c => c.Date);

            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                //Order by total and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                //Order by unit price sum and by bid date
                orderedBidding = orderedBidding.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            // Each group's First() is that company's best bid under the chosen order. The group
            // order is the company ranking that the Calculate methods number from 1.
            return (from c in orderedBidding group c by c.CompanyCode into g select g).ToList();
        }
        #endregion
    }
}
