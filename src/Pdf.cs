/*
 * One manual in the Manuals folder, named by its file name without the extension.
 */
namespace WPC40
{
    public class Pdf
    {
        #region
        public string Filename { get; set; }
        #endregion
    }  // end of class Pdf
} //end of namespace WPC40
