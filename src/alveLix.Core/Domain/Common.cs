using System;

namespace alveLix.Core.Domain.Common
{
    /// <summary>
    /// Customer owning auctions and resources
    /// </summary>
    public class Customer : BaseEntity
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Colour given to a bidder
    /// </summary>
    public class Color : BaseEntity
    {
        /// <summary>
        /// Code is the key. Bidders get these codes in table order, from last to first.
        /// </summary>
        public string Code { get; set; }
    }

    /// <summary>
    /// Currency
    /// </summary>
    public class Currency
    {
        public string Code { get; set; }
    }

    /// <summary>
    /// Time zone and its difference to UTC in hours
    /// </summary>
    public class TimesZone : BaseEntity
    {
        public string Code { get; set; }
        /// <summary>
        /// Standard offset in hours, taken from BaseUtcOffset. One hour is added at read time when
        /// the reference date is in daylight saving time.
        /// </summary>
        public double Difference { get; set; }
    }
}
