using alveLix.Core.Data;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Users;
using alveLix.Services.Localization;

namespace alveLix.Services.Bid
{
    /// <summary>
    /// Bid service
    /// </summary>
    public partial class BidService : IBidService
    {
        #region Fields

        private readonly IRepository<BiddingBid> _biddingBidRepository;
        private readonly IRepository<BiddingList> _biddingListRepository;
        private readonly IRepository<BiddingPriceListItem> _biddingPriceListItemRepository;
        private readonly IRepository<BiddingQuantitativeItem> _biddingQuantitativeItemRepository;
        private readonly IRepository<User> _userRepository;
        private readonly ILocalizationService _localizationService;
        private readonly Auctions.IAuctionService _auctionService;
        private readonly Cache.ICacheService _cacheService;

        #endregion
    }
}
