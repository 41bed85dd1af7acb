/*
 * Describes one entry in a bidding list, with its parent link, display order, lot and group
 * labels, chapter flag, and its price-list and quantitative items.
 */
namespace alveLix.Services.Models
{
    using System.Collections.Generic;

    public class BiddingListModel
    {
        /// <summary>
        /// Text fields start as empty strings rather than null, ContaintItems starts true,
        /// IsChapter false and DisplayOrder zero; InternalId and Id are left null.
        /// </summary>
        public BiddingListModel()
        {
            this.Parent = "";
            this.DisplayOrder = 0;
            this.ContaintItems = true;
            this.LotInternalId = string.Empty;
            this.LotName = "";
            this.LotDescription = "";
            this.GroupReference = "";
            this.GroupDescription = "";
            this.IsChapter = false;
        }

        public string InternalId { get; set; }
        public string Id { get; set; }
        public string Parent { get; set; }
        public int DisplayOrder { get; set; }
        public bool ContaintItems { get; set; }
        public string LotInternalId { get; set; }
        public string LotName { get; set; }
        public string LotDescription { get; set; }
        public string GroupReference { get; set; }
        public string GroupDescription { get; set; }
        public bool IsChapter { get; set; }
        /// <summary>
        /// The item collections are not created here and stay null until assigned.
        /// </summary>
        public ICollection<BiddingPriceListItemModel> BiddingPriceListItems { get; set; }
        public ICollection<BiddingQuantitativeItemModel> BiddingQuantitativeItems { get; set; }

    }
}
