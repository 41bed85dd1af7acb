/*
 * Writes error entries to the audit service, resolving IAuditService from the Web API dependency
 * resolver inside a new scope on each call and disposing that scope afterwards.
 */
using System;
using System.Web.Http;
using System.Web.Http.Dependencies;
using alveLix.Core.Domain.Audit;
using alveLix.Services.Audit;

namespace alveLix.Api.Helpers
{
    /// <summary>
    /// Implements a logger
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Logs error
        /// </summary>
        /// <param name="customerId">Customer identifier</param>
        /// <param name="auctionId">Auction identifier</param>
        /// <param name="message">Message</param>
        /// <param name="exception">Exception</param>
        public static void LogError(Guid customerId, Guid auctionId, string message, Exception exception)
        {
            using (IDependencyScope scope = GlobalConfiguration.Configuration.DependencyResolver.BeginScope())
            {
                var auditService = scope.GetService(typeof(IAuditService)) as IAuditService;
                // The client IP is looked up when the entry is logged, so calls made outside a
                // request record an empty address.
                auditService.CreateLog(LogLevelEnum.Error, customerId, auctionId, CommonHelper.GetIPAddress(), message, exception);
            }
        }
    }
}
