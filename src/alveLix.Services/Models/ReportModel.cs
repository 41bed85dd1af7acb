/*
 * Gathers the header data of an auction report: title, type, version, owner, dates, prices,
 * currency, extra-time settings, best bid, savings and counts, plus free-text AdditionalInfo.
 * Dates and money are stored as ready-made strings, while the three counts are ints. The bidder,
 * item and bid lists sit behind private properties, so outside code cannot read or set them
 * through this class's public members.
 */
using System.Collections.Generic;

namespace alveLix.Services.Models
{
    public class ReportModel
    {
        #region Fields
        private string title;
        private string auctionType;
        private string auctionVersion;
        private string companyOwner;
        /// <summary>
        /// StartDate, EndDate and DateOffSet are plain strings; no parsing or ordering check
        /// requires EndDate to fall after StartDate.
        /// </summary>
        private string startDate;
        private string endDate;
        private string inicialPrice;
        private string currency;
        private string dateOffSet;
        /// <summary>
        /// ExtraTime is text, while ExtraTimeNumberApply is an int defaulting to 0; neither is
        /// derived from the other.
        /// </summary>
        private string extraTime;
        private int extraTimeNumberApply;
        private string globalBestBid;
        /// <summary>
        /// Saving and SavingPercentage are text and are not computed from InicialPrice and
        /// GlobalBestBid, so the code that fills them decides their format.
        /// </summary>
        private string saving;
        private string savingPercentage;
        /// <summary>
        /// TotalItems, BiddersCount and BidsCount are stored counts, not lengths of the items,
        /// bidders or bids lists. They stay 0 unless set and can disagree with those lists.
        /// </summary>
        private int totalItems;
        private int biddersCount;
        private int bidsCount;

        /// <summary>
        /// The lists start null, and nothing here creates them.
        /// </summary>
        private List<ReportBidderModel> bidders;
        private List<ReportItemModel> items;
        private List<ReportBidModel> bids;
        #endregion

        #region Properties
        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string AuctionType
        {
            get { return auctionType; }
            set { auctionType = value; }
        }

        public string AuctionVersion
        {
            get { return auctionVersion; }
            set { auctionVersion = value; }
        }

        public string CompanyOwner
        {
            get { return companyOwner; }
            set { companyOwner = value; }
        }

        public string StartDate
        {
            get { return startDate; }
            set { startDate = value; }
        }

        public string EndDate
        {
            get { return endDate; }
            set { endDate = value; }
        }

        public string InicialPrice
        {
            get { return inicialPrice; }
            set { inicialPrice = value; }
        }

        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        public string DateOffSet
        {
            get { return dateOffSet; }
            set { dateOffSet = value; }
        }

        public string ExtraTime
        {
            get { return extraTime; }
            set { extraTime = value; }
        }

        public int ExtraTimeNumberApply
        {
            get { return extraTimeNumberApply; }
            set { extraTimeNumberApply = value; }
        }

        public string GlobalBestBid
        {
            get { return globalBestBid; }
            set { globalBestBid = value; }
        }

        public string Saving
        {
            get { return saving; }
            set { saving = value; }
        }

        public string SavingPercentage
        {
            get { return savingPercentage; }
            set { savingPercentage = value; }
        }

        public int TotalItems
        {
            get { return totalItems; }
            set { totalItems = value; }
        }

        public int BiddersCount
        {
            get { return biddersCount; }
            set { biddersCount = value; }
        }

        public int BidsCount
        {
            get { return bidsCount; }
            set { bidsCount = value; }
        }

        /// <summary>
        /// Additional information the administrator adds to the report
        /// </summary>
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Private, so only code inside ReportModel can use it; it gets and sets the field with no
        /// copy.
        /// </summary>
        private List<ReportBidderModel> Bidders
        {
            get { return bidders; }
            set { bidders = value; }
        }

        private List<ReportItemModel> Items
        {
            get { return items; }
            set { items = value; }
        }

        private List<ReportBidModel> Bids
        {
            get { return bids; }
            set { bids = value; }
        }
        #endregion
    }
}
