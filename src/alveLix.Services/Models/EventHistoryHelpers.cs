namespace alveLix.Services.Models
{
    /// <summary>
    /// Resource keys of the event history types and sub types
    /// </summary>
    public static class EventHistoryHelpers
    {
        /// <summary>
        /// Resource key of an event type code (Logs_Type_{code})
        /// </summary>
        public static string GetEventHistoryTypeKey(string eventHistoryTypeCode)
        {
            // Callers index the languages dictionary with this key, so it must match the resource
            // names exactly. A missing key throws.
            return "Logs_Type_" + eventHistoryTypeCode;
        }

        /// <summary>
        /// Resource key of an event sub type code (Logs_Event_{code})
        /// </summary>
        public static string GetEventHistorySubTypeKey(string eventHistorySubTypeCode)
        {
            return "Logs_Event_" + eventHistorySubTypeCode;
        }
    }
}
