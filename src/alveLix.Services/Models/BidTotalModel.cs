/*
 * Carries bid figures for one auction as independent settable properties: a caller's last bid, the
 * overall last bid and a score. The decimals start at zero and the auction identifier at null, and
 * nothing links or checks the values.
 */
using System;

namespace alveLix.Services.Models
{
    public class BidTotalModel
    {
        private String auctionId;
        private Decimal myLastBid;
        private Decimal lastBid;
        private Decimal score;

        public String AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public Decimal MyLastBid
        {
            get { return myLastBid; }
            set { myLastBid = value; }
        }

        public Decimal LastBid
        {
            get { return lastBid; }
            set { lastBid = value; }
        }

        public Decimal Score
        {
            get { return score; }
            set { score = value; }
        }
    }
}
