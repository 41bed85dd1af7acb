/*
 * These are code lists for the audit entities. Unlike four of the auction enums, the context seeds
 * no lookup rows from them, so nothing in the database checks that a stored code names a member.
 */
namespace alveLix.Core.Domain.Audit
{
    /// <summary>Log levels</summary>
    public enum LogLevelEnum
    {
        /// <summary>
        /// Error is the only level listed.
        /// </summary>
        Error
    }

    /// <summary>Event types (EventHistory.EventHistoryTypeCode)</summary>
    public enum EventHistoryTypeEnum
    {
        Admin,
        Auction,
        Bid,
        Bidder,
        BiddingEvents,
        Chat,
        Message,
        UserActions
    }

    /// <summary>Event sub types (EventHistory.EventHistorySubTypeCode)</summary>
    public enum EventHistorySubTypeEnum
    {
        /// <summary>
        /// Sub types are listed alphabetically and are not grouped by their type.
        /// </summary>
        ActivateAuction,
        AutomaticAuctionExtended,
        BackOfficeUserAction,
        BidAll,
        BidLot,
        BidRefused,
        BidderRegister,
        CancelAuction,
        CloseAuction,
        CreateAuction,
        CreateChatMessage,
        CreateUser,
        Deletion,
        End,
        ExtendAuction,
        JoinChat,
        LeftChat,
        NewBid,
        OpenAuction,
        OvertimeChanged,
        PauseAuction,
        SentChatMessage,
        Start,
        StartBidding,
        SubmitBidding,
        Suspension
    }
}
