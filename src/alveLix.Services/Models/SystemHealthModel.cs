namespace alveLix.Services.Models
{
    /// <summary>
    /// A module the system depends on and where it connects to
    /// </summary>
    public class SystemHealthModel
    {
        /// <summary>
        /// Plain data with no checks. Either value may be null.
        /// </summary>
        public string Module { get; set; }
        public string Connection { get; set; }
    }
}
