namespace alveLix.Services.Models
{
    /// <summary>
    /// Grid filter sent with an export request: page, page size, sort and filters
    /// </summary>
    public class FilterModel
    {
        public int take { get; set; }
        public int page { get; set; }
        /// <summary>
        /// sort and filters are dynamic, so their members are bound at run time and a missing
        /// member fails only when it is read.
        /// </summary>
        public dynamic sort { get; set; }
        public dynamic filters { get; set; }
    }
}
