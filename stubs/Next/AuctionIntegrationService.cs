// Stand-in for Fenlalio.BLine (Next, not served here): the auction state enum CommunicateWithNext sends.
namespace Fenlalio.BLine.BusinessLogic.AuctionIntegrationService
{
    /// <summary>
    /// Next's auction integration service.
    /// </summary>
    public class AuctionIntegrationService
    {
        /// <summary>
        /// Auction states as Next knows them.
        /// </summary>
        public enum AlveLixDSState
        {
            ReadyToStart,
            Starting,
            Running,
            Waiting,
            Finished,
            Cancelled
        }
    }
}
