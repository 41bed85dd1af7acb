/*
 * Declares the auction operations used elsewhere in the services: creating and reading auctions,
 * paging them for a data table, moving them through state and execution-state values, and
 * extending their time. It also reads the currency, bidders, users, evaluation rules and timezone
 * offsets tied to one auction. Every audit-writing member takes an IAuditService argument on each
 * call rather than holding one.
 */
using System;
using System.Collections.Generic;
using alveLix.Core.Data;
using alveLix.Core.Domain.Auctions;
using alveLix.Core.Domain.Biddings;
using alveLix.Core.Domain.Common;
using alveLix.Core.Domain.Bidders;
using alveLix.Core.Domain.Users;
using alveLix.Services.Models;
using alveLix.Services.Audit;

namespace alveLix.Services.Auctions
{
    public interface IAuctionService
    {
        void CreateAuction(AuctionModel model);
        /// <summary>
        /// Returns an AuctionModel, while the two members below return the Auction domain entity.
        /// Auction ids are strings everywhere except AutomaticExtraTime and GetTimezoneDifference,
        /// which take a Guid.
        /// </summary>
        AuctionModel GetAuction(string auctionId);

        Auction GetAuctionById(string auctionId);
        Auction GetAuctionSimpleById(string auctionId);

        Object GetAuctions(DataTablesParam param);

        /// <summary>
        /// Both filters are nullable, so a caller may pass null for either one.
        /// </summary>
        void StartAuctions(AuctionStateEnum? state, AuctionExecutionStateEnum? executionState, IAuditService auditService);

        void FinishAuctions(IAuditService auditService);

        /// <summary>
        /// Shares its parameter list with UpdateAuctionState, so the two can be swapped at a call
        /// site.
        /// </summary>
        void UpdateAuctionStateAndNotifyNext(Auction auction, AuctionStateEnum auctionState, string comments, string ipAddress, IAuditService auditService);

        void FinishParticipationAndNotifyBuyer(Auction auction, string companyCode, string comments, string ipAddress, IAuditService auditService);

        void UpdateAuctionState(Auction auction, AuctionStateEnum auctionState, String comments, String ipAddress, IAuditService auditService);

        void UpdateAuctionExecutionState(Auction auction, AuctionExecutionStateEnum state, DateTime? startDateTime, DateTime? endDateTime, string comments);
        /// <summary>
        /// Combines the two updates above in one call, with the same nullable start and end times.
        /// </summary>
        void UpdateAuctionStateAndExecutionState(Auction auction, AuctionStateEnum state, AuctionExecutionStateEnum executionState, DateTime? startDateTime, DateTime? endDateTime, string comments);
        void IncrementBidsInExtraTime(Auction auction);

        Currency GetAuctionCurrency(string auctionId);
        List<BidderList> GetBiddersList(string auctionId);
        BidderList GetBidder(string auctionId, string companyCode);
        AuctionState GetAuctionState(string code);
        AuctionType GetAuctionType(string code);
        AuctionVersion GetAuctionVersion(string code);
        User GetUser(string auctionId, string userCode);
        List<User> GetAllUsers(string auctionId);
        List<EvaluationRule> GetEvaluationRulesList(string auctionId);
        Object GetAuctionAditionalInfo(string auctionId, string companyCode);
        /// <summary>
        /// Takes a count of seconds and returns a DateTime.
        /// </summary>
        DateTime ManualExtendAuctionTime(string auctionId, int seconds);
        Auction AutomaticExtraTime(Guid auctionId, IAuditService _auditService);
        /// <summary>
        /// Returns a nullable double, so callers must handle a missing offset.
        /// </summary>
        double? GetAuctionTimezoneDifference(string auctionId, string companyCode);
        double? GetTimezoneDifference(Guid auctionId, string auctionTimeZoneCode, DateTime referenceDate, string companyCode);
    }
}
