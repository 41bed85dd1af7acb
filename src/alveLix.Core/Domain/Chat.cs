using System;
using System.Collections.Generic;

namespace alveLix.Core.Domain.Chat
{
    /// <summary>
    /// Chat message sent in an auction
    /// </summary>
    public class ChatHistory : BaseEntity
    {
        /// <summary>Creates a message with an empty recipient list</summary>
        public ChatHistory()
        {
            // Recipient list starts empty.
            ChatHistoryRecipients = new List<ChatHistoryRecipient>();
        }

        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        /// <summary>
        /// The sender is kept by id, code and name; each recipient repeats the same three fields.
        /// </summary>
        public Guid CompanyId { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string Key { get; set; }
        public DateTime SendDate { get; set; }
        public string Content { get; set; }

        public virtual ICollection<ChatHistoryRecipient> ChatHistoryRecipients { get; set; }
    }

    /// <summary>
    /// Recipient of a chat message
    /// </summary>
    public class ChatHistoryRecipient : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid ChatHistoryId { get; set; }
        public Guid CompanyId { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
    }
}
