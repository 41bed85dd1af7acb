/*
 * Declares chat operations: saving and fetching messages, paging an auction's messages per user or
 * per conversation key, searching them and exporting a conversation to a file.
 */
using System.Collections.Generic;
using alveLix.Core.Domain.Chat;
using alveLix.Services.Models;

namespace alveLix.Services.Chat
{
    public interface IChatService
    {
        void SaveMessage(ChatModel model);

        ChatHistory GetMessage(string id);

        /// <summary>
        /// The paged members take a pageIndex and pageSize.
        /// </summary>
        List<ChatHistory> GetCompanyMessages(string auctionId, string userCode, int pageIndex, int pageSize);

        List<ChatHistory> GetCompanyMessagesGroupByKey(string key);

        List<ChatHistory> GetCompanyMessagesGroupByKey(string key, string userCode, int pageIndex, int pageSize);

        List<ChatModel> SearchCompanyMessages(string search, string auctionId, string userCode);

        List<ChatModel> GetCompanyLastMessagesAndKeys(string auctionId, string userCode, int pageIndex, int pageSize);

        List<string> GetCompanyMessagesKeys(string auctionId, string userCode, int pageIndex, int pageSize);

        List<ChatModel> GetAllMessages(string auctionId, string companyCode, int pageIndex, int pageSize);

        /// <summary>
        /// Writes the conversation for a key to filePath, using company, auction and language.
        /// </summary>
        void CreateExportConversationFile(string key, string filePath, string companyCode, string auctionId, string languageCode);
    }
}
