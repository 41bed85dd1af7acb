/*
 * Builds auction reports and writes them to files: a PDF summary of an auction, an Excel workbook,
 * a PDF rendered from caller-supplied HTML, a conversation PDF and an event-log export. The PDF
 * path loads the auction, its bids and localized resources, then walks the bidding list to total
 * initial prices and best bids. It builds several report model lists per bidder and per bid
 * according to the auction version (Global, Lot or International), and hands them all to
 * PDFHelper. Each report method checks the auction id before starting background work, so a bad id
 * throws to the caller rather than faulting the returned task.
 */
using alveLix.Core.Domain.Biddings;
using alveLix.Services.Auctions;
using alveLix.Services.Audit;
using alveLix.Services.Bid;
using alveLix.Services.Helpers;
using alveLix.Services.Localization;
using alveLix.Services.Models;
using alveLix.Services.Users;
using alveLix.Services.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using alveLix.Core.Domain.Auctions;

namespace alveLix.Services.Report
{
    public class ReportService : IReportService
    {
        #region Ctor

        /// <summary>
        /// Services injected once through the constructor and only read afterwards; the PDF path
        /// uses auction, bid and localization data, and the event-log export goes entirely through
        /// the audit service.
        /// </summary>
        private readonly IAuctionService _auctionService;
        private readonly IBidService _bidService;
        private readonly IUserService _userService;
        private readonly ILocalizationService _localizationService;
        private readonly IAuditService _auditService;

