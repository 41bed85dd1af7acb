/*
 * Carries three values together, with no checks or logic in the accessors: an auction's Guid, plus
 * a lot's internal id and a bidder code as strings.
 */
using System;

namespace alveLix.Services.Models
{
    public class AuctionBidderLotModel
    {
        #region Fields

        /// <summary>
        /// Has no initializer, so it holds the default Guid value until AuctionId is set.
        /// </summary>
        private Guid auctionId;
        private string lotInternalId;
        private string bidderCode;

        #endregion

        #region Properties

        public Guid AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public string LotInternalId
        {
            get { return lotInternalId; }
            set { lotInternalId = value; }
        }

        public string BidderCode
        {
            get { return bidderCode; }
            set { bidderCode = value; }
        }

        #endregion
    }
}
