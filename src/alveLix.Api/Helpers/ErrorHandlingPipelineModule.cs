/*
 * Logs failed SignalR hub calls to the audit log. When a hub method throws a HubException that
 * carries error data, Logger records the error with the auction identifier read from that data.
 * The pipeline's default error handling then runs in every case.
 */
using alveLix.Core.Domain.Audit;
using alveLix.Services.Audit;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;

namespace alveLix.Api.Helpers
{
    /// <summary>
    /// Implements an error handling pipeline module
    /// </summary>
    public class ErrorHandlingPipelineModule : HubPipelineModule
    {
        /// <summary>
        /// Called on exception
        /// </summary>
        /// <param name="exceptionContext">Exception context</param>
        /// <param name="invokerContext">Invoker context</param>
        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            var exception = exceptionContext.Error as HubException;

            if (exception != null)
            {
                dynamic exceptionData = exception.ErrorData;
                if (exceptionData != null)
                {
                    Guid auctionId;
                    // An AuctionId that does not parse leaves auctionId as Guid.Empty, and the
                    // error is still logged, with an empty customer identifier.
                    Guid.TryParse((string)exceptionData.AuctionId, out auctionId);
                    Logger.LogError(Guid.Empty, auctionId, exception.Message,
                    exception);
                }
            }

            // Other exception types, and HubExceptions without data, are not logged here but still
            // pass to the base handling.
            base.OnIncomingError(exceptionContext, invokerContext);
        }
    }
}
