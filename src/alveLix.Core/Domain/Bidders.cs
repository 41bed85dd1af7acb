/*
 * Holds one bidder row per company in an auction, linked to its Auction through AuctionId by EF
 * Core convention. It carries the company's identity and contact, display settings such as alias
 * and colour, and proposal details.
 */
using System;

namespace alveLix.Core.Domain.Bidders
{
    /// <summary>
    /// Bidder (company) taking part in an auction
    /// </summary>
    public class BidderList : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string Alias { get; set; }
        public string InternalId { get; set; }
        public string CompanyCode { get; set; }
        public string CompanyName { get; set; }
        public string CompanyContact { get; set; }
        public string CompanyEmail { get; set; }
        public string CompanyNIF { get; set; }
        public bool IsOwner { get; set; }
        public string LanguageCode { get; set; }
        public string LinkNext { get; set; }
        /// <summary>
        /// Matches a TimesZone Code, such as Europe/Lisbon, the only zone seeded.
        /// </summary>
        public string TimesZoneCode { get; set; }
        public string ColorCode { get; set; }
        public string ProposalRef { get; set; }
        /// <summary>
        /// ProposalValue is text, not a number, so any arithmetic on it needs a parse first.
        /// </summary>
        public string ProposalValue { get; set; }
        public bool FenlalioTrust { get; set; }
        public int InitialScore { get; set; }
    }
}
