/*
 * Loads and saves hub connection state in Redis, keeping chat and auction data under separate
 * keys. Each getter reads one key of the form hub:section:kind through a typed Redis client and
 * returns an empty dictionary when nothing is stored, so callers never get null. Each setter
 * writes a whole dictionary back under the matching key, replacing the previous value. To update
 * state, a caller gets a dictionary, changes it, then passes it to the matching setter. Nothing is
 * cached here, so every call reaches Redis.
 */
using System.Collections.Generic;
using ServiceStack.Net30.Collections.Concurrent;
using ServiceStack.Redis;

namespace alveLix.Services.Hub
{
    using Models;

    public class HubService : IHubService
    {
        /// <summary>
        /// Injected client; each method wraps it in a typed client and disposes only that wrapper,
        /// never this client.
        /// </summary>
        private readonly IRedisClient _redisClient;

        /// <summary>
        /// First key segment; with _chat and "userconnections" it gives the key
        /// "hub:chat:userconnections".
        /// </summary>
        private readonly string _hub = "hub";

        private readonly string _chat = "chat";

        /// <summary>
        /// Second key segment for auction data, so "hub:auction:usermapping" stays apart from
        /// "hub:chat:usermapping".
        /// </summary>
        private readonly string _auction = "auction";

        public HubService(IRedisClient redisClient)
        {
            _redisClient = redisClient;
        }

        public ConcurrentDictionary<string, List<UserHubModel>> GetUserConnectionsForChat()
        {
            // Fallback result, returned unchanged when the key holds no value.
            ConcurrentDictionary<string, List<UserHubModel>> connectedUsers = new ConcurrentDictionary<string, List<UserHubModel>>();

            // The typed client reads the stored value back as this dictionary type, so the read
            // and the save must use the same type.
            using (var clientValue = _redisClient.As<ConcurrentDictionary<string, List<UserHubModel>>>())
            {
                var connectedUsersContent = clientValue.GetValue(string.Format("{0}:{1}:userconnections", _hub, _chat));
                // A missing key reads as null, so the empty fallback is kept in that case.
                if (connectedUsersContent != null)
                {
                    connectedUsers = connectedUsersContent;
                }
            }

            return connectedUsers;
        }

        /// <summary>
        /// Replaces the entire stored dictionary, so any key left out of the argument is dropped
        /// from Redis.
        /// </summary>
        public void SaveUserConnectionsForChat(ConcurrentDictionary<string, List<UserHubModel>> connectedUsers)
        {
            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, List<UserHubModel>>>())
            {
                clientValue.SetEntry(string.Format("{0}:{1}:userconnections", this._hub, this._chat), connectedUsers);
            }
        }

        public ConcurrentDictionary<string, string> GetUserMappingForChat()
        {
            ConcurrentDictionary<string, string> resultDictionary = new ConcurrentDictionary<string, string>();

            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, string>>())
            {
                // Reads the "hub:chat:usermapping" key, which holds one string value per string
                // key.
                var mapping = clientValue.GetValue(string.Format("{0}:{1}:usermapping", this._hub, this._chat));
                if (mapping != null)
                {
                    resultDictionary = mapping;
                }
            }

            return resultDictionary;
        }

        public void SaveUserMappingForChat(ConcurrentDictionary<string, string> mapping)
        {
            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, string>>())
            {
                clientValue.SetEntry(string.Format("{0}:{1}:usermapping", this._hub, this._chat), mapping);
            }
        }

        public ConcurrentDictionary<string, List<string>> GetGroupMappingForChat()
        {
            ConcurrentDictionary<string, List<string>> resultDictionary = new ConcurrentDictionary<string, List<string>>();

            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, List<string>>>())
            {
                // Each group key maps to a list of strings, stored as one value rather than as
                // Redis sets.
                var mapping = clientValue.GetValue(string.Format("{0}:{1}:groupmapping", this._hub, this._chat));
                if (mapping != null)
                {
                    resultDictionary = mapping;
                }
            }

            return resultDictionary;
        }

        public void SaveGroupMappingForChat(ConcurrentDictionary<string, List<string>> groups)
        {
            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, List<string>>>())
            {
                clientValue.SetEntry(string.Format("{0}:{1}:groupmapping", this._hub, this._chat), groups);
            }
        }

        /// <summary>
        /// Auction connections store plain string lists, unlike chat connections, which store
        /// UserHubModel lists, although both use the "userconnections" key kind.
        /// </summary>
        public ConcurrentDictionary<string, List<string>> GetUserConnectionsForAuction()
        {
            ConcurrentDictionary<string, List<string>> connectedUsers = new ConcurrentDictionary<string, List<string>>();

            using (var clientValue = _redisClient.As<ConcurrentDictionary<string, List<string>>>())
            {
                var connectedUsersContent = clientValue.GetValue(string.Format("{0}:{1}:userconnections", _hub, _auction));
                if (connectedUsersContent != null)
                {
                    connectedUsers = connectedUsersContent;
                }
            }

            return connectedUsers;
        }

        /// <summary>
        /// Saving a dictionary read from GetUserConnectionsForAuction keeps the same stored type,
        /// so it reads back on the next get.
        /// </summary>
        public void SaveUserConnectionsForAuction(ConcurrentDictionary<string, List<string>> connectedUsers)
        {
            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, List<string>>>())
            {
                clientValue.SetEntry(string.Format("{0}:{1}:userconnections", this._hub, this._auction), connectedUsers);
            }
        }

        public ConcurrentDictionary<string, string> GetUserMappingForAuction()
        {
            ConcurrentDictionary<string, string> resultDictionary = new ConcurrentDictionary<string, string>();

            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, string>>())
            {
                // Same key kind as the chat mapping, but under the auction segment.
                var mapping = clientValue.GetValue(string.Format("{0}:{1}:usermapping", this._hub, this._auction));
                if (mapping != null)
                {
                    resultDictionary = mapping;
                }
            }

            return resultDictionary;
        }

        public void SaveUserMappingForAuction(ConcurrentDictionary<string, string> mapping)
        {
            using (var clientValue = this._redisClient.As<ConcurrentDictionary<string, string>>())
            {
                // Overwrites the auction user mapping as a whole, just as the chat setter does for
                // its key.
                clientValue.SetEntry(string.Format("{0}:{1}:usermapping", this._hub, this._auction), mapping);
            }
        }

    }
}
