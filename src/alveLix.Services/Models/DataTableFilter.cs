/*
 * Applies a DataTables request's global search, sorting and paging to a query, and reports the
 * filtered row count through an out parameter. The general method builds Dynamic LINQ strings from
 * the column names and runs them against any IQueryable. The event-history variant loads the rows
 * into memory, so it can search and sort on translated text from the languages dictionary and the
 * localization service. Both methods count after searching and before paging, so the count covers
 * every match rather than only the returned page.
 */
using alveLix.Core.Domain.Audit;
using alveLix.Services.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Web;


namespace alveLix.Services.Models
{
    public class DataTableFilter
    {
        /// <summary>
        /// columnNames and types are matched to DataTables column positions by index. The search
        /// loop runs to the smallest of iColumns and the lengths of columnNames, types and
        /// bSearchable, so no index runs past any of them.
        /// </summary>
        public IQueryable FilterPagingSortingSearch(DataTablesParam DTParams, IQueryable data, out int totalRecordsDisplay, string[] columnNames, DataType[] types)
        {
            #region Search and filtering

            if (!String.IsNullOrEmpty(DTParams.sSearch))
            {
                string filterForWhere = "";

                bool firstRecord = true;
                int searchColumns = Math.Min(DTParams.iColumns, Math.Min(columnNames.Length, Math.Min(types.Length, DTParams.bSearchable.Count)));
                for (int i = 0; i < searchColumns; i++)
                {
                    if (DTParams.bSearchable[i])
                    {
                        string value = columnNames[i];
                        if (!firstRecord)
                            filterForWhere += " or ";
                        else
                            firstRecord = false;

                        // Each searchable column adds one test on the shared @0 parameter, and the
                        // tests are joined with or. For columns id (tInt) and name (a string
                        // property), the result is id.ToString().StartsWith(@0) or
                        // name.Contains(@0). The property lookup ignores case, so a column name
                        // need not match the casing of its property.
                        if (types[i] == DataType.tInt)
                            filterForWhere += value + ".ToString().StartsWith(@0)";
                        else if (data.ElementType.GetProperty(value, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance)?.PropertyType == typeof(string))
                            filterForWhere += value + ".Contains(@0)";
                        else
                            filterForWhere += value + ".ToString().Contains(@0)";
                    }
                }
                // AllowEqualsAndToStringMethodsOnObject lets the parser accept ToString on members
                // that are not strings. The search text is passed as the value of @0 and is never
                // pasted into the expression.
                data = data.Where(new ParsingConfig { AllowEqualsAndToStringMethodsOnObject = true }, filterForWhere, DTParams.sSearch);
            }

            #endregion Search and filtering

            #region Sorting

            string sortForOrderBy = "";
            // Each iSortCol entry is paired with the sSortDir entry at the same position, so no
            // more entries are read than both lists and iSortingCols allow. An index outside
            // columnNames is skipped rather than failing.
            int sortingCols = Math.Min(DTParams.iSortingCols, Math.Min(DTParams.iSortCol.Count, DTParams.sSortDir.Count));
            for (int i = 0; i < sortingCols; i++)
            {
                int colIndex = DTParams.iSortCol[i];
                if (colIndex < 0 || colIndex >= columnNames.Length)
                    continue;
                string column = columnNames[colIndex];
                // Any direction other than exactly desc sorts ascending. For example, iSortCol
                // [1,0] with sSortDir [desc,asc] over columns id and name gives "name desc, id
                // asc".
                string colDir = DTParams.sSortDir[i] == "desc" ? "desc" : "asc";

                if (sortForOrderBy.Length != 0)
                    sortForOrderBy += ", ";

                sortForOrderBy += column + " " + colDir;
            }

            // The count is taken before paging so the caller gets the number of matches; placed
            // after Skip/Take, it would report at most one page.
            totalRecordsDisplay = data.Count();

            if (sortForOrderBy.Length != 0)
                data = data.OrderBy(sortForOrderBy);

            // For iDisplayStart 10 and iDisplayLength 25, rows 11 to 35 of the sorted result are
            // returned.
            data = data.Skip(DTParams.iDisplayStart).Take(DTParams.iDisplayLength);

            #endregion Sorting and Paging

            return data;
        }

