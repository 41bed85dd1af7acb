/*
 * Defines three report shapes for bidders. ReportBidderModel carries per-bidder text, a bid count
 * and a list of ReportBidderBidModel rows, each with start and end bids, saving, count and
 * ranking. ReportBidderModel1 puts the bidder fields and one set of those bid figures side by side
 * in a single flat object, with no list and no lot name. None of the classes computes or checks
 * anything; counts, rankings and savings are whatever the filling code stores.
 */
using System.Collections.Generic;

namespace alveLix.Services.Models
{
    public class ReportBidderModel
    {
        #region Fields
        private string company;
        private string companyUser;
        private string bidOnItemDescription;
        private string currency;
        private string lotName;
        private int totalBids;
        /// <summary>
        /// Null until assigned, since nothing creates the list; callers adding rows must first set
        /// BidderBids.
        /// </summary>
        private List<ReportBidderBidModel> bidderBids;
        #endregion

        #region Properties
        public string Company
        {
            get { return company; }
            set { company = value; }
        }

        public string CompanyUser
        {
            get { return companyUser; }
            set { companyUser = value; }
        }

        public string BidOnItemDescription
        {
            get { return bidOnItemDescription; }
            set { bidOnItemDescription = value; }
        }

        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        public string LotName
        {
            get { return lotName; }
            set { lotName = value; }
        }

        /// <summary>
        /// A separately stored number, not computed from BidderBids.Count, so it can differ from
        /// the rows if set independently.
        /// </summary>
        public int TotalBids
        {
            get { return totalBids; }
            set { totalBids = value; }
        }

        public List<ReportBidderBidModel> BidderBids
        {
            get { return bidderBids; }
            set { bidderBids = value; }
        }
        #endregion
    }

    /// <summary>
    /// One row under a ReportBidderModel. It repeats Company and LotName itself, so a row carries
    /// those values even when read apart from its parent.
    /// </summary>
    public class ReportBidderBidModel
    {
        #region Fields
        private string company;
        private string lotName;
        private string itemReference;
        private string startBid;
        private string endBid;
        private string saving;
        private int totalBids;
        private int ranking;
        #endregion

        #region Properties
        public string Company
        {
            get { return company; }
            set { company = value; }
        }

        public string LotName
        {
            get { return lotName; }
            set { lotName = value; }
        }

        public string ItemReference
        {
            get { return itemReference; }
            set { itemReference = value; }
        }

        /// <summary>
        /// StartBid, EndBid and Saving are preformatted text; nothing here ties Saving to the
        /// difference between the other two.
        /// </summary>
        public string StartBid
        {
            get { return startBid; }
            set { startBid = value; }
        }

        public string EndBid
        {
            get { return endBid; }
            set { endBid = value; }
        }

        public string Saving
        {
            get { return saving; }
            set { saving = value; }
        }

        public int TotalBids
        {
            get { return totalBids; }
            set { totalBids = value; }
        }

        /// <summary>
        /// Starts at 0 until set; no range or uniqueness among rows is enforced.
        /// </summary>
        public int Ranking
        {
            get { return ranking; }
            set { ranking = value; }
        }
        #endregion
    }

    /// <summary>
    /// A flat counterpart holding ReportBidderModel's Company, CompanyUser, BidOnItemDescription,
    /// TotalBids and Currency, plus the StartBid, EndBid, Saving and Ranking figures of a
    /// ReportBidderBidModel. It has no LotName, ItemReference or list of rows.
    /// </summary>
    public class ReportBidderModel1
    {
        #region Fields
        private string company;
        private string companyUser;
        private string bidOnItemDescription;
        /// <summary>
        /// Ints default to 0 and strings to null, so unset counts and rankings read as 0.
        /// </summary>
        private int totalBids;
        private string startBid;
        private string endBid;
        private string saving;
        private int ranking;
        private string currency;
        #endregion

        #region Properties
        public string Company
        {
            get { return company; }
            set { company = value; }
        }

        public string CompanyUser
        {
            get { return companyUser; }
            set { companyUser = value; }
        }

        public string BidOnItemDescription
        {
            get { return bidOnItemDescription; }
            set { bidOnItemDescription = value; }
        }

        public int TotalBids
        {
            get { return totalBids; }
            set { totalBids = value; }
        }

        public string StartBid
        {
            get { return startBid; }
            set { startBid = value; }
        }

        public string EndBid
        {
            get { return endBid; }
            set { endBid = value; }
        }

        public string Saving
        {
            get { return saving; }
            set { saving = value; }
        }

        public int Ranking
        {
            get { return ranking; }
            set { ranking = value; }
        }

        public string Currency
        {
            get { return currency; }
            set { currency = value; }
        }
        #endregion
    }
}
