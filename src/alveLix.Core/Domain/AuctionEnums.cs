/*
 * These enums supply codes by member name. The context turns the names of four of them into seeded
 * lookup rows, and Auction stores such names as strings. Renaming, adding or removing a member
 * therefore changes the seed data and the codes that stored rows must match.
 */
namespace alveLix.Core.Domain.Auctions
{
    /// <summary>Auction states (codes of AuctionState)</summary>
    public enum AuctionStateEnum
    {
        /// <summary>
        /// The timer passes Pending to StartAuctions as the state of the auctions to start.
        /// </summary>
        Pending,
        Opened,
        Paused,
        Closed,
        Canceled,
        Terminated,
        Started,
        Open,
        Pendente,
        InProgress,
        InAuction,
        Scheduled
    }

    /// <summary>Execution states of a running auction</summary>
    public enum AuctionExecutionStateEnum
    {
        Opened,
        /// <summary>
        /// The timer passes Paused to StartAuctions as the execution state of the auctions to
        /// resume.
        /// </summary>
        Paused,
        Extra,
        Start,
        Pause,
        Running,
        InExecution,
        InExtraTime,
        Leiloa
    }

    /// <summary>Auction types (codes of AuctionType)</summary>
    public enum AuctionTypeEnum
    {
        Ascending,
        Descending,
        AscendingMultiService,
        AscendingIterative,
        DescendingIterative,
        QualitativeRanking,
        Forward,
        Reverse,
        PriceList,
        Auction,
        ReverseAuction,
        ReverseAuctionWithAggregation,
        MultiCriteria,
        Inverse,
        OrderingAuction,
        Silent,
        Scending,
        Proposal,
        Proposal_Reverse,
        ITEM,
        PRICE_LIST_ITEM,
        BOTH_NO_DEADLINE,
        e_auction,
        sealed_e_auction
    }

    /// <summary>Auction versions (codes of AuctionVersion)</summary>
    public enum AuctionVersionEnum
    {
        Global,
        Lot,
        Item,
        Regulated,
        International,
        Single,
        Multiple,
        Comercial,
        Technical,
        Financial,
        Quantitative,
        Complete,
        Inverted,
        LotizedPriceList,
        Picking,
        ProposalValue,
        LotValue,
        ItemValue,
        UnitPrice,
        Basic,
        Lots,
        SERVICE_PROVISION,
        ENGINEERING_MANAGEMEN,
        SPES,
        VersaoGlobal,
        VersaoPorItem,
        VersaoPorLote
    }

    /// <summary>Auction evaluation types (codes of AuctionEvaluationType)</summary>
    public enum AuctionEvaluationTypeEnum
    {
        /// <summary>
        /// Seeded as the AuctionEvaluationType rows Price and MultiCriteria. MultiCriteria also
        /// exists in AuctionTypeEnum but goes into a different lookup table.
        /// </summary>
        Price,
        MultiCriteria
    }

    /// <summary>Rounding of bid values</summary>
    public enum AuctionRoundTypeEnum
    {
        Round,
        Truncate
    }

    /// <summary>Pause options of an auction</summary>
    public enum AuctionPauseOptionEnum
    {
        None,
        Individual,
        Global,
        Comment,
        TimeSet
    }

    /// <summary>How the minimum bid difference is given</summary>
    public enum MinimumBidTypeEnum
    {
        /// <summary>
        /// Auction stores this enum itself, which EF Core maps to its number by default: Percentage
        /// 0, Value 1, Monetary 2. Inserting a member before an existing one would change the
        /// meaning of rows already stored.
        /// </summary>
        Percentage,
        Value,
        Monetary
    }
}