        /// <summary>
        /// The languages dictionary must hold a translation for every key that EventHistoryHelpers
        /// produces from the type and subtype codes present, because its indexer throws
        /// KeyNotFoundException on a missing key.
        /// </summary>
        public IQueryable FilterPagingSortingSearchForEventHistory(DataTablesParam DTParams, IQueryable<EventHistory> data, out int totalRecordsDisplay, string[] columnNames, DataType[] types, Dictionary<string, string> languages, ILocalizationService _localizationService)
        {
            #region Search and filtering

            if (!String.IsNullOrEmpty(DTParams.sSearch))
            {
                // ToList loads every row and the matching runs in memory, because the translated
                // text is not in the data source. Translations are compared case-insensitively
                // through ToLowerInvariant, but the IP address test is case-sensitive.
                IEnumerable<EventHistory> filteredData = data.ToList().Where(d => languages[EventHistoryHelpers.GetEventHistoryTypeKey(d.EventHistoryTypeCode)].ToLowerInvariant().Contains(DTParams.sSearch.ToLowerInvariant()) || 
                                                                                  languages[EventHistoryHelpers.GetEventHistorySubTypeKey(d.EventHistorySubTypeCode)].ToLowerInvariant().Contains(DTParams.sSearch.ToLowerInvariant()) ||
                                                                                  _localizationService.GetTranslationForLogDescription(d.EventHistorySubTypeCode, languages, d.Description).ToLowerInvariant().Contains(DTParams.sSearch.ToLowerInvariant()) ||
                                                                                  d.IpAddress.Contains(DTParams.sSearch));
                data = filteredData.AsQueryable();
            }

            #endregion Search and filtering

            totalRecordsDisplay = data.Count();

            #region Sorting

            // Only the first sort entry is used, and only when its index lies inside columnNames;
            // otherwise the rows keep their current order.
            if (DTParams.iSortingCols > 0 && DTParams.iSortCol.Count > 0 && DTParams.sSortDir.Count > 0 &&
                DTParams.iSortCol[0] >= 0 && DTParams.iSortCol[0] < columnNames.Length)
            {
                int colIndex = DTParams.iSortCol[0];
                string column = columnNames[colIndex];
                string colDir = DTParams.sSortDir[0];

                if (column == "eventHistoryTypeCode")
                {
                    if (colDir == "asc")
                    {
                        var sortedEventHistory = data.ToList();
                        // This sorts by translated type name using string.CompareTo, which
                        // compares under the current culture. The descending branch swaps a and b.
                        // List.Sort is not stable, so rows with equal names may come out in any
                        // order.
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => languages[EventHistoryHelpers.GetEventHistoryTypeKey(a.EventHistoryTypeCode)].CompareTo(languages[EventHistoryHelpers.GetEventHistoryTypeKey(b.EventHistoryTypeCode)]));
                        data = sortedEventHistory.AsQueryable();
                    }
                    else
                    {
                        var sortedEventHistory = data.ToList();
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => languages[EventHistoryHelpers.GetEventHistoryTypeKey(b.EventHistoryTypeCode)].CompareTo(languages[EventHistoryHelpers.GetEventHistoryTypeKey(a.EventHistoryTypeCode)]));
                        data = sortedEventHistory.AsQueryable();
                    }
                }
                else if (column == "eventHistorySubTypeCode")
                {
                    if (colDir == "asc")
                    {
                        var sortedEventHistory = data.ToList();
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => languages[EventHistoryHelpers.GetEventHistorySubTypeKey(a.EventHistorySubTypeCode)].CompareTo(languages[EventHistoryHelpers.GetEventHistorySubTypeKey(b.EventHistorySubTypeCode)]));
                        data = sortedEventHistory.AsQueryable();
                    }
                    else
                    {
                        var sortedEventHistory = data.ToList();
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => languages[EventHistoryHelpers.GetEventHistorySubTypeKey(b.EventHistorySubTypeCode)].CompareTo(languages[EventHistoryHelpers.GetEventHistorySubTypeKey(a.EventHistorySubTypeCode)]));
                        data = sortedEventHistory.AsQueryable();
                    }
                }
                else if (column == "description")
                {
                    if (colDir == "asc")
                    {
                        var sortedEventHistory = data.ToList();
                        // GetTranslationForLogDescription is called twice for every comparison the
                        // sort makes.
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => _localizationService.GetTranslationForLogDescription(a.EventHistorySubTypeCode, languages, a.Description).CompareTo(_localizationService.GetTranslationForLogDescription(b.EventHistorySubTypeCode, languages, b.Description)));
                        data = sortedEventHistory.AsQueryable();
                    }
                    else
                    {
                        var sortedEventHistory = data.ToList();
                        sortedEventHistory.Sort((EventHistory a, EventHistory b) => _localizationService.GetTranslationForLogDescription(b.EventHistorySubTypeCode, languages, b.Description).CompareTo(_localizationService.GetTranslationForLogDescription(a.EventHistorySubTypeCode, languages, a.Description)));
                        data = sortedEventHistory.AsQueryable();
                    }
                }
                else
                {
                    string sortForOrderBy = "";

                    // Here any direction other than asc sorts descending, which is the opposite
                    // default from the general method.
                    sortForOrderBy += column + " " + (colDir == "asc" ? "asc" : "desc");

                    data = data.OrderBy(sortForOrderBy);
                }
            }

            data = data.Skip(DTParams.iDisplayStart).Take(DTParams.iDisplayLength);

            #endregion Sorting and Paging

            return data;
        }
    }
}
