/*
 * Checks a submitted bid against an auction's bidding rules and, on rejection, fills the caller's
 * reference strings with a localized message, its resource key, an error category and, where a
 * minimum step applies, the formatted minimum step. ValidateRules is the entry point: it picks the
 * reference value for the auction's version (Global, Lot or Item) and routes to one of two paths.
 * Item auctions check each changed item on its own, price-list items first and then quantitative
 * items. Global and Lot auctions compare the rounded total against one reference value plus a
 * summed minimum step. GenerateError builds the message for the minimum-step failures and requires
 * the resource key to be set beforehand.
 */
using System;
using System.Data;
using System.Linq;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;

using alveLix.Services.Models;

using alveLix.Services.Helper;
using alveLix.Services.Localization;

namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {
        /// <summary>
        /// Returns true when the bid passes every rule for the auction's version code and false at
        /// the first failed rule. On false, errorMessage holds the localized text,
        /// errorMessageLocale the resource key and errorType the category. "BidErr" marks a plain
        /// direction violation, and "BidErrMin" marks a minimum-step violation, which also sets
        /// minBid. Version codes other than Global, Lot and Item pass with no checks.
        /// </summary>
        private bool ValidateRules(Auction auction, BidModel bidData,
                                   string companyCode,
                                   decimal totalBidValue,
                                   string languageCode,
                                   ref string errorMessage,
                                   ref string errorMessageLocale,
                                   ref string errorType,
                                   ref string minBid)
        {
            // All rounding in this file uses this precision, so bid values and reference values
            // are compared at the same scale; with no DecimalNum set it defaults to two places,
            // e.g. 12.345 becomes 12.34 or 12.35 depending on the rounding call used.
            int decimalPlaces = auction.DecimalNum ?? 2;

            // A bid with no item collection is rejected before any lookup runs, because every
            // validator below enumerates Items.
            if (bidData.Items == null)
            {
                errorMessage = _localizationService.GetResource("BidWarn_Not_Associated_Bids", languageCode);
                errorMessageLocale = "BidWarn_Not_Associated_Bids";
                errorType = "BidErr";
                return false;
            }

            // Rounded here with the default banker's rounding (e.g. 10.125 to 10.12), while the
            // minimum steps in GlobalValidation round away from zero; only this rounded copy
            // reaches GlobalValidation.
            totalBidValue = Decimal.Round(totalBidValue, decimalPlaces);

            // Passed to the item validators only as a starting value; each of them replaces it
            // with a fetched value for every changed item before comparing.
            decimal lastBidValue = 0;
            // Reference value for Global and Lot bids; it stays 0 for Item auctions, and in
            // GlobalValidation a 0 here is what opens the first-bid check.
            decimal globalLastBidValue = 0;

            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                // ShowBestBidsForSelfBids switches the reference from the auction's best bid to
                // this company's own last bid, so each bidder is then only compared with itself.
                if (auction.ShowBestBidsForSelfBids)
                {
                    // get company last value
                    globalLastBidValue = GetMyLastBidOnAuction(companyCode, auction.Id.ToString(), auction.AuctionTypeCode, decimalPlaces);
                }
                else
                {
                    // Otherwise the reference is the best bid placed by anyone on the whole
                    // auction.
                    globalLastBidValue = GetTopBidOnAuction(auction.Id.ToString(), auction.AuctionTypeCode, decimalPlaces);
                }
            }

            // Lot auctions use the same two choices, but scoped to the lot named by
            // bidData.LotInternalId.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                if (auction.ShowBestBidsForSelfBids)
                {
                    globalLastBidValue = GetMyLastBidOnLot(companyCode, auction.Id.ToString(), bidData.LotInternalId, auction.AuctionTypeCode, decimalPlaces);
                }
                else
                {
                    globalLastBidValue = GetTopBidOnLot(auction.Id.ToString(), bidData.LotInternalId, auction.AuctionTypeCode, decimalPlaces);
                }
            }

            // Item auctions never reach GlobalValidation: each changed item is checked on its own,
            // and the price-list check must succeed before the quantitative check runs.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
            {
                // validar items do priceList e validar items das quantidades
                if (!ValidatePriceList(auction, bidData, companyCode, lastBidValue, decimalPlaces, languageCode,
                    ref errorMessage, ref errorMessageLocale, ref errorType, ref minBid))
                {
                    return false;
                }

                if (!ValidateQuantitative(auction, bidData, companyCode, lastBidValue, decimalPlaces, languageCode, ref errorMessage, ref errorMessageLocale, ref errorType))
                {
                    return false;
                }

                return true;
            }

            // Global and Lot bids are judged only on the total value, checked against the
            // reference value chosen above.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString() || auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                // validar valores globais(valor total dos itens)
                if (!GlobalValidation(auction, bidData, totalBidValue, globalLastBidValue, decimalPlaces, companyCode,
                    languageCode, ref errorMessage, ref errorMessageLocale, ref errorType, ref minBid))
                {
                    return false;
                }
            }

            // Also reached by version codes that match none of the three branches, which are
            // accepted with no checks.
            return true;
        }

        /// <summary>
        /// Validates a Global or Lot bid as a whole. It sums a minimum step over the changed
        /// price-list items, decides whether this is the company's first bid, replaces a zero
        /// reference with the starting price on a first bid, and then applies the direction rule
        /// followed by the minimum-step rule for Descending or Ascending auctions. Any other
        /// auction type passes.
        /// </summary>
        private bool GlobalValidation(Auction auction, BidModel bidData, decimal totalBidValue, decimal globalLastBidValue, int decimalPlaces,
                                      string companyCode, string languageCode, ref string errorMessage, 
                                      ref string errorMessageLocale, ref string errorType, ref string minBid)
        {
            bool firstBid = false;
            decimal globalMinBid = 0;
            // Fetched once for the auction and searched per item below, rather than queried for
            // each item.
            var biddingPriceListItems = GetBiddingPriceListItems(auction.Id.ToString());

            decimal lastBidValue;

            // Only changed price-list items add to the minimum step, so unchanged or quantitative
            // lines leave it untouched; with no such items globalMinBid stays 0 and the
            // minimum-step checks are skipped.
            foreach (var item in bidData.Items.Where(c => c.IsPriceListItem && c.IsChanged))
            {
                if (auction.ShowBestBidsForSelfBids)
                {
                    // The per-item reference follows the same own-bid versus best-bid choice as
                    // the global reference.
                    lastBidValue = GetMyLastBidOnItem(companyCode, auction.Id.ToString(), item.ItemId, item.IsPriceListItem, decimalPlaces);
                }
                else
                {
                    lastBidValue = GetTopBidOnItem(auction.Id.ToString(), item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);
                }

                // Matched by ItemId within the auction's price list.
                var priceListItem = biddingPriceListItems.FirstOrDefault(c => c.ItemId == item.ItemId);

                // Items with no positive MinBidDiference add nothing to the step.
                if (priceListItem.MinBidDiference.HasValue && priceListItem.MinBidDiference.Value > 0)
                {
                    // priceListItem.MinBidDiference é é valor
                    if (auction.MinimumBidType == MinimumBidTypeEnum.Value)
                    {
                        // With a fixed value the step scales with quantity, e.g. a 0.50 step on 10
                        // units adds 5.00.
                        globalMinBid += Decimal.Round((priceListItem.MinBidDiference.Value * priceListItem.Quantity),decimalPlaces, MidpointRounding.AwayFromZero);
                    }

                    // priceListItem.MinBidDiference é percentagem
                    if (auction.MinimumBidType == MinimumBidTypeEnum.Percentage)
                    {
                        if (lastBidValue != 0)
                        {
                            // A percentage step is taken of the item's current reference, e.g. 5%
                            // of 200 is 10 per unit, times 3 units adds 30.00.
                            globalMinBid += Decimal.Round(((lastBidValue * priceListItem.MinBidDiference.Value) / 100) * priceListItem.Quantity, decimalPlaces, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                            {
                                globalMinBid += Decimal.Round((priceListItem.Quantity * priceListItem.MinBidDiference.Value) / 100 * priceListItem.Quantity, decimalPlaces, MidpointRounding.AwayFromZero);
                            }
                            else
                            {
                                // With no reference yet on the item, the percentage is taken of
                                // the initial unit price, e.g. 5% of 40 is 2, times 4 units adds
                                // 8.00.
                                globalMinBid += Decimal.Round(((priceListItem.InitialUnitPrice * priceListItem.MinBidDiference.Value) / 100) * priceListItem.Quantity, decimalPlaces, MidpointRounding.AwayFromZero);
                            }
                        }
                    }
                }
            }

            // caso seja uma licitação nova não efectuar as validações
            if (globalLastBidValue == 0)
            {
                // A bid counts as the first one only when there is no reference value and the
                // company has no earlier bids, counted per lot for Lot auctions and per auction
                // otherwise. A company with earlier bids but a zero reference is therefore
                // compared against 0 below.
                if ((auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString() ? AuxHelper.GetBidderLotBidsCount(auction.Id, bidData.LotInternalId, companyCode) : AuxHelper.GetBidderBidsCount(auction.Id, companyCode)) == 0)
                {
                    // A first bid must strictly beat the starting price and is exempt from the
                    // minimum-step rule.
                    firstBid = true;
                }
            }

            // Formatted once in the auction's currency, so the minimum-step messages and minBid
            // show the same text.
            string minBidAsString = AuxHelper.FormatCurrency(globalMinBid, auction.CurrencyCode);

            // --- VALIDAÇÕES ---
            if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString())
            {
                // todos os valores da licitação devem ser menores que top bid
                if (firstBid && globalLastBidValue == 0)
                {
                    // On a first bid the empty reference is replaced by the auction's start price,
                    // or for a Lot by the lot's computed initial price.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        globalLastBidValue = auction.StartPrice;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        globalLastBidValue = CalculateGlobalLotInitialPrice(auction, bidData.LotInternalId);
                    }
                }

                // validar valor nao nulo ou valor TOTAL(item*qtd) da licitação menor que o do participante anterior ou da praça caso seja o primeiro a participar
                if (!((totalBidValue <= globalLastBidValue && !firstBid) ||
                      (totalBidValue < globalLastBidValue && firstBid)))
                {
                    // Reached when the total is above the reference, or equal to it on a first
                    // bid; later bids may match the reference but a first bid must be strictly
                    // lower.
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Lot_Value_Asc", languageCode) : _localizationService.GetResource("BidWarn_Lot_Value_Asc", languageCode);
                        errorMessageLocale = "BidWarn_Lot_Value_Asc";
                        errorType = "BidErr";
                    }

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Total_Value_Asc", languageCode) : _localizationService.GetResource("BidWarn_Total_Value_Asc", languageCode);
                        errorMessageLocale = "BidWarn_Total_Value_Asc";
                        errorType = "BidErr";
                    }

                    return false;
                }

                // After bidding, the total must also sit at least one summed step below the
                // reference, e.g. reference 1000 and step 30: 970 passes and 975 fails because 975
                // + 30 > 1000. First bids skip this rule.
                if (globalMinBid > 0 && ((totalBidValue + globalMinBid) > globalLastBidValue && !firstBid))
                {
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        // minBid carries the formatted step back to the caller alongside the
                        // message that embeds it.
                        minBid = minBidAsString;
                        errorMessage = auction.ShowBestBidsForSelfBids ? String.Format(_localizationService.GetResource("BidWarn_Lot_Min_Bid_Diff_Asc", languageCode), minBidAsString) : String.Format(_localizationService.GetResource("BidWarn_Lot_Min_Bid_Diff_Asc", languageCode), minBidAsString);
                        errorMessageLocale = "BidWarn_Lot_Min_Bid_Diff_Asc";
                        errorType = "BidErrMin";
                    }

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        minBid = minBidAsString;
                        errorMessage = auction.ShowBestBidsForSelfBids ? String.Format(_localizationService.GetResource("BidWarn_Total_Min_Bid_Diff_Asc", languageCode), minBidAsString) : String.Format(_localizationService.GetResource("BidWarn_Total_Min_Bid_Diff_Asc", languageCode), minBidAsString);
                        errorMessageLocale = "BidWarn_Total_Min_Bid_Diff_Asc";
                        errorType = "BidErrMin";
                    }

                    // Only Lot and Global set the outputs here, since ValidateRules routes no
                    // other version to this method.
                    return false;
                }

            }
            else if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString())
            {
                // todos os valores da licitação devem ser maiores que top bid O preço da licitação não pode ser diferente para ser válido
                if (firstBid && globalLastBidValue == 0)
                {
                    // A first ascending bid is held only to exceed the starting price, so the
                    // summed step is cleared as well as skipped by the !firstBid condition below.
                    globalMinBid = 0;

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        globalLastBidValue = auction.StartPrice;
                    }
                    else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        globalLastBidValue = CalculateGlobalLotInitialPrice(auction, bidData.LotInternalId);
                    }
                }
                
                // The mirror of the descending rule: later bids may equal the reference, but a
                // first bid must be strictly above the starting value.
                if (!((totalBidValue >= globalLastBidValue && !firstBid) ||
                      (totalBidValue > globalLastBidValue && firstBid)))
                {
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Lot_Value_Desc", languageCode) : _localizationService.GetResource("BidWarn_Lot_Value_Desc", languageCode); 
                        errorMessageLocale = "BidWarn_Lot_Value_Desc";
                        errorType = "BidErr";
                    }

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Total_Value_Desc", languageCode) : _localizationService.GetResource("BidWarn_Total_Value_Desc", languageCode); 
                        errorMessageLocale = "BidWarn_Total_Value_Desc";
                        errorType = "BidErr";
                    }

                    return false;
                }

                // The total must clear the reference by the whole step, e.g. reference 1000 and
                // step 30: 1030 passes and 1025 fails because 1025 - 30 < 1000.
                if (globalMinBid > 0 && ((totalBidValue - globalMinBid) < globalLastBidValue && !firstBid))
                {
                    if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
                    {
                        minBid = minBidAsString;
                        errorMessage = auction.ShowBestBidsForSelfBids ? String.Format(_localizationService.GetResource("BidWarn_Lot_Min_Bid_Diff_Desc", languageCode), minBidAsString) : String.Format(_localizationService.GetResource("BidWarn_Lot_Min_Bid_Diff_Desc", languageCode), minBidAsString);
                        errorMessageLocale = "BidWarn_Lot_Min_Bid_Diff_Desc";
                        errorType = "BidErrMin";
                    }

                    if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
                    {
                        minBid = minBidAsString;
                        errorMessage = auction.ShowBestBidsForSelfBids ? String.Format(_localizationService.GetResource("BidWarn_Total_Min_Bid_Diff_Desc", languageCode), minBidAsString) : String.Format(_localizationService.GetResource("BidWarn_Total_Min_Bid_Diff_Desc", languageCode), minBidAsString);
                        errorMessageLocale = "BidWarn_Total_Min_Bid_Diff_Desc";
                        errorType = "BidErrMin";
                    }

                    return false;
                }
            }

            // Auction types other than Descending and Ascending, such as AscendingMultiService,
            // apply no total-value rules here.
            return true;
        }

        /// <summary>
        /// Validates each changed quantitative item of an Item auction against its own reference
        /// bid, or against the question's QuestionValue when the item has no bids yet. No minimum
        /// step applies here. Ascending auctions need higher values and every other type needs
        /// lower ones. Returns at the first failing item.
        /// </summary>
        private bool ValidateQuantitative(Auction auction, BidModel bidData, string companyCode, decimal lastBidValue, int decimalPlaces,
            string languageCode, ref string errorMessage, ref string errorMessageLocale, ref string errorType)
        {
            // Loaded once; each item is matched to its question by InternalId.
            var biddingQuantitativeItems = GetBiddingQuantitativeItems(auction.Id.ToString());

            // Changed non-price-list items only; the price-list items were handled by
            // ValidatePriceList.
            foreach (var item in bidData.Items.Where(c => !c.IsPriceListItem && c.IsChanged))
            {
                if (auction.ShowBestBidsForSelfBids)
                {
                    lastBidValue = GetMyLastBidOnItem(companyCode, auction.Id.ToString(), item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);
                }
                else
                {
                    lastBidValue = GetTopBidOnItem(auction.Id.ToString(), item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);
                }

                var currentQuestion = biddingQuantitativeItems.FirstOrDefault(c => c.InternalId == item.ItemId);
                // Rounded to the auction's precision before any comparison with the stored
                // references.
                decimal itemBidValue = Decimal.Round(item.BidValue, decimalPlaces);

                // todos os valores da licitação devem ser maiores ou menores que top bid
                if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString())
                {
                    // The checks in both branches of AllowBidsBellowBestBid are the same, so this
                    // flag does not change the outcome for quantitative items.
                    if (auction.AllowBidsBellowBestBid)
                    {
                        // Once the item has a reference the bid must strictly exceed it, e.g.
                        // reference 80 rejects 80 and accepts 80.01 at two places.
                        if (itemBidValue <= lastBidValue && lastBidValue > 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }

                        // With no reference yet, QuestionValue acts as a floor that may be
                        // matched, e.g. 50 accepts 50 and rejects 49.99.
                        if (itemBidValue < currentQuestion.QuestionValue && lastBidValue == 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                    else
                    {
                        if (itemBidValue <= lastBidValue && lastBidValue > 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }

                        if (itemBidValue < currentQuestion.QuestionValue && lastBidValue == 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                }

                // O preço da licitação não pode ser diferente para ser válido
                else
                {
                    // Non-ascending types reverse both comparisons.
                    if (auction.AllowBidsBellowBestBid)
                    {
                        // With a reference the bid must be strictly lower, e.g. reference 80
                        // rejects 80 and accepts 79.99.
                        if (itemBidValue >= lastBidValue && lastBidValue > 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }

                        // With no reference yet, QuestionValue acts as a ceiling that may be
                        // matched.
                        if (itemBidValue > currentQuestion.QuestionValue && lastBidValue == 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                    else
                    {
                        if (itemBidValue >= lastBidValue && lastBidValue > 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }

                        if (itemBidValue > currentQuestion.QuestionValue && lastBidValue == 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                }
            }

            // Also returned when there are no changed quantitative items.
            return true;
        }

        /// <summary>
        /// Validates each changed price-list item of an Item auction. For every item it works out a
        /// per-unit minimum step, as a fixed value or as a percentage of the reference or initial
        /// price, and then checks the bid against the reference bid or, when there is none, against
        /// the item's InitialUnitPrice. The rules differ for Ascending, AscendingMultiService and
        /// all other types. Minimum-step failures go through GenerateError, and the message shows
        /// either the amount or the percentage.
        /// </summary>
        private bool ValidatePriceList(Auction auction, BidModel bidData, string companyCode, decimal lastBidValue, int decimalPlaces,
            string languageCode, ref string errorMessage, ref string errorMessageLocale, ref string errorType, ref string minBid)
        {
            foreach (var item in bidData.Items.Where(c => c.IsPriceListItem && c.IsChanged))
            {
                if (auction.ShowBestBidsForSelfBids)
                {
                    lastBidValue = GetMyLastBidOnItem(companyCode, auction.Id.ToString(), item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);
                }
                else
                {
                    lastBidValue = GetTopBidOnItem(auction.Id.ToString(), item.ItemId, item.IsPriceListItem, auction.AuctionTypeCode, decimalPlaces);
                }

                // Queried per item by ItemId, unlike GlobalValidation, which loads the whole list
                // once.
                var priceListItem = GetBiddingPriceListItems(auction.Id.ToString(), item.ItemId);

                // Unlike GlobalValidation, this step is per unit and is not multiplied by
                // quantity.
                decimal minBidDifference = 0;
                // Stays empty unless the step is a percentage; GenerateError shows it only in that
                // case.
                string minBidDifferencePerc = "";

                if (priceListItem.MinBidDiference.HasValue && priceListItem.MinBidDiference.Value > 0)
                {
                    // priceListItem.MinBidDiference é valor
                    if (auction.MinimumBidType == MinimumBidTypeEnum.Value)
                    {
                        minBidDifference = Decimal.Round(priceListItem.MinBidDiference.Value, decimalPlaces, MidpointRounding.AwayFromZero);
                    }

                    // priceListItem.MinBidDiference é percentagem
                    if (auction.MinimumBidType == MinimumBidTypeEnum.Percentage)
                    {
                        // Formatted with at most two decimals and a dot separator whatever the
                        // culture, e.g. 2.5 becomes "2.5%" and 5 becomes "5%".
                        minBidDifferencePerc = priceListItem.MinBidDiference.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)+"%" ;
                        
                        if (lastBidValue != 0)
                        {
                            // The percentage applies to the item's reference, e.g. 5% of 120.00
                            // gives a step of 6.00.
                            minBidDifference = Decimal.Round((lastBidValue * priceListItem.MinBidDiference.Value) / 100, decimalPlaces, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                            {
                                minBidDifference = Decimal.Round((priceListItem.Quantity * priceListItem.MinBidDiference.Value) / 100, decimalPlaces, MidpointRounding.AwayFromZero);
                            }
                            else
                            {
                                // With no reference, the percentage applies to the initial unit
                                // price, e.g. 10% of 45 gives 4.50.
                                minBidDifference = Decimal.Round((priceListItem.InitialUnitPrice * priceListItem.MinBidDiference.Value) / 100, decimalPlaces, MidpointRounding.AwayFromZero);
                            }
                        }
                    }
                }
                else
                {
                    // No positive MinBidDiference means no step, which selects the "minBid = 0"
                    // rules below.
                    minBidDifference = 0;
                }

                // Rounded with default banker's rounding, while the steps above round away from
                // zero.
                var itemBidValue = Decimal.Round(item.BidValue, decimalPlaces); 

                // todos os valores da licitação devem ser maiores que top bid + min bid  ' menores que top bid - min bid(min bid > 0) || sempre menores que top bid(min bid == 0)
                if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString())
                {
                    // The checks in both branches of AllowBidsBellowBestBid come out the same
                    // here, except that one branch always uses the plain BidWarn_Asc message.
                    if (auction.AllowBidsBellowBestBid)
                    {
                        // quando tem um minBid aplicado
                        if (minBidDifference > 0 && itemBidValue < (lastBidValue + minBidDifference) && lastBidValue > 0)
                        {
                            // A bid below reference plus step fails, e.g. reference 100 and step
                            // 5: 105 passes and 104 fails.
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Asc";
                            errorType = "BidErrMin";
                            // GenerateError reads errorMessageLocale as the resource key, so the
                            // key must be assigned before this call.
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // quando tem um minBid = 0
                        if (minBidDifference <= 0 && itemBidValue <= lastBidValue && lastBidValue > 0)
                        {
                            // With no step, the bid only has to be strictly above the reference.
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }

                        // é o primeiro a licitar e tem um determinado minBid
                        if (minBidDifference > 0 && itemBidValue < (priceListItem.InitialUnitPrice + minBidDifference) && itemBidValue != priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            // For the first bid on an item, either the exact initial price or at
                            // least initial price plus step is accepted, e.g. initial 50 and step
                            // 5: 50 and 55 pass, while 52 and 40 fail.
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Asc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e minBid = 0
                        if (minBidDifference <= 0 && itemBidValue < priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            // With no step, a first bid may equal the initial price but not fall
                            // below it.
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                    else
                    {
                        // quando tem um minBid aplicado
                        if (minBidDifference > 0 && itemBidValue < (lastBidValue + minBidDifference) && lastBidValue > 0)
                        {
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Asc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // quando tem um minBid = 0
                        if (minBidDifference <= 0 && itemBidValue <= lastBidValue && lastBidValue > 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Asc", languageCode) : _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }

                        // é o primeiro a licitar e tem um determinado minBid
                        if (minBidDifference > 0 && itemBidValue < (priceListItem.InitialUnitPrice + minBidDifference) && itemBidValue != priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Asc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e minBid = 0
                        if (minBidDifference <= 0 && itemBidValue < priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            errorMessage = _localizationService.GetResource("BidWarn_Asc", languageCode);
                            errorMessageLocale = "BidWarn_Asc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                }

                // O preço da licitação não pode ser diferente para ser válido
                else if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString())
                {
                    // Multi-service items are checked only once they have a reference; the first
                    // bid on an item passes whatever its value.
                    if (minBidDifference > 0 && lastBidValue > 0 && itemBidValue < lastBidValue + minBidDifference)
                    {
                        errorMessageLocale = "BidWarn_Min_Bid_Diff_Asc";
                        errorType = "BidErrMin";
                        GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                        return false;
                    }
                    else if (minBidDifference == 0 && lastBidValue > 0 && itemBidValue <= lastBidValue)
                    {
                        // With no step, the bid must be strictly above the reference.
                        errorMessage = _localizationService.GetResource("BidWarn_Asc", languageCode);
                        errorMessageLocale = "BidWarn_Asc";
                        errorType = "BidErr";
                        return false;
                    }
                }

                // todos os valores da licitação devem ser menores que top bid - min bid
                else
                {
                    if (auction.AllowBidsBellowBestBid)
                    {
                        // Descending-style rule: with a step the bid must be at or below reference
                        // minus step, e.g. reference 100 and step 5: 95 passes and 96 fails.
                        if (minBidDifference > 0 && itemBidValue > lastBidValue - minBidDifference && lastBidValue > 0)
                        {
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Desc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // quando tem um minBid = 0
                        if (minBidDifference <= 0 && itemBidValue >= lastBidValue && lastBidValue > 0)
                        {
                            // Built through GenerateError, so with a zero step the message is
                            // formatted with a 0 amount or an empty percentage text.
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e tem um determinado minBid
                        if (minBidDifference > 0 && itemBidValue > (priceListItem.InitialUnitPrice - minBidDifference) && (itemBidValue != priceListItem.InitialUnitPrice || priceListItem.InitialUnitPrice == 0) && lastBidValue == 0)
                        {
                            // A first bid must be the exact initial price or at most initial price
                            // minus step, e.g. initial 50 and step 5: 50 and 45 pass, 47 fails.
                            // When the initial price is 0, even matching it fails in this branch.
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Desc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e minBid = 0
                        if (minBidDifference <= 0 && itemBidValue > priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            // With no step, a first bid may equal the initial price but not exceed
                            // it.
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                    else
                    {
                        // quando tem um minBid aplicado
                        if (minBidDifference > 0 && itemBidValue > lastBidValue - minBidDifference && lastBidValue > 0)
                        {
                            // Same rule as the AllowBidsBellowBestBid branch: a bid above
                            // reference minus step is rejected.
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Desc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // quando tem um minBid = 0
                        if (minBidDifference <= 0 && itemBidValue >= lastBidValue && lastBidValue > 0)
                        {
                            // With no step the bid must be strictly below the reference; the
                            // message again comes from GenerateError.
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e tem um determinado minBid
                        if (minBidDifference > 0 && itemBidValue > (priceListItem.InitialUnitPrice - minBidDifference) && itemBidValue != priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            // Here a first bid equal to the initial price is always accepted,
                            // including an initial price of 0.
                            errorMessageLocale = "BidWarn_Min_Bid_Diff_Desc";
                            errorType = "BidErrMin";
                            GenerateError(auction.MinimumBidType, languageCode, minBidDifference, minBidDifferencePerc, ref errorMessage, ref errorMessageLocale, ref minBid);
                            return false;
                        }

                        // é o primeiro a licitar e minBid = 0
                        if (minBidDifference <= 0 && itemBidValue > priceListItem.InitialUnitPrice && lastBidValue == 0)
                        {
                            errorMessage = auction.ShowBestBidsForSelfBids ? _localizationService.GetResource("BidWarn_Desc", languageCode) : _localizationService.GetResource("BidWarn_Desc", languageCode);
                            errorMessageLocale = "BidWarn_Desc";
                            errorType = "BidErr";
                            return false;
                        }
                    }
                }
            }

            // Also returned when no price-list item has changed.
            return true;
        }

        /// <summary>
        /// Formats the localized message for the resource key already held in errorMessageLocale,
        /// filling its placeholder with the step amount for fixed-value steps or with the
        /// percentage text otherwise, and copies that same figure into minBid.
        /// </summary>
        private void GenerateError(MinimumBidTypeEnum minimumBidType, string languageCode, decimal minBidDifference, string minBidDifferencePerc, ref string errorMessage, ref string errorMessageLocale, ref string minBid)
        {
            if (minimumBidType == MinimumBidTypeEnum.Value)
            {
                errorMessage = String.Format(_localizationService.GetResource(errorMessageLocale, languageCode), minBidDifference);
                // Uses the current culture's decimal format, while the percentage text is always
                // culture-invariant.
                minBid = minBidDifference.ToString();
            }
            else
            {
                // Any MinimumBidType other than Value shows the percentage text, which is empty
                // when the step was not a percentage.
                errorMessage = String.Format(_localizationService.GetResource(errorMessageLocale, languageCode), minBidDifferencePerc);
                minBid = minBidDifferencePerc;
            }
        }
    }
}
