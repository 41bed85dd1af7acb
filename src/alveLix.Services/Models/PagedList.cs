using System.Collections.Generic;
using System.Linq;

namespace alveLix.Services.Models
{
    /// <summary>
    /// One page of a list
    /// </summary>
    public class PagedList<T> : List<T>
    {
        /// <summary>
        /// Takes the page pageIndex (from 0) of pageSize items from the source
        /// </summary>
        public PagedList(IEnumerable<T> source, int pageIndex, int pageSize)
        {
            // pageIndex counts from 0: index 2 with size 10 takes items 20–29. A page past the end
            // gives an empty list.
            AddRange(source.Skip(pageIndex * pageSize).Take(pageSize));
        }
    }
}
