/*
 * One language of the Languages folder: its culture, the path of its flag image and its name.
 */
using System.Globalization;

namespace WPC40
{
    public class Languages
    {
        #region
        public CultureInfo ID { get; set; }
        public string Flag { get; set; }
        public string Name { get; set; }
        #endregion
    }  // end of class Languages
} //end of namespace WPC40
