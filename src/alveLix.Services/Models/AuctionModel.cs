/*
 * Carries one auction's settings and contents: codes for version, type, evaluation, state and
 * currency, schedule dates, visibility and bidding rules, extra-time and pause options, and
 * collections of bidders, bidding lists, evaluation rules and lot assignments.
 */
namespace alveLix.Services.Models
{
    using System;
    using System.Collections.Generic;
    public class AuctionModel
    {
        /// <summary>
        /// Gives four of the nullable options a definite value, with
        /// BidderInitialBidShowBeforeStart true and the other three false, and sets PauseOptions to
        /// an empty string; every other nullable flag, such as PauseAllow or TestAuction, starts as
        /// null.
        /// </summary>
        public AuctionModel()
        {
            this.BidderInitialBidShowBeforeStart = true;
            this.InitialValueDifferentPerBidder = false;
            this.HideBidderCurrentBid = false;
            this.NoValueRank = false;
            this.PauseOptions = "";
        }

        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string AuctionVersionCode { get; set; }
        public string AuctionEvaluationTypeCode { get; set; }
        public string AuctionEvaluationTypeDescription { get; set; }
        public string AuctionTypeCode { get; set; }
        public string AuctionTypeDescription { get; set; }
        public string MinimumBidType { get; set; }
        public string AuctionStateCode { get; set; }
        public string AuctionExecutionStateCode { get; set; }
        public string CurrencyCode { get; set; }
        public string Title { get; set; }
        public string RequestInformation { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Two date pairs are kept, OriginalStartDate/OriginalEndDate and StartDate/EndDate; they
        /// are plain independent properties, and nothing in this model copies one pair into the
        /// other.
        /// </summary>
        public DateTime OriginalStartDate { get; set; }
        public DateTime OriginalEndDate { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// StartPrice is held as a string rather than a number, so parsing and number format are
        /// left to whoever reads it.
        /// </summary>
        public string StartPrice { get; set; }
        public string ProcedureType { get; set; }

        public bool ShowBidderNameForOwner { get; set; }
        public bool ShowRanking { get; set; }
        public bool ShowBidderNameForOtherBidders { get; set; }
        public bool ShowBestBids { get; set; }
        public bool ShowBestBidsForAllBids { get; set; }
        public bool ShowBestBidsForSelfBids { get; set; }
        public bool AllowBidsBellowBestBid { get; set; }
        public bool ShowFinalRank { get; set; }
        public bool CanSupplierSeeTotalParticipants { get; set; }
        public string TimeZoneCode { get; set; }
        /// <summary>
        /// From here on, null in these nullable flags and counts means unset, a separate value from
        /// false or zero.
        /// </summary>
        public Nullable<bool> ExtraTimeAutomaticAllow { get; set; }
        public Nullable<bool> ActivateExtraTimeWinner { get; set; }
        public Nullable<int> ExtraTimePeriod { get; set; }
        public Nullable<int> ExtraTimeMaximumBids { get; set; }
        public Nullable<int> StartingExtraTimeMaximumBids { get; set; }
        public Nullable<bool> ExtraTimeManualAllow { get; set; }
        public Nullable<int> ExtraTimeLastMinutesStartPeriod { get; set; }
        public Nullable<bool> PauseAllow { get; set; }
        public Nullable<bool> TestAuction { get; set; }
        public Nullable<bool> TestAuctionRealValues { get; set; }
        public Nullable<int> TotalNum { get; set; }
        public Nullable<int> DecimalNum { get; set; }
        public string RoundTypeCode { get; set; }
        public Nullable<bool> BidderInitialBidShowBeforeStart { get; set; }
        public Nullable<bool> HideBidderCurrentBid { get; set; }
        public Nullable<bool> NoValueRank { get; set; }
        public Nullable<bool> InitialValueDifferentPerBidder { get; set; }
        public string PauseOptions { get; set; }
        
        /// <summary>
        /// The constructor creates none of these collections, so each stays null until assigned.
        /// </summary>
        public ICollection<BidderModel> Bidders { get; set; }
        public ICollection<BiddingListModel> BiddingList { get; set; }
        public ICollection<EvaluationRuleModel> EvaluationRules { get; set; }
        public ICollection<AuctionSupplierLotModel> AuctionSuppliersLots { get; set; }
        public ICollection<AuctionBidderLotModel> AuctionBidderLots { get; set; }

    }
}
