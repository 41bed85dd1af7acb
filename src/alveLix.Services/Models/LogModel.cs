/*
 * Defines two mutable log records whose properties store and return their fields unchanged.
 * LogModel holds a customer, an auction, a level, a register date, a short message, a full message
 * and an IP address. EventLogModel holds a customer, an auction, event type and subtype codes, a
 * user code, a register date, a description and an IP address.
 */
using System;

namespace alveLix.Services.Models
{
    /// <summary>
    /// Nothing here is validated or initialised: the strings stay null and RegisterDate stays
    /// DateTime.MinValue until they are assigned.
    /// </summary>
    public class LogModel
    {
        private string customer;
        private string auctionId;
        private String logLevel;
        private DateTime registerDate;
        private String message;
        private String fullMessage;
        private String ipAddress;

        public string Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        public string AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public String LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        public DateTime RegisterDate
        {
            get { return registerDate; }
            set { registerDate = value; }
        }

        public String Message
        {
            get { return message; }
            set { message = value; }
        }

        public String FullMessage
        {
            get { return fullMessage; }
            set { fullMessage = value; }
        }

        public String IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
    }

    /// <summary>
    /// Unlike LogModel, this records an event by type code, subtype code and user code, with a
    /// description in place of a level and messages. Its register date also defaults to
    /// DateTime.MinValue.
    /// </summary>
    public class EventLogModel
    {
        private string customer;
        private string auctionId;
        private String eventTypeCode;
        private String eventSubTypeCode;

        private String userCode;

        private DateTime registerDate;

        private String description;
        private String ipAddress;
        public string Customer
        {
            get { return customer; }
            set { customer = value; }
        }

        public string AuctionId
        {
            get { return auctionId; }
            set { auctionId = value; }
        }

        public String EventTypeCode
        {
            get { return eventTypeCode; }
            set { eventTypeCode = value; }
        }

        public String EventSubTypeCode
        {
            get { return eventSubTypeCode; }
            set { eventSubTypeCode = value; }
        }

        public String UserCode
        {
            get { return userCode; }
            set { userCode = value; }
        }

        public DateTime RegisterDate
        {
            get { return registerDate; }
            set { registerDate = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
    }
}
