using System;

namespace alveLix.Services.Helpers
{
    /// <summary>
    /// Exception helpers
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Messages of an exception and of its inner exceptions, one a line, followed by the stack trace
        /// </summary>
        public static string GetAllMessagesAndStackTrace(this Exception exception)
        {
            // Messages run from the outer exception inward, and only the outer exception's stack
            // trace is appended.
            string messages = string.Empty;
            for (var inner = exception; inner != null; inner = inner.InnerException)
                messages += inner.Message + Environment.NewLine;

            return messages + exception.StackTrace;
        }
    }
}
