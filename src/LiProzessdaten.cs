/*
 * One process value, with its name, help text, physical unit, a CompFactor and an integer Value,
 * which monitor tiles show next to the help text and unit.
 */
namespace WPC40
{
    public class LiProzessdaten
    {
        #region
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string PhysUnit { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int CompFactor { get; set; }
        public int Value { get; set; }
        public int GCode { get; set; }
        #endregion
    }  // end of class LiProzessdaten
} //end of namespace WPC40
