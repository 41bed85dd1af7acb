using System;
using System.Collections.Generic;

namespace alveLix.Core.Domain.Biddings
{
    /// <summary>
    /// Lot, group or chapter of an auction scope
    /// </summary>
    public class BiddingList : BaseEntity
    {
        /// <summary>Creates a list with empty item lists</summary>
        public BiddingList()
        {
            // Item lists start empty so the import can add to them directly.
            BiddingPriceListItems = new List<BiddingPriceListItem>();
            BiddingQuantitativeItems = new List<BiddingQuantitativeItem>();
        }

        /// <summary>
        /// The caller's InternalId. The key is (AuctionId, Id), so it only has to be unique within
        /// one auction.
        /// </summary>
        public string Id { get; set; }
        public Guid AuctionId { get; set; }
        /// <summary>
        /// Guid.Empty as text marks an entry without parent, never null after import.
        /// </summary>
        public string Parent { get; set; }
        /// <summary>
        /// Lists are read back ordered by this value.
        /// </summary>
        public int DisplayOrder { get; set; }
        public bool ContainItems { get; set; }
        public string GroupReference { get; set; }
        public string GroupDescription { get; set; }
        public string LotInternalId { get; set; }
        public string LotName { get; set; }
        public string LotDescription { get; set; }
        public bool IsChapter { get; set; }

        public virtual ICollection<BiddingPriceListItem> BiddingPriceListItems { get; set; }
        public virtual ICollection<BiddingQuantitativeItem> BiddingQuantitativeItems { get; set; }
    }

    /// <summary>
    /// Price list item of a bidding list
    /// </summary>
    public class BiddingPriceListItem : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        /// <summary>
        /// Together with AuctionId this forms the foreign key to BiddingList.
        /// </summary>
        public string BiddingListId { get; set; }
        public string InternalId { get; set; }
        public string InternalReference { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        public decimal InitialUnitPrice { get; set; }
        /// <summary>
        /// Recomputed as Quantity * InitialUnitPrice only for test auctions without real values;
        /// otherwise taken as given.
        /// </summary>
        public decimal InitialPrice { get; set; }
        /// <summary>
        /// Null is read back into the model as 0.
        /// </summary>
        public decimal? MinBidDiference { get; set; }
        public bool HasDecimalPlace { get; set; }
        /// <summary>
        /// Zero-based position within its list, assigned on import in input order.
        /// </summary>
        public int? DisplayOrder { get; set; }
        public string LotInternalId { get; set; }
        public string ItemCode { get; set; }
        public int RevisionCode { get; set; }
        public int GroupCode { get; set; }

        /// <summary>Id as text (the item id bids carry)</summary>
        public string ItemId
        {
            // Guid.ToString() gives the hyphenated 36-character form, so text compared with this
            // must use the same format.
            get { return Id.ToString(); }
        }

        /// <summary>Same as Id</summary>
        public Guid BiddingPriceListItemId
        {
            get { return Id; }
        }

        /// <summary>Same as InternalId</summary>
        public string ItemInternalId
        {
            get { return InternalId; }
        }
    }

    /// <summary>
    /// Quantitative item (question) of a bidding list
    /// </summary>
    public class BiddingQuantitativeItem : BaseEntity
    {
        /// <summary>Creates an item with an empty bid list</summary>
        public BiddingQuantitativeItem()
        {
            // Bid list starts empty.
            BiddingBids = new List<BiddingBid>();
        }

        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string BiddingListId { get; set; }
        public string InternalId { get; set; }
        public string InternalReference { get; set; }
        public string QuestionContent { get; set; }
        /// <summary>
        /// Added unchanged to the auction's StartPrice on import.
        /// </summary>
        public decimal QuestionValue { get; set; }
        public bool HasDecimalPlace { get; set; }
        public int? DisplayOrder { get; set; }

        /// <summary>Id as text (the item id bids carry)</summary>
        public string ItemId
        {
            get { return Id.ToString(); }
        }

        public virtual ICollection<BiddingBid> BiddingBids { get; set; }
    }

    /// <summary>
    /// Bid placed by a bidder (global, lot or item)
    /// </summary>
    public class BiddingBid : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string BiddingListId { get; set; }
        public Guid? BiddingPriceListItemId { get; set; }
        public Guid? BiddingQuantitativeItemId { get; set; }
        public string LotInternalId { get; set; }
        public bool IsGlobal { get; set; }
        public bool IsLot { get; set; }
        public string CompanyCode { get; set; }
        public string UserCode { get; set; }
        public decimal Score { get; set; }
        public decimal Total { get; set; }
        public decimal SumUnitPrice { get; set; }
        public int BidId { get; set; }
        public DateTime Date { get; set; }
        public string CurrencyCode { get; set; }
        public bool IsChanged { get; set; }
        public string LotName { get; set; }

        /// <summary>Same as LotInternalId</summary>
        public string LotId
        {
            get { return LotInternalId; }
        }
    }

    /// <summary>
    /// Evaluation rule of an auction
    /// </summary>
    public class EvaluationRule : BaseEntity
    {
        /// <summary>Creates a rule with an empty item rule list</summary>
        public EvaluationRule()
        {
            // Item rule list starts empty.
            EvaluationItemRules = new List<EvaluationItemRule>();
        }

        public Guid Id { get; set; }
        public Guid AuctionId { get; set; }
        public string EvaluationTypeCode { get; set; }
        public string EvaluationItemTypeCode { get; set; }
        public string LotInternalId { get; set; }
        public bool IsTotalEvaluationFormula { get; set; }
        public string VariableKey { get; set; }
        public string Formula { get; set; }
        public decimal Weight { get; set; }
        public string ItemQuestion { get; set; }

        /// <summary>EvaluationItemTypeCode as enum (null when it names none)</summary>
        public EvaluationItemTypeEnum? EvaluationItemType
        {
            get
            {
                EvaluationItemTypeEnum type;
                // Enum.TryParse is case-sensitive and returns false for null or empty text.
                // Numeric text also parses, even to undefined values such as "7".
                return Enum.TryParse(EvaluationItemTypeCode, out type) ? type : (EvaluationItemTypeEnum?)null;
            }
        }

        public virtual ICollection<EvaluationItemRule> EvaluationItemRules { get; set; }
    }

    /// <summary>
    /// Key/value of an evaluation rule
    /// </summary>
    public class EvaluationItemRule : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid EvaluationRuleId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Kinds of item an evaluation rule applies to</summary>
    public enum EvaluationItemTypeEnum
    {
        /// <summary>
        /// Matched against EvaluationItemTypeCode by exact member name.
        /// </summary>
        Bid,
        BIDDING_QUANTITATIVE_ITEMS,
        TOTAL_IP
    }
}
