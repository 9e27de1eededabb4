namespace MelvaRex
{
    public class CountResultModel
    {
        public int Count { get; set; }
    }
}
