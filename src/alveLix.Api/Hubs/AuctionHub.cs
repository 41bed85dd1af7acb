/*
 * The SignalR hub named auction keeps two maps through IHubService: auction id to its list of
 * connection ids, and connection id to auction id. Connect and OnDisconnected each load both maps,
 * change them and save both back, so the maps live outside the hub instance. NotifyClients reads
 * the first map and sends one updateAuction message to each connection of an auction. Auction ids
 * are lower-cased on every write and lookup, so ids differing only in case share one key.
 */
using alveLix.Services.Hub;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace alveLix.Api.Hubs
{
    /// <summary>
    /// Tells the clients of an auction about new bids, time and state changes
    /// </summary>
    [HubName("auction")]
    public class AuctionHub : Hub
    {
        private readonly IHubService _hubService;

        public AuctionHub(IHubService hubService)
        {
            _hubService = hubService;
        }

        /// <summary>
        /// Joins the caller to an auction
        /// </summary>
        /// <param name="auctionId">Auction identifier</param>
        public void Connect(string auctionId)
        {
            // A null or empty id is refused with a HubException, which reaches the caller carrying
            // the user name and the id as error data.
            if (string.IsNullOrEmpty(auctionId))
                throw new HubException("No auction specified", new { User = Context.User.Identity.Name, AuctionId = auctionId });

            auctionId = auctionId.ToLower();
            var connections = _hubService.GetUserConnectionsForAuction();
            var mapping = _hubService.GetUserMappingForAuction();

            // GetOrAdd creates the list the first time an auction is joined. A connection that
            // calls Connect twice for the same auction is added to the list twice.
            connections.GetOrAdd(auctionId, new List<string>()).Add(Context.ConnectionId);
            // The reverse entry lets OnDisconnected find the auction from the connection id alone.
            mapping[Context.ConnectionId] = auctionId;

            _hubService.SaveUserConnectionsForAuction(connections);
            _hubService.SaveUserMappingForAuction(mapping);
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            var connections = _hubService.GetUserConnectionsForAuction();
            var mapping = _hubService.GetUserMappingForAuction();
            string auctionId;

            // The reverse entry is removed first. The connection is taken out of the auction's
            // list only when that entry existed and the list is still present, and a list left
            // empty stays in the map.
            if (mapping.TryRemove(Context.ConnectionId, out auctionId) && connections.ContainsKey(auctionId))
                connections[auctionId].Remove(Context.ConnectionId);

            _hubService.SaveUserConnectionsForAuction(connections);
            _hubService.SaveUserMappingForAuction(mapping);

            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Tells every connection of an auction what changed
        /// </summary>
        /// <param name="auctionId">Auction identifier</param>
        /// <param name="bids">Bids changed</param>
        /// <param name="time">Time changed</param>
        /// <param name="state">State changed</param>
        public void NotifyClients(string auctionId, bool bids, bool time, bool state)
        {
            List<string> connectionIds;

            // An auction with no list gets no message. The hub context comes from GlobalHost
            // instead of this instance's Clients, so the call also works on an instance resolved
            // from the container, as AuctionHubSubscribers does with bids false and time and state
            // true.
            if (_hubService.GetUserConnectionsForAuction().TryGetValue(auctionId.ToLower(), out connectionIds))
                GlobalHost.ConnectionManager.GetHubContext<AuctionHub>().Clients.Clients(connectionIds)
                    .updateAuction(new { auctionId, bids, time, state });
        }
    }
}
