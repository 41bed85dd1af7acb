using System;

namespace alveLix.Services.Localization
{
    /// <summary>
    /// Error while loading resources
    /// </summary>
    public class LocalizationException : Exception
    {
        /// <summary>
        /// Creates the exception with its message
        /// </summary>
        public LocalizationException(string message)
            : base(message)
        {
        }
    }
}
