/*
 * Holds the device's object lists: commands, process values, status entries, remote-control
 * entries, remote-control I/O bits and ports, plus names and headers for the remote-control view.
 * Each list is created once and exposed through a get-only property, so callers fill and edit it
 * in place; other classes in the assembly can also reach the backing fields directly. Ports use an
 * ObservableCollection so bound views see ports being added or removed, while the other lists
 * raise no change notifications.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WPC40
{
    public class ObjectDictionary
    {
        #region Declaration
        public ObservableCollection<LiPorts> ListePorts { get { return _listPorts; } }
        public List<LiCommands> ListeCommands { get { return _listeCommands; } }
        public List<LiProzessdaten> ListeProzessData { get { return _listeProzessData; } }
        public List<LiStatusinfo> ListeStatusInfo { get { return _listeStatusInfo; } }  
        public List<LiRemotecontrol> ListeRemote { get { return _listeRemote; } }
        public List<LiRCio> ListeRCio { get { return _listeRCio; } }

        internal List<LiCommands> _listeCommands = new List<LiCommands>();
        internal List<LiProzessdaten> _listeProzessData = new List<LiProzessdaten>();
        internal List<LiStatusinfo> _listeStatusInfo = new List<LiStatusinfo>();
        internal List<LiRemotecontrol> _listeRemote = new List<LiRemotecontrol>();
        internal List<LiRCio> _listeRCio = new List<LiRCio>();

        /// <summary>
        /// The starting sizes are three analog names, eight digital names and three headers, but
        /// the setters accept replacement arrays of any length.
        /// </summary>
        internal string[] _AnalogRcNames = new string[3];
        internal string[] _DigitalRcNames = new string[8];
        internal string[] _DigitalRcHeaders = new string[3];
        internal int _DigitalRcNoOfBoxes1;
        internal int _DigitalRcNoOfBoxes2;

        public string[] AnalogRcNames
        {
            get { return _AnalogRcNames; }
            set { _AnalogRcNames = value; }
        }

        public string[] DigitalRcNames
        {
            get { return _DigitalRcNames; }
            set { _DigitalRcNames = value; }
        }

        public string[] DigitalRcHeaders
        {
            get { return _DigitalRcHeaders; }
            set { _DigitalRcHeaders = value; }
        }

        public int DigitalRcNoOfBoxes1
        {
            get { return _DigitalRcNoOfBoxes1; }
            set { _DigitalRcNoOfBoxes1 = value; }
        }

        public int DigitalRcNoOfBoxes2
        {
            get { return _DigitalRcNoOfBoxes2; }
            set { _DigitalRcNoOfBoxes2 = value; }
        }
        internal ObservableCollection<LiPorts> _listPorts = new ObservableCollection<LiPorts>();
        #endregion
    } //end of public class ObjectDictionary
} //end of namespace WPC40
