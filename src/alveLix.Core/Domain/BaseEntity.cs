using System;

namespace alveLix.Core.Domain
{
    /// <summary>
    /// Audit columns shared by the entities
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// The import fills these with "System" and one UTC time per call.
        /// </summary>
        public string CreatedBy { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }
}
