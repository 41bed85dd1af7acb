/*
 * Carries one bidder's details: company identity and contact, display settings such as alias,
 * colour, language and time zone, a proposal reference and value, an owner flag and an initial
 * score.
 */
namespace alveLix.Services.Models
{
    public class BidderModel
    {
        public string InternalId { get; set; }
        public string TimesZoneCode { get; set; }
        public string LanguageCode { get; set; }
        public string CompanyCode { get; set; }
        public string ColorCode { get; set; }
        public string CompanyName { get; set; }
        public string CompanyNIF { get; set; }
        public string CompanyContact { get; set; }
        public string CompanyEmail { get; set; }
        public string Alias { get; set; }
        public string LinkNext { get; set; }
        public string ProposalRef { get; set; }
        /// <summary>
        /// ProposalValue is a string, not a number, so any parsing is left to callers.
        /// </summary>
        public string ProposalValue { get; set; }
        public bool IsOwner { get; set; }
        public bool FenlalioTrust { get; set; }
        public int InitialScore { get; set; }

    }
}
