using alveLix.Core.Domain.Auctions;
using alveLix.Services;
using Autofac;
using Newtonsoft.Json;

namespace alveLix.Api.Hubs
{
    /// <summary>
    /// Tells the auction hub's clients of each auction change published on the Auction channel (timer, extra time)
    /// </summary>
    public class AuctionHubSubscribers : SubscribersBase
    {
        public void Start()
        {
            StartThread(SubscribersChannel.AUCTION, (channel, msg) =>
            {
                // Each message is a JSON Auction. Only time and state changes are signalled, not
                // bids, and each message gets its own scope.
                var auction = JsonConvert.DeserializeObject<Auction>(msg);

                using (var scope = GetScope())
                {
                    scope.Resolve<AuctionHub>().NotifyClients(auction.Id.ToString(), false, true, true);
                }
            });
        }
    }
}
