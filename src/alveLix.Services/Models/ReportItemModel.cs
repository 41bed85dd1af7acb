/*
 * Identifies one item in a report by Guid, internal reference and description, with no logic in
 * the accessors.
 */
using System;

namespace alveLix.Services.Models
{
    public class ReportItemModel
    {
        #region Fields
        /// <summary>
        /// Has no initializer, so Id is the default Guid until set; the strings start null.
        /// </summary>
        private Guid id;
        private string internalReference;
        private string description;
        #endregion

        #region Properties
        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        public string InternalReference
        {
            get { return internalReference; }
            set { internalReference = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        #endregion
    }
}
