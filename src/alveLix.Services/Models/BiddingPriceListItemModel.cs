/*
 * Holds one price-list line of a bidding: text identifiers, a description and unit, decimal
 * quantity and price figures, a decimal flag and an optional display order. The Str properties are
 * read-only and turn the decimals into culture-independent text on each read, so they reflect the
 * current numeric values rather than a stored copy. No property checks its input, and nothing
 * keeps ItemInitialPrice in step with ItemQuantity and ItemInitialUnitPrice.
 */
using System;
using System.Globalization;

namespace alveLix.Services.Models
{
    public class BiddingPriceListItemModel
    {
        #region Fields

        /// <summary>
        /// Starts as the default Guid value, the same for every new instance, until the Id setter
        /// assigns another.
        /// </summary>
        private Guid id = new Guid();
        private string internalId;
        private string itemInternalReference;
        private string itemDescription;
        private string itemUnit;
        private decimal itemQuantity = 0;
        private decimal itemInitialUnitPrice = 0;
        private decimal itemInitialPrice = 0;
        private decimal minBidDifference = 0;
        private bool hasDecimalPlace = false;
        private int? displayItemOrder;

        #endregion

        #region Properties

        public Guid Id
        {
            get { return id; }
            set { id = value; }
        } 

        public string InternalId
        {
            get { return internalId; }
            set { internalId = value; }
        }

        public string ItemInternalReference
        {
            get { return itemInternalReference; }
            set { itemInternalReference = value; }
        }

        public string ItemDescription
        {
            get { return itemDescription; }
            set { itemDescription = value; }
        }

        public string ItemUnit
        {
            get { return itemUnit; }
            set { itemUnit = value; }
        }

        public decimal ItemQuantity
        {
            get { return itemQuantity; }
            set { itemQuantity = value; }
        }

        public decimal ItemInitialUnitPrice
        {
            get { return itemInitialUnitPrice; }
            set { itemInitialUnitPrice = value; }
        }

        public decimal ItemInitialPrice
        {
            get { return itemInitialPrice; }
            set { itemInitialPrice = value; }
        }

        
        public decimal MinBidDifference
        {
            get { return minBidDifference; }
            set { minBidDifference = value; }
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator and adds no group separators, so
        /// 1234.50m becomes "1234.50" even where the current culture would print "1234,50".
        /// </summary>
        public string ItemQuantityStr
        {
            get { return ItemQuantity.ToString( CultureInfo.InvariantCulture ); }
        }

        public string ItemInitialUnitPriceStr
        {
            get { return ItemInitialUnitPrice.ToString( CultureInfo.InvariantCulture ); }
        }

        public string ItemInitialPriceStr
        {
            get { return ItemInitialPrice.ToString( CultureInfo.InvariantCulture ); }
        }


        public string MinBidDifferenceStr
        {
            get { return MinBidDifference.ToString( CultureInfo.InvariantCulture ); }
        }


        /// <summary>
        /// A plain stored flag, false by default; the Str properties above format the numbers the
        /// same way whatever it holds.
        /// </summary>
        public bool HasDecimalPlace
        {
            get { return hasDecimalPlace; }
            set { hasDecimalPlace = value; }
        }


        public int? DisplayItemOrder
        {
            get { return displayItemOrder; }
            set { displayItemOrder = value; }
        }
        #endregion
    }
}
