using System;

namespace alveLix.Core.Domain.Localization
{
    /// <summary>
    /// Language
    /// </summary>
    public class Language
    {
        public string Code { get; set; }
        /// <summary>
        /// Seeded as the language code plus ".json", such as "en.json".
        /// </summary>
        public string LocaleFile { get; set; }
    }

    /// <summary>
    /// Market a resource may be specific to
    /// </summary>
    public class ResourceMarket
    {
        public string Code { get; set; }
    }

    /// <summary>
    /// Translated text of a resource
    /// </summary>
    public class ResourceLocaleString : BaseEntity
    {
        public Guid Id { get; set; }
        public Guid CustomerId { get; set; }
        public string LanguageCode { get; set; }
        /// <summary>
        /// Holds a ResourceMarket code.
        /// </summary>
        public string ResourceMarketCode { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}
