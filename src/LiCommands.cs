/*
 * Describes one device command, with its range, help text and parameter storage, and a named x/y
 * point type; each command owns its own observable list of points.
 */
using System.Collections.ObjectModel;

namespace WPC40
{
    public class LiPoints
    {
        public string Name { get; set; }
        public int Xpoint { get; set; }
        public int Ypoint { get; set; }
    }


    public class LiCommands
    {
        #region Declaration
        /// <summary>
        /// CcPara (21 by 2), AinPara (three entries) and the point list are created here, so they
        /// are never null on a new command, while Options starts null.
        /// </summary>
        public LiCommands()
        {
            CcPara = new short[21, 2];
            AinPara = new short[3];

            _points = new ObservableCollection<LiPoints>();
        }

        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string VList { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int GCode { get; set; }
        public int NumPara { get; set; }
        public string TextPara { get; set; }
        public short[,] CcPara { get; set; }
        public short[] AinPara { get; set; }
        public string AinMode { get; set; }

        internal ObservableCollection<LiPoints> _points;
        public ObservableCollection<LiPoints> Points
        {
            get { return _points; }
            set { _points = value; }
        }

        public string[] Options { get; set; }
        /// <summary>
        /// NoOfOptions is set separately and is not kept in step with the length of Options by this
        /// class.
        /// </summary>
        public int NoOfOptions { get; set; }
        public bool UnsavedChange { get; set; }
        public bool IsComment { get; set; }
        #endregion
    }  // end of class LiCommands
}
