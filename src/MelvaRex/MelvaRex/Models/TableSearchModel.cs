/*
 * Abstract inputs for paging, sorting, searching and three filters; every member is virtual.
 */
namespace MelvaRex.Models;

public abstract class TableSearchModel
{
    public virtual int Page { get; set; } = 0;
    public virtual int PageSize { get; set; }
    public virtual string SortLabel { get; set; }
    /// <summary>
    /// The zero default is neither direction, so sorting stays unset until a value is assigned.
    /// </summary>
    public virtual int SortDirection { get; set; } = 0;  // 1 ascending, 2 descending
    public virtual string SearchString { get; set; }
    public virtual bool Filter1 { get; set; } = false;
    public virtual bool Filter2 { get; set; } = false;
    public virtual bool Filter3 { get; set; } = false;
}
