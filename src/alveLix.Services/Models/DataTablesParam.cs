/*
 * Holds the paging, sorting and search values of one DataTables request. The constructor starts
 * every per-column list empty, so reading one before it is filled gives no entries rather than
 * null.
 */
using System.Collections.Generic;

namespace alveLix.Services.Models
{
    /// <summary>
    /// Paging, sorting and search parameters sent by the DataTables jQuery plug-in
    /// </summary>
    public class DataTablesParam
    {
        /// <summary>
        /// Creates the parameters with empty column lists
        /// </summary>
        public DataTablesParam()
        {
            bSortable = new List<bool>();
            bSearchable = new List<bool>();
            sSearchColumns = new List<string>();
            bEscapeRegexColumns = new List<bool>();
            iSortCol = new List<int>();
            sSortDir = new List<string>();
        }

        /// <summary>
        /// Index of the first row of the requested page and the number of rows on it; the auction
        /// list test sends 0 and 10.
        /// </summary>
        public int iDisplayStart { get; set; }
        public int iDisplayLength { get; set; }
        public int iColumns { get; set; }
        public string sSearch { get; set; }
        public bool bEscapeRegex { get; set; }
        public int iSortingCols { get; set; }
        /// <summary>
        /// Echo value the plug-in sends; the auction list test sends 7 and expects it back as draw.
        /// </summary>
        public string sEcho { get; set; }
        public List<bool> bSortable { get; set; }
        public List<bool> bSearchable { get; set; }
        public List<string> sSearchColumns { get; set; }
        public List<bool> bEscapeRegexColumns { get; set; }
        /// <summary>
        /// One entry per sorting column, up to iSortingCols: the column index and its direction.
        /// </summary>
        public List<int> iSortCol { get; set; }
        public List<string> sSortDir { get; set; }
    }
}
