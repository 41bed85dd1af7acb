namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
    }
}
