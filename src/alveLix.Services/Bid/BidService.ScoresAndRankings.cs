/*
 * Computes bid totals, weighted scores and ranking positions for auctions, as part of the
 * BidService class. Totals add up price-list items, using quantity times bid or initial price
 * divided by bid, plus the raw values of other items, then round to the auction's DecimalNum or to
 * 2 places. Scores start from the bidder's initial score and add evaluation-rule formula results,
 * each scaled by Weight / 100. The ranking methods walk a ranking list in order and return the
 * Position of the first entry the bid's total reaches, or the list count plus one if none does.
 * The shorter score overloads load the rules and the bidder from _auctionService, then hand off to
 * the list-taking overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Autofac;
using alveLix.Services.Helpers;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Bidders;
using alveLix.Services.Models;
using alveLix.Services.Auctions;


namespace alveLix.Services.Bid
{
    public partial class BidService : IBidService
    {

        #region Calculate Score Methods

        /// <summary>
        /// Calculate the the total unit price of the bid. (Only for the SPES)
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateUnitPriceTotal(Auction auction, BidModel bidData, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            // These empty strings exist only to fill the ref parameters of the full overload. The
            // full overload as shown neither reads nor writes them, and it also ignores the null
            // language code.
            string errorMessage = string.Empty;
            string errorMessageLocale = string.Empty;
            string errorType = string.Empty;
            return CalculateUnitPriceTotal(auction, bidData, null, ref errorMessage, ref errorMessageLocale, ref errorType, BiddingPriceListItems);
         }

        /// <summary>
        /// Calculate the the total unit price of the bid. (Only for the SPES)
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateUnitPriceTotal(Auction auction, BidModel bidData, string languageCode, ref string errorMessage, ref string errorMessageLocale, ref string errorType, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            // The running total starts at zero, so a bid with no items returns 0 after rounding.
            decimal UnitPriceTotal = 0;

            // Price-list items are handled first because each one needs its price-list row for the
            // quantity and the initial price.
            foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem))
            {
                BiddingPriceListItem priceListItem;
                // A row from the preloaded list is used only when that list holds a row for this
                // item with RevisionCode 0 and GroupCode 0. Otherwise GetBiddingPriceListItems
                // loads the row by auction id and item id. Exists and FirstOrDefault both scan the
                // list with the same predicate.
                if (BiddingPriceListItems != null && BiddingPriceListItems.Exists(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0))
                    priceListItem = BiddingPriceListItems.FirstOrDefault(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0);                
                // MODIFICAÇÃO PARA MELHORIA DE PERFORMANCE: NO CASO DO ACTIVEX, É NECESSARIO TRABALHAR COM UMA COLEÇÃO QUE JÁ TENHA A INFORMAÇÃO DA ITEMLIST PARA NÃO IR SEMPRE AO BANCO CONSULTAR.
                else
                    priceListItem = GetBiddingPriceListItems(bidData.AuctionId, bidDataPriceListItem.ItemId);

                // Item-version auctions add the bid value without the quantity, so a BidValue of
                // 12.5 adds 12.5 whatever the row's quantity is.
                if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
                {
                    // For AscendingMultiService the ratio is inverted: an initial price of 100 and
                    // a bid of 80 add 1.25.
                    if (auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
                        UnitPriceTotal += bidDataPriceListItem.BidValue;
                    else
                        UnitPriceTotal += priceListItem.InitialPrice / bidDataPriceListItem.BidValue;
                }
                else
                {
                    // Every version other than Item weights the bid by quantity: a Quantity of 4
                    // and a BidValue of 12.5 add 50.
                    if (auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
                        UnitPriceTotal += priceListItem.Quantity * bidDataPriceListItem.BidValue;
                    else
                        UnitPriceTotal += priceListItem.InitialPrice / bidDataPriceListItem.BidValue;
               }                
            }

            // Items outside the price list add their raw BidValue with no row lookup, whatever the
            // auction version or type.
            foreach (var c in bidData.Items.Where(c => !c.IsPriceListItem))
            {
                UnitPriceTotal += c.BidValue;                
            }

            // decimal.Round rounds to even by default, so with DecimalNum null (2 places) a total
            // of 10.125 becomes 10.12.
            return decimal.Round(UnitPriceTotal, auction.DecimalNum ?? 2);
        }

        /// <summary>
        /// Calculate the the total unit price of the bid lot - only for the LOT GLOBAL WITH SCORE   
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        private decimal CalculateGlobalLotUnitPriceTotal(Auction auction, string lotInternalId, BidModel bidData, string companyCode, List<BiddingPriceListItem> BiddingPriceListItems = null)
        {
            // There is no Item-version branch here, unlike CalculateUnitPriceTotal, so price-list
            // items always use quantity times bid, or initial price divided by bid. companyCode is
            // never read.
            decimal UnitPriceTotal = 0;

            // A non-empty lot id limits both loops to items whose LotInternalId matches it. A null
            // or empty id, which the ranking methods pass as "", totals every item in the bid.
            if (!String.IsNullOrEmpty(lotInternalId))
            {
                foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem && c.LotInternalId == lotInternalId))
                {
                    BiddingPriceListItem priceListItem;

                    // Row lookup follows the same rule as in CalculateUnitPriceTotal: the
                    // preloaded revision-0, group-0 row when one exists, otherwise a per-item
                    // fetch.
                    if (BiddingPriceListItems != null && BiddingPriceListItems.Exists(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0))
                        priceListItem = BiddingPriceListItems.FirstOrDefault(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0);                
                    // MODIFICAÇÃO PARA MELHORIA DE PERFORMANCE: NO CASO DO ACTIVEX, É NECESSARIO TRABALHAR COM UMA COLEÇÃO QUE JÁ TENHA A INFORMAÇÃO DA ITEMLIST PARA NÃO IR SEMPRE AO BANCO CONSULTAR.
                    else
                        priceListItem = GetBiddingPriceListItems(bidData.AuctionId, bidDataPriceListItem.ItemId);

                    // Example for AscendingMultiService: an initial price of 200 and a bid of 50
                    // add 4. For any other type, a Quantity of 3 and a bid of 50 add 150.
                    if (auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
                        UnitPriceTotal += priceListItem.Quantity * bidDataPriceListItem.BidValue;
                    else
                        UnitPriceTotal += priceListItem.InitialPrice / bidDataPriceListItem.BidValue;
                }

                // Only non-price-list items from the same lot add their raw BidValue.
                foreach (var c in bidData.Items.Where(c => !c.IsPriceListItem && c.LotInternalId == lotInternalId))
                {
                    UnitPriceTotal += c.BidValue;
                }
            }
            else
            {
                // This whole-bid branch repeats the lot branch without the lot filter. When every
                // item belongs to one lot, both branches give the same total.
                foreach (var bidDataPriceListItem in bidData.Items.Where(c => c.IsPriceListItem))
                {
                    BiddingPriceListItem priceListItem;
                    if (BiddingPriceListItems != null && BiddingPriceListItems.Exists(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0))
                        priceListItem = BiddingPriceListItems.FirstOrDefault(c => c.RevisionCode == 0 && c.ItemCode == bidDataPriceListItem.ItemId && c.GroupCode == 0);
                    // MODIFICAÇÃO PARA MELHORIA DE PERFORMANCE: NO CASO DO ACTIVEX, É NECESSARIO TRABALHAR COM UMA COLEÇÃO QUE JÁ TENHA A INFORMAÇÃO DA ITEMLIST PARA NÃO IR SEMPRE AO BANCO CONSULTAR.
                    else
                        priceListItem = GetBiddingPriceListItems(bidData.AuctionId, bidDataPriceListItem.ItemId);

                    if (auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
                        UnitPriceTotal += priceListItem.Quantity * bidDataPriceListItem.BidValue;
                    else
                        UnitPriceTotal += priceListItem.InitialPrice / bidDataPriceListItem.BidValue;
                }

                foreach (var c in bidData.Items.Where(c => !c.IsPriceListItem))
                {
                    UnitPriceTotal += c.BidValue;
                }
            }
            // Same rounding as CalculateUnitPriceTotal: DecimalNum places, or 2 when it is null.
            return decimal.Round(UnitPriceTotal, auction.DecimalNum ?? 2);            
        }
        
        /// <summary>
        /// Calculate the score of the bid.
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateScore(Auction auction, BidModel bidData, string companyCode)
        {
            // The rules and the bidder are loaded on every call. Callers that score many bids can
            // use the list-taking overload and load them once.
            List<EvaluationRule> evaluationRules = _auctionService.GetEvaluationRulesList(bidData.AuctionId.ToString());

            BidderList bidder = _auctionService.GetBidder(bidData.AuctionId, companyCode);

            return CalculateScore(auction, bidData, evaluationRules, bidder);
        }

        /// <summary>
        /// Calculate the score of the bid.
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateScore(Auction auction, BidModel bidData, List<EvaluationRule> evaluationRules, BidderList bidder)
        {
            // The score stays 0 for every version and type combination that the condition below
            // excludes.
            decimal score = 0;

            decimal bidValue = 0;

            // Only Global or Lot auctions that are not AscendingMultiService get a score. Item
            // auctions and AscendingMultiService auctions return 0.
            if ((auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString() || auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString()) && auction.AuctionTypeCode != AuctionTypeEnum.AscendingMultiService.ToString())
            {
                // A missing bidder record adds no initial score but does not stop the rules from
                // being applied.
                if (bidder != null)
                    score += bidder.InitialScore;

                // bidValue is the plain sum of price-list BidValues, with no quantity weighting,
                // so it differs from the unit-price totals above.
                foreach (var bidDataItem in bidData.Items)
                {
                    if (bidDataItem.IsPriceListItem)
                        bidValue += bidDataItem.BidValue;
                }

                // Rules flagged IsTotalEvaluationFormula are skipped. ToDictionary throws
                // ArgumentException if a rule's EvaluationItemRules repeat a Key. Example: a
                // TOTAL_IP formula result of 80 with Weight 25 adds 80 × 25 / 100 = 20.
                foreach (EvaluationRule rule in evaluationRules)
                {
                    if (!rule.IsTotalEvaluationFormula && rule.EvaluationItemType == EvaluationItemTypeEnum.TOTAL_IP)
                        score += MathHelper.CalculateExpression(rule.Formula, rule.EvaluationItemRules.ToDictionary(c => c.Key, c => c.Value), rule.VariableKey, bidValue) * rule.Weight / 100;

                    if (!rule.IsTotalEvaluationFormula && rule.EvaluationItemType == EvaluationItemTypeEnum.BIDDING_QUANTITATIVE_ITEMS)
                    {

                        // Each non-price-list item is loaded as a quantitative item. It is scored
                        // with its own BidValue only when its QuestionContent equals the rule's
                        // ItemQuestion, ignoring case. A rule that matches several items adds once
                        // for each of them.
                        foreach (var bidDataItem in bidData.Items.Where(c => !c.IsPriceListItem))
                        {
                            BiddingQuantitativeItem quantitativeItem = GetBiddingQuantitativeItems(bidData.AuctionId, bidDataItem.ItemId);

                            if (quantitativeItem.QuestionContent.Equals(rule.ItemQuestion, StringComparison.InvariantCultureIgnoreCase))
                            {
                                score += MathHelper.CalculateExpression(rule.Formula, rule.EvaluationItemRules.ToDictionary(c => c.Key, c => c.Value), rule.VariableKey, bidDataItem.BidValue) * rule.Weight / 100;
                            }
                        }
                    }
                }
            }
            // The result is not rounded, unlike the unit-price totals.
            return score;
        }

        /// <summary>
        /// Calculate the score of the bid lot - only for the LOT GLOBAL WITH SCORE   
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateGlobalLotScore(Auction auction, string lotInternalId, BidModel bidData, string companyCode)
        {          
            // Loads the bidder and the rules for the auction, then hands off to the list overload.
            var bidder = _auctionService.GetBidder(bidData.AuctionId, companyCode);            

            var evaluationRules = _auctionService.GetEvaluationRulesList(bidData.AuctionId.ToString());

            return CalculateGlobalLotScore(auction, lotInternalId, bidData, evaluationRules, bidder);            
        }

        /// <summary>
        /// Calculate the score of the bid lot - only for the LOT GLOBAL WITH SCORE   
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <returns></returns>
        private decimal CalculateGlobalLotScore(Auction auction, string lotInternalId, BidModel bidData, List<EvaluationRule> evaluationRules, BidderList bidder)
        {
            // The score stays 0 unless the auction version is Global.
            decimal score = 0;

            decimal bidValue = 0;

            // Only Global is checked and the auction type is not, so AscendingMultiService Global
            // auctions are scored here, unlike in CalculateScore. Lot-version auctions return 0.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                if (bidder != null)
                    score += bidder.InitialScore;

                foreach (var bidDataItem in bidData.Items)
                {
                    // String == is an ordinal comparison, so lot ids must match exactly. A null
                    // lotInternalId matches only items whose LotInternalId is also null.
                    if (bidDataItem.IsPriceListItem && bidDataItem.LotInternalId == lotInternalId)
                        bidValue += bidDataItem.BidValue;
                }

                // The rules are applied as in CalculateScore, but only to this lot's price-list
                // sum and this lot's quantitative items.
                foreach (EvaluationRule rule in evaluationRules)
                {
                    if (!rule.IsTotalEvaluationFormula && rule.EvaluationItemType == EvaluationItemTypeEnum.TOTAL_IP)
                        score += MathHelper.CalculateExpression(rule.Formula, rule.EvaluationItemRules.ToDictionary(c => c.Key, c => c.Value), rule.VariableKey, bidValue) * rule.Weight / 100;

                    if (!rule.IsTotalEvaluationFormula && rule.EvaluationItemType == EvaluationItemTypeEnum.BIDDING_QUANTITATIVE_ITEMS)
                    {
                        // Only non-price-list items of the same lot are matched against the rule's
                        // question.
                        foreach (var bidDataItem in bidData.Items.Where(c => !c.IsPriceListItem && c.LotInternalId == lotInternalId))
                        {
                            BiddingQuantitativeItem quantitativeItem = GetBiddingQuantitativeItems(bidData.AuctionId, bidDataItem.ItemId);
                            if (quantitativeItem.QuestionContent.Equals(rule.ItemQuestion, StringComparison.InvariantCultureIgnoreCase))
                            {
                                score += MathHelper.CalculateExpression(rule.Formula, rule.EvaluationItemRules.ToDictionary(c => c.Key, c => c.Value), rule.VariableKey, bidDataItem.BidValue) * rule.Weight / 100;
                            }
                        }
                    }
                }
            }
            return score;
        }

        #region CalculateRankingPosition

        /// <summary>
        /// Calculate the position of supplier (company)  in ranking, acording to the bid added.
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        public int CalculateCurrentRanking_BidAdded(Auction auction, BidModel bidData, string companyCode)
        {
            // The value 1 is returned only when the version is none of Global, Lot or Item.
            int position = 1;

            // Global and Lot run the same loop. It returns the Position of the first entry that
            // belongs to companyCode and passes the check for the auction type. Example,
            // Ascending: entries A 100 (position 1) and B 90 (position 2); company B bids 95, and
            // since 90 ≤ 95 the result is 2.
            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                var ranking = CalculateNextGlobalRanking(auction, bidData, companyCode);
                for (var i = 0; i < ranking.Count; i++)
                {
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()
                        && ranking[i].Value <= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()
                        && ranking[i].Value >= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    // For AscendingMultiService, the entry's SumUnitPrice is compared with the
                    // whole-bid total that CalculateGlobalLotUnitPriceTotal gets from an empty lot
                    // id. That total is worked out again on every loop pass that reaches this
                    // check.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString()
                        && ranking[i].SumUnitPrice >= CalculateGlobalLotUnitPriceTotal(auction, "", bidData, companyCode) && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }
                }
                // When no entry of this company passes the check, the bid is placed one past the
                // end of the list.
                return ranking.Count + 1;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                var ranking = CalculateNextGlobalRanking(auction, bidData, companyCode);
                for (var i = 0; i < ranking.Count; i++)
                {
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()
                        && ranking[i].Value <= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()
                        && ranking[i].Value >= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString()
                        && ranking[i].SumUnitPrice >= CalculateGlobalLotUnitPriceTotal(auction, "", bidData, companyCode) && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }
                }
                return ranking.Count + 1;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
            {
                //Apenas um item na proposta.
                BidItemModel itemModel = bidData.Items.FirstOrDefault();

                // Only the bid's first item is ranked, using CalculateItemRanking for that item
                // alone. AscendingMultiService uses the same Value ≤ TotalValue check as
                // Ascending.
                var ranking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, itemModel.ItemId, itemModel.IsPriceListItem);

                for (var i = 0; i < ranking.Count; i++)
                {
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString()
                        && ranking[i].Value <= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString()
                        && ranking[i].Value >= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString()
                        && ranking[i].Value <= bidData.TotalValue && ranking[i].CompanyCode == companyCode)
                    {
                        return ranking[i].Position;
                    }
                }
                // No matching entry for this company gives the place after the last listed entry.
                return ranking.Count + 1;
            }
            return position;
        }


        /// <summary>
        /// Calculate the next position of supplier (company) in ranking.
        /// </summary>
        /// <param name="auction"></param>
        /// <param name="bidData"></param>
        /// <param name="companyCode"></param>
        /// <returns></returns>
        private int CalculateNextRanking(Auction auction, BidModel bidData, string companyCode)
        {
            // Unlike CalculateCurrentRanking_BidAdded, the Global and Item branches ignore the
            // company and use strict comparisons, so a tie ranks behind the entry already there.
            int position = 1;

            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                var ranking = CalculateNextGlobalRanking(auction, bidData, companyCode);
                for (var i = 0; i < ranking.Count; i++)
                {
                    // Example, Ascending: entries 100 (position 1) and 90 (position 2), bid 95.
                    // Since 100 < 95 is false and 90 < 95 is true, the result is 2.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString() && ranking[i].Value < bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    // Example, Descending: entries 50 (position 1) and 60 (position 2), bid 55.
                    // Since 60 > 55, the result is 2.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString() && ranking[i].Value > bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    // AscendingMultiService compares the entry's SumUnitPrice strictly with the
                    // bid's whole-bid unit-price total.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString() && ranking[i].SumUnitPrice > CalculateGlobalLotUnitPriceTotal(auction, "", bidData, companyCode))
                    {
                        return ranking[i].Position;
                    }
                }
                return ranking.Count + 1;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                // Lot version makes no value comparison. It returns this company's position from
                // the next-global ranking, or 0 when the company is absent, which differs from the
                // count-plus-one result of the other branches.
                var ranking = CalculateNextGlobalRanking(auction, bidData, companyCode);
                var rankingItem = ranking.FirstOrDefault(c => c.CompanyCode == companyCode);

                return rankingItem != null ? rankingItem.Position : 0;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
            {
                //Apenas um item na proposta.
                BidItemModel itemModel = bidData.Items.FirstOrDefault();

                // As in CalculateCurrentRanking_BidAdded, only the bid's first item is ranked.
                var ranking = CalculateItemRanking(auction.Id.ToString(), auction.AuctionVersionCode, auction.AuctionTypeCode, itemModel.ItemId, itemModel.IsPriceListItem);

                for (var i = 0; i < ranking.Count; i++)
                {
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString() && ranking[i].Value < bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString() && ranking[i].Value > bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString() && ranking[i].Value < bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }
                }
                // A bid that beats no entry goes one place after the last.
                return ranking.Count + 1;
            }
            return position;
        }

        /// <summary>
        /// Works like CalculateNextRanking, but on a ranking the caller supplies, so it builds no
        /// ranking itself. It still computes unit-price totals for AscendingMultiService. Its
        /// Global branch uses non-strict checks, so a tie takes the existing entry's position.
        /// </summary>
        private int CalculateCurrentRanking(Auction auction, List<BidNotificationRankingModel> GlobalRanking, BidModel bidData, string companyCode)
        {
            // The value 1 is returned only for a version that matches no branch.
            int position = 1;

            if (auction.AuctionVersionCode == AuctionVersionEnum.Global.ToString())
            {
                var ranking = GlobalRanking;
                for (var i = 0; i < ranking.Count; i++)
                {
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString() && ranking[i].Value <= bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString() && ranking[i].Value >= bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    // Here AscendingMultiService keeps a strict comparison, even though the
                    // Ascending and Descending checks above it allow ties.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString() && ranking[i].SumUnitPrice > CalculateGlobalLotUnitPriceTotal(auction, "", bidData, companyCode))
                    {
                        return ranking[i].Position;
                    }
                }
                return ranking.Count + 1;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Lot.ToString())
            {
                // Lot version returns the company's own position from the supplied list, or 0 if
                // the company is not listed.
                var ranking = GlobalRanking;
                var rankingItem = ranking.FirstOrDefault(c => c.CompanyCode == companyCode);

                return rankingItem != null ? rankingItem.Position : 0;
            }
            else if (auction.AuctionVersionCode == AuctionVersionEnum.Item.ToString())
            {
                //Apenas um item na proposta.
                BidItemModel itemModel = bidData.Items.FirstOrDefault();

                // The supplied list is used as it is, so for Item auctions the caller must pass
                // the ranking of the item being bid on.
                var ranking = GlobalRanking;

                for (var i = 0; i < ranking.Count; i++)
                {
                    // Strict checks, as in CalculateNextRanking: a tie ranks behind the existing
                    // entry.
                    if (auction.AuctionTypeCode == AuctionTypeEnum.Ascending.ToString() && ranking[i].Value < bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.Descending.ToString() && ranking[i].Value > bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }

                    if (auction.AuctionTypeCode == AuctionTypeEnum.AscendingMultiService.ToString() && ranking[i].Value < bidData.TotalValue)
                    {
                        return ranking[i].Position;
                    }
                }
                // No entry beaten gives the count plus one.
                return ranking.Count + 1;
            }
            // This point is reached only for a version that matches no branch.
            return position;
        }       
        #endregion

        #endregion
    }
}