        public ReportService(IAuctionService auctionService, IBidService bidService, IUserService userService, ILocalizationService localizationService, IAuditService auditService)
        {
            _auctionService = auctionService;
            _bidService = bidService;
            _userService = userService;
            _localizationService = localizationService;
            _auditService = auditService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Public PDF entry without administrator text: it delegates to the private builder with a
        /// null additional-info value, so the report model's AdditionalInfo stays null.
        /// </summary>
        public virtual Task GetAuctionPDFReport(string auctionId, string filePath, string languageCode)
        {
            return GetAuctionPDFReport(auctionId, filePath, languageCode, null);
        }

        /// <summary>
        /// Writes the auction PDF report with the additional information the administrator adds
        /// </summary>
        public virtual Task GetAuctionAdminPDFReport(string auctionId, string filePath, string languageCode, string reportAdditionalInfo)
        {
            return GetAuctionPDFReport(auctionId, filePath, languageCode, reportAdditionalInfo);
        }

        /// <summary>
        /// Exports the event logs of an auction, filtered by the advanced filter, to an Excel file
        /// </summary>
        public virtual Task GetEventLogsToExport(string auctionId, string filePath, string languageCode, string marketCode, string rightsHolderCode, JArray sports, FilterModel filter, AdvancedFilterModel advancedFilter)
        {
            // Fetches the filtered log rows first, then passes them back to the audit service,
            // which writes the file at filePath; of the filter arguments, only advancedFilter
            // reaches either call.
            var data = _auditService.GetDataEventLogsToExport(auctionId, languageCode, advancedFilter);
            return _auditService.GetEventLogsToExport(data, auctionId, languageCode, advancedFilter, filePath);
        }

        /// <summary>
        /// Core PDF builder shared by the normal and admin entry points. Localized resources are
        /// loaded and the id is checked synchronously: an empty id throws ArgumentNullException and
        /// a non-GUID id throws ArgumentException before any task starts. All data loading,
        /// computation and file writing then run inside Task.Run, so errors from those steps
        /// surface through the returned task.
        /// </summary>
        private Task GetAuctionPDFReport(string auctionId, string filePath, string languageCode, string reportAdditionalInfo)
        {
            var languages = _localizationService.GetResourcesLocaleString(languageCode);
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid))
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return Task.Run(() =>
            {
                var auction = _auctionService.GetAuction(auctionId);
                // Expects the auction to have a bidder flagged as owner; if none exists,
                // FirstOrDefault returns null and reading CompanyCode throws inside the task.
                var owner = auction.Bidders.FirstOrDefault(bidder => bidder.IsOwner).CompanyCode;
                var biddingBids = _bidService.GetBiddingBids(auctionId);
                var timezoneDifference = _auctionService.GetTimezoneDifference(auction.Id, auction.TimeZoneCode, auction.StartDate, owner);
                // A missing timezone difference counts as zero hours, so dates and bid times are
                // then shown unshifted.
                var timeSpan = timezoneDifference ?? 0;

                var auctionItems = new List<ReportItemModel>();
                // Two per-lot lookups keyed by the bidding entry's InternalId: lotCurrentValue
                // holds the lot's initial value, used later as the base for lot savings and lot
                // statistics, and myFirstLotBids holds the bidder's first bid on the lot, or 0
                // when no bid names that lot.
                var myFirstLotBids = new Dictionary<string, decimal>();
                var lotCurrentValue = new Dictionary<string, decimal>();
                decimal auctionInicialPrice = 0, auctionBestTotalPrice = 0;

                #region Get Lots Intial Price

                // One pass over the bidding list fills the lot lookups and also accumulates
                // auction-wide totals and one item row per price-list or quantitative item,
                // whether or not the entry belongs to a lot.
                foreach (var item in auction.BiddingList)
                {
                    // Only entries with a lot id or lot description are treated as lots. The
                    // ContainsKey checks keep the first entry per InternalId, so a repeated
                    // InternalId neither overwrites nor throws on Add.
                    if (!string.IsNullOrEmpty(item.LotInternalId) || !string.IsNullOrEmpty(item.LotDescription))
                    { 
                        if (!lotCurrentValue.ContainsKey(item.InternalId))
                        {
                            // A lot's initial value is the plain sum of its price-list item
                            // initial prices and its quantitative question values, with no
                            // quantity factor. Example: items at 500 and 300 plus a question value
                            // of 200 give 1000.
                            var lotInitialPrice = 0.0M;
                            foreach (var itemInLot in item.BiddingPriceListItems)
                            {
                                lotInitialPrice += itemInLot.ItemInitialPrice;
                            }
                            foreach (var itemInLot in item.BiddingQuantitativeItems)
                            {
                                lotInitialPrice += itemInLot.ItemQuestionValue;
                            }
                            lotCurrentValue.Add(item.InternalId, lotInitialPrice);
                        }

                        if (!myFirstLotBids.ContainsKey(item.InternalId))
                        {
                            var myBid = biddingBids.FirstOrDefault(c => c.LotInternalId == item.InternalId);
                            if (myBid != null)
                                myFirstLotBids.Add(item.InternalId, _bidService.GetMyFirstBidOnLot(auctionId, myBid.LotInternalId, auction.AuctionTypeCode, auction.DecimalNum ?? 2));
                            else
                                myFirstLotBids.Add(item.InternalId, 0);
                        }
                    }

                    foreach (var itemBiddingPriceList in item.BiddingPriceListItems)
                    {
                        var itemRow = new ReportItemModel
                        {
                            Id = itemBiddingPriceList.Id,
                            InternalReference = itemBiddingPriceList.ItemInternalReference,
                            Description = itemBiddingPriceList.ItemDescription
                        };
                        // The auction initial price adds each item's initial price as stored,
                        // while the best total multiplies the top unit bid by quantity. Example:
                        // initial 500, quantity 10, top bid 45 adds 500 to the initial total and
                        // 450 to the best total.
                        auctionInicialPrice += itemBiddingPriceList.ItemInitialPrice;
                        auctionBestTotalPrice += _bidService.GetTopBidOnItem(auctionId, itemBiddingPriceList.Id.ToString(), true, auction.AuctionTypeCode, auction.DecimalNum ?? 2) * itemBiddingPriceList.ItemQuantity;

                        auctionItems.Add(itemRow);
                    }

                    foreach (var itemBiddingQuantitativeItem in item.BiddingQuantitativeItems)
                    {
                        var itemRow = new ReportItemModel
                        {
                            Id = itemBiddingQuantitativeItem.Id,
                            InternalReference = itemBiddingQuantitativeItem.ItemInternalReference,
                            Description = itemBiddingQuantitativeItem.ItemQuestionContent
                        };
                        auctionInicialPrice += itemBiddingQuantitativeItem.ItemQuestionValue;
                        // Quantitative items add their top bid without a quantity factor; the
                        // false argument selects the quantitative item kind, where the price-list
                        // call above passes true.
                        auctionBestTotalPrice += _bidService.GetTopBidOnItem(auctionId, itemBiddingQuantitativeItem.Id.ToString(), false, auction.AuctionTypeCode, auction.DecimalNum ?? 2);

                        auctionItems.Add(itemRow);
                    }
                }

                #endregion

                #region Models

                // These lists decide the formatting: when at least one price-list item exists,
                // totals use currency formatting, otherwise plain "0.00". They also decide which
                // per-bidder bid sections are built below.
                var biddingItemsList = _bidService.GetBiddingPriceListItems(auctionId);
                var biddingQuantitativeItemsList = _bidService.GetBiddingQuantitativeItems(auctionId);
                var reportModelList = new List<ReportModel>();

                // Both offsets come from the same hour difference. Dates are shifted by it and
                // labelled with the TimeSpan text, e.g. 2 hours gives "dd/MM/yyyy HH:mm:ss (UTC
                // +02:00:00)", -1.5 gives "(UTC -01:30:00)" and 0 gives "(UTC)".
                var endOffset = TimeSpan.FromHours(timeSpan);
                var startOffset = TimeSpan.FromHours(timeSpan);
                
                // Single summary row for the auction. Saving is the absolute gap between best
                // total and initial total, and SavingPercentage is that gap as a share of the
                // initial total: initial 1000 and best 850 give 150 and "15". A zero initial price
                // formats 0 with "#.##", which .NET renders as an empty string. BidsCount counts
                // distinct BidId values, since one submitted bid can span several bid rows.
                var reportModel = new ReportModel()
                {
                    AuctionType = AuxHelper.GetAuctionTypeResource(languages, auction.AuctionTypeCode),
                    AuctionVersion = AuxHelper.GetAuctionVersionResource(languages, auction.AuctionVersionCode),
                    CompanyOwner = auction.Bidders.FirstOrDefault(c => c.IsOwner).CompanyName,
                    Currency = auction.CurrencyCode,
                    DateOffSet = "",
                    EndDate = auction.EndDate.AddHours(endOffset.TotalHours).ToString("dd/MM/yyyy HH:mm:ss") + " (UTC" + (endOffset.TotalHours.ToString().Equals("0") ? "" : (endOffset.TotalHours > 0 ? " +" + endOffset : " " + endOffset)) + ")",
                    ExtraTime = (auction.ExtraTimePeriod.HasValue ? auction.ExtraTimePeriod : 0).ToString(),
                    ExtraTimeNumberApply = auction.ExtraTimeMaximumBids ?? 0,
                    GlobalBestBid = biddingItemsList.Count > 0 ? AuxHelper.FormatCurrency(auctionBestTotalPrice, auction.CurrencyCode) : auctionBestTotalPrice.ToString("0.00"),
                    InicialPrice = biddingItemsList.Count > 0 ? AuxHelper.FormatCurrency(auctionInicialPrice, auction.CurrencyCode) : auctionInicialPrice.ToString("0.00"),
                    Saving = biddingItemsList.Count > 0 ? AuxHelper.FormatCurrency((Math.Abs(auctionBestTotalPrice - auctionInicialPrice)), auction.CurrencyCode) : Math.Abs(auctionBestTotalPrice - auctionInicialPrice).ToString("0.00"),
                    SavingPercentage = auctionInicialPrice == 0 ? auctionInicialPrice.ToString("#.##") : (Math.Abs((auctionBestTotalPrice - auctionInicialPrice) * 100) / auctionInicialPrice).ToString("#.##"),
                    StartDate = auction.StartDate.AddHours(startOffset.TotalHours).ToString("dd/MM/yyyy HH:mm:ss") + " (UTC" + (startOffset.TotalHours.ToString().Equals("0") ? "" : (startOffset.TotalHours > 0 ? " +" + startOffset : " " + startOffset)) + ")",
                    Title = auction.Title,
                    TotalItems = auctionItems.Count,
                    BiddersCount = auction.Bidders.Count(b => !b.IsOwner),
                    BidsCount = biddingBids.GroupBy(c => c.BidId).Count(),
                    AdditionalInfo = reportAdditionalInfo,
                };

                reportModelList.Add(reportModel);

                // Owners are excluded, so every per-bidder row below describes a competing
                // company.
                var bidders = auction.Bidders.Where(b => !b.IsOwner).ToList();
                var reportBidderModelList = new List<ReportBidderModel>();
                var reportBidderModel1List = new List<ReportBidderModel1>();
                var reportBidderBidModelList = new List<ReportBidderBidModel>();

                foreach (var bidder in bidders)
                {
                    ReportBidderModel reportBidderModel = null;
                    ReportBidderModel1 reportBidderModel1 = null;

                    // Global auctions get one summary row per bidder plus per-item bid rows. Lot
                    // and International auctions get one summary row per bidder plus one row per
                    // lot the bidder bid on. Any other version code adds nothing for the bidder.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        reportBidderModel = new ReportBidderModel();

                        // Bid rows are grouped by BidId, so each group is one submission. The two
                        // counts below give the distinct price-list and quantitative item ids this
                        // bidder bid on, excluding lot and global rows.
                        var groupedBids = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode).OrderBy(c => c.BidId).GroupBy(c => c.BidId);
                        var priceListItemsBid = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode && !c.IsLot && !c.IsGlobal)
                            .Select(c => c.BiddingPriceListItemId).Distinct().Count();
                        var quantitativeItemsBid = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode && !c.IsLot && !c.IsGlobal)
                            .Select(c => c.BiddingQuantitativeItemId).Distinct().Count();

