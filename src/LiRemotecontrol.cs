/*
 * One remote-control entry, with its name, the display name AnzName, help text and an integer Min
 * to Max range, which this class does not enforce.
 */
namespace WPC40
{
    public class LiRemotecontrol
    {
        #region
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int GCode { get; set; }
        public string AnzName { get; set; }
        #endregion
    }  // end of class LiRemotecontrol
} //end of namespace WPC40
