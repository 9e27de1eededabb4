/*
 * An id and count pair, the element type that FindDuplicate returns.
 */
namespace MelvaRex.Models;

public class CountModel
{
    public object Id { get; set; }
    public int Count { get; set; }
}
