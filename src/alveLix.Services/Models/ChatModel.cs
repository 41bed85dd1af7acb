/*
 * Describes one chat message as a mutable property bag: the auction it belongs to, the sending
 * company's name, code and alias, the user name, a key, the send time, the text and a collection
 * of recipient codes. Each property stores and returns its field unchanged.
 */
using System;
using System.Collections.Generic;

namespace alveLix.Services.Models
{
    public class ChatModel
    {
        private string auctionId;

        private string companyName;
        private string companyCode;
        private string companyAlias;

        private String userName;

        private String key;

        private DateTime sendDate;
        private String content;
        /// <summary>
        /// Nothing initialises this field, so RecipientsCode is null until a caller assigns a
        /// collection. The property is virtual, so a derived type may change how it is stored.
        /// </summary>
        private ICollection<String> recipientsCode;

        public string AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public string CompanyName
        {
            get { return companyName; }
            set { companyName = value; }
        }

        public string CompanyCode
        {
            get { return companyCode; }
            set { companyCode = value; }
        }

        public string CompanyAlias
        {
            get { return companyAlias; }
            set { companyAlias = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public String Key
        {
            get { return key; }
            set { key = value; }
        }

        public DateTime SendDate
        {
            get { return sendDate; }
            set { sendDate = value; }
        }

        public String Content
        {
            get { return content; }
            set { content = value; }
        }

        public virtual ICollection<String> RecipientsCode
        {
            get { return recipientsCode; }
            set { recipientsCode = value; }
        }
    }
}
