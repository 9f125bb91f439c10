/*
 * Holds five strings, a Cat value and Ch1 to Ch4, as plain get/set properties with no checks or
 * defaults beyond null.
 */
using System;

namespace WPC40
{
    public class Channelsettings
    {

        public String Cat
        {
            get;
            set;
        }
        public String Ch1
        {
            get;
            set;
        }
        public String Ch2
        {
            get;
            set;
        }
        public String Ch3
        {
            get;
            set;
        }
        public String Ch4
        {
            get;
            set;
        }

    }

}
