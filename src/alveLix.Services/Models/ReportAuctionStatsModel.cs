/*
 * Holds one lot's figures for an auction report, every value already in text form. Saving and
 * SavingPercentage are stored as given and are not derived here from InitialPrice, BestBid or
 * LotTotal. Whoever fills the object decides their formatting and keeps them consistent.
 */
namespace alveLix.Services.Models
{
    public class ReportAuctionStatsModel
    {
        #region Fields
        /// <summary>
        /// All six fields are strings that start null, so a field left unset stays null rather than
        /// empty.
        /// </summary>
        private string lotName;
        private string saving;
        private string savingPercentage;
        private string initialPrice;
        private string bestBid;
        private string lotTotal;
        #endregion
        #region Properties


        public string LotName
        {
            get { return lotName; }
            set { lotName = value; }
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

        public string InitialPrice
        {
            get { return initialPrice; }
            set { initialPrice = value; }
        }

        public string BestBid
        {
            get { return bestBid; }
            set { bestBid = value; }
        }

        public string LotTotal
        {
            get { return lotTotal; }
            set { lotTotal = value; }
        }
        #endregion
    }
}
