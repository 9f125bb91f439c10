/*
 * The terminal's session text: the typed echo and the module's replies. It tells bound views when
 * the text changes.
 */
using System.ComponentModel;

namespace WPC40
{
    public class Recdata : INotifyPropertyChanged
    {
        private string _recChar = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public string RecChar
        {
            get { return _recChar; }
            set
            {
                _recChar = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RecChar"));
            }
        }
    }  // end of class Recdata
} //end of namespace WPC40
