/*
 * Records bids on auctions and ranks bids per company. The Set*Bid methods build a BiddingBid for
 * a global, lot or single item bid and round its Total to the auction's DecimalNum, or 2 when that
 * is null. They write it into cache hashes keyed by auction and by lot or item, and publish it on
 * the "Bid" channel, inserting it through the repository only when that publish call returns 0.
 * GetBiddingIdAggregation takes the next BidId from the bids GetBiddingBids reads, and that read
 * also refreshes the auction's cache hash. The ranking helpers sort bids by auction type or by
 * date and group them by CompanyCode, so each group's first element is the bid that stands first
 * for that company.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Services.Models;
using System.Transactions;
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Auctions;
using alveLix.Core.Data;
using alveLix.Services.Cache;
using System.Data.SqlClient;
using alveLix.Core.Domain.Auctions;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        #region Private Methods

        /// <summary>
        /// Ranks the given bids for the auction type and groups them per company; GroupBy keeps the
        /// sorted order both across groups (by each key's first occurrence) and inside each group,
        /// so the first group holds the top bid and each group's First() is that company's best
        /// bid.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnItem(string auctionId, IEnumerable<BiddingBid> itemBids, string itemId, bool isPriceList, string auctionType)
        {
                             IOrderedEnumerable<BiddingBid> items;
            
            if (isPriceList)
                items = itemBids.OrderBy(c => c.Total).ThenBy(c => c.Date);
            else
                items = itemBids.OrderBy(c => c.Total).ThenBy(c => c.Date);

            // Each matched type replaces the primary sort. For Ascending, bids A:100, B:120, A:130
            // sort as A130, B120, A100 and group as A[130,100], B[120]. For Descending the lowest
            // Total leads. An auctionType matching none of the three keeps the Total-then-Date
            // order built above.
            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                items = items.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                items = items.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                // AscendingMultiService ranks by the lowest SumUnitPrice; an equal value goes to
                // the earlier Date.
                items = items.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            return items.GroupBy(c => c.CompanyCode).ToList();
        }

        /// <summary>
        /// Loads the item's bids from the price list or the quantitative list and returns one group
        /// per company, ordered by how old each company's latest bid is; auctionType plays no part
        /// in the result.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnItemOrderedByDate(string auctionId, string itemId, bool isPriceList, string auctionType)
        {
            //get bidding price list item for our item and company code
                             IOrderedEnumerable<BiddingBid> items;
            if (isPriceList)
                items = GetBiddingBidsByPriceList(auctionId, itemId, null).OrderByDescending(c => c.Date);
            else
                items = GetBiddingBidsByQuantitativeList(auctionId, itemId, null).OrderByDescending(c => c.Date);

            // Sorting by Date descending first makes each group's First() the company's latest
            // bid. If A bid at 10:00 and 10:05 and B at 10:02, B (latest 10:02) comes before A
            // (latest 10:05).
            return items.GroupBy(c => c.CompanyCode).OrderBy(biddingList => biddingList.First().Date).ToList();
        }

        /// <summary>
        /// Same date grouping as the overload above, but on bids the caller already holds, so no
        /// list is read here.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetLastBidsOnItemOrderedByDate(string auctionId, IEnumerable<BiddingBid> itemBids, string itemId, bool isPriceList, string auctionType)
        {
            var items = itemBids.OrderByDescending(c => c.Date);

            return items.GroupBy(c => c.CompanyCode).OrderBy(biddingList => biddingList.First().Date).ToList();
        }

        /// <summary>
        /// Returns the per-company ranking the item would have if the current bid were added, using
        /// the same type-dependent sort as GetLastBidsOnItem.
        /// </summary>
        private List<IGrouping<string, BiddingBid>> GetNextBidWithLastBidsOnItem(string auctionId, BidItemModel currentBidItem, string auctionType, string companyCode)
        {
            //get bidding price list item for our item and company code
            List<BiddingBid> itemBids;
            if (currentBidItem.IsPriceListItem)
                itemBids = GetBiddingBidsByPriceList(auctionId, currentBidItem.ItemId, null);
            else
                itemBids = GetBiddingBidsByQuantitativeList(auctionId, currentBidItem.ItemId, null);

            // The candidate bid exists only in this in-memory list and is not cached, published or
            // inserted. It uses BidValue for both Total and SumUnitPrice and the current UTC time
            // as Date, so on a tie it ranks after every earlier bid.
            itemBids.Add(new BiddingBid
            {
                AuctionId = Guid.Parse(auctionId),
                LotInternalId = currentBidItem.LotInternalId,
                Total = currentBidItem.BidValue,
                SumUnitPrice = currentBidItem.BidValue,
                IsLot = false,
                IsGlobal = false,
                CompanyCode = companyCode,
                Date = DateTime.UtcNow
            });

            IOrderedEnumerable<BiddingBid> items;

            if (currentBidItem.IsPriceListItem)
                items = itemBids.OrderBy(c => c.Total).ThenBy(c => c.Date);
            else
                items = itemBids.OrderBy(c => c.Total).ThenBy(c => c.Date);

            if (auctionType == AuctionTypeEnum.Ascending.ToString())
            {
                items = items.OrderByDescending(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.Descending.ToString())
            {
                items = items.OrderBy(c => c.Total).ThenBy(c => c.Date);
            }
            else if (auctionType == AuctionTypeEnum.AscendingMultiService.ToString())
            {
                items = items.OrderBy(c => c.SumUnitPrice).ThenBy(c => c.Date);
            }

            return items.GroupBy(c => c.CompanyCode).ToList();
        }

        /// <summary>
        /// Next BidId for the auction: the highest stored BidId plus one, or 1 when the auction has
        /// no bids. For BidIds 1, 2 and 5 the result is 6.
        /// </summary>
        private int GetBiddingIdAggregation(Core.Domain.Auctions.Auction auction)
        {
            int bidId = 1;

            // GetBiddingBids also rewrites the auction's cache hash with the bids it reads, so
            // this call refreshes the cache as a side effect.
            List<BiddingBid> auctionBidsList = GetBiddingBids(auction.Id.ToString());

            if (auctionBidsList.Count() == 0)
                bidId = 1;
            else
                bidId = auctionBidsList.Max(c => c.BidId) + 1;

            return bidId;
        }

        /// <summary>
        /// Builds the bid for the whole auction or a lot. IsGlobal and IsLot follow
        /// AuctionVersionCode, so both stay false for any other version. A null LotInternalId is
        /// stored as an empty string.
        /// </summary>
        private void SetGlobalBid(Core.Domain.Auctions.Auction auction, BidModel bidData, string companyCode, string userCode, decimal totalScore, decimal totalValue, int bidId, DateTime now)
        {
            // decimal.Round uses banker's rounding, so with DecimalNum null a totalValue of 10.125
            // becomes 10.12 and 10.135 becomes 10.14.
            BiddingBid biddingBidGlobal = new BiddingBid()
            {
                Id = Guid.NewGuid(),
                AuctionId = Guid.Parse(bidData.AuctionId),
                LotInternalId = string.IsNullOrEmpty(bidData.LotInternalId) ? "" : bidData.LotInternalId,
                IsGlobal = auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString(),
                IsLot = auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString(),
                CompanyCode = companyCode,
                UserCode = userCode,
                Score = totalScore,
                Total = decimal.Round(totalValue, auction.DecimalNum ?? 2),
                SumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, "", bidData, companyCode, null),
                BidId = bidId,
                Date = now,
                CurrencyCode = bidData.Currency,
                CreatedBy = userCode,
                UpdatedBy = userCode,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };

            // The bid is always stored in the auction-level hash; the lot hash is filled only when
            // a lot id was given.
            _cacheService.Set<BiddingBid>(biddingBidGlobal, "hash:biddingbid:id>auctionid", bidData.AuctionId, "Id");
            if (!string.IsNullOrEmpty(bidData.LotInternalId))
                _cacheService.Set<BiddingBid>(biddingBidGlobal, "hash:biddingbid:lotid>auctionid", bidData.LotInternalId, "Id");

            //Add to Redis queue
            var result = _cacheService.PublishMessage("Bid", biddingBidGlobal);
            // Any non-zero result from PublishMessage skips the insert here, so the bid is not
            // saved through this repository call in that case.
            if (result == 0)
            {
                _biddingBidRepository.Insert(biddingBidGlobal);
            }
        }

        /// <summary>
        /// Lot variant of SetGlobalBid. The flags are fixed to IsLot true and IsGlobal false, and
        /// the lot id comes from the lotInternalId parameter rather than from bidData.
        /// </summary>
        private void SetLotBid(Core.Domain.Auctions.Auction auction, BidModel bidData, string companyCode, string userCode, decimal totalScore, decimal totalValue, int bidId, DateTime now, string lotInternalId)
        {
            BiddingBid biddingBidGlobal = new BiddingBid()
            {
                Id = Guid.NewGuid(),
                AuctionId = Guid.Parse(bidData.AuctionId),
                LotInternalId = lotInternalId,
                IsGlobal = false,
                IsLot = true,
                CompanyCode = companyCode,
                UserCode = userCode,
                Score = totalScore,
                Total = decimal.Round( totalValue, auction.DecimalNum ?? 2) ,
                SumUnitPrice = CalculateGlobalLotUnitPriceTotal(auction, lotInternalId, bidData, companyCode, null),
                BidId = bidId,
                Date = now,
                CurrencyCode = bidData.Currency,
                CreatedBy = userCode,
                UpdatedBy = userCode,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };

            _cacheService.Set<BiddingBid>(biddingBidGlobal, "hash:biddingbid:id>auctionid", bidData.AuctionId, "Id");
            // An empty lotInternalId leaves the bid out of the lot hash, so it is only found
            // through the auction hash.
            if (!string.IsNullOrEmpty(lotInternalId))
                _cacheService.Set<BiddingBid>(biddingBidGlobal, "hash:biddingbid:lotid>auctionid", lotInternalId, "Id");

            //Add to Redis queue
            var result = _cacheService.PublishMessage("Bid", biddingBidGlobal);
            if (result == 0)
            {
                _biddingBidRepository.Insert(biddingBidGlobal);
            }
         }

        /// <summary>
        /// Records a bid on one item. It looks the item up by ItemId in the price list or the
        /// quantitative list. When no item is found it writes nothing, but the extra-time counter
        /// can still be incremented below.
        /// </summary>
        private void SetItemBid(Core.Domain.Auctions.Auction auction, BidModel bidData, BidItemModel bidItem, string companyCode, string userCode, int bidId, DateTime now, string lotInternalId, bool bidAll)
        {
            if (bidItem.IsPriceListItem)
            {
                BiddingPriceListItem biddingPriceListItem = GetBiddingPriceListItems(bidData.AuctionId.ToString(), bidItem.ItemId);

                if (biddingPriceListItem != null)
                {
                    // For price list items SumUnitPrice is InitialPrice divided by the bid,
                    // rounded like Total: InitialPrice 100 and BidValue 8 give 12.5. A zero bid
                    // gives 0 instead of throwing DivideByZeroException.
                    BiddingBid biddingBid = new BiddingBid
                    {
                        Id = Guid.NewGuid(),
                        AuctionId = biddingPriceListItem.AuctionId,
                        BiddingListId = biddingPriceListItem.BiddingListId,
                        BiddingPriceListItemId = biddingPriceListItem.Id,
                        CompanyCode = companyCode,
                        LotInternalId = !string.IsNullOrEmpty(lotInternalId) ? lotInternalId : "",
                        UserCode = userCode,
                        Total = decimal.Round(bidItem.BidValue, auction.DecimalNum ?? 2),
                        SumUnitPrice = bidItem.BidValue != 0 ? decimal.Round(biddingPriceListItem.InitialPrice / bidItem.BidValue, auction.DecimalNum ?? 2) : 0,
                        Date = now,
                        BidId = bidId,
                        CurrencyCode = bidData.Currency
                    };
                    biddingBid.CreatedBy = biddingBid.UpdatedBy = userCode;
                    biddingBid.CreatedOnUtc = biddingBid.UpdatedOnUtc = DateTime.UtcNow;

                    _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:id>auctionid", bidData.AuctionId.ToString(), "Id");
                    // The item hash is keyed by the price list item's own Id, not by
                    // bidItem.ItemId.
                    _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:itemid>auctionid", biddingPriceListItem.Id.ToString(), "Id");
                    
                    //Add to Redis queue
                    var result = _cacheService.PublishMessage("Bid", biddingBid);
                    if (result == 0)
                        _biddingBidRepository.Insert(biddingBid);
                }
            }
            else
            {
                BiddingQuantitativeItem biddingQuantitativeItem = GetBiddingQuantitativeItems(bidData.AuctionId.ToString(), bidItem.ItemId);

                if (biddingQuantitativeItem != null)
                {
                    // Quantitative bids keep SumUnitPrice at 0 and set no CurrencyCode, unlike the
                    // price list bids above.
                    BiddingBid biddingBid = new BiddingBid
                    {
                        Id = Guid.NewGuid(),
                        AuctionId = biddingQuantitativeItem.AuctionId,
                        BiddingListId = biddingQuantitativeItem.BiddingListId,
                        BiddingQuantitativeItemId = biddingQuantitativeItem.Id,
                        CompanyCode = companyCode,
                        LotInternalId = !string.IsNullOrEmpty(lotInternalId) ? lotInternalId : "",
                        UserCode = userCode,
                        Total = decimal.Round(bidItem.BidValue , auction.DecimalNum ?? 2),
                        SumUnitPrice = 0,
                        Date = now,
                        BidId = bidId
                    };
                    biddingBid.CreatedBy = biddingBid.UpdatedBy = userCode;
                    biddingBid.CreatedOnUtc = biddingBid.UpdatedOnUtc = now;

                    // The new bid is also added to the loaded item's BiddingBids collection, not
                    // only to the cache and the queue.
                    biddingQuantitativeItem.BiddingBids.Add(biddingBid);

                    _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:id>auctionid", bidData.AuctionId.ToString(), "Id");
                    _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:itemid>auctionid", biddingQuantitativeItem.Id.ToString(), "Id");

                    var result = _cacheService.PublishMessage("Bid", biddingBid);
                    if (result == 0)
                        _biddingBidRepository.Insert(biddingBid);
                }
            }

            // During the Extra execution state each single item bid increments the auction's
            // extra-time bid count. With bidAll true no increment happens here.
            if(!bidAll && auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString())
            {
                _auctionService.IncrementBidsInExtraTime(auction);
            }
        }

        /// <summary>
        /// Same as the price list branch of SetItemBid, but it searches a list the caller
        /// preloaded, so bidding on several items does not read each item separately.
        /// </summary>
        private void SetPriceListItemBid(Core.Domain.Auctions.Auction auction, BidModel bidData, BidItemModel bidItem, string companyCode, string userCode, int bidId, DateTime now, string lotInternalId, List<BiddingPriceListItem> biddingPriceListItems, bool bidAll = false)
        {
            // Matches the item's string ItemId against bidItem.ItemId converted to a string.
            // Without a match nothing is written.
            BiddingPriceListItem biddingPriceListItem = biddingPriceListItems.FirstOrDefault(item => item.ItemId == bidItem.ItemId.ToString());

            if (biddingPriceListItem != null)
            {
                // Here the division is guarded by BidValue > 0, so a zero or negative bid stores
                // SumUnitPrice 0.
                BiddingBid biddingBid = new BiddingBid
                {
                    Id = Guid.NewGuid(),
                    AuctionId = biddingPriceListItem.AuctionId,
                    BiddingListId = biddingPriceListItem.BiddingListId,
                    BiddingPriceListItemId = biddingPriceListItem.Id,
                    CompanyCode = companyCode,
                    LotInternalId = !string.IsNullOrEmpty(lotInternalId) ? lotInternalId : "",
                    UserCode = userCode,
                    Total = decimal.Round(bidItem.BidValue, auction.DecimalNum ?? 2),
                    SumUnitPrice = bidItem.BidValue > 0 ? decimal.Round(biddingPriceListItem.InitialPrice / bidItem.BidValue, auction.DecimalNum ?? 2) : 0,
                    Date = now,
                    BidId = bidId,
                    CurrencyCode = bidData.Currency
                };
                biddingBid.CreatedBy = biddingBid.UpdatedBy = userCode;
                biddingBid.CreatedOnUtc = biddingBid.UpdatedOnUtc = DateTime.UtcNow;

                _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:id>auctionid", bidData.AuctionId.ToString(), "Id");
                _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:itemid>auctionid", biddingPriceListItem.Id.ToString(), "Id");

                var result = _cacheService.PublishMessage("Bid", biddingBid);
                if (result == 0)
                    _biddingBidRepository.Insert(biddingBid);
            }

            if(!bidAll && auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString())
            {
                _auctionService.IncrementBidsInExtraTime(auction);
            }
        }

        /// <summary>
        /// Quantitative counterpart of SetPriceListItemBid. It matches the item by ItemId in the
        /// preloaded list and records the bid the same way as the quantitative branch of
        /// SetItemBid.
        /// </summary>
        private void SetQuantitativeItemBid(Core.Domain.Auctions.Auction auction, BidModel bidData, BidItemModel bidItem, string companyCode, string userCode, int bidId, DateTime now, string lotInternalId, List<BiddingQuantitativeItem> biddingQuantitativeItems, bool bidAll = false)
        {
            BiddingQuantitativeItem biddingQuantitativeItem = biddingQuantitativeItems.FirstOrDefault(item => item.ItemId == bidItem.ItemId.ToString());

            if (biddingQuantitativeItem != null)
            {
                BiddingBid biddingBid = new BiddingBid
                {
                    Id = Guid.NewGuid(),
                    AuctionId = biddingQuantitativeItem.AuctionId,
                    BiddingListId = biddingQuantitativeItem.BiddingListId,
                    BiddingQuantitativeItemId = biddingQuantitativeItem.Id,
                    CompanyCode = companyCode,
                    LotInternalId = !string.IsNullOrEmpty(lotInternalId) ? lotInternalId : "",
                    UserCode = userCode,
                    Total = decimal.Round(bidItem.BidValue, auction.DecimalNum ?? 2),
                    SumUnitPrice = 0,
                    Date = now,
                    BidId = bidId
                };
                biddingBid.CreatedBy = biddingBid.UpdatedBy = userCode;
                biddingBid.CreatedOnUtc = biddingBid.UpdatedOnUtc = now;

                // The bid joins the matched item's BiddingBids, so later work on the same
                // preloaded list sees it.
                biddingQuantitativeItem.BiddingBids.Add(biddingBid);

                _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:id>auctionid", bidData.AuctionId.ToString(), "Id");
                _cacheService.Set<BiddingBid>(biddingBid, "hash:biddingbid:itemid>auctionid", biddingQuantitativeItem.Id.ToString(), "Id");

                //Add to Redis queue
                var result = _cacheService.PublishMessage("Bid", biddingBid);
                if (result == 0)
                    _biddingBidRepository.Insert(biddingBid);
            }

            // Runs whether or not an item matched; bidAll defaults to false, so callers that omit
            // it increment the count in Extra state.
            if(!bidAll && auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString())
            {
                _auctionService.IncrementBidsInExtraTime(auction);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads every stored bid for the auction, untracked, and mirrors the result into the
        /// auction's cache hash.
        /// </summary>
        public virtual List<BiddingBid> GetBiddingBids(string auctionId)
        {
            // A null or empty id throws ArgumentNullException, and a string that is not a GUID,
            // such as "abc", throws ArgumentException, so the query only runs with a parsed id.
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid))
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var query = from c in _biddingBidRepository.TableNoTracking
                        where c.AuctionId == lookupGuid
                        select c;

            // ToList runs the query once, so the count check and the cache write below use the
            // same snapshot.
            var bids = query.ToList();

            // An auction without bids returns an empty list and leaves the cache untouched.
            if (bids.Count() > 0)
            {
                _cacheService.SetAll<BiddingBid>(bids, "hash:biddingbid:id>auctionid", auctionId, "Id");
            }

            return bids;
        }

        #endregion
    }
}
