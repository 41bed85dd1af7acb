/*
 * Holds one question-style item of a bidding: identifiers, the question text and a decimal answer
 * value, plus a decimal flag and an optional display order. ItemQuestionValueStr is computed on
 * each read from ItemQuestionValue, so the text and the number cannot drift apart.
 */
using System;
using System.Globalization;

namespace alveLix.Services.Models
{
    public class BiddingQuantitativeItemModel
    {
        #region Fields

        /// <summary>
        /// Holds the default Guid value until Id is set, so new instances share it.
        /// </summary>
        private Guid id = new Guid();
        private string internalId;
        private string itemInternalReference;
        private string itemQuestionContent;
        private decimal itemQuestionValue = 0;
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

        public string ItemQuestionContent
        {
            get { return itemQuestionContent; }
            set { itemQuestionContent = value; }
        }


        public decimal ItemQuestionValue
        {
            get { return itemQuestionValue; }
            set { itemQuestionValue = value; }
        }

        /// <summary>
        /// Formats with InvariantCulture, so 7.5m reads "7.5" in any current culture;
        /// HasDecimalPlace does not change the output.
        /// </summary>
        public string ItemQuestionValueStr
        {
            get { return ItemQuestionValue.ToString( CultureInfo.InvariantCulture ); }
        }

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
