using System.Collections.Generic;

namespace MelvaRex
{
    public class TableResponseModel<T>
    {
        public IEnumerable<T> Items { get; set; }
        public long TotalItems { get; set; }
    }

    public class TableSearchModel
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public string SortLabel { get; set; }
        public int SortDirection { get; set; }
        public string SearchString { get; set; }
        public bool Filter1 { get; set; }
        public bool Filter2 { get; set; }
        public bool Filter3 { get; set; }
    }

    public enum SortDirection
    {
        None = 0,
        Ascending = 1,
        Descending = 2
    }
}
