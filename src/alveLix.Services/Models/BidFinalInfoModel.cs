/*
 * Holds one bidder's final standing in an auction as plain get/set properties over private fields.
 * The first group is an auction identifier, a bidder identifier and a rank. The second group
 * describes a bidding by its own identifier, rank, bid value and total value. No property
 * validates or derives anything, so the strings start as null and the numbers start at zero until
 * they are set.
 */
using System;

namespace alveLix.Services.Models
{
    public class BidFinalInfoModel
    {
        private String auctionId;
        private String bidderId;
        private Int32 rank;

        private String biddingId;
        private Int32 biddingRank;
        private Decimal biddingBidValue;
        private Decimal biddingTotalValue;

        public String AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public String BidderId
        {
            get { return bidderId; }
            set { bidderId = value; }
        }

        public Int32 Rank
        {
            get { return rank; }
            set { rank = value; }
        }

        public String BiddingId
        {
            get { return biddingId; }
            set { biddingId = value; }
        }

        public Int32 BiddingRank
        {
            get { return biddingRank; }
            set { biddingRank = value; }
        }

        public Decimal BiddingBidValue
        {
            get { return biddingBidValue; }
            set { biddingBidValue = value; }
        }

        public Decimal BiddingTotalValue
        {
            get { return biddingTotalValue; }
            set { biddingTotalValue = value; }
        }
    }
}
