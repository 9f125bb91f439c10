/*
 * Unique short codes from 0 to 12 that name parameter kinds. They are constants, so other
 * assemblies compile the values in, and changing a value means rebuilding every assembly that uses
 * it.
 */
namespace WPC40
{
    public class Constants
    {
        public const short PROZESSPARA = 0;
        public const short TEXTPARA = 1;
        public const short NUMPARA = 2;
        public const short FREI_1 = 3;
        public const short FREI_2 = 4;
        public const short NOPARA = 5;
        public const short CCPARA = 6;
        public const short AINPARA = 7;
        public const short FREI_3 = 8;
        public const short LPARA = 9;
        public const short INFOPARA = 10;
        public const short RCPARA = 11;
        public const short SETPARA = 12;
    }  // end of class Constants
} //end of namespace WPC40
