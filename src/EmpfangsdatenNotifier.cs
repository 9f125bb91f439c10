/*
 * What the bootloader sends during a firmware update: PRecChar is the text the shell shows and
 * tells bound views when it changes; InbufControll is the same text, which the update clears and
 * polls from another thread while the serial thread appends to it.
 */
using System.ComponentModel;

namespace WPC40
{
    public class EmpfangsdatenNotifier : INotifyPropertyChanged
    {
        private string _pRecChar = "";
        private volatile string _inbufControll = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public string PRecChar
        {
            get { return _pRecChar; }
            set
            {
                _pRecChar = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("PRecChar"));
            }
        }

        public string InbufControll
        {
            get { return _inbufControll; }
            set { _inbufControll = value; }
        }
    }  // end of class EmpfangsdatenNotifier
} //end of namespace WPC40
