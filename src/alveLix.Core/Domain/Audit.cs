/*
 * Defines two audit entities. Log stores an application entry with its level, short and full
 * message, IP and customer. EventHistory records one auction event per row, typed by string codes
 * from the audit enums.
 */
using System;

namespace alveLix.Core.Domain.Audit
{
    /// <summary>
    /// Application log entry
    /// </summary>
    public class Log : BaseEntity
    {
        public Guid Id { get; set; }
        public string LogLevel { get; set; }
        public string Message { get; set; }
        public string FullMessage { get; set; }
        public string IpAddress { get; set; }
        public Guid CustomerId { get; set; }
    }

    /// <summary>
    /// Auction event (audit trail)
    /// </summary>
    public class EventHistory : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string UserCode { get; set; }
        /// <summary>
        /// No lookup table is seeded for these codes, so only the writer keeps them in line with
        /// the enum names.
        /// </summary>
        public string EventHistoryTypeCode { get; set; }
        public string EventHistorySubTypeCode { get; set; }
        public DateTime RegisterDate { get; set; }
        public string Description { get; set; }
        public string IpAddress { get; set; }
    }
}
