/*
 * Builds, stores, reads and changes auctions together with their bidders, bidding lists,
 * evaluation rules and bidder-lot links, using repositories for storage and a cache service for
 * fast reads and for publishing changes. Creation checks the incoming AuctionModel, fills one
 * Auction aggregate in a fixed order (general fields, bidders, scope, rules, lots) and then writes
 * it to the cache and to the auction repository. Most reads try the cache first, fall back to a
 * repository query and put what they load back into the cache. Each update method that changes an
 * auction sets the cache entry and publishes an "Auction" message, and writes to the repository
 * only when that publish reports zero receivers; some updates also call CommunicateWithNext and
 * record an audit event. The timezone helpers turn a stored zone code into an hour offset and add
 * one hour while daylight saving time is in effect.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Web;
using alveLix.Core.Data;
using alveLix.Core.Domain.Audit;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Chat;
using alveLix.Core.Domain.Common;
using alveLix.Core.Domain.Users;
using alveLix.Core.Helper;
using alveLix.Services.Audit;
using alveLix.Services.Cache;
using alveLix.Services.Common;
using alveLix.Services.Helpers;
using alveLix.Services.Models;
using alveLix.Services.Wcf;

namespace alveLix.Services.Auctions
{
    /// <summary>
    /// Auction service
    /// </summary>
    public class AuctionService : IAuctionService
    {
        #region Fields

        /// <summary>
        /// Auction aggregate store: creation inserts the whole graph through it, reads query it
        /// when the cache misses, and the update methods write to it only as a fallback when a
        /// publish finds no receivers.
        /// </summary>
        private readonly IRepository<Auction> _auctionRepository;
        private readonly IRepository<AuctionEvaluationType> _auctionEvaluationTypeRepository;
        private readonly IRepository<AuctionState> _auctionStateRepository;
        private readonly IRepository<AuctionType> _auctionTypeRepository;
        private readonly IRepository<AuctionVersion> _auctionVersionRepository;
        /// <summary>
        /// Holds BidderList rows. GetAuctions reads it for owner company names, and the timezone
        /// helpers and bidder lookups query it directly rather than going through the cache.
        /// </summary>
        private readonly IRepository<BidderList> _bidderRepository;
        private readonly IRepository<Color> _colorRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<EvaluationRule> _evaluationRuleRepository;
        private readonly IRepository<User> _userRepository;
        /// <summary>
        /// Maps a zone code to a stored hour Difference. ImportBiddersInfo adds codes that are
        /// missing, and both timezone helpers read it back.
        /// </summary>
        private readonly IRepository<TimesZone> _timezoneRepository;
        private readonly ICommonService _commonService;
        /// <summary>
        /// Shared cache: Get and Set by key, plus PublishMessage, whose returned receiver count
        /// decides whether the update methods also write to the database.
        /// </summary>
        private readonly ICacheService _cacheService;

        #endregion

        #region Ctor 

        /// <summary>
        /// Only stores the injected dependencies; none of them is checked for null here, so a
        /// missing one fails later, at first use.
        /// </summary>
        public AuctionService(IRepository<Auction> auctionRepository, IRepository<AuctionEvaluationType> auctionEvaluationTypeRepository,
            IRepository<AuctionState> auctionStateRepository, IRepository<AuctionType> auctionTypeRepository,
            IRepository<AuctionVersion> auctionVersionRepository, IRepository<BidderList> bidderRepository, IRepository<Color> colorRepository,
            IRepository<Customer> customerRepository, IRepository<EvaluationRule> evaluationRuleRepository,
            IRepository<User> userRepository, IRepository<TimesZone> timezoneRepository, ICommonService commonService,
            ICacheService cacheService)
        {
            _auctionRepository = auctionRepository;
            _auctionEvaluationTypeRepository = auctionEvaluationTypeRepository;
            _auctionStateRepository = auctionStateRepository;
            _auctionTypeRepository = auctionTypeRepository;
            _auctionVersionRepository = auctionVersionRepository;
            _bidderRepository = bidderRepository;
            _colorRepository = colorRepository;
            _customerRepository = customerRepository;
            _evaluationRuleRepository = evaluationRuleRepository;
            _userRepository = userRepository;
            _timezoneRepository = timezoneRepository;
            _commonService = commonService;
            _cacheService = cacheService;
        }

        #endregion

        /// <summary>
        /// The ClientServiceBase setting must be present, because EndsWith is called on the value.
        /// A trailing slash is added when missing, so "base" becomes "base/" and relative paths can
        /// be appended directly.
        /// </summary>
        private string ClientServiceBase
        {
            get
            {
                var clientServiceBase = ConfigurationManager.AppSettings["ClientServiceBase"];
                return clientServiceBase.EndsWith("/") ? clientServiceBase : clientServiceBase + "/";
            }
        }

        /// <summary>
        /// Same handling for the ClientServiceVersion setting: "v1" becomes "v1/", while "v1/" is
        /// returned unchanged.
        /// </summary>
        private string ClientServiceVersion
        {
            get
            {
                var clientServiceVersion = ConfigurationManager.AppSettings["ClientServiceVersion"];
                return clientServiceVersion.EndsWith("/") ? clientServiceVersion : clientServiceVersion + "/";
            }
        }

        #region Methods

        /// <summary>
        /// Creates and stores a full auction from an incoming model. The model's Id may be
        /// replaced, and because the model object itself is changed, the caller can read the final
        /// Id from it after the call returns.
        /// </summary>
        public virtual void CreateAuction(AuctionModel model)
        {
            Auction auction = new Auction();

            // The null check must come before anything reads model.Id below.
            if (model == null)
            {
                throw new ArgumentNullException("Model parameter could not be null");
            }

            // An empty Id gets a fresh Guid. An Id that already belongs to a stored auction is
            // also replaced rather than rejected, so an import never overwrites an existing
            // auction. The existence check goes through GetAuctionSimpleById, which also caches
            // the auction it finds.
            if (model.Id == Guid.Empty)
            {
                model.Id = Guid.NewGuid();
            }
            else if (GetAuctionSimpleById(model.Id.ToString()) != null)
            {
                model.Id = Guid.NewGuid();
            }

            // One timestamp is taken and passed to every import step, so all CreatedOnUtc and
            // UpdatedOnUtc values in the new aggregate are equal.
            var now = DateTime.UtcNow;

            // Both validations run before any import step. A thrown exception stops creation
            // before Save, so the auction repository receives nothing.
            ValidateCustomerInfo(model);

            ValidateAuctionInfo(model, now);

            // A new, empty Auction is passed in and filled step by step; it is saved at the end of
            // ImportData.
            ImportData(model, auction, now);
        }

        /// <summary>
        /// Checks only that a customer with the model's CustomerId exists, using a non-tracking
        /// query, and throws a plain Exception otherwise.
        /// </summary>
        private void ValidateCustomerInfo(AuctionModel auctionModel)
        {
            var customer =
                            _customerRepository.TableNoTracking.FirstOrDefault(c => c.Id == auctionModel.CustomerId);

            if (customer == null)
            {
                throw new Exception("Customer not exists");
            }
        }

        /// <summary>
        /// The state, type and version codes are mandatory. Enum.IsDefined with a string compares
        /// member names exactly and case-sensitively, so the text must match a member name
        /// character for character.
        /// </summary>
        private void ValidateAuctionInfo(AuctionModel auctionModel, DateTime now)
        {
            if (string.IsNullOrEmpty(auctionModel.AuctionStateCode)) throw new ArgumentNullException("Auction State is empty");
            if (string.IsNullOrEmpty(auctionModel.AuctionTypeCode)) throw new ArgumentNullException("Auction Type is empty");
            if (string.IsNullOrEmpty(auctionModel.AuctionVersionCode)) throw new ArgumentNullException("Auction Version is empty");
            if (!Enum.IsDefined(typeof(AuctionStateEnum), auctionModel.AuctionStateCode)) throw new ArgumentException("Auction State is not valid");
            if (!Enum.IsDefined(typeof(AuctionTypeEnum), auctionModel.AuctionTypeCode)) throw new ArgumentException("Auction Type is not valid");
            if (!Enum.IsDefined(typeof(AuctionVersionEnum), auctionModel.AuctionVersionCode)) throw new ArgumentException("Auction Version is not valid");
            // The execution state, evaluation type, round type and pause option are optional: each
            // is checked against its enum only when it is non-empty.
            if (!string.IsNullOrEmpty(auctionModel.AuctionExecutionStateCode)) if (!Enum.IsDefined(typeof(AuctionExecutionStateEnum), auctionModel.AuctionExecutionStateCode)) throw new ArgumentException("Auction Execution State is not valid");
            if (!string.IsNullOrEmpty(auctionModel.AuctionEvaluationTypeCode)) if (!Enum.IsDefined(typeof(AuctionEvaluationTypeEnum), auctionModel.AuctionEvaluationTypeCode)) throw new ArgumentException("Auction Evaluation Type is not valid");
            if (!string.IsNullOrEmpty(auctionModel.RoundTypeCode)) if (!Enum.IsDefined(typeof(AuctionRoundTypeEnum), auctionModel.RoundTypeCode)) throw new ArgumentException("Auction Round Type Type is not valid");
            if (!string.IsNullOrEmpty(auctionModel.PauseOptions)) if (!Enum.IsDefined(typeof(AuctionPauseOptionEnum), auctionModel.PauseOptions)) throw new ArgumentException("Auction Pause Option is not valid");
            // Title must be non-empty. The following checks convert each value to text and reject
            // an empty result; for a nullable value with no value, ToString returns an empty
            // string, so for such types these lines reject missing values.
            if (string.IsNullOrEmpty(auctionModel.Title)) throw new ArgumentException("Title is mandatory");
            if (string.IsNullOrEmpty(auctionModel.StartDate.ToString())) throw new ArgumentException("StartDate is mandatory");
            if (string.IsNullOrEmpty(auctionModel.EndDate.ToString())) throw new ArgumentException("EndDate is mandatory");
            if (string.IsNullOrEmpty(auctionModel.StartPrice.ToString())) throw new ArgumentException("StartPrice is mandatory");
            if (string.IsNullOrEmpty(auctionModel.ShowBidderNameForOwner.ToString())) throw new ArgumentException("ShowBidderNameForOwner is mandatory");
            if (string.IsNullOrEmpty(auctionModel.ShowRanking.ToString())) throw new ArgumentException("ShowRanking is mandatory");
            if (string.IsNullOrEmpty(auctionModel.ShowBidderNameForOtherBidders.ToString())) throw new ArgumentException("ShowBidderNameForOtherBidders is mandatory");
            if (string.IsNullOrEmpty(auctionModel.ShowBestBidsForAllBids.ToString())) throw new ArgumentException("ShowBestBidsForAllBids is mandatory");
            if (string.IsNullOrEmpty(auctionModel.AllowBidsBellowBestBid.ToString())) throw new ArgumentException("AllowBidsBellowBestBid is mandatory");

        }

        /// <summary>
        /// Order matters. ImportAuctionInfo sets the Id and the TestAuction flags that ImportScope
        /// reads, ImportScope then overwrites the StartPrice set before it, and Save runs last so
        /// only a fully built aggregate is stored.
        /// </summary>
        private void ImportData(AuctionModel model, Auction auction, DateTime now)
        {
            ImportAuctionInfo(ref auction, model, now);
            ImportBiddersInfo(ref auction, model, now);
            ImportScope(ref auction, model, now);
            ImportEvaluationRules(ref auction, model, now);
            ImportAuctionSuppliersLots(ref auction, model, now);
            Save(auction);
        }

        /// <summary>
        /// Copies the scalar settings from the model onto the entity, fills defaults and audit
        /// fields, and converts the dates to UTC.
        /// </summary>
        private void ImportAuctionInfo(ref Auction auction, AuctionModel auctionModel, DateTime now)
        {
            auction.Id = auctionModel.Id;
            auction.AllowBidsBellowBestBid = auctionModel.AllowBidsBellowBestBid;
            auction.AuctionEvaluationTypeCode = auctionModel.AuctionEvaluationTypeCode;
            auction.AuctionStateCode = auctionModel.AuctionStateCode;
            auction.AuctionExecutionStateCode = auctionModel.AuctionExecutionStateCode;
            auction.AuctionTypeCode = auctionModel.AuctionTypeCode;
            auction.AuctionVersionCode = auctionModel.AuctionVersionCode;
            // When the model gives no currency, the DefaultCurrencyCode application setting is
            // used instead.
            if (string.IsNullOrEmpty(auctionModel.CurrencyCode))
                auction.CurrencyCode = ConfigurationManager.AppSettings["DefaultCurrencyCode"];
            else
                auction.CurrencyCode = auctionModel.CurrencyCode;
            auction.ProcedureType = auctionModel.ProcedureType;
            auction.RoundTypeCode = auctionModel.RoundTypeCode;
            auction.CustomerId = auctionModel.CustomerId;
            // ToUniversalTime treats a value of Local or Unspecified kind as local server time and
            // converts it, while a value of Utc kind is kept as it is.
            auction.EndDate = auctionModel.EndDate.ToUniversalTime();
            auction.ExtraTimeAutomaticAllow = auctionModel.ExtraTimeAutomaticAllow;
            auction.ActivateExtraTimeWinner = auctionModel.ActivateExtraTimeWinner;
            auction.ExtraTimeManualAllow = auctionModel.ExtraTimeManualAllow;
            auction.PauseAllow = auctionModel.PauseAllow;
            auction.ExtraTimeMaximumBids = auctionModel.ExtraTimeMaximumBids;
            auction.StartingExtraTimeMaximumBids = auctionModel.StartingExtraTimeMaximumBids;
            auction.ExtraTimePeriod = auctionModel.ExtraTimePeriod;
            auction.ExtraTimeLastMinutesStartPeriod = auctionModel.ExtraTimeLastMinutesStartPeriod;
            auction.ShowBestBidsForAllBids = auctionModel.ShowBestBidsForAllBids;
            auction.ShowBestBidsForSelfBids = auctionModel.ShowBestBidsForSelfBids;
            auction.ShowBidderNameForOtherBidders = auctionModel.ShowBidderNameForOtherBidders;
            auction.ShowBidderNameForOwner = auctionModel.ShowBidderNameForOwner;
            auction.ShowFinalRank = auctionModel.ShowFinalRank;
            auction.ShowRanking = auctionModel.ShowRanking;
            auction.StartDate = auctionModel.StartDate.ToUniversalTime();
            // The model's StartPrice text is parsed with the invariant culture, so "12.50" means
            // twelve and a half on any server. This value is only temporary, because ImportScope
            // replaces it with the computed total.
            auction.StartPrice = decimal.Parse(auctionModel.StartPrice.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            auction.TestAuction = auctionModel.TestAuction;
            auction.TestAuctionRealValues = auctionModel.TestAuctionRealValues;
            auction.Title = auctionModel.Title;
            auction.RequestInformation = auctionModel.RequestInformation;
            auction.TotalNum = auctionModel.TotalNum;
            auction.DecimalNum = auctionModel.DecimalNum;
            auction.BidderInitialBidShowBeforeStart = auctionModel.BidderInitialBidShowBeforeStart;
            auction.HideBidderCurrentBid = auctionModel.HideBidderCurrentBid;
            auction.PauseOptions = auctionModel.PauseOptions;
            auction.NoValueRank = auctionModel.NoValueRank;
            // Entities created by this import carry "System" as both creator and updater.
            auction.CreatedBy = "System";
            auction.UpdatedBy = "System";
            auction.UpdatedOnUtc = now;
            auction.CreatedOnUtc = now;
            auction.TimeZoneCode = auctionModel.TimeZoneCode;
            auction.InitialValueDifferentPerBidder = auctionModel.InitialValueDifferentPerBidder;
            auction.CanSupplierSeeTotalParticipants = auctionModel.CanSupplierSeeTotalParticipants;
            // The Original dates keep the schedule given at creation. The pause, open and
            // extension methods in this class change only StartDate and EndDate, so these two
            // fields keep the first values.
            auction.OriginalStartDate = auctionModel.StartDate.ToUniversalTime();
            auction.OriginalEndDate = auctionModel.EndDate.ToUniversalTime();
            // Percentage is the default when the model gives no minimum bid type.
            var minimumBid = MinimumBidTypeEnum.Percentage;

            if (null != auctionModel.MinimumBidType)
            {
                // Percentage survives only when MinimumBidType is null. A non-null text that fails
                // to parse leaves the enum's zero value, because TryParse resets its out argument
                // on failure.
                Enum.TryParse(auctionModel.MinimumBidType, out minimumBid);
            }

            auction.MinimumBidType = minimumBid;
        }

        /// <summary>
        /// For each incoming bidder: checks the mandatory fields, picks a display color and an
        /// alias, builds a BidderList row, and makes sure the bidder's time zone exists in the
        /// timezone table.
        /// </summary>
        private void ImportBiddersInfo(ref Auction auction, AuctionModel auctionModel, DateTime now)
        {
            var color = "";
            // Colors are handed out from the end of this list toward its start, wrapping around
            // when they run out.
            var colors = _commonService.GetColors();
            var startingPos = colors.Count - 1;
            // Alias numbers start at 1 and rise by one per bidder, in the order the bidders
            // arrive.
            var aliasNumber = 1;

            foreach (var item in auctionModel.Bidders)
            {
                if (item.LanguageCode == null) throw new ArgumentNullException(string.Format("Language is empty on bidder {0}", item.CompanyName));
                if (string.IsNullOrEmpty(item.CompanyCode)) throw new ArgumentException(string.Format("CompanyCode is empty on bidder {0}", item.CompanyName));
                if (string.IsNullOrEmpty(item.CompanyName)) throw new ArgumentException(string.Format("CompanyName is empty on bidder {0}", item.CompanyName));
                if (string.IsNullOrEmpty(item.IsOwner.ToString())) throw new ArgumentException(string.Format("IsOwner is empty on bidder {0}", item.CompanyName));
                //Shifting colors until a unique value is found
                if (colors.Count > 0)
                {
                    // Worked example with 3 colors and 5 bidders: positions 2, 1 and 0 are used,
                    // the fourth bidder finds -1 and wraps back to 2, and the fifth uses 1. When
                    // the color list is empty, every bidder gets an empty color code.
                    if (startingPos < 0)
                    {
                        startingPos = colors.Count - 1;
                        color = colors[startingPos].Code;
                    }
                    else
                        color = colors[startingPos].Code;
                }

                // Each bidder row gets a new Guid; the bidder's identity from the caller is kept
                // in CompanyCode and InternalId.
                var bidder = new BidderList();
                bidder.Id = Guid.NewGuid();
                bidder.AuctionId = auctionModel.Id;
                bidder.Alias = CommonHelper.GetCompanyAlias(aliasNumber);
                bidder.CompanyCode = item.CompanyCode;
                bidder.InternalId = item.InternalId;
                // Optional contact, email and NIF values are stored as empty strings rather than
                // null.
                bidder.CompanyContact = string.IsNullOrEmpty(item.CompanyContact) ? "" : item.CompanyContact;
                bidder.CompanyEmail = string.IsNullOrEmpty(item.CompanyEmail) ? "" : item.CompanyEmail;
                bidder.CompanyName = item.CompanyName;
                bidder.CompanyNIF = string.IsNullOrEmpty(item.CompanyNIF) ? "" : item.CompanyNIF;
                bidder.IsOwner = item.IsOwner;
                bidder.LanguageCode = item.LanguageCode;
                bidder.LinkNext = item.LinkNext;
                // Bidders without a time zone code get the DefaultTimeZoneCode application
                // setting.
                bidder.TimesZoneCode = string.IsNullOrEmpty(item.TimesZoneCode) ? ConfigurationManager.AppSettings["DefaultTimeZoneCode"] : item.TimesZoneCode;
                bidder.ColorCode = color;
                bidder.ProposalRef = item.ProposalRef;
                bidder.ProposalValue = item.ProposalValue;
                bidder.FenlalioTrust = item.FenlalioTrust;
                bidder.InitialScore = item.InitialScore;
                bidder.UpdatedOnUtc = now;
                bidder.CreatedOnUtc = now;
                bidder.UpdatedBy = "System";
                bidder.CreatedBy = "System";

                // Makes sure the bidder's zone code has a row in the timezone table, because the
                // timezone helpers return null when the code is absent there.
                var timezone = _timezoneRepository.TableNoTracking.FirstOrDefault(tz => tz.Code == bidder.TimesZoneCode);

                if (timezone == null)
                {
                    timezone = new TimesZone();
                    // A missing code must match the display name or the Id of a zone installed on
                    // the server. Otherwise First throws InvalidOperationException, and the whole
                    // creation stops.
                    var tz = TimeZoneInfo.GetSystemTimeZones().First(inList => inList.DisplayName == bidder.TimesZoneCode || inList.Id == bidder.TimesZoneCode);
                    timezone.Code = bidder.TimesZoneCode;
                    // BaseUtcOffset leaves out daylight saving, so +05:30 is stored as 5.5. The
                    // extra hour is added later, at read time, by the timezone helpers.
                    timezone.Difference = tz.BaseUtcOffset.TotalHours;
                    timezone.UpdatedOnUtc = timezone.CreatedOnUtc = DateTime.UtcNow;
                    timezone.UpdatedBy = timezone.CreatedBy = "System";

                    // The timezone row is inserted here, during the bidder loop, before Save is
                    // reached at the end of ImportData.
                    _timezoneRepository.Insert(timezone);
                }

                auction.Bidders.Add(bidder);

                // The alias number and the color position advance together, once per bidder.
                aliasNumber++;
                startingPos--;
            }
        }

        /// <summary>
        /// Builds the bidding lists with their price items and quantitative items, and sums their
        /// values into the auction's StartPrice.
        /// </summary>
        private void ImportScope(ref Auction auction, AuctionModel auctionModel, DateTime now)
        {
            // This running total spans all bidding lists and both item kinds.
            decimal value = 0;
            int countItems = 0;
            // Random is used only to scale values for test auctions that do not use real values.
            Random rand = new Random();

            foreach (var item in auctionModel.BiddingList)
            {
                if (string.IsNullOrEmpty(item.DisplayOrder.ToString())) throw new ArgumentException(string.Format("DisplayOrder is empty on item {0}", item.InternalId));
                if (string.IsNullOrEmpty(item.ContaintItems.ToString())) throw new ArgumentException(string.Format("ContainItems is empty on item {0}", item.InternalId));
                if (string.IsNullOrEmpty(item.IsChapter.ToString())) throw new ArgumentException(string.Format("IsChapter is empty on item {0}", item.InternalId));

                var biddingList = new BiddingList();
                // The caller's InternalId becomes the list's Id, and the items below refer to
                // their list through it.
                biddingList.Id = item.InternalId;
                biddingList.AuctionId = auctionModel.Id;
                // A list without a parent gets the text of Guid.Empty, so Parent is never null or
                // empty.
                biddingList.Parent = !string.IsNullOrEmpty(item.Parent) ? item.Parent : Guid.Empty.ToString();
                biddingList.DisplayOrder = item.DisplayOrder;
                biddingList.ContainItems = item.ContaintItems;
                biddingList.GroupReference = item.GroupReference;
                biddingList.GroupDescription = item.GroupDescription;
                biddingList.LotInternalId = item.LotInternalId;
                biddingList.LotName = item.LotName;
                biddingList.LotDescription = item.LotDescription;
                biddingList.IsChapter = item.IsChapter;

                //Default Values shit
                biddingList.UpdatedOnUtc = now;
                biddingList.CreatedOnUtc = now;
                biddingList.UpdatedBy = "System";
                biddingList.CreatedBy = "System";

                // Price items are processed only when the list has at least one.
                if (item.BiddingPriceListItems != null && item.BiddingPriceListItems.Count > 0)
                {
                    // The counter is reset for each list and each item kind, so DisplayOrder
                    // starts at 0 within every group.
                    countItems = 0;
                    foreach (var bpli in item.BiddingPriceListItems)
                    {
                        // Description and unit must be non-empty. The error messages cite the item
                        // description, which can be empty in the first message.
                        if (string.IsNullOrEmpty(bpli.ItemDescription)) throw new ArgumentException(string.Format("ItemDescription is empty on price list item {0}", bpli.ItemDescription));
                        if (string.IsNullOrEmpty(bpli.ItemUnit)) throw new ArgumentException(string.Format("ItemUnit is empty on price list item {0}", bpli.ItemDescription));
                        if (string.IsNullOrEmpty(bpli.ItemQuantity.ToString())) throw new ArgumentException(string.Format("ItemQuantity is empty on price list item {0}", bpli.ItemDescription));
                        if (string.IsNullOrEmpty(bpli.ItemInitialUnitPrice.ToString())) throw new ArgumentException(string.Format("ItemInitialUnitPrice is empty on price list item {0}", bpli.ItemDescription));
                        if (string.IsNullOrEmpty(bpli.ItemInitialPrice.ToString())) throw new ArgumentException(string.Format("ItemInitialPrice is empty on price list item {0}", bpli.ItemDescription));

                        var biddingListItem = new BiddingPriceListItem();
                        biddingListItem.Id = Guid.NewGuid();
                        biddingListItem.AuctionId = auctionModel.Id;
                        biddingListItem.BiddingListId = biddingList.Id;

                        biddingListItem.InternalId = bpli.InternalId;
                        biddingListItem.InternalReference = bpli.ItemInternalReference;
                        biddingListItem.Description = bpli.ItemDescription;
                        biddingListItem.Quantity = bpli.ItemQuantity;
                        // The price is scaled only when TestAuction is true and
                        // TestAuctionRealValues is false. Then the unit price is multiplied by a
                        // random integer from 2 to 9, because Next excludes its upper bound: a
                        // unit price of 4 with a factor of 3 becomes 12. TestAuction must have a
                        // value here; TestAuctionRealValues is read only when TestAuction is true.
                        biddingListItem.InitialUnitPrice = (!(auction.TestAuction.Value && !auction.TestAuctionRealValues.Value)) ? bpli.ItemInitialUnitPrice : bpli.ItemInitialUnitPrice * rand.Next(2, 10);
                        // Normally the caller's InitialPrice is kept. In the scaled case it is
                        // recomputed as quantity times the scaled unit price, for example 5 × 12 =
                        // 60.
                        biddingListItem.InitialPrice = !(auction.TestAuction.Value && !auction.TestAuctionRealValues.Value) ? bpli.ItemInitialPrice : biddingListItem.Quantity * biddingListItem.InitialUnitPrice;
                        biddingListItem.Unit = bpli.ItemUnit;
                        biddingListItem.MinBidDiference = bpli.MinBidDifference;
                        biddingListItem.HasDecimalPlace = bpli.HasDecimalPlace;
                        biddingListItem.UpdatedOnUtc = now;
                        biddingListItem.CreatedOnUtc = now;
                        biddingListItem.UpdatedBy = "System";
                        biddingListItem.CreatedBy = "System";
                        // Items are numbered by arrival order within their list, starting at 0.
                        biddingListItem.DisplayOrder = countItems;
                        biddingList.BiddingPriceListItems.Add(biddingListItem);
                        // The total adds quantity times unit price, not ItemInitialPrice; for
                        // example, quantity 10 at 2.5 adds 25.
                        value += biddingListItem.Quantity * biddingListItem.InitialUnitPrice;
                        countItems++;
                    }
                }

                // Quantitative items follow the same pattern as price items, with their own
                // DisplayOrder counter.
                if (item.BiddingQuantitativeItems != null && item.BiddingQuantitativeItems.Count > 0)
                {
                    countItems = 0;
                    foreach (var bqi in item.BiddingQuantitativeItems)
                    {
                        if (string.IsNullOrEmpty(bqi.ItemQuestionContent)) throw new ArgumentException(string.Format("ItemQuestionContent is empty on price list item {0}", bqi.ItemQuestionContent));

                        var biddingQuantitativeItem = new BiddingQuantitativeItem();
                        biddingQuantitativeItem.Id = Guid.NewGuid();
                        biddingQuantitativeItem.BiddingListId = biddingList.Id;
                        biddingQuantitativeItem.AuctionId = auctionModel.Id;

                        biddingQuantitativeItem.InternalId = bqi.InternalId;
                        biddingQuantitativeItem.InternalReference = bqi.ItemInternalReference;
                        biddingQuantitativeItem.QuestionContent = bqi.ItemQuestionContent;
                        // Same test-auction scaling rule as for unit prices, applied to the
                        // question value.
                        biddingQuantitativeItem.QuestionValue = (!(auction.TestAuction.Value && !auction.TestAuctionRealValues.Value)) ? bqi.ItemQuestionValue : bqi.ItemQuestionValue * rand.Next(2, 10);
                        biddingQuantitativeItem.HasDecimalPlace = bqi.HasDecimalPlace;
                        biddingQuantitativeItem.UpdatedOnUtc = now;
                        biddingQuantitativeItem.CreatedOnUtc = now;
                        biddingQuantitativeItem.UpdatedBy = "System";
                        biddingQuantitativeItem.CreatedBy = "System";
                        biddingQuantitativeItem.DisplayOrder = countItems;
                        biddingList.BiddingQuantitativeItems.Add(biddingQuantitativeItem);
                        // The question value is added to the total as it is. Continuing the
                        // example, 25 from the price item plus a question value of 4 gives 29.
                        value += biddingQuantitativeItem.QuestionValue;
                        countItems++;
                    }
                }

                // The list is attached to the auction only after all of its items have passed
                // their checks.
                auction.BiddingsList.Add(biddingList);
            }

            // StartPrice is replaced by the computed total. An auction with no items ends with a
            // StartPrice of 0, whatever the model gave.
            auction.StartPrice = value;
        }

        /// <summary>
        /// Returns true only when every character is an ASCII digit from '0' to '9', so an empty
        /// string gives true. A null string throws when the foreach starts.
        /// </summary>
        private bool IsDigitsOnly(string str)
        {
            foreach (char c in str)
            {
                if (c < '0' || c > '9')
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the evaluation rules and their key-value item rules. A null or empty list adds
        /// nothing.
        /// </summary>
        private void ImportEvaluationRules(ref Auction auction, AuctionModel auctionModel, DateTime now)
        {
            if (auctionModel.EvaluationRules != null && auctionModel.EvaluationRules.Count() > 0)
            {
                foreach (var item in auctionModel.EvaluationRules)
                {
                    // Each rule needs its total-formula flag, a formula and a weight.
                    if (string.IsNullOrEmpty(item.IsTotalEvaluationFormula.ToString())) throw new ArgumentException(string.Format("IsTotalEvaluationFormula is empty"));
                    if (string.IsNullOrEmpty(item.Formula)) throw new ArgumentException(string.Format("Formula is empty"));
                    if (string.IsNullOrEmpty(item.Weight.ToString())) throw new ArgumentException(string.Format("Weight is empty"));
                    var rule = new EvaluationRule();
                    rule.Id = Guid.NewGuid();
                    rule.AuctionId = auctionModel.Id;
                    // A missing evaluation type or item type code is stored as an empty string
                    // rather than null.
                    rule.EvaluationTypeCode = item.EvaluationTypeCode != null ? item.EvaluationTypeCode.ToString() : "";
                    rule.EvaluationItemTypeCode = item.EvaluationItemTypeCode != null ? item.EvaluationItemTypeCode.ToString() : "";
                    rule.LotInternalId = item.LotInternalId;
                    rule.IsTotalEvaluationFormula = item.IsTotalEvaluationFormula;
                    rule.VariableKey = item.VariableKey;
                    rule.Formula = item.Formula;
                    rule.Weight = item.Weight;
                    rule.ItemQuestion = item.ItemQuestion;
                    //Default Values shit
                    rule.UpdatedBy = rule.CreatedBy = "System";
                    rule.UpdatedOnUtc = rule.CreatedOnUtc = now;
                    // Item rules are optional. When present, each needs a non-empty key and value,
                    // and the error messages cite the newly generated rule Id.
                    if (item.EvaluationItemRules != null)
                    {
                        foreach (var itemRule in item.EvaluationItemRules)
                        {
                            if (string.IsNullOrEmpty(itemRule.Key)) throw new ArgumentException(string.Format("Key is empty on rule {0}", rule.Id));
                            if (string.IsNullOrEmpty(itemRule.Value)) throw new ArgumentException(string.Format("Value is empty on rule {0}", rule.Id));
                            var evalItemRule = new EvaluationItemRule();
                            evalItemRule.Id = Guid.NewGuid();
                            evalItemRule.EvaluationRuleId = rule.Id;
                            evalItemRule.Key = itemRule.Key;
                            evalItemRule.Value = itemRule.Value;
                            //Default Values shit
                            evalItemRule.UpdatedBy = evalItemRule.CreatedBy = "System";
                            evalItemRule.UpdatedOnUtc = evalItemRule.CreatedOnUtc = now;

                            rule.EvaluationItemRules.Add(evalItemRule);
                        }
                    }

                    auction.EvaluationRules.Add(rule);
                }
            }
        }

        /// <summary>
        /// Records which bidder code may bid on which lot. FilterLotList later uses these links to
        /// limit what a bidder sees.
        /// </summary>
        private void ImportAuctionSuppliersLots(ref Auction auction, AuctionModel auctionModel, DateTime now)
        {
            foreach (var item in auctionModel.AuctionSuppliersLots)
            {
                var auctionBidderLot = new AuctionBidderLot();
                auctionBidderLot.Id = Guid.NewGuid();
                auctionBidderLot.AuctionId = auctionModel.Id;
                auctionBidderLot.BidderCode = item.SupplierId;
                auctionBidderLot.LotInternalId = item.LotId;

                // The checks run after the link is built but before it is added, so a failing
                // entry throws and is never attached to the auction.
                if (string.IsNullOrEmpty(item.SupplierId.ToString()))
                {
                    throw new ArgumentException("SupplierId is empty");
                }
                else if (string.IsNullOrEmpty(item.LotId.ToString()))
                {
                    throw new ArgumentException("LotId is empty");
                }
                auction.AuctionBidderLots.Add(auctionBidderLot);
            }
        }

        /// <summary>
        /// Writes the new aggregate to the cache, passing the hash name, the current state code and
        /// the "Id" key property, and then inserts the aggregate through the repository.
        /// </summary>
        private void Save(Auction auction)
        {
            _cacheService.Set<Auction>(auction, "hash:auction:id>statecode", auction.AuctionStateCode, "Id");
            _auctionRepository.Insert(auction);
        }

        /// <summary>
        /// Loads the full auction graph, including chat histories with their recipients, which
        /// GetAuction leaves out. It never reads the cache, always queries, and caches what it
        /// finds.
        /// </summary>
        public virtual Auction GetAuctionById(string auctionId)
        {
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // Each ThenInclude chain pulls one nested collection; BiddingsList is repeated so that
            // both of its item collections are loaded.
            var auction = _auctionRepository.TableNoTracking
                                            .Include(c => c.Bidders)
                                            .Include(c => c.BiddingsList)
                                            .Include(c => c.ChatHistories).ThenInclude(i => i.ChatHistoryRecipients)
                                            .Include(c => c.BiddingsList).ThenInclude(i => i.BiddingPriceListItems)
                                            .Include(c => c.BiddingsList).ThenInclude(i => i.BiddingQuantitativeItems)
                                            .Include(c => c.EvaluationRules).ThenInclude(i => i.EvaluationItemRules)
                                            .Include(c => c.AuctionBidderLots)
                                            .FirstOrDefault(c => c.Id == lookupGuid);

            if (auction != null)
            {
                _cacheService.Set<Auction>(auction);
            }

            return auction;
        }

        /// <summary>
        /// This method will fetch a simple auction (no bidders, nor bidding lists)
        /// This method will be used by wcf operations on existing auctions (in order to avoid all the db calls to fetch all bidders and biddingLists)
        /// </summary>
        /// <param name="auctionId">a string repressenting a guid that will be used to fetch the auction</param>
        /// <returns></returns>
        public virtual Auction GetAuctionSimpleById(string auctionId)
        {
            // An empty id throws ArgumentNullException, and text that is not a Guid throws
            // ArgumentException, before any query runs.
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var auction = _auctionRepository.TableNoTracking.FirstOrDefault(c => c.Id == lookupGuid);

            if (auction != null)
            {
                // This row-only copy is stored under the same auction key and can replace a full
                // cached copy. GetAuction therefore treats a cached auction with no bidders as
                // incomplete and reloads it.
                _cacheService.Set<Auction>(auction);
            }

            return auction;
        }

        /// <summary>
        /// Returns the auction as an AuctionModel, with its lists mapped and filtered for the
        /// current user, or null when the id matches no auction.
        /// </summary>
        public virtual AuctionModel GetAuction(string auctionId)
        {
            Auction auction = null;

            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            // The cache is keyed by the id text exactly as it was passed in.
            auction = _cacheService.Get<Auction>(auctionId);

            // A cache miss, or a cached copy with no bidders, triggers the full database load and
            // a cache refresh.
            if (auction == null || auction.Bidders.Count == 0)
            {
                auction = _auctionRepository.TableNoTracking
                                            .Include(c => c.Bidders)
                                            .Include(c => c.BiddingsList)
                                            .Include(c => c.BiddingsList).ThenInclude(i => i.BiddingPriceListItems)
                                            .Include(c => c.BiddingsList).ThenInclude(i => i.BiddingQuantitativeItems)
                                            .Include(c => c.EvaluationRules)
                                            .Include(c => c.EvaluationRules).ThenInclude(i => i.EvaluationItemRules)
                                            .Include(c => c.AuctionBidderLots)
                                            .FirstOrDefault(c => c.Id == lookupGuid);

                if (auction != null)
                {
                    _cacheService.Set<Auction>(auction);
                }
            }

            if (auction == null)
            {
                return null;
            }

            var auctionModel = new AuctionModel();
            auctionModel.AllowBidsBellowBestBid = auction.AllowBidsBellowBestBid;
            auctionModel.AuctionEvaluationTypeCode = auction.AuctionEvaluationTypeCode;
            // The evaluation type description is looked up only when a code is set. The auction
            // type is always looked up, and GetAuctionType throws when the code is empty.
            auctionModel.AuctionEvaluationTypeDescription = string.IsNullOrEmpty(auction.AuctionEvaluationTypeCode) ? null : GetAuctionEvaluationType(auction.AuctionEvaluationTypeCode).Description;
            auctionModel.AuctionStateCode = auction.AuctionStateCode;
            auctionModel.AuctionExecutionStateCode = auction.AuctionExecutionStateCode;
            auctionModel.AuctionTypeCode = auction.AuctionTypeCode;
            auctionModel.AuctionTypeDescription = GetAuctionType(auction.AuctionTypeCode).Description;
            auctionModel.AuctionVersionCode = auction.AuctionVersionCode;
            auctionModel.CurrencyCode = auction.CurrencyCode;
            auctionModel.RoundTypeCode = auction.RoundTypeCode;
            auctionModel.CustomerId = auction.CustomerId;
            auctionModel.EndDate = auction.EndDate;
            auctionModel.ExtraTimeAutomaticAllow = auction.ExtraTimeAutomaticAllow;
            auctionModel.ActivateExtraTimeWinner = auction.ActivateExtraTimeWinner;
            auctionModel.ExtraTimeManualAllow = auction.ExtraTimeManualAllow;
            auctionModel.PauseAllow = auction.PauseAllow;
            auctionModel.ExtraTimeMaximumBids = auction.ExtraTimeMaximumBids;
            auctionModel.StartingExtraTimeMaximumBids = auction.StartingExtraTimeMaximumBids;
            auctionModel.ExtraTimePeriod = auction.ExtraTimePeriod;
            auctionModel.ExtraTimeLastMinutesStartPeriod = auction.ExtraTimeLastMinutesStartPeriod;
            auctionModel.Id = auction.Id;
            auctionModel.ProcedureType = auction.ProcedureType;
            auctionModel.ShowBestBidsForAllBids = auction.ShowBestBidsForAllBids;
            auctionModel.ShowBestBidsForSelfBids = auction.ShowBestBidsForSelfBids;
            auctionModel.ShowBidderNameForOtherBidders = auction.ShowBidderNameForOtherBidders;
            auctionModel.ShowBidderNameForOwner = auction.ShowBidderNameForOwner;
            auctionModel.TimeZoneCode = auction.TimeZoneCode;
            auctionModel.ShowFinalRank = auction.ShowFinalRank;
            auctionModel.ShowRanking = auction.ShowRanking;
            auctionModel.StartDate = auction.StartDate;
            // StartPrice is written back as invariant-culture text, matching the invariant parse
            // in ImportAuctionInfo, so 29.5 always becomes "29.5".
            auctionModel.StartPrice = auction.StartPrice.ToString(CultureInfo.InvariantCulture);
            auctionModel.TestAuction = auction.TestAuction;
            auctionModel.TestAuctionRealValues = auction.TestAuctionRealValues;
            auctionModel.Title = auction.Title;
            auctionModel.RequestInformation = auction.RequestInformation;
            auctionModel.TotalNum = auction.TotalNum;
            auctionModel.DecimalNum = auction.DecimalNum;
            auctionModel.BidderInitialBidShowBeforeStart = auction.BidderInitialBidShowBeforeStart;
            auctionModel.HideBidderCurrentBid = auction.HideBidderCurrentBid;
            auctionModel.PauseOptions = auction.PauseOptions;
            auctionModel.NoValueRank = auction.NoValueRank;
            // The enum is returned as its member name, the same form that ImportAuctionInfo
            // parses.
            auctionModel.MinimumBidType = auction.MinimumBidType.ToString();
            auctionModel.InitialValueDifferentPerBidder = auction.InitialValueDifferentPerBidder;
            auctionModel.CanSupplierSeeTotalParticipants = auction.CanSupplierSeeTotalParticipants;
            auctionModel.OriginalStartDate = auction.OriginalStartDate;
            auctionModel.OriginalEndDate = auction.OriginalEndDate;

            // Only the contact and display fields are mapped; the row Id and the proposal and
            // score fields are not returned.
            var bidders = new List<BidderModel>();
            foreach (var bl in auction.Bidders)
            {
                var bidder = new BidderModel();
                bidder.Alias = bl.Alias;
                bidder.CompanyCode = bl.CompanyCode;
                bidder.CompanyContact = bl.CompanyContact;
                bidder.CompanyEmail = bl.CompanyEmail;
                bidder.CompanyName = bl.CompanyName;
                bidder.CompanyNIF = bl.CompanyNIF;
                bidder.LinkNext = bl.LinkNext;
                bidder.InternalId = bl.InternalId;
                bidder.IsOwner = bl.IsOwner;
                bidder.LanguageCode = bl.LanguageCode;
                bidder.TimesZoneCode = bl.TimesZoneCode;
                bidder.ColorCode = bl.ColorCode;
                bidders.Add(bidder);
            }
            auctionModel.Bidders = bidders;

            var biddingLists = new List<BiddingListModel>();
            // Lists are ordered by DisplayOrder. Items inside a list keep their loaded order but
            // carry DisplayItemOrder so callers can sort them.
            foreach (var bl in auction.BiddingsList.OrderBy(c => c.DisplayOrder))
            {
                var biddingList = new BiddingListModel();
                biddingList.BiddingPriceListItems = new List<BiddingPriceListItemModel>();
                biddingList.BiddingQuantitativeItems = new List<BiddingQuantitativeItemModel>();
                biddingList.InternalId = bl.Id;
                biddingList.Parent = bl.Parent;
                biddingList.DisplayOrder = bl.DisplayOrder;
                biddingList.ContaintItems = bl.ContainItems;
                biddingList.GroupReference = bl.GroupReference;
                biddingList.GroupDescription = bl.GroupDescription;
                biddingList.LotInternalId = bl.LotInternalId;
                biddingList.LotName = bl.LotName;
                biddingList.LotDescription = bl.LotDescription;
                biddingList.IsChapter = bl.IsChapter;

                if (bl.BiddingPriceListItems.Count > 0)
                {
                    foreach (var bpli in bl.BiddingPriceListItems)
                    {
                        var priceListItem = new BiddingPriceListItemModel();
                        priceListItem.Id = bpli.Id;
                        priceListItem.InternalId = bpli.InternalId;
                        priceListItem.ItemInternalReference = bpli.InternalReference;
                        priceListItem.ItemDescription = bpli.Description;
                        priceListItem.ItemUnit = bpli.Unit;
                        priceListItem.ItemQuantity = bpli.Quantity;
                        priceListItem.ItemInitialUnitPrice = bpli.InitialUnitPrice;
                        priceListItem.ItemInitialPrice = bpli.InitialPrice;
                        priceListItem.HasDecimalPlace = bpli.HasDecimalPlace;
                        priceListItem.DisplayItemOrder = bpli.DisplayOrder;
                        // A missing minimum bid difference is returned as 0.
                        priceListItem.MinBidDifference = bpli.MinBidDiference.HasValue ? bpli.MinBidDiference.Value : 0;
                        biddingList.BiddingPriceListItems.Add(priceListItem);
                    }
                }

                if (bl.BiddingQuantitativeItems.Count > 0)
                {
                    foreach (var bqi in bl.BiddingQuantitativeItems)
                    {
                        var quantitativeItem = new BiddingQuantitativeItemModel();
                        quantitativeItem.Id = bqi.Id;
                        quantitativeItem.InternalId = bqi.InternalId;
                        quantitativeItem.ItemInternalReference = bqi.InternalReference;
                        quantitativeItem.ItemQuestionContent = bqi.QuestionContent;
                        quantitativeItem.ItemQuestionValue = bqi.QuestionValue;
                        quantitativeItem.HasDecimalPlace = bqi.HasDecimalPlace;
                        quantitativeItem.DisplayItemOrder = bqi.DisplayOrder;
                        biddingList.BiddingQuantitativeItems.Add(quantitativeItem);
                    }
                }

                biddingLists.Add(biddingList);
            }
            auctionModel.BiddingList = biddingLists;

            var evaluationRules = new List<EvaluationRuleModel>();
            // Rules are ordered by the text of their formula.
            foreach (var er in auction.EvaluationRules.OrderBy(c => c.Formula))
            {
                var rule = new EvaluationRuleModel();
                rule.EvaluationItemRules = new List<EvaluationItemRuleModel>();
                rule.EvaluationItemTypeCode = er.EvaluationItemTypeCode;
                rule.EvaluationTypeCode = er.EvaluationTypeCode;
                rule.Formula = er.Formula;
                rule.IsTotalEvaluationFormula = er.IsTotalEvaluationFormula;
                rule.ItemQuestion = er.ItemQuestion;
                rule.LotInternalId = er.LotInternalId;
                rule.VariableKey = er.VariableKey;
                rule.Weight = er.Weight;

                if (er.EvaluationItemRules.Count > 0)
                {
                    foreach (var eir in er.EvaluationItemRules)
                    {
                        var itemRule = new EvaluationItemRuleModel();
                        itemRule.Key = eir.Key;
                        itemRule.Value = eir.Value;
                        rule.EvaluationItemRules.Add(itemRule);
                    }
                }

                evaluationRules.Add(rule);
            }
            auctionModel.EvaluationRules = evaluationRules;

            var auctionBidderLots = new List<AuctionBidderLotModel>();
            foreach (var abl in auction.AuctionBidderLots)
            {
                auctionBidderLots.Add(new AuctionBidderLotModel
                                          {
                                              LotInternalId = abl.LotInternalId,
                                              AuctionId = abl.AuctionId,
                                              BidderCode = abl.BidderCode
                                          });
            }
            auctionModel.AuctionBidderLots = auctionBidderLots;

            // Filtering runs last because it needs the bidders, the bidding lists and the lot
            // links already mapped.
            FilterLotList(auctionModel);

            return auctionModel;
        }

        /// <summary>
        /// This method is used by the Fenlalio, in order to give "a bit" of security to fenlalio users.
        /// This method will filter the AuctionBidderLot list, so that only the bidders
        /// that aren't the owner can only see their specific lot id of each proposal
        /// </summary>
        /// <param name="auction">The AuctionModel whose lot list and bidding list will be filtered
        /// <seealso cref="AuctionModel"/></param>
        private void FilterLotList(AuctionModel auction)
        {
            // With no lot links at all, nothing is filtered and every bidding list is returned.
            if (auction.AuctionBidderLots.Any())
            {
                // The company code comes from a claim of the principal on the current thread, so
                // this needs a ClaimsPrincipal carrying that claim.
                var principal = (ClaimsPrincipal)Thread.CurrentPrincipal;
                var companyCode = principal.Claims.FirstOrDefault(c => c.Type == "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode").Value;

                // When the caller's company is not one of the auction's bidders, the model is
                // returned unfiltered.
                var bidder = auction.Bidders.FirstOrDefault(b => b.CompanyCode == companyCode);
                if (bidder != null)
                {   //Always filter the AuctionBidderLots by AuctionModelAuction id
                    // Links are first limited to this auction's id; an owner then keeps all of
                    // them.
                    auction.AuctionBidderLots = auction.AuctionBidderLots.Where(x => x.AuctionId == auction.Id).ToList();
                    
                    //Filter the lot id given to the AuctionBidderLot if the bidder is not the auction owner 
                    if (!bidder.IsOwner)
                        auction.AuctionBidderLots = auction.AuctionBidderLots.Where(x => x.BidderCode == companyCode).ToList();


                    // Worked example: links A to company X and B to company Y. For non-owner X
                    // only A remains, so only bidding lists whose LotInternalId is A are kept.
                    var qualifiedBiddings = new List<BiddingListModel>(); 
                    foreach (var auctionBidderLot in auction.AuctionBidderLots)
                    {
                        var biddingList = new BiddingListModel();
                        biddingList = auction.BiddingList.FirstOrDefault(x => x.LotInternalId == auctionBidderLot.LotInternalId);
                        if (biddingList != null)
                        {
                            qualifiedBiddings.Add(biddingList);
                        }
                    }
                    // Keeps every bidding list whose lot matches a remaining link, so several
                    // lists that share the same lot all stay.
                    auction.BiddingList = auction.BiddingList.Where(x => qualifiedBiddings.Any(z => z.LotInternalId == x.LotInternalId)).ToList();

                }
            }
        }

        /// <summary>
        /// Builds a DataTables server-side response for the auction grid: paging, sorting and
        /// search are delegated to DataTableFilter, and each row is shaped as a JSON object.
        /// </summary>
        public virtual object GetAuctions(DataTablesParam param)
        {
            // These column names and colType are handed to DataTableFilter together with the
            // request.
            string[] colName = { "id", "createdOnUtc", "title", "startDate", "endDate", "originalStartDate", "originalEndDate", "auctionStateCode", "auctionVersionCode", "testAuction" };
            DataType[] colType = { DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString, DataType.tString };

            var auctions = _auctionRepository.TableNoTracking;
            var bidders = _bidderRepository.TableNoTracking;
            // A deferred query over owner bidders; it runs once for each row below.
            var owners = bidders.Where(b => b.IsOwner == true);

            // Counted before filtering, this becomes recordsTotal. The filter's out value becomes
            // recordsFiltered.
            int count = auctions.Count();
            int totalRecords = 0;

            var filter = new DataTableFilter();
            // The filter returns the filtered, sorted and paged query, which is cast back to
            // IQueryable<Auction>.
            auctions = filter.FilterPagingSortingSearch(param, auctions, out totalRecords, colName, colType) as IQueryable<Auction>;

            var ret = auctions.ToList();

            dynamic d = new Newtonsoft.Json.Linq.JObject();
            // draw echoes the request's sEcho as an integer so the grid can match this response to
            // its request.
            d.draw = Convert.ToInt32(param.sEcho);
            d.recordsTotal = count;
            d.recordsFiltered = totalRecords;
            d.data = new Newtonsoft.Json.Linq.JArray();

            foreach (var data in ret)
            {
                var auctionID = data.Id;
                dynamic value = new Newtonsoft.Json.Linq.JObject();

                value.id = data.Id;
                value.createdOnUtc = data.CreatedOnUtc;
                value.title = data.Title;
                value.startDate = data.StartDate;
                value.endDate = data.EndDate;
                value.originalStartDate = data.OriginalStartDate;
                value.originalEndDate = data.OriginalEndDate;
                value.auctionStateCode = data.AuctionStateCode;
                value.auctionVersionCode = data.AuctionVersionCode;
                value.testAuction = data.TestAuction;
                // Runs its own owner query per row to get the company name; each listed auction is
                // expected to have an owner bidder.
                value.companyName = owners.FirstOrDefault(b => b.AuctionId == auctionID).CompanyName;

                d.data.Add(value);
            }

            return d;
        }

        /// <summary>
        /// Opens the auctions whose start time has passed. A state filter takes precedence when
        /// both filters are given; an execution-state filter also skips auctions whose PauseOptions
        /// is "None". Giving neither throws.
        /// </summary>
        public virtual void StartAuctions(AuctionStateEnum? state, AuctionExecutionStateEnum? executionState, IAuditService auditService)
        {
            var auctions = new List<Auction>();

            if (state.HasValue)
                auctions = _auctionRepository.TableNoTracking.Where(c =>
                                      c.AuctionStateCode.ToLower() == state.ToString().ToLower() &&
                                      c.StartDate <= DateTime.UtcNow).ToList();
            else if (executionState.HasValue)
                auctions = _auctionRepository.TableNoTracking.Where(c =>
                                      c.AuctionExecutionStateCode.ToLower() == executionState.ToString().ToLower() &&
                                      c.StartDate <= DateTime.UtcNow &&
                                      !c.PauseOptions.Equals("None")).ToList();
            else
                throw new ArgumentNullException("executionState", "At least one parameter must be defined");



            // Each auction is handled in its own try block, so one failure is logged and the rest
            // are still opened.
            foreach (var auction in auctions)
            {
                try
                {
                    UpdateAuctionStateAndNotifyNext(auction, AuctionStateEnum.Opened, null, string.Empty, auditService);
                }
                catch (Exception ex)
                {
                    // Failures are written both to the audit log and to the Windows event log.
                    LogError(auction, "Can't start Auction id: " + auction.Id, ex, auditService);
                }
            }
        }

        /// <summary>
        /// Terminates opened auctions whose end time has passed and logs each failure without
        /// stopping the loop.
        /// </summary>
        public virtual void FinishAuctions(IAuditService auditService)
        {
            // A missing IgnorePauseToFinishAuction setting means true. bool.Parse accepts only
            // "true" or "false" in any letter case, and other text throws here.
            bool ignorePausedAuctions = ConfigurationManager.AppSettings["IgnorePauseToFinishAuction"] != null ?
                                            bool.Parse(ConfigurationManager.AppSettings["IgnorePauseToFinishAuction"]) : true;
            var auctions = new List<Auction>();

            if (ignorePausedAuctions)
            {
                //This will also finish auctions that have a paused executionState
                auctions = _auctionRepository.TableNoTracking.Where(c =>
                                      c.AuctionStateCode.ToLower() == AuctionStateEnum.Opened.ToString().ToLower() &&
                                      c.EndDate <= DateTime.UtcNow).ToList();
            }
            else
            {
                // When paused auctions are not ignored, auctions whose execution state is "Paused"
                // stay open past their end date.
                auctions = _auctionRepository.TableNoTracking.Where(c =>
                                      c.AuctionStateCode.ToLower() == AuctionStateEnum.Opened.ToString().ToLower() &&
                                      c.EndDate <= DateTime.UtcNow &&
                                      !c.AuctionExecutionStateCode.Equals("Paused")).ToList();
            }


            foreach (var auction in auctions)
            {
                try
                {
                    // Terminated is passed with empty comments, so the audit entry carries no
                    // comment text.
                    UpdateAuctionStateAndNotifyNext(auction, AuctionStateEnum.Terminated, string.Empty, string.Empty, auditService);
                }
                catch (Exception ex)
                {
                    LogError(auction, "Can't stop Auction id: " + auction.Id, ex, auditService);
                }
            }
        }


        /// <summary>
        /// Changes the auction's state, tells CommunicateWithNext, updates and publishes the cache
        /// entry, persists as a fallback, and audits. The caller's auction object is changed in
        /// place.
        /// </summary>
        public virtual void UpdateAuctionStateAndNotifyNext(Auction auction, AuctionStateEnum state, string comments, string ipAddress, IAuditService auditService)
        {
            //If we try to start, pause or finish an auction that has been closed, we do nothing.
            if (auction.AuctionStateCode == AuctionStateEnum.Canceled.ToString() ||
                auction.AuctionStateCode == AuctionStateEnum.Terminated.ToString())
                return;

            // Opened also sets the execution state to Opened; other states leave the execution
            // state as it was.
            auction.AuctionStateCode = state.ToString();
            if (state == AuctionStateEnum.Opened)
                auction.AuctionExecutionStateCode = AuctionExecutionStateEnum.Opened.ToString();

            if (state != AuctionStateEnum.Canceled)
            {
                // If this call throws, the cache, publish and audit steps below are skipped;
                // StartAuctions and FinishAuctions catch and log that.
                CommunicateWithNext.NotifyNext_State(auction.Id, state.ToString(), "FENLALIO", "System", auction.EndDate);
            }
            else
            {
                //Chagnes for ticket 1500 (CancelAuction), this is responsabile to communicate the auction cancel to the next distribution portal
                CommunicateWithNext.NotifyNext_CancelState(auction.Id, state.ToString(), "FENLALIO", "System", comments);
            }

            //Sends auction change to the cacheService, updating the cache and notifying the signalR hub of this change
            _cacheService.Set<Auction>(auction, "hash:auction:id>statecode", auction.AuctionStateCode, "Id");
            // The returned value is the number of receivers of the "Auction" message.
            long returned = _cacheService.PublishMessage("Auction", auction);

            // A zero count is the only case where the database is written; a Guid.Empty id is
            // inserted and any other id is updated.
            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }

            // Audited after persistence, using the auction's end date for the time-left parts of
            // pause and cancel comments.
            auditAuctionState(auction.Id, state, comments, ipAddress, auction.EndDate, auditService);
        }

        /// <summary>
        /// Ends the participation of a bidder: Next is told (finish notification for the company), which notifies the buyer, and the event is audited
        /// </summary>
        public virtual void FinishParticipationAndNotifyBuyer(Auction auction, string companyCode, string comments, string ipAddress, IAuditService auditService)
        {
            // Only the auction id and the company code come from the arguments; the other values
            // passed are fixed.
            CommunicateWithNext.NotifyNext_FinishNotification(auction.Id, 0, companyCode, "System");

            // Recorded as a Bidder event of subtype End, with the caller's comments and IP
            // address.
            auditService.CreateEventLog(EventHistoryTypeEnum.Bidder, EventHistorySubTypeEnum.End, auction.Id, companyCode, string.Empty, ipAddress, comments);
        }

        /// <summary>
        /// Same steps as UpdateAuctionStateAndNotifyNext, but without the CommunicateWithNext call.
        /// </summary>
        public virtual void UpdateAuctionState(Auction auction, AuctionStateEnum state, string comments, string ipAddress, IAuditService auditService)
        {
            //If we try to start, pause or finish an auction that has been closed, we do nothing.
            if (auction.AuctionStateCode == AuctionStateEnum.Canceled.ToString() ||
                auction.AuctionStateCode == AuctionStateEnum.Terminated.ToString())
                return;

            auction.AuctionStateCode = state.ToString();
            if (state == AuctionStateEnum.Opened)
                auction.AuctionExecutionStateCode = AuctionExecutionStateEnum.Opened.ToString();

            // The cache entry is set with the state-code hash before the publish, so readers of
            // the cache see the new state.
            _cacheService.Set<Auction>(auction, "hash:auction:id>statecode", auction.AuctionStateCode, "Id");

            //Sends auction change to the cacheService, updating the cache and notifying the signalR hub of this change
            long returned = _cacheService.PublishMessage("Auction", auction);

            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }

            auditAuctionState(auction.Id, state, comments, ipAddress, auction.EndDate, auditService);
        }

        /// <summary>
        /// Chooses the audit subtype for the new state and formats the comment text; the fields are
        /// joined with "|||".
        /// </summary>
        private void auditAuctionState(Guid auctionId, AuctionStateEnum state, string comments, string ipAddress, DateTime endDate, IAuditService auditService)
        {
            // Terminated and any state not listed below keep this subtype and an empty comment.
            var eventHistorySubType = EventHistorySubTypeEnum.BackOfficeUserAction;
            string lastComments = String.Empty;
            string userCode = String.Empty;
            string companyCode = String.Empty;
            string ipAddressValue = String.Empty;

            switch (state)
            {
                case AuctionStateEnum.Opened:
                    eventHistorySubType = EventHistorySubTypeEnum.OpenAuction;
                    break;
                case AuctionStateEnum.Closed:
                    eventHistorySubType = EventHistorySubTypeEnum.CloseAuction;
                    // Closed stores the caller's comments behind a "Deprecated" prefix.
                    lastComments = "Deprecated|||" + comments;
                    break;
                case AuctionStateEnum.Terminated:
                    eventHistorySubType = EventHistorySubTypeEnum.BackOfficeUserAction;
                    break;
                case AuctionStateEnum.Paused:
                    eventHistorySubType = EventHistorySubTypeEnum.PauseAuction;
                    var now = DateTime.UtcNow;
                    var diff = endDate.Subtract(now);

                    // Worked example: with 10 minutes 30 seconds left, TotalMinutes is 10.5 and
                    // truncates to 10, and Seconds is 30, giving "Pause|||comments|||10|||30".
                    // Both numbers are negative once the end date has passed.
                    lastComments = "Pause|||" + comments + "|||" + (int)diff.TotalMinutes + "|||" + diff.Seconds;
                    break;
                case AuctionStateEnum.Canceled:
                    eventHistorySubType = EventHistorySubTypeEnum.CancelAuction;
                    var nowc = DateTime.UtcNow;
                    var diffc = endDate.Subtract(nowc);
                    lastComments = "Cancel|||" + comments + "|||" + (int)diffc.TotalMinutes + "|||" + diffc.Seconds;

                    // Only a cancel records the company and user codes from the current
                    // principal's claims, and the IP address; other states log empty values for
                    // all three.
                    var principal = (ClaimsPrincipal)Thread.CurrentPrincipal;
                    companyCode = principal.Claims.FirstOrDefault(c => c.Type == "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInCompanyCode").Value;
                    userCode = principal.Claims.FirstOrDefault(c => c.Type == "http://www.alnedex.com/AlneDex.STS.Claim/LoggedInUserCode").Value;
                    ipAddressValue = ipAddress;
                    break;
            }

            // All state changes are logged as Admin events.
            auditService.CreateEventLog(EventHistoryTypeEnum.Admin, eventHistorySubType, auctionId, companyCode, userCode,
                                        ipAddressValue, lastComments);
        }



        /// <summary>
        /// Sets the execution state, adjusts dates for a pause or a reopen, and then caches,
        /// publishes and persists as a fallback. It makes no CommunicateWithNext call and writes no
        /// audit entry.
        /// </summary>
        public virtual void UpdateAuctionExecutionState(Auction auction, AuctionExecutionStateEnum state, DateTime? startDateTime, DateTime? endDateTime, string comments)
        {
            // While the auction state is "Paused" and the start lies in the future, the execution
            // state becomes the Started member's name instead of the requested one.
            if (auction.AuctionStateCode == "Paused" && auction.StartDate > DateTime.UtcNow)
                auction.AuctionExecutionStateCode = AuctionStateEnum.Started.ToString();
            else
                auction.AuctionExecutionStateCode = state.ToString();

            if (state == AuctionExecutionStateEnum.Paused)
            {
                // For Individual or Global pause options, both startDateTime and endDateTime must
                // have values, because .Value is read on each.
                if (auction.PauseOptions == AuctionPauseOptionEnum.Individual.ToString() || auction.PauseOptions == AuctionPauseOptionEnum.Global.ToString())
                {
                    auction.StartDate = startDateTime.Value.ToUniversalTime();
                    auction.EndDate = endDateTime.Value.ToUniversalTime();
                }
            }

            // Reopening also sets the auction state to Opened and restarts the clock at the
            // current UTC time.
            if (state == AuctionExecutionStateEnum.Opened)
            {
                auction.AuctionStateCode = AuctionStateEnum.Opened.ToString();
                auction.StartDate = DateTime.UtcNow;
                // The end date changes only when one is supplied; otherwise the existing end date
                // stays.
                if (endDateTime.HasValue && endDateTime.HasValue)
                    auction.EndDate = endDateTime.Value.ToUniversalTime();
            }

            //Send auction changes to the cacheService, updating the cache and notifying the signalR hub of this change
            _cacheService.Set<Auction>(auction, "hash:auction:id>executionstatecode", auction.AuctionExecutionStateCode, "Id");
            // Same publish-then-fallback persistence as in the other update methods.
            long returned = _cacheService.PublishMessage("Auction", auction);

            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }
        }

        /// <summary>
        /// Sets both the state and the execution state in one call, notifies CommunicateWithNext,
        /// and updates both cache hashes. Unlike UpdateAuctionState, it also changes auctions that
        /// are already Canceled or Terminated, and it writes no audit entry.
        /// </summary>
        public virtual void UpdateAuctionStateAndExecutionState(Auction auction, AuctionStateEnum state, AuctionExecutionStateEnum executionState, DateTime? startDateTime, DateTime? endDateTime, string comments)
        {
            auction.AuctionStateCode = state.ToString();
            if (state == AuctionStateEnum.Opened)
                auction.AuctionExecutionStateCode = AuctionExecutionStateEnum.Opened.ToString();

            // A cancel passes the comments; other states pass endDateTime, which may be null.
            if (state == AuctionStateEnum.Canceled)
            {
                //Chagnes for ticket 1500 (CancelAuction), this is responsabile to communicate the auction cancel to the next distribution portal
                CommunicateWithNext.NotifyNext_CancelState(auction.Id, state.ToString(), "FENLALIO", "System", comments);
            }
            else
            {
                // For Opened, the execution code sent is the one set just above, which is
                // "Opened".
                if (state == AuctionStateEnum.Opened)
                    CommunicateWithNext.NotifyNext_State(auction.Id, auction.AuctionExecutionStateCode, "FENLALIO", "System", endDateTime);
                else
                    CommunicateWithNext.NotifyNext_State(auction.Id, state.ToString(), "FENLALIO", "System", endDateTime);
            }

            // This overwrites the execution state set above with the requested one, except for a
            // paused auction whose start is still in the future.
            if (auction.AuctionStateCode == "Paused" && auction.StartDate > DateTime.UtcNow)
                auction.AuctionExecutionStateCode = AuctionStateEnum.Started.ToString();
            else
                auction.AuctionExecutionStateCode = executionState.ToString();

            if (executionState == AuctionExecutionStateEnum.Paused)
            {
                // Only the TimeSet and Comment pause options take the new dates here; a null
                // argument keeps the current date.
                if (auction.PauseOptions == AuctionPauseOptionEnum.TimeSet.ToString() || auction.PauseOptions == AuctionPauseOptionEnum.Comment.ToString())
                {
                    auction.StartDate = startDateTime?.ToUniversalTime() ?? auction.StartDate;
                    auction.EndDate = endDateTime?.ToUniversalTime() ?? auction.EndDate;
                }
            }

            // An opened execution state restarts the clock at the current UTC time and, when
            // given, moves the end date.
            if (executionState == AuctionExecutionStateEnum.Opened)
            {
                auction.AuctionStateCode = AuctionStateEnum.Opened.ToString();
                auction.StartDate = DateTime.UtcNow;
                if (endDateTime.HasValue && endDateTime.HasValue)
                    auction.EndDate = endDateTime.Value.ToUniversalTime();
            }

            //Send auction changes to the cacheService, updating the cache and notifying the signalR hub of this change
            _cacheService.Set<Auction>(auction, "hash:auction:id>executionstatecode", auction.AuctionExecutionStateCode, "Id");
            // Both the execution-state hash and the state hash are refreshed, because both values
            // may have changed.
            _cacheService.Set<Auction>(auction, "hash:auction:id>statecode", auction.AuctionStateCode, "Id");
            long returned = _cacheService.PublishMessage("Auction", auction);

            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }
        }

        /// <summary>
        /// Counts one more bid placed during extra time; a null count becomes 1, otherwise the
        /// count rises by one.
        /// </summary>
        public void IncrementBidsInExtraTime(Auction auction)
        {
            if (!auction.BidsInExtraTime.HasValue)
                auction.BidsInExtraTime = 1;
            else
                auction.BidsInExtraTime = auction.BidsInExtraTime + 1;

            // Cached without a hash key, then published and persisted as a fallback like the other
            // updates.
            _cacheService.Set<Auction>(auction);
            long returned = _cacheService.PublishMessage("Auction", auction);

            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }
        }

        /// <summary>
        /// Reads the auction from the cache or the database and resolves its CurrencyCode through
        /// the common service. Returns null when no auction matches.
        /// </summary>
        public virtual Currency GetAuctionCurrency(string auctionId)
        {
            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            Auction auction = null;
            auction = _cacheService.Get<Auction>(auctionId);

            if (auction == null)
            {
                auction = _auctionRepository.TableNoTracking.FirstOrDefault(c => c.Id == lookupGuid);
                if (auction != null)
                {
                    _cacheService.Set<Auction>(auction);
                }
            }

            if (auction != null)
            {
                return _commonService.GetCurrency(auction.CurrencyCode);
            }
            return null;
        }

        /// <summary>
        /// Returns an anonymous object with the decimal count, the integer digit count and the
        /// timezone difference used when displaying numbers and times.
        /// </summary>
        public virtual object GetAuctionAditionalInfo(string auctionId, string companyCode)
        {
            int defaultDecimalNum = 2;
            int defaultTotalNum = 5;

            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            Auction auction = null;
            auction = _cacheService.Get<Auction>(auctionId);

            if (auction == null)
            {
                auction = _auctionRepository.TableNoTracking.FirstOrDefault(c => c.Id == lookupGuid);
                if (auction != null)
                {
                    _cacheService.Set<Auction>(auction);
                }
            }

            if (auction != null)
            {
                defaultDecimalNum = auction.DecimalNum.HasValue ? auction.DecimalNum.Value : 2;
                // The integer digits are TotalNum minus the decimals: TotalNum 8 with DecimalNum 3
                // gives 5, and TotalNum 8 with no DecimalNum gives 8 − 2 = 6.
                defaultTotalNum = auction.TotalNum.HasValue ? auction.TotalNum.Value - defaultDecimalNum : 5;
            }

            // Difference is null when the auction is not found, or when the timezone helper finds
            // no zone.
            var timezoneDifference = auction != null
                                         ? GetTimezoneDifference(lookupGuid, auction.TimeZoneCode, auction.StartDate, companyCode)
                                         : null;

            return new { DefaultDecimalNum = defaultDecimalNum, TotalNumMinusDecimal = defaultTotalNum, Difference = timezoneDifference };
        }

        /// <summary>
        /// Returns the hour offset of the auction's zone or, when the auction has none, of this
        /// company's bidder zone. Returns null when neither the bidder nor the zone row can be
        /// found.
        /// </summary>
        public double? GetTimezoneDifference(Guid auctionId, string auctionTimeZoneCode, DateTime referenceDate, string companyCode)
        {
            string timeZoneCode = string.Empty;

            if (string.IsNullOrEmpty(auctionTimeZoneCode))
            {
                var bidder = _bidderRepository.TableNoTracking.FirstOrDefault(b => b.AuctionId == auctionId && b.CompanyCode == companyCode);
                if (bidder == null)
                {
                    return null;
                }
                timeZoneCode = bidder.TimesZoneCode;
            }
            else
            {
                timeZoneCode = auctionTimeZoneCode;
            }

            var timezone = _timezoneRepository.TableNoTracking.FirstOrDefault(tz => tz.Code == timeZoneCode);
            if (timezone == null)
            {
                return null;
            }

            // The code must also match an installed system zone, by display name or by Id, or
            // First throws.
            var timeZoneInfo = TimeZoneInfo.GetSystemTimeZones().First(inList => inList.DisplayName == timezone.Code || inList.Id == timezone.Code);

            // Worked example: a stored Difference of 1.0 gives 2.0 when daylight saving time is in
            // effect at referenceDate, and 1.0 otherwise.
            return timezone.Difference + (timeZoneInfo.IsDaylightSavingTime(referenceDate) ? 1 : 0);
        }

        /// <summary>
        /// Same rule as GetTimezoneDifference, using the auction's StartDate as the reference date.
        /// Here only a null zone code falls back to the bidder's zone; an empty code is looked up
        /// as it is.
        /// </summary>
        public double? GetAuctionTimezoneDifference(string auctionId, string companyCode)
        {
            var auction = GetAuctionSimpleById(auctionId);

            if (auction == null)
            {
                return null;
            }

            string timeZoneCode;
            if (auction.TimeZoneCode == null)
            {
                // Guid.Parse does not fail here, because GetAuctionSimpleById has already checked
                // that the id parses.
                var auctionGuid = Guid.Parse(auctionId);
                var bidder = _bidderRepository.TableNoTracking.FirstOrDefault(b => b.AuctionId == auctionGuid && b.CompanyCode == companyCode);
                if (bidder == null)
                {
                    return null;
                }
                timeZoneCode = bidder.TimesZoneCode;
            }
            else
            {
                timeZoneCode = auction.TimeZoneCode;
            }

            var timezone = _timezoneRepository.TableNoTracking.FirstOrDefault(tz => tz.Code == timeZoneCode);
            if (timezone == null)
            {
                return null;
            }
            var timeZoneInfo = TimeZoneInfo.GetSystemTimeZones().First(inList => inList.DisplayName == timezone.Code || inList.Id == timezone.Code);

            return timezone.Difference + (timeZoneInfo.IsDaylightSavingTime(auction.StartDate) ? 1 : 0);
        }

        private static void LogError(Auction auction, string message, Exception ex, IAuditService auditService)
        {
            // The audit log entry uses Guid.Empty as its first id and an empty string for the
            // company.
            auditService.CreateLog(LogLevelEnum.Error, Guid.Empty, auction.Id, "", message, ex);
            // Also written to the Windows event log under the "AuctionService" source, with the
            // id, the message, and the exception's messages and stack trace.
            using (EventLog log = new EventLog())
            {
                log.Source = "AuctionService";
                log.WriteEntry(
                       (auction != null ? auction.Id.ToString() : "no auction id provided") + Environment.NewLine +
                       message + Environment.NewLine +
                       (ex != null ? ExceptionExtensions.GetAllMessagesAndStackTrace(ex) : ""), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Reads the bidders straight from the repository, without using the cache.
        /// </summary>
        public virtual List<BidderList> GetBiddersList(string auctionId)
        {
            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return _bidderRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid).ToList();
        }

        /// <summary>
        /// Returns the bidder row for this company in this auction, or null when there is none.
        /// </summary>
        public virtual BidderList GetBidder(string auctionId, string companyCode)
        {
            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (string.IsNullOrEmpty(companyCode)) throw new ArgumentNullException("CompanyCode parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return _bidderRepository.TableNoTracking.FirstOrDefault(c => c.AuctionId == lookupGuid && c.CompanyCode == companyCode);
        }

        /// <summary>
        /// This lookup and the three below share one pattern: check the cache by the code text,
        /// then fall back to a case-insensitive match on Code in the database and cache what was
        /// found.
        /// </summary>
        public virtual AuctionState GetAuctionState(string code)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentNullException("AuctionStateCode parameter could not be null");

            var auctionState = _cacheService.Get<AuctionState>(code);
            if (auctionState == null)
            {
                auctionState = _auctionStateRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (auctionState != null)
                {
                    _cacheService.Set<AuctionState>(auctionState);
                }
            }

            return auctionState;
        }

        /// <summary>
        /// Throws ArgumentNullException for an empty code, which GetAuction relies on since every
        /// auction has a type code.
        /// </summary>
        public virtual AuctionType GetAuctionType(string code)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentNullException("AuctionTypeCode parameter could not be null");

            var auctionType = _cacheService.Get<AuctionType>(code);
            if (auctionType == null)
            {
                auctionType = _auctionTypeRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (auctionType != null)
                {
                    _cacheService.Set<AuctionType>(auctionType);
                }
            }

            return auctionType;
        }

        public virtual AuctionEvaluationType GetAuctionEvaluationType(string code)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentNullException("AuctionEvaluationTypeCode parameter could not be null");

            var auctionEvaluationType = _cacheService.Get<AuctionEvaluationType>(code);
            if (auctionEvaluationType == null)
            {
                auctionEvaluationType = _auctionEvaluationTypeRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (auctionEvaluationType != null)
                {
                    _cacheService.Set<AuctionEvaluationType>(auctionEvaluationType);
                }
            }
            return auctionEvaluationType;
        }

        public virtual AuctionVersion GetAuctionVersion(string code)
        {
            if (string.IsNullOrEmpty(code)) throw new ArgumentNullException("AuctionVersionCode parameter could not be null");

            var auctionVersion = _cacheService.Get<AuctionVersion>(code);
            if (auctionVersion == null)
            {
                auctionVersion = _auctionVersionRepository.TableNoTracking.FirstOrDefault(c => c.Code.ToLower() == code.ToLower());
                if (auctionVersion != null)
                {
                    _cacheService.Set<AuctionVersion>(auctionVersion);
                }
            }
            return auctionVersion;
        }

        /// <summary>
        /// Matches the user code case-insensitively within one auction, and caches a found user.
        /// </summary>
        public virtual User GetUser(string auctionId, string userCode)
        {
            Guid lookupGuid;

            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Could not parse the guid", "lookupGuid");
            if (string.IsNullOrEmpty(userCode)) throw new ArgumentException("UserCode not exists");

            User user = _userRepository.TableNoTracking.FirstOrDefault(c => c.UserCode.ToLower() == userCode.ToLower() && c.AuctionId == lookupGuid);

            if (user != null)
            {
                _cacheService.Set<User>(user);
            }

            return user;
        }

        /// <summary>
        /// Caches the whole list with the user hash keyed by auction id, but only when at least one
        /// user exists.
        /// </summary>
        public virtual List<User> GetAllUsers(string auctionId)
        {
            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var query = _userRepository.TableNoTracking.Where(c => c.AuctionId == lookupGuid).ToList();
            if (query.Count > 0)
                _cacheService.SetAll<User>(query, "hash:user:id>auctionId",auctionId,"Id");
            return query;
        }

        /// <summary>
        /// Loads the rules with their item rules and caches the list only when it is not empty.
        /// </summary>
        public virtual List<EvaluationRule> GetEvaluationRulesList(string auctionId)
        {
            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var query = _evaluationRuleRepository.TableNoTracking.Include(c => c.EvaluationItemRules).Where(c => c.AuctionId == lookupGuid).ToList();
            if (query.Count() > 0)
            {
                _cacheService.Set<List<EvaluationRule>>(query);
            }
            return query;
        }

        /// <summary>
        /// Adds the given seconds to the end date and returns the new end date, for example
        /// 12:00:00 plus 90 seconds gives 12:01:30. The seconds must be at least 1.
        /// </summary>
        public DateTime ManualExtendAuctionTime(string auctionId, int seconds)
        {
            DateTime newEndDate = new DateTime();

            if (seconds < 1)
            {
                throw new ArgumentOutOfRangeException("Seconds parameter must be greater than 0");
            }

            Guid lookupGuid;
            if (string.IsNullOrEmpty(auctionId)) throw new ArgumentNullException("AuctionId parameter could not be null");
            if (!Guid.TryParse(auctionId, out lookupGuid)) throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            Auction auction = null;
            auction = _cacheService.Get<Auction>(auctionId);

            if (auction == null)
            {
                // The database copy is not cached before the extension; the Set below stores the
                // extended version.
                auction = _auctionRepository.TableNoTracking.FirstOrDefault(a => a.Id == lookupGuid);
            }

            if (auction == null)
            {
                throw new Exception("Auction not found");
            }

            // A null ExtraTimeManualAllow counts as allowed; only false refuses, with an
            // UnauthorizedAccessException.
            if (auction.ExtraTimeManualAllow == true || auction.ExtraTimeManualAllow == null)
            {
                auction.EndDate = auction.EndDate.AddSeconds(seconds);

                newEndDate = auction.EndDate;

                //Sends auction change to the cacheService, updating the cache and notifying the signalR hub of this change
                _cacheService.Set<Auction>(auction, "hash:auction:id>executionstatecode", auction.AuctionExecutionStateCode.ToString(), "Id");
                long returned = _cacheService.PublishMessage("Auction", auction);

                if (returned == 0)
                { // No subscribers yet.
                    // Fallback to database to persist the changes.
                    if (auction.Id == Guid.Empty)
                        _auctionRepository.Insert(auction);
                    else
                        _auctionRepository.Update(auction);
                }
            }
            else
            {
                throw new UnauthorizedAccessException("Cannot perform a manual time change");
            }

            return newEndDate;
        }

        /// <summary>
        /// Puts the auction into extra time and extends its end when it is close enough to the end.
        /// Returns the changed auction after caching, publishing and fallback persistence.
        /// </summary>
        public Auction AutomaticExtraTime(Guid auctionId, IAuditService _auditService)
        {
            var newEndDate = new DateTime();

            if (auctionId == Guid.Empty) throw new ArgumentNullException("AuctionId parameter could not be null");
            Auction auction = null;
            auction = _cacheService.Get<Auction>(auctionId.ToString());

            if (auction == null)
            {
                auction = _auctionRepository.Table.FirstOrDefault(a => a.Id == auctionId);
            }

            if (auction == null)
            {
                throw new Exception("Auction not found");
            }

            // An auction already in Extra has one subtracted from ExtraTimeMaximumBids, with null
            // staying null; any other auction moves into Extra.
            if (auction.AuctionExecutionStateCode == AuctionExecutionStateEnum.Extra.ToString())
            {
                auction.ExtraTimeMaximumBids = auction.ExtraTimeMaximumBids != null
                                                   ? (auction.ExtraTimeMaximumBids - 1)
                                                   : null;
            }
            else
            {
                auction.AuctionExecutionStateCode = AuctionExecutionStateEnum.Extra.ToString();
            }

            var minutesLeft = auction.EndDate.Subtract(DateTime.UtcNow).TotalMinutes;
            // Worked example: with the default threshold of 2 minutes, 1.5 minutes left and an
            // ExtraTimePeriod of 3, 180 seconds are added. A null or non-positive period adds 120.
            // With 5 minutes left nothing is added, but the state change is still published.
            var secondsToBeAdded = (auction.ExtraTimeLastMinutesStartPeriod ?? 2) > minutesLeft
                                       ? ((auction.ExtraTimePeriod > 0 && auction.ExtraTimePeriod != null)
                                              ? (auction.ExtraTimePeriod * 60): 120)
                                              : null;

            if (secondsToBeAdded != null)
            {
                auction.EndDate = auction.EndDate.AddSeconds(secondsToBeAdded.Value);

                newEndDate = auction.EndDate;

                // The audit entry records the number of added seconds as text.
                _auditService.CreateEventLog(EventHistoryTypeEnum.Admin, EventHistorySubTypeEnum.AutomaticAuctionExtended, auctionId, string.Empty, string.Empty,
                                    string.Empty, secondsToBeAdded.ToString());
            }

            //Sends auction change to the cacheService, updating the cache and notifying the signalR hub of this change
            _cacheService.Set<Auction>(auction, "hash:auction:id>executionstatecode", auction.AuctionExecutionStateCode.ToString(), "Id");
            long returned = _cacheService.PublishMessage("Auction", auction);

            if (returned == 0)
            { // No subscribers yet.
                // Fallback to database to persist the changes.
                if (auction.Id == Guid.Empty)
                    _auctionRepository.Insert(auction);
                else
                    _auctionRepository.Update(auction);
            }

            // The same instance that was changed and published is returned, so the caller sees the
            // new end date and execution state.
            return auction;
        }

        #endregion
    }
}
