/*
 * One remote-control I/O bit, with its name, help text, the State of the bit and the byte
 * BitPosition; the class only holds data.
 */
namespace WPC40
{
    public class LiRCio
    {
        #region
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public int VType { get; set; }
        public string Help { get; set; }
        public int GCode { get; set; }
        public bool State { get; set; }
        public byte BitPosition { get; set; }
        #endregion
    }  // end of class LiRCio
} //end of namespace WPC40
