/*
 * Holds one row per user in an auction, with the codes and names used to show that user. No
 * collection on Auction points here, so only the AuctionId value links the two.
 */
using System;

namespace alveLix.Core.Domain.Users
{
    /// <summary>
    /// User connected to an auction
    /// </summary>
    public class User : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string UserCode { get; set; }
        public string CompanyCode { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string CompanyName { get; set; }
    }
}