                        // Fills the localized "Pdf_Bid_In_Item" template with the number of items
                        // bid on and the total item count gathered in the first pass.
                        reportBidderModel.BidOnItemDescription = string.Format(AuxHelper.GetResource(languages, "Pdf_Bid_In_Item"), (priceListItemsBid + quantitativeItemsBid), auctionItems.Count());
                        reportBidderModel.Company = bidder.CompanyName;
                        reportBidderModel.CompanyUser = bidder.CompanyName;
                        reportBidderModel.TotalBids = groupedBids.Count();

                        if (biddingItemsList.Count() > 0)
                        {
                            // A bidder with submissions gets one row per price-list item from
                            // GetPriceListItemBiddersBid. A bidder without any gets a single
                            // placeholder row with zero currency values and ranking 0, so every
                            // bidder still appears in the section.
                            if(groupedBids.Count() > 0) reportBidderBidModelList.AddRange(GetPriceListItemBiddersBid(auction, biddingItemsList, biddingBids, bidder));
                            else
                            {
                                var reportBidderBidModel = new ReportBidderBidModel();

                                reportBidderBidModel.Company = bidder.CompanyName;
                                reportBidderBidModel.TotalBids = 0;
                                reportBidderBidModel.StartBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                                reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                                reportBidderBidModel.Saving = 0.ToString();
                                reportBidderBidModel.Ranking = 0;

                                reportBidderBidModelList.Add(reportBidderBidModel);
                            }
                        }

