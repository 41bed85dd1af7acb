/*
 * Holds filter criteria: lists of event and sub-event names, a company, and an optional date range
 * whose ends may each be null.
 */
namespace alveLix.Services.Models
{
    using System;
    using System.Collections.Generic;

    public class AdvancedFilterModel
    {
        public List<string> SubEvents { get; set; }
        public List<string> Events { get; set; }
        public string Company { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
