/*
 * Defines the channel names used for subscribing as string constants, so callers can use a named
 * constant instead of a string literal.
 */
namespace alveLix.Services {
    /// <summary>
    /// Channels name for subscribing
    /// </summary>
    public class SubscribersChannel {
        /// <summary>
        /// These are const fields, so their values are compiled into any other assembly that uses
        /// them, and changing one requires recompiling those assemblies.
        /// </summary>
        public const string CHAT = "Chat";
        public const string BID = "Bid";
        public const string AUCTION = "Auction";
        public const string USER = "User";
        public const string LOG = "Log";
        public const string EVENTLOG = "EventLog";
        public const string RESOURCE = "Resource";
        public const string COMMON = "Common";
    }
}
