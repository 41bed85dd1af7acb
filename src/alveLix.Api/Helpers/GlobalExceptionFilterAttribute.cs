/*
 * Turns unhandled Web API action exceptions into logged errors and HTTP error responses. The
 * innermost exception is found, and its message is logged through Logger with empty customer and
 * auction identifiers. An HttpResponseException then replaces the original exception: 400 for an
 * ArgumentNullException, 500 for everything else.
 */
using alveLix.Core.Domain.Audit;
using alveLix.Services.Audit;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Filters;

namespace alveLix.Api.Helpers
{
    /// <summary>
    /// Implements a global exception filter attribute
    /// </summary>
    public class GlobalExceptionFilterAttribute : ExceptionFilterAttribute
    {
        #region Methods

        /// <summary>
        /// Call on exception
        /// </summary>
        /// <param name="context">Context</param>
        public override void OnException(HttpActionExecutedContext context)
        {
            var currentEx = context.Exception;

            // Follows the InnerException chain to the root cause; a wrapper around an
            // ArgumentNullException ends on the ArgumentNullException.
            while (currentEx.InnerException != null)
                currentEx = currentEx.InnerException;
            // If the root exception's message is empty, the outer message is used instead;
            // otherwise line breaks are removed so the text stays on one line for use as a reason
            // phrase.
            string message = string.IsNullOrEmpty(currentEx.Message) ? context.Exception.Message :
                currentEx.Message.Replace(Environment.NewLine, "");
            Logger.LogError(Guid.Empty, Guid.Empty, message, currentEx);
            // The type check runs on the root exception, so a wrapped ArgumentNullException still
            // produces 400 with its message as the reason phrase, while other failures produce 500
            // with no reason phrase.
            if (currentEx is ArgumentNullException)
            {
                throw new HttpResponseException(new HttpResponseMessage()
                {
                    StatusCode = HttpStatusCode.BadRequest,
                    ReasonPhrase = message
                });
            }
            else
            {
                throw new HttpResponseException(new HttpResponseMessage()
                {
                    StatusCode = HttpStatusCode.InternalServerError
                });
            }
        }

        #endregion
    }
}