                        if (biddingQuantitativeItemsList.Count() > 0)
                        {
                            // Same choice for quantitative items, except the placeholder uses
                            // plain "0.00" text instead of currency formatting, matching how
                            // quantitative values are shown elsewhere.
                            if (groupedBids.Count() > 0) reportBidderBidModelList.AddRange(GetQuantitiveItemBiddersBid(auction, biddingQuantitativeItemsList, biddingBids, bidder));
                            else
                            {
                                var reportBidderBidModel = new ReportBidderBidModel();

                                reportBidderBidModel.Company = bidder.CompanyName;
                                reportBidderBidModel.TotalBids = 0;
                                reportBidderBidModel.StartBid = 0.ToString("0.00");
                                reportBidderBidModel.EndBid = 0.ToString("0.00");
                                reportBidderBidModel.Saving = 0.ToString("0.00");
                                reportBidderBidModel.Ranking = 0;

                                reportBidderBidModelList.Add(reportBidderBidModel);
                            }
                        }
                        reportBidderModelList.Add(reportBidderModel);
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString() ||
                             auction.AuctionVersionCode == AuctionVersionEnum.International.ToString())
                    {
                        // Distinct lot ids this bidder placed lot bids on. The query is deferred,
                        // so it is evaluated again by the Count below and by the foreach.
                        var uniqueLots =
                            biddingBids.Where(c => (c.CompanyCode == bidder.CompanyCode && c.IsLot))
                                .OrderBy(c => c.LotInternalId).Select(c => c.LotInternalId).Distinct();

                        reportBidderModel1 = new ReportBidderModel1();

                        // Fills the "Pdf_Bid_In_Lot" template with the lots this bidder bid on and
                        // the number of distinct non-empty lot names in the auction.
                        reportBidderModel1.BidOnItemDescription = string.Format(
                            AuxHelper.GetResource(languages, "Pdf_Bid_In_Lot"), uniqueLots.Count(),
                            auction.BiddingList.Where(w => (!string.IsNullOrEmpty(w.LotName))).Select(c => c.LotName).Distinct().Count());
                        reportBidderModel1.Company = bidder.CompanyName;
                        reportBidderModel1.CompanyUser = bidder.CompanyName;
                        reportBidderModel1.TotalBids = biddingBids.Where(c => (c.CompanyCode == bidder.CompanyCode)).GroupBy(c => c.BidId).Count();

                        // Each lot the bidder bid on gets its own summary and bid rows. The
                        // summary row's TotalBids counts the bidder's submissions across all lots,
                        // while the bid row's TotalBids counts only this lot's submissions.
                        foreach (var lotId in uniqueLots)
                        {
                            reportBidderModel = new ReportBidderModel();
                            var reportBidderBidModel = new ReportBidderBidModel();

                            var groupedBids = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode && c.LotInternalId == lotId).OrderBy(c => c.BidId).GroupBy(c => c.BidId);
                            var auctionLot = auction.BiddingList.FirstOrDefault(c => c.InternalId == lotId);

                            reportBidderModel.Company = bidder.CompanyName;
                            reportBidderModel.CompanyUser = bidder.CompanyName;
                            reportBidderModel.TotalBids = biddingBids.Where(c => (c.CompanyCode == bidder.CompanyCode)).GroupBy(c => c.BidId).Count();

                            // If the lot id matches no bidding entry, both rows keep a null
                            // LotName.
                            if (auctionLot != null)
                            {
                                reportBidderModel.LotName = auctionLot.LotName;
                                reportBidderBidModel.LotName = auctionLot.LotName;
                            }

                            reportBidderBidModel.Company = bidder.CompanyName;
                            reportBidderBidModel.TotalBids = groupedBids.Count();

                            if (biddingItemsList.Count() > 0)
                            {
                                //in case the user just opened and send blank bids

                                var bidGroups =
                                    biddingBids.Where(
                                        c =>
                                            c.CompanyCode == bidder.CompanyCode && c.LotInternalId == lotId &&
                                            c.BiddingPriceListItemId.HasValue).OrderBy(c => c.BidId).GroupBy(c => c.BidId);
                                // Bids are ordered by BidId before grouping, and GroupBy keeps
                                // first-appearance order, so the first group is the earliest
                                // submission and the last group the latest. Their line totals
                                // become the start bid and end bid.
                                if (bidGroups.Count() > 0)
                                {
                                    var firstBid = bidGroups.FirstOrDefault();
                                    var lastBid = bidGroups.LastOrDefault();

                                    //get Start Bid
                                    var startBid = 0.0M;
                                    foreach (var bidInfo in firstBid)
                                    {
                                        if (bidInfo.BiddingPriceListItemId != null)
                                        {
                                            // Each bid line looks up its price-list item to get
                                            // the quantity. Unless the auction type is
                                            // AscendingMultiService, the line adds Total times
                                            // Quantity; otherwise it adds SumUnitPrice. Example:
                                            // Total 9 and Quantity 100 add 900.
                                            var item = _bidService.GetBiddingPriceListItems(auctionId, bidInfo.BiddingPriceListItemId.ToString());
                                            startBid += auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidInfo.Total*item.Quantity : bidInfo.SumUnitPrice;
                                        }
                                    }
                                    reportBidderBidModel.StartBid = AuxHelper.FormatCurrency(startBid, auction.CurrencyCode);

                                    //get End Bid
                                    var endBid = 0.0M;
                                    foreach (var bidInfo in lastBid)
                                    {
                                        var item = _bidService.GetBiddingPriceListItems(auctionId, bidInfo.BiddingPriceListItemId.ToString());
                                        endBid += auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidInfo.Total*item.Quantity : bidInfo.SumUnitPrice;
                                    }
                                    reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(endBid, auction.CurrencyCode);


                                    //get saving
                                    var saving = 0.0M;
                                    // Lot auctions measure the end bid against this lot's initial
                                    // value, while International auctions use the whole auction's
                                    // initial total. The ratio is a percentage of the base:
                                    // Ascending keeps only the excess over 100 and Descending
                                    // keeps the shortfall under 100. Example: base 1000 and end
                                    // 900 in a Descending auction give 90, then "10.00"; end 1200
                                    // in an Ascending auction gives 120, then "20.00".
                                    if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                                        saving = lotCurrentValue[lotId] == 0 ? 0 : (endBid * 100) / lotCurrentValue[lotId];
                                    else
                                        saving = auctionInicialPrice == 0 ? 0 : (endBid * 100) / auctionInicialPrice;
                                    if(auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()) saving -= 100;
                                    if(auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()) saving = 100 - saving;

                                    reportBidderBidModel.Saving = saving.ToString("0.00");
                                    // Ranking comes from the bid service for this company and lot,
                                    // not from the values computed here.
                                    reportBidderBidModel.Ranking =
                                        _bidService.CalculateCompanyLotRanking(bidder.CompanyCode, auctionId,
                                            lotId);
                                }
                                else
                                {
                                    // A lot with no price-list bid lines from this bidder gets
                                    // zero currency values and ranking 0.
                                    reportBidderBidModel.StartBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                                    reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                                    reportBidderBidModel.Saving = 0.ToString();
                                    reportBidderBidModel.Ranking = 0;
                                }
                            }

                            if (biddingQuantitativeItemsList.Count() > 0)
                            {
                                //in case the user just opened and send blank bids

                                var bidGroups =
                                    biddingBids.Where(
                                        c =>
                                            c.CompanyCode == bidder.CompanyCode && c.LotInternalId == lotId && c.BiddingQuantitativeItemId.HasValue)
                                        .OrderBy(c => c.BidId).GroupBy(c => c.BidId);
                                // Mirrors the price-list block for quantitative answers: values
                                // add Total, or SumUnitPrice for AscendingMultiService, with no
                                // quantity factor, and are shown as plain "0.00" text.
                                if (bidGroups.Count() > 0)
                                {
                                    var firstBid = bidGroups.FirstOrDefault();
                                    var lastBid = bidGroups.LastOrDefault();

                                    //get Start Bid
                                    var startBid = 0.0M;
                                    foreach (var bidInfo in firstBid)
                                    {
                                        if (bidInfo.BiddingQuantitativeItemId != null)
                                        {
                                            var item = _bidService.GetBiddingQuantitativeItems(auctionId, bidInfo.BiddingQuantitativeItemId.ToString());
                                            startBid += auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidInfo.Total : bidInfo.SumUnitPrice;
                                        }
                                    }
                                    reportBidderBidModel.StartBid = startBid.ToString("0.00");

                                    //get End Bid
                                    var endBid = 0.0M;
                                    foreach (var bidInfo in lastBid)
                                    {
                                        var item = _bidService.GetBiddingQuantitativeItems(auctionId, bidInfo.BiddingQuantitativeItemId.ToString());
                                        endBid += auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidInfo.Total : bidInfo.SumUnitPrice;
                                    }
                                    reportBidderBidModel.EndBid = endBid.ToString("0.00");

                                    //get saving
                                    var saving = 0.0M;
                                    // Quantitative savings always use the lot's initial value as
                                    // the base, whatever the version. The Ascending and Descending
                                    // adjustments work as in the price-list block.
                                    saving = lotCurrentValue[lotId] == 0 ? 0 : (endBid * 100) / lotCurrentValue[lotId];
                                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()) saving -= 100;
                                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()) saving = 100 - saving;

                                    reportBidderBidModel.Saving = saving.ToString("0.00");
                                    reportBidderBidModel.Ranking =
                                        _bidService.CalculateCompanyLotRanking(bidder.CompanyCode, auctionId,
                                            lotId);
                                }
                                else
                                {
                                    reportBidderBidModel.StartBid = 0.ToString("0.00");
                                    reportBidderBidModel.EndBid = 0.ToString("0.00");
                                    reportBidderBidModel.Saving = 0.ToString("0.00");
                                    reportBidderBidModel.Ranking = 0;
                                }
                            }

                            // When a lot has both price-list and quantitative items, the
                            // quantitative block runs second and overwrites the start, end, saving
                            // and ranking set by the price-list block on the same row.
                            reportBidderModel.Currency = auction.CurrencyCode;

                            // A summary row is added only once per company and lot name pair; the
                            // bid row is added for every lot processed.
                            if(reportBidderModelList.Count(c => c.Company == reportBidderModel.Company && c.LotName == reportBidderModel.LotName) == 0)
                                reportBidderModelList.Add(reportBidderModel);
                            reportBidderBidModelList.Add(reportBidderBidModel);
                        }

                        reportBidderModel1List.Add(reportBidderModel1);
                    }

                }

                // Bid timeline for the PDF, with times shifted by the same hour difference as the
                // dates. Global auctions list per-item price-list bids valued at Quantity times
                // Total. International auctions list global, non-lot bids. Every other version
                // lists lot bids with their lot name.
                var bidModelList = new List<ReportBidModel>();

                if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                {
                    foreach (var bidding in biddingBids.Where(c => !c.IsGlobal && !c.IsLot && c.BiddingPriceListItemId.HasValue))
                    {
                        var priceItem = _bidService.GetBiddingPriceListItems(auctionId,
                            bidding.BiddingPriceListItemId.ToString());

                        // Bid rows whose price-list item can no longer be found are left out of
                        // the timeline.
                        if (priceItem != null)
                        {
                            var reportBidModel = new ReportBidModel();

                            reportBidModel.CompanyCode =
                                auction.Bidders.FirstOrDefault(c => c.CompanyCode == bidding.CompanyCode).CompanyName;
                            reportBidModel.DateTime = bidding.Date.AddHours(timeSpan);
                            reportBidModel.TotalValue = auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? priceItem.Quantity * bidding.Total : bidding.SumUnitPrice;
                            reportBidModel.LotName = "";

                            bidModelList.Add(reportBidModel);
                        }
                    }
                }
                else if (auction.AuctionVersionCode == AuctionVersionEnum.International.ToString())
                {
                    foreach (var bidding in biddingBids.Where(c => c.IsGlobal && !c.IsLot))
                    {
                        var reportBidModel = new ReportBidModel();

                        reportBidModel.CompanyCode =
                            auction.Bidders.FirstOrDefault(c => c.CompanyCode == bidding.CompanyCode).CompanyName;
                        reportBidModel.DateTime = bidding.Date.AddHours(timeSpan);
                        reportBidModel.TotalValue = auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidding.Total : bidding.SumUnitPrice;
                        reportBidModel.LotName = "";

                        bidModelList.Add(reportBidModel);
                    }
                }
                else
                {
                    foreach (var bidding in biddingBids.Where(c => c.IsLot))
                    {
                        var reportBidModel = new ReportBidModel();

                        reportBidModel.CompanyCode =
                            auction.Bidders.FirstOrDefault(c => c.CompanyCode == bidding.CompanyCode).CompanyName;
                        reportBidModel.DateTime = bidding.Date.AddHours(timeSpan);
                        reportBidModel.TotalValue = auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString() ? bidding.Total : bidding.SumUnitPrice;
                        // Requires the bid's lot id to match a bidding entry; an unmatched id
                        // makes the LotName access throw.
                        reportBidModel.LotName =
                            auction.BiddingList.FirstOrDefault(c => c.InternalId == bidding.LotInternalId).LotName;

                        bidModelList.Add(reportBidModel);
                    } 
                }

                var auctionStatsList = new List<ReportAuctionStatsModel>();

                // Lot statistics are built only for Lot auctions and only for lots that received
                // an initial value in the first pass, ordered by lot id.
                if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                {
                    foreach (var lot in
                        auction.BiddingList.Where(w => (w.LotName != "" || w.LotInternalId != "") && lotCurrentValue.ContainsKey(w.InternalId))
                            .OrderBy(c => c.LotInternalId))
                    {
                        var lotStat = new ReportAuctionStatsModel();

                        lotStat.LotName = lot.LotName;
                        var top = _bidService.GetTopBidOnLot(auctionId, lot.InternalId, auction.AuctionTypeCode,
                            auction.DecimalNum ?? 2);
                        // Saving is the absolute gap between the top bid and the lot's initial
                        // value, or 0 when there is no top bid. Example: initial 2000 and top 1700
                        // give 300 and "15.00" percent; a zero initial value gives "0.00" percent.
                        var saving = top != 0 ? Math.Abs(top - lotCurrentValue[lot.InternalId]) : 0;
                        lotStat.InitialPrice = AuxHelper.FormatCurrency(lotCurrentValue[lot.InternalId], auction.CurrencyCode);
                        lotStat.BestBid = AuxHelper.FormatCurrency(top, auction.CurrencyCode);
                        lotStat.Saving = AuxHelper.FormatCurrency(saving, auction.CurrencyCode);
                        lotStat.SavingPercentage =
                            ((lotCurrentValue[lot.InternalId] == 0) ? 0.ToString("0.00") : ((saving/
                                                                                              lotCurrentValue[
                                                                                                  lot.InternalId]) *
                                                                                             100).ToString("0.00"));

                        // For AscendingMultiService the row also shows the sum of the lot's
                        // price-list initial prices in parentheses; other types leave LotTotal
                        // empty.
                        if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                        {
                            decimal lotTotal = 0;
                            foreach (var itemLot in lot.BiddingPriceListItems)
                            {
                                lotTotal += itemLot.ItemInitialPrice;
                            }
                            lotStat.LotTotal = "(" + AuxHelper.FormatCurrency(lotTotal, auction.CurrencyCode) + ")";
                        }
                        else
                        {
                            lotStat.LotTotal = "";
                        }

                        auctionStatsList.Add(lotStat);
                    }
                }

                //order by lot name
                bidModelList.Sort(
                    (bm1, bm2) =>
                        // sorts in ascending order by LotName
                        bm1.LotName.CompareTo(bm2.LotName)
                    );
                #endregion

                // The helper receives every list built above together with the localized resources
                // and writes the PDF to filePath.
                var helper = new PDFHelper();
                helper.GenerateAuctionPDF(auction, reportModelList, reportBidderModelList, reportBidderBidModelList, reportBidderModel1List, auctionItems, bidModelList, auctionStatsList, languages, filePath);
            });
        }

        /// <summary>
        /// Builds one bid row per quantitative item for one bidder. The bidder's answers to that
        /// item are ordered by date: the first gives the start value and the last gives the end
        /// value and the saving against the item's question value. Items the bidder never answered
        /// get a zero end bid and ranking 0.
        /// </summary>
        private List<ReportBidderBidModel> GetQuantitiveItemBiddersBid(AuctionModel auction, List<BiddingQuantitativeItem> biddingQuantitativeItemList, List<BiddingBid> biddingBids, BidderModel bidder)
        {
            List<ReportBidderBidModel> reportBidderBidModelList = new List<ReportBidderBidModel>();
            BiddingBid biggerBid = null, smallerBid = null;

            foreach (var item in biddingQuantitativeItemList)
            {
                var reportBidderBidModel = new ReportBidderBidModel();
                var biddings = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode && c.BiddingQuantitativeItemId == item.Id).OrderBy(c => c.Date);

                reportBidderBidModel.Company = bidder.CompanyName;
                reportBidderBidModel.ItemReference = item.InternalReference;
                reportBidderBidModel.TotalBids = biddings.Count();

                smallerBid = biddings.FirstOrDefault();
                reportBidderBidModel.StartBid = smallerBid != null ? smallerBid.Total.ToString("0.00") : 0.ToString("0.00");
                biggerBid = biddings.LastOrDefault();
                if (biggerBid != null)
                {
                    reportBidderBidModel.EndBid = biggerBid.Total.ToString("0.00");
                    // A zero question value gives a raw saving of 0, which the Ascending and
                    // Descending adjustments still change, to -100 and 100.
                    var saving = item.QuestionValue == 0 ? 0 : (biggerBid.Total * 100) / item.QuestionValue;
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()) saving -= 100;
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()) saving = 100 - saving;
                    reportBidderBidModel.Saving = saving == 0 ? 0.ToString("0.00") : saving.ToString("0.00");
                    // The final false argument selects quantitative ranking, matching the flag
                    // used for quantitative top bids in the first pass.
                    reportBidderBidModel.Ranking = _bidService.CalculateCompanyItemRanking(bidder.CompanyCode, auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, item.Id.ToString(), false);
                }
                else
                {
                    reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                    reportBidderBidModel.Saving = 0.ToString("0.00");
                    reportBidderBidModel.Ranking = 0;
                }

                reportBidderBidModelList.Add(reportBidderBidModel);
            }

            return reportBidderBidModelList;
        }

        /// <summary>
        /// Builds one bid row per price-list item for one bidder. The bidder's bids on that item
        /// are ordered by date: the first gives the start value and the last gives the end value,
        /// both as unit Total times item Quantity. Items without bids get zero values and ranking
        /// 0.
        /// </summary>
        private List<ReportBidderBidModel> GetPriceListItemBiddersBid(AuctionModel auction, List<BiddingPriceListItem> biddingItemList, List<BiddingBid> biddingBids, BidderModel bidder)
        {
            List<ReportBidderBidModel> reportBidderBidModelList = new List<ReportBidderBidModel>();
            BiddingBid biggerBid = null, smallerBid = null;

            foreach (var item in biddingItemList)
            {
                var reportBidderBidModel = new ReportBidderBidModel();
                var biddings = biddingBids.Where(c => c.CompanyCode == bidder.CompanyCode && c.BiddingPriceListItemId == item.Id).OrderBy(c => c.Date);

                reportBidderBidModel.Company = bidder.CompanyName;
                reportBidderBidModel.ItemReference = item.InternalReference;
                reportBidderBidModel.TotalBids = biddings.Count();

                smallerBid = biddings.FirstOrDefault();
                reportBidderBidModel.StartBid = smallerBid != null ? AuxHelper.FormatCurrency(smallerBid.Total * item.Quantity, auction.CurrencyCode) : AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                biggerBid = biddings.LastOrDefault();
                if (biggerBid != null)
                {
                    reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(biggerBid.Total * item.Quantity, auction.CurrencyCode);
                    // Saving compares the line value with the item's initial price. Example: Total
                    // 9, Quantity 100 and initial 1000 give 90, which becomes "10.00" in a
                    // Descending auction and "-10.00" in an Ascending one.
                    var saving = item.InitialPrice == 0 ? 0 : (biggerBid.Total * item.Quantity * 100) / item.InitialPrice;
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()) saving -= 100;
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()) saving = 100 - saving;
                    reportBidderBidModel.Saving = saving == 0 ? 0.ToString("0.00") : saving.ToString("0.00");
                    reportBidderBidModel.Ranking = _bidService.CalculateCompanyItemRanking(bidder.CompanyCode, auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, item.Id.ToString(), true);
                }
                else
                {
                    reportBidderBidModel.EndBid = AuxHelper.FormatCurrency(0, auction.CurrencyCode);
                    reportBidderBidModel.Saving = 0.ToString();
                    reportBidderBidModel.Ranking = 0;
                }

                reportBidderBidModelList.Add(reportBidderBidModel);
            }

            return reportBidderBidModelList;
        }

        /// <summary>
        /// Checks the id the same way as the PDF path, then loads the auction by id, its bids, its
        /// users and the localized resources inside a background task and hands them to
        /// ExcelHelper.
        /// </summary>
        public virtual Task GetAuctionExcelReport(string auctionId, string filePath, string languageCode, string marketCode)
        {
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid))
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return Task.Run(() =>
            {
                var auction = _auctionService.GetAuctionById(auctionId);

                var biddingBids = _bidService.GetBiddingBids(auctionId);

                var users = _auctionService.GetAllUsers(auctionId);

                var languages = _localizationService.GetResourcesLocaleString(languageCode);

                var helper = new ExcelHelper();
                // Needs an owner bidder to read the company code for the timezone lookup; a
                // missing difference is passed on as 0 hours.
                var timeSpan = _auctionService.GetTimezoneDifference(auction.Id,auction.TimeZoneCode, auction.StartDate, auction.Bidders.FirstOrDefault(bidder => bidder.IsOwner).CompanyCode);

                helper.GenerateAuctionXLS(auctionId, auction, biddingBids, users, languages, filePath, timeSpan ?? default(double), languageCode, marketCode);
            });
        }

        /// <summary>
        /// Validates the id as the other reports do, then renders the caller's HTML with the given
        /// stylesheets into a PDF at filePath on a background task.
        /// </summary>
        public virtual Task GetAuctionTableReport(string auctionId, string htmlStream, string filePath, List<string> cssList)
        {
            if (string.IsNullOrEmpty(auctionId))
                throw new ArgumentNullException("AuctionId parameter could not be null");

            Guid auctionGuid;
            if (!Guid.TryParse(auctionId, out auctionGuid))
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            return Task.Run(() =>
            {
                var helper = new alveLix.Services.Helpers.PDFHelper();
                helper.GenerateHtmlToPDF(auctionId, htmlStream, filePath, cssList);
            });
        }

        /// <summary>
        /// Runs synchronously, unlike the other report methods, and does no input checks before
        /// writing the conversation PDF.
        /// </summary>
        public virtual void GetConversationReport(string conversation, string filePath)
        {
            var helper = new PDFHelper();
            helper.GeneratePdfConversation(conversation, filePath);
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Builds a DataTable with one column per public property of T, unwrapping nullable types
        /// to their underlying type, and one row per source item with values read by reflection in
        /// property order. Because columns take the underlying type, null property values are
        /// stored as DBNull.
        /// </summary>
        private DataTable ConvertToDataTable<T>(IEnumerable<T> source)
        {
            var props = typeof(T).GetProperties();
            var dt = new DataTable();
            //Add the columns in the data type
            dt.Columns.AddRange(props.Select(p => new DataColumn(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType)).ToArray());


            //Loop through the source
            //for each item, createe the row values and add to the table
            source.ToList().ForEach(
                i => dt.Rows.Add(props.Select(p => p.GetValue(i, null)).ToArray()));
            return dt;
        }
        #endregion
    }
}
