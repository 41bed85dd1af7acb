/*
 * Records one bid for a report: the bidding company's code, the bid's decimal total, when it was
 * made and the lot's name.
 */
using System;

namespace alveLix.Services.Models
{
    public class ReportBidModel
    {
        #region Fields
        private string companyCode;
        private decimal totalValue;
        private DateTime dateTime;
        private string lotName;
        #endregion

        #region Properties
        public string CompanyCode
        {
            get { return companyCode; }
            set { companyCode = value; }
        }

        public decimal TotalValue
        {
            get { return totalValue; }
            set { totalValue = value; }
        }

        /// <summary>
        /// Left unset, it holds default(DateTime), the minimum DateTime; C# allows the property to
        /// share its type's name.
        /// </summary>
        public DateTime DateTime
        {
            get { return dateTime; }
            set { dateTime = value; }
        }

        public string LotName
        {
            get { return lotName; }
            set { lotName = value; }
        }
        #endregion
    }
}
