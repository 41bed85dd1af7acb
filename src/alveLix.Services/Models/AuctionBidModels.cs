/*
 * Plain data models carry a bid from a supplier and the notification returned about it. A BidModel
 * holds per-item BidItemModels, and a BidNotificationModel nests lot, item and ranking models so
 * results can be read at auction, lot or item level. Each decimal has a companion read-only *Str
 * property that formats it with the invariant culture, so the text does not change with the
 * server's regional settings. Collections are never created by these classes, so they stay null
 * until a caller assigns them.
 */
namespace alveLix.Services.Models
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// One submitted bid for an auction, tagged with lot, item, currency and date, with per-item
    /// values in Items; there is no constructor, so Items is null until assigned.
    /// </summary>
    public class BidModel
    {
        public string AuctionId { get; set; }
        public string LanguageCode { get; set; }
        public string LotInternalId { get; set; }
        public string LotName { get; set; }
        public string ItemId { get; set; }
        public string Currency { get; set; }
        public DateTime Date { get; set; }
        public decimal TotalValue { get; set; }
        public List<BidItemModel> Items { get; set; }
        public decimal TotalAuctionValue { get; set; }

        /// <summary>
        /// Computed on every read and never stored: 1234.5m gives "1234.5" with a dot and no
        /// grouping separators in every culture, and the decimal's scale is kept, so 10.50m gives
        /// "10.50".
        /// </summary>
        public string TotalValueStr
        {
            get { return TotalValue.ToString(CultureInfo.InvariantCulture); }
        }

        public string TotalAuctionValueStr
        {
            get { return TotalAuctionValue.ToString(CultureInfo.InvariantCulture); }
        }
    }

    public class BidItemModel
    {
        /// <summary>
        /// Items default to price-list items that are not yet changed; a caller must clear
        /// IsPriceListItem explicitly for any other item.
        /// </summary>
        public BidItemModel()
        {
            IsPriceListItem = true;
            IsChanged = false;
        }

        public string ItemId { get; set; }
        public bool IsPriceListItem { get; set; }
        public bool IsChanged { get; set; }
        public decimal BidValue { get; set; }
        /// <summary>
        /// Each item carries its own lot id and name, so items of one bid can be told apart by lot
        /// without looking at the parent BidModel.
        /// </summary>
        public string LotInternalId { get; set; }
        public string LotName { get; set; }

        public string BidValueStr
        {
            get { return BidValue.ToString(CultureInfo.InvariantCulture); }
        }
    }

    public class BidNotificationModel
    {
        /// <summary>
        /// A new notification starts as valid with an empty ErrorMessage and all totals and counts
        /// at zero, so a failure is recorded by setting IsValid to false and filling the error
        /// fields; Lots, Items and GlobalRanking are left null.
        /// </summary>
        public BidNotificationModel()
        {
            IsValid = true;
            ErrorMessage = string.Empty;
            TotalScore = 0;
            TotalValue = 0;
            TotalSumUnitPrice = 0;
            AuctionTotalBids = 0;
            SupplierTotalBids = 0;
        }

        public string InternalId { get; set; }
        public string AuctionId { get; set; }
        public string Company { get; set; }
        public DateTime Date { get; set; }
        public decimal TotalScore { get; set; }
        public decimal TotalValue { get; set; }
        public decimal TotalSumUnitPrice { get; set; }
        public int AuctionTotalBids { get; set; }
        public int SupplierTotalBids { get; set; }

        public string TotalValueStr
        {
            get { return TotalValue.ToString(CultureInfo.InvariantCulture); }
        }

        public string TotalSumUnitPriceStr
        {
            get { return TotalSumUnitPrice.ToString(CultureInfo.InvariantCulture); }
        }

        public int CurrentRankingPosition { get; set; }
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Results are nested: Lots hold their own Items and LotRanking, Items hold ItemRanking,
        /// and GlobalRanking covers the whole auction.
        /// </summary>
        public List<BidNotificationLotModel> Lots { get; set; }
        public List<BidNotificationItemModel> Items { get; set; }
        public List<BidNotificationRankingModel> GlobalRanking { get; set; }
        public string ErrorMessageLocale { get; set; }
        public string MinBid { get; set; }
        public string ErrorType { get; set; }

        /// <summary>
        /// Score of the price list items of the bid
        /// </summary>
        public decimal PriceListScore { get; set; }
    }

    public class BidNotificationLotModel
    {
        public string InternalId { get; set; }
        public decimal TotalScore { get; set; }
        public decimal TotalValue { get; set; }
        public decimal TotalSumUnitPrice { get; set; }
        public int LotTotalBids { get; set; }
        public int SupplierTotalBids { get; set; }

        public string TotalValueStr
        {
            get { return TotalValue.ToString(CultureInfo.InvariantCulture); }
        }

        public string TotalSumUnitPriceStr
        {
            get { return TotalSumUnitPrice.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Items and LotRanking have no initializer, so both are null on a new lot.
        /// </summary>
        public List<BidNotificationItemModel> Items { get; set; }
        public List<BidNotificationRankingModel> LotRanking { get; set; }
    }

    public class BidNotificationItemModel
    {
        public string ItemId { get; set; }
        public bool IsPriceListItem { get; set; }
        public decimal Value { get; set; }
        public decimal Quantity { get; set; }
        public decimal ItemInitialPrice { get; set; }
        public int CurrentRankingPosition { get; set; }
        public int SupplierTotalBids { get; set; }

        /// <summary>
        /// Score of the item bid
        /// </summary>
        public decimal Score { get; set; }

        public string ValueStr
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
        }

        public string QuantityStr
        {
            get { return Quantity.ToString(CultureInfo.InvariantCulture); }
        }

        public string ItemInitialPriceStr
        {
            get { return ItemInitialPrice.ToString(CultureInfo.InvariantCulture); }
        }

        public string LotInternalId { get; set; }
        /// <summary>
        /// Per-item ranking entries; null until a caller assigns a list.
        /// </summary>
        public List<BidNotificationRankingModel> ItemRanking { get; set; }
    }

    public class BidNotificationRankingModel
    {
        public BidNotificationRankingModel()
        {
            IsMyOwnCompany = false;
        }

        /// <summary>
        /// False by default, so only an entry explicitly marked is treated as the receiving
        /// company's own.
        /// </summary>
        public bool IsMyOwnCompany { get; set; }
        public string CompanyCode { get; set; }
        public int Position { get; set; }
        public decimal Value { get; set; }
        public int Score { get; set; }
        public decimal SumUnitPrice { get; set; }
        public int SupplierTotalBids { get; set; }

        public string ValueStr
        {
            get { return Value.ToString(CultureInfo.InvariantCulture); }
        }

        public string SumUnitPriceStr
        {
            get { return SumUnitPrice.ToString(CultureInfo.InvariantCulture); }
        }
    }
}
