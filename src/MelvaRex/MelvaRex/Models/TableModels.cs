/*
 * Holds a single count, which starts at zero until set.
 */
namespace MelvaRex.Models;

public class CountResultModel
{
    public int Count { get; set; } = 0;
}
