/*
 * Sort order choices; a SortDirection field that is never set holds None.
 */
namespace MelvaRex.Enums;

public enum SortDirection
{
    None, // 0
    Ascending, // 1
    Descending // 2

}
