/*
 * Items paired with a separate total count, stored as a long.
 */
using System.Collections.Generic;

namespace MelvaRex.Models;

public class TableResponseModel<T>
{
    public IEnumerable<T> Items { get; set; }
    public long TotalItems { get; set; }
}
