using System.Collections.Generic;

namespace alveLix.Services.Models
{
    /// <summary>
    /// Company connected to the chat hub of an auction, with its connections (id, IP address)
    /// </summary>
    public class UserHubModel
    {
        /// <summary>
        /// Keyed by connection id, with the IP address as the value, so one company can hold
        /// several connections at once.
        /// </summary>
        public Dictionary<string, string> Connections { get; set; }
        public string AuctionChannel { get; set; }
        public bool IsConnected { get; set; }
        public string CompanyCode { get; set; }
    }
}
