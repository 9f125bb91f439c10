/*
 * One status entry, with its name, help text and the bit fields BIndex, BActive, BInvers and
 * BColor. The class only holds data and applies no logic to these fields.
 */
namespace WPC40
{
    public class LiStatusinfo
    {
        #region
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public byte BIndex { get; set; }
        public bool BActive { get; set; }
        public bool BInvers { get; set; }
        public byte BColor { get; set; }
        public int GCode { get; set; }
        #endregion
    }  // end of class LiStatusinfo
} //end of namespace WPC40
