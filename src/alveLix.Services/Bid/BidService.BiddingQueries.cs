/*
 * Answers read-only queries about an auction's bidding data: its bids, its bidding lists, and its
 * price-list and quantitative items. Each lookup is by auction id and can be narrowed by item,
 * lot, the global flag or company code. Every method first converts its string ids to Guids. Null
 * or empty input throws ArgumentNullException, and text that is not a Guid throws
 * ArgumentException; only then is the matching repository filtered. Three of the bid queries also
 * pass any non-empty result to the cache service, all under the same hash key name with the
 * auction id and "Id". No method here writes to a repository, and the methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Data;
using alveLix.Core.Domain.Bidders;
using alveLix.Services.Models;
using alveLix.Data;
using OfficeOpenXml;
using Newtonsoft.Json;
using alveLix.Services.Cache;


using Newtonsoft.Json.Linq;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        #region cached methods
        /// <summary>
        /// Returns the auction's bids whose IsGlobal flag is set, optionally only those of one
        /// company, as a list that is already materialized.
        /// </summary>
        private List<BiddingBid> GetGlobalBiddingBids(string auctionId, string companyCode = null)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid)) throw new ArgumentException("Couldn't parse the guid", "auctionGuid");
            
            // A null or empty companyCode means no company filter. Otherwise both sides are
            // lowercased, so a companyCode of "ACME" matches a stored "acme".
            if (!string.IsNullOrEmpty(companyCode))
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.IsGlobal && c.CompanyCode.ToLower() == companyCode.ToLower()).ToList();
            else
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.IsGlobal).ToList();
            
        }

        /// <summary>
        /// Returns the bids placed against one price-list item of the auction, matched on
        /// BiddingPriceListItemId and optionally narrowed by company code in the same
        /// case-insensitive way.
        /// </summary>
        private List<BiddingBid> GetBiddingBidsByPriceList(string auctionId, string itemId, string companyCode = null)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid)) throw new ArgumentException("Couldn't parse the guid", "auctionGuid");
            
            // The auction id is fully checked and parsed before itemId is looked at, so a call
            // with a malformed auction id and an empty item id reports the auction id error.
            if (string.IsNullOrEmpty(itemId)) throw new ArgumentNullException("itemId parameter could not be null");
            Guid itemGuid;
            if (!Guid.TryParse(itemId, out itemGuid)) throw new ArgumentException("Couldn't parse the guid", "itemGuid");
            
            if (!string.IsNullOrEmpty(companyCode))
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.BiddingPriceListItemId == itemGuid && c.CompanyCode.ToLower() == companyCode.ToLower()).ToList();
            else
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.BiddingPriceListItemId == itemGuid).ToList();
            
        }


        /// <summary>
        /// Works the same way as the price-list lookup but matches BiddingQuantitativeItemId, and
        /// unlike the two lookups above it is public.
        /// </summary>
        public List<BiddingBid> GetBiddingBidsByQuantitativeList(string auctionId, string itemId, string companyCode = null)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid)) throw new ArgumentException("Couldn't parse the guid", "auctionGuid");

            if (string.IsNullOrEmpty(itemId)) throw new ArgumentNullException("itemId parameter could not be null");
            Guid itemGuid;
            if (!Guid.TryParse(itemId, out itemGuid)) throw new ArgumentException("Couldn't parse the guid", "itemGuid");
            
            if (!string.IsNullOrEmpty(companyCode))
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.BiddingQuantitativeItemId == itemGuid && c.CompanyCode.ToLower() == companyCode.ToLower()).ToList();
            else
                return _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.BiddingQuantitativeItemId == itemGuid).ToList();
            
        }

        /// <summary>
        /// Returns only the bids flagged IsLot for the given lot. The lot internal id is compared
        /// as an exact string, not parsed as a Guid.
        /// </summary>
        public virtual List<BiddingBid> GetBiddingBidsByLot(string auctionId, string lotInternalId)
        {
            // Both emptiness checks run before any parsing, so ("xyz", "") throws
            // ArgumentNullException for the lot id rather than the Guid parse error.
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (string.IsNullOrEmpty(lotInternalId)) throw new ArgumentNullException("LotInternalId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var entityObject = _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid && c.LotInternalId == lotInternalId && c.IsLot==true).ToList();

            // When nothing matches, the cache service is not called and the empty list is
            // returned.
            if (entityObject.Count() > 0)
            {
                    _cacheService.SetAll<BiddingBid>(entityObject.ToList(), "hash:biddingbid:id>auctionid", auctionId, "Id");
            }
           return entityObject;
           
        }

        /// <summary>
        /// Differs from GetBiddingBidsByLot only in that it does not filter on IsLot. Every bid
        /// carrying this lot internal id is returned, whatever its flag.
        /// </summary>
        public virtual List<BiddingBid> GetBiddingBidsOnLot(string auctionId, string lotInternalId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (string.IsNullOrEmpty(lotInternalId)) throw new ArgumentNullException("LotInternalId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var entityObject = _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid && c.LotInternalId == lotInternalId ).ToList();

            // Uses the same cache key name and auction id as the lot-flag query, and again skips
            // the cache call when no bids match.
            if (entityObject.Count() > 0)
            {
                _cacheService.SetAll<BiddingBid>(entityObject.ToList(), "hash:biddingbid:id>auctionid", auctionId, "Id");
            }
            return entityObject;
        }

        /// <summary>
        /// Returns the complement of the lot bids: every bid of the auction whose IsLot is false,
        /// whatever its lot id.
        /// </summary>
        public virtual List<BiddingBid> GetBiddingBidsOnProposal(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");
            
            var entityObject = _biddingBidRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid  && c.IsLot==false).ToList();

            if (entityObject.Count() > 0)
            {
                _cacheService.SetAll<BiddingBid>(entityObject.ToList(), "hash:biddingbid:id>auctionid", auctionId, "Id");
            }
            return entityObject;
           
        }

        /// <summary>
        /// Returns a query rather than a list, so the database is hit only when the caller
        /// enumerates it. The caller can add filters or paging first, while the id checks above
        /// still throw at call time.
        /// </summary>
        public virtual IQueryable<BiddingList> GetBiddingList(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return _biddingListRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid);
           
        }

        public virtual List<string> GetBiddingIdsList(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // Projects to the Id column and applies Distinct before ToList, so each id appears
            // once in the result.
            return _biddingListRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid).Select(c=>c.Id).Distinct().ToList();
           
        }

        //Bidding Price List Items
        public virtual BiddingPriceListItem GetBiddingPriceListItems(string auctionId, string itemId)
        {
            // Both ids are checked for emptiness before either is parsed, following the same order
            // as the lot queries.
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (string.IsNullOrEmpty(itemId)) throw new ArgumentNullException("Itemid parameter could not be null");

            Guid auctionGuid,itemGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid)) throw new ArgumentException("Couldn't parse the guid", "auctionGuid");
            if (!Guid.TryParse(itemId, out itemGuid)) throw new ArgumentException("Couldn't parse the guid", "itemGuid");

            // Yields null when no item with this id exists for the auction. An item id that
            // belongs to a different auction also gives null, because both conditions must match.
            return _biddingPriceListItemRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.Id==itemGuid).FirstOrDefault();
        }

        /// <summary>
        /// This overload takes only the auction id and returns all of its price-list items, or an
        /// empty list when there are none.
        /// </summary>
        public virtual List<BiddingPriceListItem> GetBiddingPriceListItems(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lockupGuid;
            if (!Guid.TryParse(auctionId, out lockupGuid)) throw new ArgumentException("Couldn't parse the guid", "lockupGuid");

            return _biddingPriceListItemRepository.TableNoTracking.Where(c => c.AuctionId == lockupGuid).ToList();
        }


        //Bidding Quantitative List Items
        public virtual BiddingQuantitativeItem GetBiddingQuantitativeItems(string auctionId, string itemId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (string.IsNullOrEmpty(itemId)) throw new ArgumentNullException("Itemid parameter could not be null");

            Guid auctionGuid, itemGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid)) throw new ArgumentException("Couldn't parse the guid", "auctionGuid");
            if (!Guid.TryParse(itemId, out itemGuid)) throw new ArgumentException("Couldn't parse the guid", "itemGuid");

            // Like the price-list lookup, both the auction and the item id must match. Otherwise
            // FirstOrDefault returns null.
            return _biddingQuantitativeItemRepository.TableNoTracking.Where(c => c.AuctionId == auctionGuid && c.Id == itemGuid).FirstOrDefault();
        }

        public virtual List<BiddingQuantitativeItem> GetBiddingQuantitativeItems(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lockupGuid;
            if (!Guid.TryParse(auctionId, out lockupGuid)) throw new ArgumentException("Couldn't parse the guid", "lockupGuid");

            // Returns every quantitative item of the auction as a materialized list, which is
            // empty rather than null when the auction has none.
            return _biddingQuantitativeItemRepository.TableNoTracking.Where(c => c.AuctionId == lockupGuid).ToList();
        }

        #endregion
    }
}
