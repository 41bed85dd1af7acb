/*
 * Runs a per-auction chat over SignalR. Connect registers the caller's connection under its
 * company code, SendMessageTo delivers a message to chosen companies and the sender and records
 * it, and OnDisconnected removes the connection and announces when a company has no connections
 * left. Three static maps, shared by every hub instance, hold this state. Each handler works under
 * one static lock. When RedisHelper reports the store online, a handler first replaces the maps
 * with copies loaded through the hub service and saves them back afterwards. A connection must go
 * through Connect before OnDisconnected can find it.
 */
using Autofac;
using alveLix.Api.Helpers;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Users;
using alveLix.Core.Helpers;
using alveLix.Services;
using alveLix.Services.Audit;
using alveLix.Services.Auctions;
using alveLix.Services.Chat;
using alveLix.Services.Models;
using alveLix.Services.Users;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using ServiceStack.Net30.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace alveLix.Api.Hubs
{
    [System.Web.Http.Authorize]
    [HubName("chat")]
    public class ChatHub : Hub
    {
        /// <summary>
        /// Child scope opened per hub instance and owned by it: Dispose releases it, and with it
        /// the services resolved in the constructor.
        /// </summary>
        private ILifetimeScope _hubLifetimeScope;

        #region Declaration

        /// <summary>
        /// These claim types are read from the caller's identity in every handler. The company code
        /// keys a participant within an auction, and the user code identifies the person for
        /// auction-user records and audit entries.
        /// </summary>
        private const string ClaimLoggedInCompanyCodeAttribute = "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode";
        private const string ClaimLoggedInUserCodeAttribute = "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode";
        private const string ClaimLoggedInUserNameAttribute = "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserName";
        private const string ClaimLoggedInCompanyNameAttribute = "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyName";

        private IChatService _chatService;
        private IAuditService _auditService;
        private Services.Hub.IHubService _hubService;
        private IAuctionService _auctionService;
        private IUserService _userService;
        private Services.Localization.ILocalizationService _localizationService;

        //Guards the shared maps below: hub calls run on separate threads
        private static readonly object _lock = new object();

        //Format: auctionID/companyCode/userConnection
        private static ConcurrentDictionary<string, List<UserHubModel>> _connectedUsers
            = new ConcurrentDictionary<string, List<UserHubModel>>();

        //mapping connection id to auction id
        private static ConcurrentDictionary<string, string> _mapUserChannel = new ConcurrentDictionary<string, string>();

        //Format: auctionID/allUserIds
        private static ConcurrentDictionary<string, List<string>> _groups = new ConcurrentDictionary<string, List<string>>();

        //RedisUrl
        string[] redisUri;
        #endregion

        #region Constructor
        /// <summary>
        /// Resolves every service from the child scope, so they share the scope's lifetime rather
        /// than the container's.
        /// </summary>
        public ChatHub(ILifetimeScope lifetimeScope)
        {
            // Autofac matches per-request registrations to scopes carrying this tag, so services
            // registered that way can resolve here outside an HTTP request.
            _hubLifetimeScope = lifetimeScope.BeginLifetimeScope("AutofacWebRequest");
            _chatService = _hubLifetimeScope.Resolve<IChatService>();
            _auditService = _hubLifetimeScope.Resolve<IAuditService>();
            _hubService = _hubLifetimeScope.Resolve<Services.Hub.IHubService>();
            _auctionService = _hubLifetimeScope.Resolve<IAuctionService>();
            _userService = _hubLifetimeScope.Resolve<IUserService>();
            _localizationService = _hubLifetimeScope.Resolve<Services.Localization.ILocalizationService>();

            #region REDIS IP:Port
            // The RedisUri setting is required: if it is missing, Split is called on null and
            // construction fails. A value of the form host:port splits into two parts, which are
            // passed to RedisHelper.IsOnline.
            var ip = ConfigurationManager.AppSettings["RedisUri"];
            redisUri = ip.Split(':');
            #endregion
        }
        #endregion

        #region Events
        protected override void Dispose(bool disposing)
        {
            // The scope is released only on an explicit dispose, not from a finalizer path.
            if (disposing)
                _hubLifetimeScope.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Joins the caller to an auction's chat. It creates the auction-user record on first
        /// visit, adds this connection under the caller's company, notifies participants, persists
        /// the maps and writes audit entries.
        /// </summary>
        public void Connect(string auctionId)
        {
            var id = Context.ConnectionId;
            var user = Context.User.Identity.Name;

            // A null or empty auction id is rejected before any record or map changes.
            if (string.IsNullOrEmpty(auctionId))
                throw new HubException("No auction specified", new { User = user, AuctionId = auctionId });

            // Lower-casing keeps map keys consistent, since SendMessageTo lower-cases too; "ABC"
            // and "abc" reach the same entry.
            auctionId = auctionId.ToLower();

            // Each claim read below assumes the claim is present; FirstOrDefault returns null
            // otherwise and reading Value throws.
            ClaimsIdentity identity = ClaimsPrincipal.Current.Identities.First();
            string companyCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInCompanyCodeAttribute).Value;
            string userCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInUserCodeAttribute).Value;
            bool newUser = false;

            // On the first join for this user, an auction-user record is built from the claims,
            // and newUser triggers the bidder-registration audit entry further down.
            if (_auctionService.GetUser(auctionId, userCode) == null)
            {
                var auctionUser = new User();

                // Guid.Parse throws FormatException for an id that is not a GUID, so such an id
                // fails here for new users and at the audit calls for everyone.
                auctionUser.AuctionId = Guid.Parse(auctionId);
                auctionUser.UserCode = userCode;
                auctionUser.CompanyCode = companyCode;
                auctionUser.Name = identity.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Name).Value;
                auctionUser.Username = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInUserNameAttribute).Value;
                auctionUser.CompanyName = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInCompanyNameAttribute).Value;

                _userService.CreateUser(auctionUser);
                newUser = true;
            }

            // Everything inside reads or replaces the static maps, so the lock serializes handlers
            // running in this process.
            lock (_lock)
            {
                // When the store is online, the local map is replaced wholesale by the stored
                // copy, and the changes below are applied to that copy.
                if (RedisHelper.IsOnline(redisUri))
                    _connectedUsers = _hubService.GetUserConnectionsForChat();

                if (!_connectedUsers.ContainsKey(auctionId))
                {
                    _connectedUsers.TryAdd(auctionId, new List<UserHubModel>());
                }

                // There is one entry per company per auction. Several users or tabs of the same
                // company share it, each adding its connection id; two tabs for company C1 give
                // one entry holding two ids.
                var userConnection = _connectedUsers[auctionId].FirstOrDefault(u => u.CompanyCode == companyCode);

                if (userConnection == null)
                {
                    // A new entry starts with this connection mapped to the caller's IP address.
                    userConnection = new UserHubModel
                    {
                        Connections = new Dictionary<string, string>() { { id, CommonHelper.GetIPAddress() } },
                        AuctionChannel = auctionId,
                        IsConnected = true,
                        CompanyCode = companyCode,
                    };

                    _connectedUsers[auctionId].Add(userConnection);
                }
                else
                {
                    // The indexer overwrites rather than throws if the id is already present. An
                    // entry that SendMessageTo created as a placeholder, with no connections and
                    // IsConnected false, becomes connected here.
                    userConnection.Connections[id] = CommonHelper.GetIPAddress();
                    userConnection.IsConnected = true;
                }

                //Notify others that user has just connected
                Clients.Caller.onConnected(_connectedUsers[auctionId].Where(c => c.IsConnected).Select(c => new { companyCode = c.CompanyCode }));

                // The caller first receives the codes of companies currently connected. Then every
                // connection of every company in the auction, including the caller's own, gets
                // onNewUserConnected.
                _connectedUsers[auctionId].ToList().ForEach(userItem =>
                {
                    if (userConnection != null && userConnection.Connections.Count > 0)
                    {
                        var keys = userItem.Connections.Select(c => c.Key);

                        foreach (var item in keys)
                        {
                            // The payload carries the identity name as id plus the company code.
                            dynamic ue = new ExpandoObject();
                            ue.id = user;
                            ue.companyCode = companyCode;

                            Clients.Client(item).onNewUserConnected(ue);
                        }
                    }
                });

                // The mapping is reloaded right before adding. TryAdd leaves an existing mapping
                // for this connection id untouched.
                if (RedisHelper.IsOnline(redisUri))
                    _mapUserChannel = _hubService.GetUserMappingForChat();

                _mapUserChannel.TryAdd(id, auctionId);

                // Both maps are written back together so the store holds the new connection and
                // its auction mapping.
                if (RedisHelper.IsOnline(redisUri))
                {
                    _hubService.SaveUserConnectionsForChat(_connectedUsers);
                    _hubService.SaveUserMappingForChat(_mapUserChannel);
                }

                // Bidder registration is logged only when the auction-user record was created in
                // this call.
                if (newUser)
                    _auditService.CreateEventLog(EventHistoryTypeEnum.Bidder, EventHistorySubTypeEnum.BidderRegister, Guid.Parse(auctionId),
                        companyCode, userCode, CommonHelper.GetIPAddress(), string.Empty);

                // The join entry uses the IP address recorded for this connection in the company
                // entry updated above.
                _auditService.CreateEventLog(EventHistoryTypeEnum.Message, EventHistorySubTypeEnum.JoinChat, Guid.Parse(auctionId),
                    companyCode, userCode, _connectedUsers[auctionId].FirstOrDefault(c => c.CompanyCode == companyCode)
                    .Connections.FirstOrDefault(c => c.Key == id).Value,string.Empty);
            }

        }

        /// <summary>
        /// Builds a conversation key from the auction id and the sorted company codes of recipients
        /// plus sender. Sender C2 writing to [C3, C1] in auction "a1" gives "a1;C1;C2;C3", the same
        /// key whoever in that set sends.
        /// </summary>
        public void SendMessageTo(string message, string auctionId, List<string> toCompanyCodes)
        {
            var msgUsrList = new List<string>();

            ClaimsIdentity identity = ClaimsPrincipal.Current.Identities.First();

            string companyName = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInCompanyNameAttribute).Value;
            string userName = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInUserNameAttribute).Value;

            string fromCompanyCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInCompanyCodeAttribute).Value;
            string userCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInUserCodeAttribute).Value;
            // One timestamp is used for every delivery and for the saved record.
            DateTime msgDate = DateTime.UtcNow;

            if (string.IsNullOrEmpty(auctionId))
                throw new HubException("No auction specified", new { User = companyName, AuctionId = auctionId });

            auctionId = auctionId.ToLower();

            lock (_lock)
            {
                if (RedisHelper.IsOnline(redisUri))
                    _connectedUsers = _hubService.GetUserConnectionsForChat();

                // The auction must already have a connections entry, which Connect creates, or the
                // message is refused.
                if (!_connectedUsers.ContainsKey(auctionId))
                {
                    throw new HubException("Invalid auction",
                            new { User = companyName, AuctionId = auctionId });
                }

                // A recipient not yet in the auction gets a placeholder entry with no connections.
                // A code listed twice is added to msgUsrList twice, and so appears twice in the
                // key.
                foreach (var item in toCompanyCodes)
                {
                    var user = _connectedUsers[auctionId].FirstOrDefault(cUser => cUser.CompanyCode == item);

                    if (user != null)
                    {
                        msgUsrList.Add(user.CompanyCode);
                    }
                    else
                    {
                        var u = new UserHubModel
                        {
                            Connections = new Dictionary<string, string>(),
                            AuctionChannel = auctionId,
                            IsConnected = false,
                            CompanyCode = item
                        };

                        _connectedUsers[auctionId].Add(u);
                        msgUsrList.Add(u.CompanyCode);
                    }
                }

                // The sender must already be in the auction, normally through Connect.
                var fromUser = _connectedUsers[auctionId].FirstOrDefault(cUser => cUser.CompanyCode == fromCompanyCode);

                if (fromUser != null)
                {
                    msgUsrList.Add(fromUser.CompanyCode);
                }
                else
                {
                    throw new HubException("Authenticated user does not exist in current auction",
                        new { User = companyName, AuctionId = auctionId });
                }

                // Sorting makes the key independent of the order in which recipients were given.
                msgUsrList.Sort();

                //Unique identifier for a group "auctionid;companycode;companycode"
                string allUserIds = $"{auctionId};{String.Join(";", msgUsrList)}";

                if (RedisHelper.IsOnline(redisUri))
                    _groups = _hubService.GetGroupMappingForChat();

                if (!_groups.ContainsKey(auctionId))
                {
                    _groups.TryAdd(auctionId, new List<string>());
                }

                // Each distinct conversation key is recorded once per auction.
                var groupKey = _groups[auctionId].FirstOrDefault(gKey => allUserIds == gKey);

                if (groupKey == null)
                {
                    _groups[auctionId].Add(allUserIds);
                }

                //To specified users in toCompanyCodes
                toCompanyCodes.ForEach(companyCode =>
                {
                    // Each listed company's open connections receive the message live. Placeholder
                    // entries have none, so nothing is pushed to them.
                    var userRec = _connectedUsers[auctionId].FirstOrDefault(cUser => cUser.CompanyCode == companyCode);

                    if (userRec != null)
                    {
                        var keys = userRec.Connections.Select(c => c.Key);

                        foreach (var key in keys)
                        {
                            Clients.Client(key).messageReceived(allUserIds, fromCompanyCode, toCompanyCodes, message, msgDate);
                        }
                    }
                });

                //To message sender only
                var fromUserRec = _connectedUsers[auctionId].FirstOrDefault(cUser => cUser.CompanyCode == fromCompanyCode);

                // The sender's own connections also receive it, so other tabs of the sending
                // company show the message.
                if (fromUserRec != null)
                {
                    var keys = fromUserRec.Connections.Select(c => c.Key);

                    foreach (var key in keys)
                    {
                        Clients.Client(key).messageReceived(allUserIds, fromCompanyCode, toCompanyCodes, message, msgDate);
                    }
                }

                // Only the conversation-key map is written back in this handler.
                if (RedisHelper.IsOnline(redisUri))
                    _hubService.SaveGroupMappingForChat(_groups);

                // Audit detail lists recipient codes except the sender, then the text. Sender C2,
                // list [C1, C2, C3] and message "hi" give "MessageSent|||C1|||C3|||hi".
                var sendDetails = "MessageSent|||";

                foreach (var item in msgUsrList)
                {
                    if (item != fromCompanyCode)
                        sendDetails += item + "|||";
                }

                sendDetails += message;

                //Log message to DB
                _chatService.SaveMessage(new ChatModel
                {
                    AuctionId = auctionId,
                    RecipientsCode = toCompanyCodes,
                    Content = message,
                    Key = allUserIds,
                    SendDate = msgDate,
                    CompanyName = companyName,
                    UserName = userName,
                    CompanyCode = fromCompanyCode
                });

                // The sent-message audit entry takes the IP from the current request helper, not
                // from a stored connection.
                _auditService.CreateEventLog(EventHistoryTypeEnum.Message, EventHistorySubTypeEnum.SentChatMessage, Guid.Parse(auctionId),
                    fromCompanyCode, userCode, CommonHelper.GetIPAddress(), sendDetails);
            }
        }

        /// <summary>
        /// Removes the closing connection. If it was the company's last connection, every remaining
        /// connection in that auction is told the company left. A LeftChat entry is logged either
        /// way.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            var id = Context.ConnectionId;
            var user = Context.User.Identity.Name;

            // Claims come from Context.User here, and the same claims as in Connect must be
            // present.
            var identity = (ClaimsIdentity)Context.User.Identity;
            string companyCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInCompanyCodeAttribute).Value;
            string userCode = identity.Claims.FirstOrDefault(c => c.Type == ClaimLoggedInUserCodeAttribute).Value;

            lock (_lock)
            {
                if (RedisHelper.IsOnline(redisUri))
                {
                    _mapUserChannel = _hubService.GetUserMappingForChat();
                    _connectedUsers = _hubService.GetUserConnectionsForChat();
                }

                // An unknown connection id raises a HubException, and the base handler is then not
                // reached.
                if (!_mapUserChannel.ContainsKey(id))
                {
                    throw new HubException("User does not connected previously on this hub",
                            new { User = user, AuctionId = string.Empty });
                }

                // The auction's connections entry is expected to exist for any mapped connection;
                // the indexer throws KeyNotFoundException otherwise.
                string auctionId = _mapUserChannel[id];

                // A missing key yields a default KeyValuePair whose Key is null, so a non-null Key
                // marks the entry that owns this connection.
                var cu = _connectedUsers[auctionId].FirstOrDefault(u => u.Connections.FirstOrDefault(c => c.Key == id).Key != null);

                if (cu == null)
                {
                    throw new HubException("User does not connected previously on this hub",
                            new { User = user, AuctionId = string.Empty });
                }

                // The IP is read before removal so the audit entry can still use it.
                string ipAddress = cu.Connections.FirstOrDefault(c => c.Key == id).Value;

                cu.Connections.Remove(id);

                string cID = string.Empty;
                // The removed value is not needed; only the mapping's removal matters.
                _mapUserChannel.TryRemove(id, out cID);

                // A company goes offline only when its last connection closes. With two tabs open,
                // closing one broadcasts nothing.
                if (!(cu.Connections.Count > 0))
                {
                    cu.IsConnected = false;
                    _connectedUsers[auctionId].ForEach(userItem =>
                    {
                        var keys = userItem.Connections.Select(c => c.Key);

                        foreach (var item in keys)
                        {
                            dynamic ue = new ExpandoObject();
                            ue.companyCode = cu.CompanyCode;
                            Clients.Client(item).onUserDisconnected(ue);
                        }
                    });
                }

                if (RedisHelper.IsOnline(redisUri))
                {
                    _hubService.SaveUserConnectionsForChat(_connectedUsers);
                    _hubService.SaveUserMappingForChat(_mapUserChannel);
                }

                // LeftChat is logged for every closed connection, not only the last one of a
                // company.
                _auditService.CreateEventLog(EventHistoryTypeEnum.Message, EventHistorySubTypeEnum.LeftChat, Guid.Parse(auctionId),
                    companyCode, userCode, ipAddress, string.Empty);
            }

            // The base handler runs after the maps are updated.
            return base.OnDisconnected(stopCalled);
        }

        /// <summary>
        /// Reconnection leaves the maps unchanged and defers to the base handler.
        /// </summary>
        public override Task OnReconnected()
        {
            return base.OnReconnected();
        }

        #endregion

        #region Helper
        /// <summary>
        /// Builds an audit detail string like SendMessageTo's, but with display names. Owners, and
        /// all bidders when the auction shows bidder names, appear by company name. Otherwise a
        /// bidder appears as the localized "Settings_Company" text plus alias: resource text R and
        /// alias A give "R  A|||", with two spaces.
        /// </summary>
        private string FillMessageReceipients(string auctionId, List<string> userList, bool IsOwner, string fromCompanyCode)
        {
            var auction = _auctionService.GetAuction(auctionId);

            string sendDetails = "MessageSent|||";

            foreach (var item in userList)
            {
                if (item != fromCompanyCode)
                {
                    // Each non-sender code is looked up as a bidder of the auction, and the result
                    // is read without a null check.
                    var u = _auctionService.GetBidder(auctionId, item);

                    if (u.IsOwner)
                        sendDetails += u.CompanyName + "|||";
                    else
                    {
                        if (auction.ShowBidderNameForOtherBidders)
                        {
                            sendDetails += u.CompanyName + "|||";
                        }
                        else
                        {
                            string cmCode = _localizationService.GetResource("Settings_Company", u.LanguageCode) + " ";
                            sendDetails += cmCode + " " + u.Alias + "|||";
                        }
                    }
                }
            }
            // The result ends with a trailing separator and no message text.
            return sendDetails;
        }
        #endregion
    }
}
