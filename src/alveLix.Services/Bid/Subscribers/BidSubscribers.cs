/*
 * Listens on the Redis channel named Bid and stores every message as a BiddingBid, deserializing
 * the JSON and inserting it through a repository taken from a per-message scope.
 */
using Autofac;
using alveLix.Core.Data;
using alveLix.Core.Domain.Biddings;
using Newtonsoft.Json;
using System;

namespace alveLix.Services.Bid.Subscribers
{
    public class BidSubscribers : SubscribersBase
    {
        public BidSubscribers()
            : base()
        {

        }

        public void Start()
        {
            StartThread("Bid", (channel, msg) =>
            {
                var bidding = JsonConvert.DeserializeObject<BiddingBid>(msg);

                using (var scope = GetScope())
                {
                    try
                    {
                        var repository = scope.Resolve<IRepository<BiddingBid>>();
                        // Unlike auctions, bids are always inserted, whatever their Id.
                        repository.Insert(bidding);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                }
            });
        }



    }
}
