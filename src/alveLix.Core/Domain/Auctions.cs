/*
 * Holds the auction aggregate and its code lookups. Auction keeps its state, execution state,
 * type, version and evaluation type as strings matched by value against code-keyed lookup rows. No
 * navigation or foreign key ties these strings to the lookup tables. Its child collections are EF
 * Core navigations that the constructor starts empty. AuctionLookup gives the four lookup classes
 * a shared Code and Description, and the context keys each of them by Code.
 */
using System;
using System.Collections.Generic;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Chat;

namespace alveLix.Core.Domain.Auctions
{
    /// <summary>
    /// Auction
    /// </summary>
    public class Auction : BaseEntity
    {
        /// <summary>Creates an auction with empty child lists</summary>
        public Auction()
        {
            // Without these, a new Auction would have null collections until EF Core fills them on
            // load or include.
            Bidders = new List<BidderList>();
            BiddingsList = new List<BiddingList>();
            ChatHistories = new List<ChatHistory>();
            EvaluationRules = new List<EvaluationRule>();
            AuctionBidderLots = new List<AuctionBidderLot>();
        }

        /// <summary>
        /// This is the key by EF Core convention, since the property is named Id.
        /// </summary>
        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string AuctionEvaluationTypeCode { get; set; }
        /// <summary>
        /// Holds a name of AuctionStateEnum, such as Pending, matching an AuctionState row's Code
        /// by value only.
        /// </summary>
        public string AuctionStateCode { get; set; }
        /// <summary>
        /// Holds a name of AuctionExecutionStateEnum. Unlike the state, no lookup table is seeded
        /// for these codes.
        /// </summary>
        public string AuctionExecutionStateCode { get; set; }
        public string AuctionTypeCode { get; set; }
        public string AuctionVersionCode { get; set; }
        public string CurrencyCode { get; set; }
        public string ProcedureType { get; set; }
        public string RoundTypeCode { get; set; }
        public string TimeZoneCode { get; set; }
        public string Title { get; set; }
        public string RequestInformation { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime OriginalStartDate { get; set; }
        public DateTime OriginalEndDate { get; set; }
        public decimal StartPrice { get; set; }
        public bool AllowBidsBellowBestBid { get; set; }
        public bool ShowBestBidsForAllBids { get; set; }
        public bool ShowBestBidsForSelfBids { get; set; }
        public bool ShowBidderNameForOtherBidders { get; set; }
        public bool ShowBidderNameForOwner { get; set; }
        public bool ShowFinalRank { get; set; }
        public bool ShowRanking { get; set; }
        public bool CanSupplierSeeTotalParticipants { get; set; }
        /// <summary>
        /// These nullable settings let a stored row leave a value unset, which is distinct from
        /// false or 0.
        /// </summary>
        public bool? ExtraTimeAutomaticAllow { get; set; }
        public bool? ActivateExtraTimeWinner { get; set; }
        public bool? ExtraTimeManualAllow { get; set; }
        public bool? PauseAllow { get; set; }
        public int? ExtraTimeMaximumBids { get; set; }
        public int? StartingExtraTimeMaximumBids { get; set; }
        public int? ExtraTimePeriod { get; set; }
        public int? ExtraTimeLastMinutesStartPeriod { get; set; }
        public int? BidsInExtraTime { get; set; }
        public bool? TestAuction { get; set; }
        public bool? TestAuctionRealValues { get; set; }
        public int? TotalNum { get; set; }
        public int? DecimalNum { get; set; }
        public bool? BidderInitialBidShowBeforeStart { get; set; }
        public bool? HideBidderCurrentBid { get; set; }
        public bool? NoValueRank { get; set; }
        public bool? InitialValueDifferentPerBidder { get; set; }
        public string PauseOptions { get; set; }
        /// <summary>
        /// Stored as the enum's number, unlike the string codes above.
        /// </summary>
        public MinimumBidTypeEnum MinimumBidType { get; set; }

        /// <summary>
        /// EF Core links each of these collections through the child's AuctionId column by naming
        /// convention.
        /// </summary>
        public virtual ICollection<BidderList> Bidders { get; set; }
        public virtual ICollection<BiddingList> BiddingsList { get; set; }
        public virtual ICollection<ChatHistory> ChatHistories { get; set; }
        public virtual ICollection<EvaluationRule> EvaluationRules { get; set; }
        public virtual ICollection<AuctionBidderLot> AuctionBidderLots { get; set; }
    }

    /// <summary>
    /// Lot a bidder may bid on
    /// </summary>
    public class AuctionBidderLot
    {
        /// <summary>
        /// Not derived from BaseEntity, so it has no audit columns. It ties a bidder code to a lot
        /// internal id within one auction.
        /// </summary>
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string BidderCode { get; set; }
        public string LotInternalId { get; set; }
    }

    /// <summary>
    /// Lookup row shared by the auction code tables
    /// </summary>
    public abstract class AuctionLookup
    {
        /// <summary>
        /// The context keys each subclass by Code and seeds Code and Description with the same enum
        /// name, for example Code Pending, Description Pending.
        /// </summary>
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>Auction state</summary>
    public class AuctionState : AuctionLookup
    {
    }

    /// <summary>Auction type</summary>
    public class AuctionType : AuctionLookup
    {
    }

    /// <summary>Auction version</summary>
    public class AuctionVersion : AuctionLookup
    {
    }

    /// <summary>Auction evaluation type</summary>
    public class AuctionEvaluationType : AuctionLookup
    {
    }
}
