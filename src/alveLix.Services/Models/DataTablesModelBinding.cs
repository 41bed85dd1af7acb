using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace alveLix.Services.Models
{
    /// <summary>
    /// Used to work with the DataTables JQuery plug-in
    /// </summary>
    public class DataTablesModelBinding : IModelBinder
    {
        /// <summary>
        /// Binds if if is easier to do manually. Will bind based on the request string.
        /// </summary>
        public bool BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            // Every piece of the raw request URI after a question mark is joined back without
            // separators. HttpUtility.ParseQueryString then splits that text into keys and
            // URL-decodes the values.
            DataTablesParam dataTablesParam = new DataTablesParam();

            //Get request query string values 
            string query = string.Join(string.Empty, actionContext.ControllerContext.Request.RequestUri.ToString().Split('?').Skip(1));

            //get a NameValueCollection of all the jQuery DataTables variables
            NameValueCollection nvc = HttpUtility.ParseQueryString(query);

            // Convert.ToInt32 and Convert.ToBoolean return 0 and false for a missing key, so
            // paging and flag values that are absent fall back to those values.
            dataTablesParam.iDisplayStart = Convert.ToInt32(nvc["iDisplayStart"]);
            dataTablesParam.iDisplayLength = Convert.ToInt32(nvc["iDisplayLength"]);
            dataTablesParam.iColumns = Convert.ToInt32(nvc["iColumns"]);
            dataTablesParam.sSearch = nvc["sSearch"] == null ? "" : nvc["sSearch"].ToString();
            dataTablesParam.bEscapeRegex = Convert.ToBoolean(nvc["bEscapeRegex"]);
            dataTablesParam.iSortingCols = Convert.ToInt32(nvc["iSortingCols"]);
            // sEcho, and sSearch_i for each column, are read with ToString, so a request that
            // lacks any of them throws NullReferenceException.
            dataTablesParam.sEcho = nvc["sEcho"].ToString();
            for (int i = 0; i < dataTablesParam.iColumns; i++)
            {
                dataTablesParam.bSortable.Add(Convert.ToBoolean(nvc["bSortable_" + i]));
                dataTablesParam.bSearchable.Add(Convert.ToBoolean(nvc["bSearchable_" + i]));
                dataTablesParam.sSearchColumns.Add(nvc["sSearch_" + i].ToString());
                dataTablesParam.bEscapeRegexColumns.Add(Convert.ToBoolean(nvc["bEscapeRegex_" + i]));
                // Sort index and direction entries are added only when present. iSortCol and
                // sSortDir can therefore hold fewer entries than iColumns: one per active sort,
                // not one per column.
                if (nvc["iSortCol_" + i] != null)
                    dataTablesParam.iSortCol.Add(Convert.ToInt32(nvc["iSortCol_" + i]));
                if (nvc["sSortDir_" + i] != null)
                    dataTablesParam.sSortDir.Add(nvc["sSortDir_" + i].ToString());
            }
            // The binder always reports success, and no value is range-checked here.
            bindingContext.Model = dataTablesParam;
            return true;

        }
    }
}
