/*
 * One port entry, made of a Port name string and an ID string.
 */
namespace WPC40
{
    public class LiPorts
    {
        #region
        public string Port { get; set; }
        public string ID { get; set; }
        #endregion
    }  // end of class LiPorts
} //end of namespace WPC40
