/*
 * Holds one sample of four channel readings as doubles, keyed by an integer Time.
 */
namespace WPC40
{
    public class ScopePoints
    {
        public int Time{ get; set; }

        public double Channel1 { get; set; }

        public double Channel2 { get; set; }

        public double Channel3 { get; set; }

        public double Channel4 { get; set; }
    }
}
