namespace BrataVel
{
    /// <summary>The worker's session settings: the campaign send interval, in seconds.</summary>
    public class Session
    {
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }
}
