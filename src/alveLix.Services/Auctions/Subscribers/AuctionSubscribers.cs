/*
 * Listens on the Redis channel named Auction and saves each message. The JSON is turned into an
 * Auction and written through a repository resolved from a fresh scope for every message.
 */
using Autofac;
using alveLix.Core.Data;
using Newtonsoft.Json;
using alveLix.Core.Domain.Auctions;
using System;

namespace alveLix.Services.Auctions.Subscribers
{
    public class AuctionSubscribers : SubscribersBase
    {
        public AuctionSubscribers()
            : base()
        {

        }

        public void Start()
        {
            StartThread("Auction", (channel, msg) =>
            {
                var auction = JsonConvert.DeserializeObject<Auction>(msg);

                using (var scope = GetScope())
                {
                    try
                    {
                        var repository = scope.Resolve<IRepository<Auction>>();
                        // An Id left at the default Guid marks a new auction to insert; any other
                        // Id updates the existing row.
                        if (auction.Id == default(Guid))
                            repository.Insert(auction);
                        else
                            repository.Update(auction);
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            });
        }
    }
}
