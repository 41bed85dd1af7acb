/*
 * Represents one named resource value for a customer and a language, with a market code and a
 * register date, as plain settable properties.
 */
using System;


namespace alveLix.Services.Models
{
    public class ResourceModel
    {
        /// <summary>
        /// Both Guid fields start as Guid.Empty and the strings as null. The model assigns no
        /// identifier itself, so Id and CustomerId stay Guid.Empty unless a caller sets them.
        /// </summary>
        private Guid id;

        private Guid customerId;
        private String customer;
        private String languageCode;

        private string resourceMarketCode;

        private DateTime registerDate;

        /// <summary>
        /// ResourceName and ResourceValue are independent: nothing ties a value to its name or
        /// checks either one for empty text.
        /// </summary>
        private String resourceName;
        private String resourceValue;

        public Guid Id
        {
            get { return id; }
            set { id = value; }
        }

        public Guid CustomerId
        {
            get { return customerId; }
            set { customerId = value; }
        }

        public String Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        public String LanguageCode
        {
            get { return languageCode; }
            set { languageCode = value; }
        }

        public String ResourceMarketCode
        {
            get { return resourceMarketCode; }
            set { resourceMarketCode = value; }
        }

        public DateTime RegisterDate
        {
            get { return registerDate; }
            set { registerDate = value; }
        }

        public String ResourceName
        {
            get { return resourceName; }
            set { resourceName = value; }
        }

        public String ResourceValue
        {
            get { return resourceValue; }
            set { resourceValue = value; }
        }
    }
}
