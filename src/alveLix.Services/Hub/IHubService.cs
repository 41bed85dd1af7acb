/*
 * Declares paired get and save operations for the concurrent dictionaries that hold chat and
 * auction connection state. Chat has three of them: connections per key as lists of UserHubModel,
 * a string-to-string mapping, and groups as string lists. Auction has two: connections as string
 * lists and a string-to-string mapping.
 */
using alveLix.Services.Models;
using ServiceStack.Net30.Collections.Concurrent;
using System.Collections.Generic;

namespace alveLix.Services.Hub
{
    public interface IHubService
    {
        /// <summary>
        /// Each Get has a Save taking the same dictionary type, so a caller can read a dictionary,
        /// change it and pass it back.
        /// </summary>
        ConcurrentDictionary<string, List<UserHubModel>> GetUserConnectionsForChat();

        void SaveUserConnectionsForChat(ConcurrentDictionary<string, List<UserHubModel>> connectedUsers);

        ConcurrentDictionary<string, string> GetUserMappingForChat();

        void SaveUserMappingForChat(ConcurrentDictionary<string, string> mapping);

        ConcurrentDictionary<string, List<string>> GetGroupMappingForChat();

        void SaveGroupMappingForChat(ConcurrentDictionary<string, List<string>> groups);

        ConcurrentDictionary<string, List<string>> GetUserConnectionsForAuction();

        void SaveUserConnectionsForAuction(ConcurrentDictionary<string, List<string>> connectedUsers);

        ConcurrentDictionary<string, string> GetUserMappingForAuction();

        void SaveUserMappingForAuction(ConcurrentDictionary<string, string> mapping);
    }
}
