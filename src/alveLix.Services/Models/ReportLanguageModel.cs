/*
 * Holds the translated labels for a report, taken from a key-to-text dictionary for one language.
 * Bootstap must run before the labels are read, because every property is null until it assigns
 * them. It resolves each of its 26 properties through AuxHelper.GetResource with a fixed resource
 * key, drawing on keys from several groups (Pdf_, Settings_, Excel_, Grid_, Chat_), so editing the
 * text under one of those keys changes the matching report label.
 */
namespace alveLix.Services.Models
{
    using System.Collections.Generic;
    using alveLix.Services.Helper;
	
    public class ReportLanguageModel
    {
        /// <summary>
        /// Assigns every property in one pass with no checks of its own, so what happens on a null
        /// dictionary or a missing key depends entirely on AuxHelper.GetResource; calling it again
        /// with another dictionary overwrites all labels.
        /// </summary>
        public void Bootstap(Dictionary<string, string> language)
        {
            AuctionReport = AuxHelper.GetResource(language, "Pdf_Auction_Report");
            AuctionData = AuxHelper.GetResource(language, "Pdf_Auction_Data"); 
            AuctionType = AuxHelper.GetResource(language, "Settings_Auction_Type");  
            AuctionVersion = AuxHelper.GetResource(language, "Settings_Auction_Version");
            // Owner is filled from the Chat_Buyer key, not from a Pdf_ key.
            Owner = AuxHelper.GetResource(language, "Chat_Buyer");
            StartDate = AuxHelper.GetResource(language, "Settings_Start_Date");
            EndDate = AuxHelper.GetResource(language, "Settings_End_Date");             
            ExtraTime = AuxHelper.GetResource(language, "Settings_Extra_Time_Interval");
            // ExtraTimeUsed is filled from the Settings_Maximum_Bids_Extra_Time key.
            ExtraTimeUsed = AuxHelper.GetResource(language, "Settings_Maximum_Bids_Extra_Time");
            TotalBidders = AuxHelper.GetResource(language, "Pdf_Auction_Total_Bidders");
            TotalBids = AuxHelper.GetResource(language , "Pdf_Auction_Total_Bids");
            AuctionResume = AuxHelper.GetResource(language , "Pdf_Auction_Auction_Resume");
            SavingInitialPrice = AuxHelper.GetResource(language , "Pdf_Auction_Saving_Init_Price");
            SavingInitialPricePerc = AuxHelper.GetResource(language , "Pdf_Auction_Saving_Init_Price_Perc");
            BestBid = AuxHelper.GetResource(language, "Excel_Best_Bid");
            ResumeBids = AuxHelper.GetResource(language , "Pdf_Auction_Resume_Bids");
            Bidder = AuxHelper.GetResource(language , "Excel_Bidder");
            NumberOfBidsOnLot = AuxHelper.GetResource(language , "Pdf_Auction_Number_Bids_Lot");
            NumberOfBids = AuxHelper.GetResource(language , "Excel_Number_Bids");
            ListBids = AuxHelper.GetResource(language , "Pdf_Auction_List_Bids_Bidder");             
            Ranking = AuxHelper.GetResource(language , "Grid_Ranking");
            StartBid = AuxHelper.GetResource(language , "Pdf_Auction_Start_Bid");
            EndBid = AuxHelper.GetResource(language , "Pdf_Auction_End_Bid");
            BidsProgress = AuxHelper.GetResource(language , "Pdf_Auction_Bids_Progress");
            Resume = AuxHelper.GetResource(language , "Pdf_Resume");    
            ItemReference= AuxHelper.GetResource(language , "Grid_Reference");      

        }

        /// <summary>
        /// Every property here is also writable directly, so a caller can override a single label
        /// after Bootstap has run.
        /// </summary>
        public string AuctionReport { get; set; }
        public string AuctionData { get; set; }
        public string AuctionType { get; set; }        
        public string AuctionVersion { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }        
        public string Owner { get; set; }        
        public string ExtraTime { get; set; }
        public string ExtraTimeUsed { get; set; }
        public string TotalBids { get; set; }
        public string TotalBidders { get; set; }        
        public string AuctionResume { get; set; }
        public string SavingInitialPrice { get; set; }
        public string SavingInitialPricePerc { get; set; }        
        public string BestBid { get; set; }
        public string ResumeBids { get; set; }
        public string Bidder { get; set; }
        public string NumberOfBidsOnLot { get; set; }
        public string NumberOfBids { get; set; }
        public string ListBids { get; set; }
        public string Ranking { get; set; }
        public string StartBid { get; set; }
        public string EndBid { get; set; }
        public string BidsProgress { get; set; }
        public string Resume { get; set; }
        public string ItemReference { get; set; }
    }
}
