/*
 * Manages a serial link to connected modules and the object dictionary that describes their
 * commands, process data, status information and remote-control entries. Open finds the baud rate
 * by writing bare carriage returns at several rates and watching for a prompt or a line ending,
 * and in doing so picks half- or full-duplex handling. SendCommand, SendCommandAsync and
 * SendHdCommand then write commands, while DataReceivedHandler runs on the port's event thread,
 * builds the answer in shared buffers and clears a waiting flag that the sending thread polls.
 * Mode flags (autobaud, shell, command, readout, firmware update) choose which branch of the
 * handler reads incoming bytes, so a sender sets them before writing. A READOUT answer kept in
 * ReadOut is parsed by ReCreateCommands into the inherited lists, QueeryAllValues fills in the
 * current values, and WriteOffline and ReadOffline store and restore those lists in an XML file.
 */
namespace WPC40
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Timers;
    using System.Windows;
    using System.Xml;
    using System.Linq;
    using System.Threading;


    using Tomers.WPF.Localization;

    /// <summary>
    /// contains methods to communicate with and control the modules
    /// </summary>
    public class BelroDex : ObjectDictionary
    {
        
        /// <summary>
        /// Number of line-feed-terminated lines in the last readout text; ReCreateCommands sets it
        /// before parsing, and the handler resets it to zero each time a readout answer completes.
        /// </summary>
        private int _NoOfObjects;

        /// <summary>
        /// Candidate rates for detection in Open; its loop indexes only the first five entries,
        /// 9600 through 115200, in this order.
        /// </summary>
        private readonly int[] _baudrates = { 9600, 19200, 38400, 57600, 115200, 256000 };

        /// <summary>
        /// Rate in use after a successful Open; CalcTimeoutLimit derives the per-command tick
        /// budget from it.
        /// </summary>
        private int _baud; // actual used baudrate

        /// <summary>
        /// Incremented by OnComTimeoutEvent once per 900 ms Comtimer tick, and reset to zero by
        /// each sender; the polling loops compare it with _timeoutLimitAct, so it only advances
        /// while Comtimer is enabled.
        /// </summary>
        private int _comTimerTicks; // ComTimer for timeouts

        /// <summary>
        /// Incremented together with _comTimerTicks on every Comtimer tick and reset to zero at the
        /// start of SendCommand.
        /// </summary>
        private int _comTimerTicksbusy; // ComTimer for busytimeouts

        /// <summary>
        /// Splits the pipe-separated option list in a text parameter's VList, e.g. "OFF|ON" gives
        /// two options.
        /// </summary>
        private string[] stringSeparators = new string[] { "|" };

        /// <summary>
        /// Single-space separator used for analog-input answers and for the option list returned by
        /// "MODE ?".
        /// </summary>
        private string[] stringSeparators_space = new string[] { " " };

        /// <summary>
        /// Used with RemoveEmptyEntries in QueeryCCValues, so runs of spaces between curve fields
        /// produce no empty entries.
        /// </summary>
        private string[] stringSeparators_2space = new string[] { " ", "  " };

        /// <summary>
        /// Command last sent in command mode; the handler removes its echo from the answer when the
        /// link is full duplex.
        /// </summary>
        private string _ActualCommand;

        /// <summary>
        /// While true, the handler only appends raw input to _inbuf so Open can inspect it; it is
        /// checked before every other mode flag.
        /// </summary>
        private bool _flgAutobaud = false;

        /// <summary>
        /// Set by the autobaud timer's Elapsed event; Open spins until it becomes true and resets
        /// it after each wait.
        /// </summary>
        private bool _flgTimeoutAutoB = false;

        /// <summary>
        /// The handler tests autobaud, shell, command, readout and firmware-update mode in that
        /// order, so the first flag found set decides how received bytes are treated.
        /// </summary>
        private bool _shellMode;

        private bool _commandMode;

        private bool _readoutMode;

        private bool _fwUpdateMode;

        /// <summary>
        /// When true, commands are sent one character at a time and each echo is awaited before the
        /// next; Open sets it true when the prompt answers at 19200 and false when a CR LF answers.
        /// </summary>
        private bool _halfDuplex;

        /// <summary>
        /// Set by the handler once the echo of the last written character or string has been seen;
        /// the half-duplex sending loops poll it and clear it before the next write.
        /// </summary>
        private bool _HdRecieved;

        /// <summary>
        /// String written in half-duplex shell mode; the handler removes its echo from what it
        /// forwards and clears it when a one-character echo arrives.
        /// </summary>
        private string _HdOutString = "";

        /// <summary>
        /// True while a half-duplex command is being sent character by character, making the
        /// handler treat received bytes as echoes rather than as the answer.
        /// </summary>
        private bool _HdPreCommand;

        /// <summary>
        /// Character last written during half-duplex sending; the command and firmware branches of
        /// the handler expect to receive it twice in a row.
        /// </summary>
        private char _HdOutChar;

        /// <summary>
        /// Set by the handler when more than two bytes arrive while an echo is expected; it ends
        /// the current echo wait, and in command mode the next DataReceived event clears the
        /// buffers without reading the port and resets it.
        /// </summary>
        private bool HdGarbage;

        /// <summary>
        /// Received text gathered between handler events; shared with the sending thread, which
        /// clears it before writing a command.
        /// </summary>
        private string _inbuf = "";

        /// <summary>
        /// Finished answer handed from the handler to the sending thread; senders clear it before
        /// writing.
        /// </summary>
        private string _returnbuf = "";

        /// <summary>
        /// Set true by senders and set false by the handler once the prompt arrives; PortIsBusy
        /// reports it.
        /// </summary>
        private bool _waitingForAnswer = false;

        /// <summary>
        /// Set when ReCreateCommands meets any remote-control line; FlushOD clears it.
        /// </summary>
        private bool _RemoteControlCapable;

        /// <summary>
        /// Comtimer ticks allowed for one command; it is 5 until CalcTimeoutLimit sets it from the
        /// baud rate.
        /// </summary>
        private int _timeoutLimit = 5;

        /// <summary>
        /// Limit used by the current operation: _timeoutLimit for ordinary commands, twice that for
        /// READOUT and for half-duplex shell and firmware strings.
        /// </summary>
        private int _timeoutLimitAct;

        /// <summary>
        /// When set while in firmware update mode on a half-duplex link, the handler discards
        /// received data and reports a single "." instead.
        /// </summary>
        private bool _fwUflashing;

        /// <summary>
        /// Fires every 20 ms while enabled and only sets _flgTimeoutAutoB; Open uses it as a short,
        /// bounded wait for answers during detection.
        /// </summary>
        private System.Timers.Timer autobaudtimer;

        /// <summary>
        /// 900 ms timer whose ticks measure command timeouts through _comTimerTicks.
        /// </summary>
        private System.Timers.Timer Comtimer;

        /// <summary>
        /// Port opened by Open; its DataReceived event goes to DataReceivedHandler except while
        /// SendCommandAndWaitForResul reads it directly.
        /// </summary>
        private SerialPort myserP;

        /// <summary>
        /// Raw answer of the last readout command
        /// </summary>
        public string ReadOut = "";

        /// <summary>
        /// Creates a new class with an instance of the serial comport control
        /// </summary>
        public BelroDex()
        {
            // softwaretimer for ports with autobaudrate
            this.autobaudtimer = new System.Timers.Timer(20);
            // Created disabled; Open enables it only around the waits it needs.
            this.autobaudtimer.Elapsed += new ElapsedEventHandler(this.OnAutobaudTimeoutEvent);
            this.autobaudtimer.Enabled = false;

            // softwaretimer for communication timeouts
            this.Comtimer = new System.Timers.Timer(900);
            // Created disabled; SendCommand and SendFwString enable it for their own duration, and
            // startComtimer and stopComtimer control it for other callers.
            this.Comtimer.Elapsed += new ElapsedEventHandler(this.OnComTimeoutEvent);
            this.Comtimer.Enabled = false;

            // serial comport
            this.myserP = new SerialPort
            {
                StopBits = StopBits.One, 
                Parity = Parity.None, 
                DataBits = 8, 
                Encoding = System.Text.Encoding.GetEncoding("iso-8859-1")
            };

            // With the ISO-8859-1 encoding set above each received byte becomes exactly one char,
            // which the echo checks rely on when they compare lengths and single characters.
            this.myserP.DataReceived += this.DataReceivedHandler;
        }

        /// <summary>
        /// Event that occurs when anything is received in shell mode
        /// </summary>
        public event ByteReceivedEventHandler ByteReceived;

        /// <summary>
        /// Raised from the firmware-update branch of the handler, which invokes it without a null
        /// check, so a subscriber must be attached before that mode receives data.
        /// </summary>
        public event ByteReceivedEventHandler FwUByteReceived;

        /// <summary>
        /// Gets the value of Baudrate which is used by the PC-software
        /// </summary>
        public int Baud
        {
            get { return this._baud; }
        }
        
        /// <summary>
        /// Gets a value indicating whether the port is open or closed.
        /// </summary>
        public bool IsOpen
        {
            get { return this.myserP.IsOpen; }
        }
        
        /// <summary>
        /// Gets the number of ObjectDictionary contents received by the readout command
        /// </summary>
        public int NoOfObjects
        {
            get { return this._NoOfObjects; }
        }

        /// <summary>
        /// enables or disables half duplex mode
        /// </summary>
        public bool HalfDuplex
        {
            get { return this._halfDuplex; }
            // Setting it directly bypasses the detection in Open; every sending method reads it to
            // choose between writing whole strings and waiting for per-character echoes.
            set { this._halfDuplex = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether shell mode is activated
        /// </summary>
        public bool ShellMode
        {
            get
            {
                return this._shellMode;
            }

            set
            {
                // Setting true clears the other mode flags, autobaud included, so the handler
                // reaches its shell branch; setting false leaves them untouched, so no mode may be
                // active afterwards.
                this._shellMode = value;
                if (value)
                {
                    this._fwUpdateMode = false;
                    this._commandMode = false;
                    this._flgAutobaud = false;

                    this._readoutMode = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether FirmwareUpdateMode is activated
        /// </summary>
        public bool FirmwareUpdateMode
        {
            get
            {
                return this._fwUpdateMode;
            }

            set
            {
                // Setting true clears the other mode flags so the handler reaches its firmware
                // branch; setting false changes nothing else.
                this._fwUpdateMode = value;
                if (value)
                {
                    this._shellMode = false;
                    this._commandMode = false;
                    this._flgAutobaud = false;

                    this._readoutMode = false;
                }
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether the device supports remote control
        /// Remote control needs extra commands in the ObjectDictionary 
        /// </summary>
        public bool RemoteControlCapable
        {
            get { return this._RemoteControlCapable; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether fw-updating is in progress
        /// </summary>
        public bool Fwuflashing
        {
            get
            {
                return this._fwUflashing;
            }

            set
            {
                this._fwUflashing = value;
            }
        }

        /// <summary>
        /// flushs the current ObjectDictionary
        /// </summary>
        /// <returns>Result code</returns>
        public int FlushOD()
        {
            // Empties the inherited lists and name arrays; ReadOffline calls this first so loaded
            // entries replace the old dictionary rather than being appended.
            this._listeCommands.Clear();
            this._listeProzessData.Clear();
            this._listeStatusInfo.Clear();
            this._listeRemote.Clear();
            this._listeRCio.Clear();
            // Array.Clear keeps each array's length and sets its elements to null.
            Array.Clear(this._AnalogRcNames, 0, this._AnalogRcNames.Length);
            Array.Clear(this._DigitalRcNames, 0, this._DigitalRcNames.Length);
            Array.Clear(this._DigitalRcHeaders, 0, this._DigitalRcHeaders.Length);
            this._DigitalRcNoOfBoxes1 = 0;
            this._DigitalRcNoOfBoxes2 = 0;
            this._RemoteControlCapable = false;

            // Returns 0; this is the method's only result code.
            return 0;
        }

        /// <summary>
        /// writes ObjectDictionary and connection information into an WIN file
        /// </summary>
        /// <param name="path">path of the file</param>
        /// <param name="moduleIndex">id of the module</param>
        /// <param name="id">id of the connected module</param>
        /// <param name="comment">optional user text to store in the file</param>
        /// <returns>Result code</returns>
        public int WriteOffline(string path, int moduleIndex, string id, string comment)
        {
            // Loads an existing file, so path must already hold an XML document with a root
            // element; the method then either updates the module at moduleIndex or appends a new
            // module element.
            var xDocument = new XmlDocument();
            // A null resolver stops Load from fetching external entities or DTDs named in the
            // file.
            xDocument.XmlResolver = null;
            xDocument.Load(path);

            // If the document element has the name looked up here, all of its modules are removed,
            // so the index lookup below finds nothing and the file ends up holding only the newly
            // built module.
            var root = xDocument["GARRORIO-ModulCmdList"];

            if (root != null && root.ChildNodes.Count > 0)
            {
                while (root.ChildNodes.Count > 0)
                {
                    root.RemoveChild(root.FirstChild);
                }
            }

            // Existing module: only attributes of command elements whose Name matches are updated,
            // commands without a match are skipped, and the process data, status and remote
            // sections stay as they were.
            if (xDocument.DocumentElement.ChildNodes[moduleIndex] != null)
            {
                // modul exists
                var el = (XmlElement)xDocument.DocumentElement.ChildNodes[moduleIndex];
                // The ID is written as given here, without the "(index)" suffix that the
                // new-module branch appends.
                el.SetAttribute("ID", id);
                el.SetAttribute("Note", comment);

                foreach (var command in MainWindow.cBelroDex.ListeCommands)
                {
                    // NOPARA entries are comment lines and are not stored.
                    if (command.Type != Constants.NOPARA)
                    {
                        XmlNode node = null;
                        // The search covers only descendants of the module's first child, its
                        // commands section, and the first element with a matching Name wins.
                        foreach (XmlElement candidate in xDocument.DocumentElement.ChildNodes[moduleIndex].FirstChild.SelectNodes("descendant::CCmd"))
                        {
                            if (candidate.GetAttribute("Name") == command.Name)
                            {
                                node = candidate;
                                break;
                            }
                        }

                        if (node == null)
                        {
                            continue;
                        }

                        el = (XmlElement)node;
                        // The first child of a command element is its Para element, which holds
                        // the value attributes.
                        var el2 = (XmlElement)node.FirstChild;

                        if (command.Type == Constants.NUMPARA || command.Type == Constants.TEXTPARA)
                        {
                            el.SetAttribute("Name", command.Name);
                            el.SetAttribute("AType", command.AType.ToString());
                            el.SetAttribute("Type", command.Type.ToString());
                            el.SetAttribute("Name", command.Name);
                            el.SetAttribute("VList", command.VList);
                            el.SetAttribute("Help", command.Help);
                            el.SetAttribute("VType", command.VType.ToString());
                            el.SetAttribute("Min", command.Min.ToString());
                            el.SetAttribute("Max", command.Max.ToString());
                            el.SetAttribute("GCode", command.GCode.ToString());
                            // The numeric value is stored from TextPara, the trimmed answer text,
                            // rather than from NumPara.
                            if (command.Type == Constants.NUMPARA)
                                el2.SetAttribute("Val", command.TextPara);
                            if (command.Type == Constants.TEXTPARA)
                                el2.SetAttribute("Txt", command.TextPara);
                        }
                        else if (command.Type == Constants.AINPARA)
                        {
                            el2.SetAttribute("A", command.AinPara[0].ToString());
                            el2.SetAttribute("B", command.AinPara[1].ToString());
                            el2.SetAttribute("C", command.AinPara[2].ToString());
                            el2.SetAttribute("X", command.AinMode);
                        }
                        else if (command.Type == Constants.CCPARA)
                        {
                            // Curve points are stored as 21 attribute pairs X0..X20/Y0..Y20, where
                            // j = i1 + 10 and stored point index i1 - n; e.g. Min -5000 gives n =
                            // -5, so i1 = -5 writes Points[0] as X5/Y5, and i1 below -5 writes
                            // i1*1000 for both X and Y. Points must therefore hold at least 11 - n
                            // entries.
                            var n = command.Min / 1000;
                            var j = 0;
                            for (var i1 = -10; i1 <= 10; i1++)
                            {
                                int ix, iy;
                                if (i1 >= n)
                                {
                                    ix = command.Points[j - 10 - n].Xpoint;
                                    iy = command.Points[j - 10 - n].Ypoint;
                                }
                                else
                                {
                                    ix = i1 * 1000;
                                    iy = i1 * 1000;
                                }

                                // Attribute names come from j, which runs from 0 to 20 as i1 runs
                                // from -10 to 10.
                                el2.SetAttribute("X" + j, ix.ToString());
                                el2.SetAttribute("Y" + j, iy.ToString());

                                j++;
                            }
                        }
                    }
                }
            }
            else
            {
                // New module: Note comes first, then an ID with the index appended, e.g. id "ABC"
                // at index 2 becomes "ABC(2)", which ReadOffline strips again.
                XmlElement modulElement = xDocument.CreateElement("Modul");
                var attribute = xDocument.CreateAttribute("Note");
                attribute.Value = comment;
                modulElement.Attributes.Append(attribute);
                attribute = xDocument.CreateAttribute("ID");
                attribute.Value = id + "(" + moduleIndex + ")";
                modulElement.Attributes.Append(attribute);

                // Children are appended as commands, process data, status info and remote control,
                // in that order; ReadOffline finds the sections by this position and accepts a
                // file without a following remote-control IO section.
                XmlElement commandsElement = xDocument.CreateElement("Commands");
                foreach (var command in MainWindow.cBelroDex.ListeCommands)
                {
                    if (command.Type != Constants.NOPARA)
                    {
                        XmlElement cCmdElement = xDocument.CreateElement("CCmd");
                        attribute = xDocument.CreateAttribute("Name");
                        attribute.Value = command.Name;
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("Type");
                        attribute.Value = command.Type.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("AType");
                        attribute.Value = command.AType.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("VList");
                        attribute.Value = command.VList;
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("VType");
                        attribute.Value = command.VType.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("GCode");
                        attribute.Value = command.GCode.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("Min");
                        attribute.Value = command.Min.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("Max");
                        attribute.Value = command.Max.ToString();
                        cCmdElement.Attributes.Append(attribute);
                        attribute = xDocument.CreateAttribute("Help");
                        attribute.Value = command.Help;
                        cCmdElement.Attributes.Append(attribute);

                        // A Para element is appended for every stored command, and it stays empty
                        // for types with no branch below.
                        XmlElement paraElement = xDocument.CreateElement("Para");
                        if (command.Type == Constants.NUMPARA)
                        {
                            attribute = xDocument.CreateAttribute("Val");
                            attribute.Value = command.TextPara;
                            paraElement.Attributes.Append(attribute);
                        }
                        else if (command.Type == Constants.TEXTPARA)
                        {
                            attribute = xDocument.CreateAttribute("Txt");
                            attribute.Value = command.TextPara;
                            paraElement.Attributes.Append(attribute);
                        }
                        else if (command.Type == Constants.AINPARA)
                        {
                            attribute = xDocument.CreateAttribute("A");
                            attribute.Value = command.AinPara[0].ToString();
                            paraElement.Attributes.Append(attribute);
                            attribute = xDocument.CreateAttribute("B");
                            attribute.Value = command.AinPara[1].ToString();
                            paraElement.Attributes.Append(attribute);
                            attribute = xDocument.CreateAttribute("C");
                            attribute.Value = command.AinPara[2].ToString();
                            paraElement.Attributes.Append(attribute);
                            attribute = xDocument.CreateAttribute("X");
                            attribute.Value = command.AinMode;
                            paraElement.Attributes.Append(attribute);
                        }
                        else if (command.Type == Constants.CCPARA)
                        {
                            // Same index mapping as in the update branch, except that entries
                            // before the first curve index get Y 0 instead of i1*1000.
                            var n = command.Min / 1000;
                            var j = 0;
                            for (var i1 = -10; i1 <= 10; i1++)
                            {
                                int ix, iy;
                                if (i1 >= n)
                                {
                                    ix = command.Points[j - 10 - n].Xpoint;
                                    iy = command.Points[j - 10 - n].Ypoint;
                                }
                                else
                                {
                                    ix = i1 * 1000;
                                    iy = 0;
                                }

                                attribute = xDocument.CreateAttribute("X" + j);
                                attribute.Value = ix.ToString();
                                paraElement.Attributes.Append(attribute);

                                attribute = xDocument.CreateAttribute("Y" + j);
                                attribute.Value = iy.ToString();
                                paraElement.Attributes.Append(attribute);

                                j++;
                            }
                        }

                        cCmdElement.AppendChild(paraElement);
                        commandsElement.AppendChild(cCmdElement);
                    }
                }

                modulElement.AppendChild(commandsElement);

                // Process data entries store GCode, but ReadOffline does not read it back and
                // gives every loaded entry the same constant.
                XmlElement prozessDataElement = xDocument.CreateElement("ProzessData");
                foreach (var prozData in MainWindow.cBelroDex.ListeProzessData)
                {
                    XmlElement pCmdElement = xDocument.CreateElement("PCmd");
                    attribute = xDocument.CreateAttribute("Name");
                    attribute.Value = prozData.Name;
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Type");
                    attribute.Value = prozData.Type.ToString();
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("AType");
                    attribute.Value = prozData.AType.ToString();
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("PhysUnit");
                    attribute.Value = prozData.PhysUnit;
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("VType");
                    attribute.Value = prozData.VType.ToString();
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("GCode");
                    attribute.Value = prozData.GCode.ToString();
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("CompFactor");
                    attribute.Value = prozData.CompFactor.ToString();
                    pCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Help");
                    attribute.Value = prozData.Help;
                    pCmdElement.Attributes.Append(attribute);

                    prozessDataElement.AppendChild(pCmdElement);
                }

                modulElement.AppendChild(prozessDataElement);

                // Booleans are written through ToString as "True" or "False", which bool.Parse in
                // ReadOffline accepts.
                XmlElement statusInfoElement = xDocument.CreateElement("StatusInfo");
                foreach (var statusInfo in MainWindow.cBelroDex.ListeStatusInfo)
                {
                    XmlElement sCmdElement = xDocument.CreateElement("SCmd");
                    attribute = xDocument.CreateAttribute("Name");
                    attribute.Value = statusInfo.Name;
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Type");
                    attribute.Value = statusInfo.Type.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("AType");
                    attribute.Value = statusInfo.AType.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("GCode");
                    attribute.Value = statusInfo.GCode.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("BIndex");
                    attribute.Value = statusInfo.BIndex.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("BActive");
                    attribute.Value = statusInfo.BActive.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("BInvers");
                    attribute.Value = statusInfo.BInvers.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("BColor");
                    attribute.Value = statusInfo.BColor.ToString();
                    sCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Help");
                    attribute.Value = statusInfo.Help;
                    sCmdElement.Attributes.Append(attribute);

                    statusInfoElement.AppendChild(sCmdElement);
                }

                modulElement.AppendChild(statusInfoElement);

                // Remote-control entries keep only their descriptive attributes; no values are
                // stored.
                XmlElement remoteCtrlElement = xDocument.CreateElement("RemoteCtrl");
                foreach (var remotecontrol in MainWindow.cBelroDex.ListeRemote)
                {
                    XmlElement rCmdElement = xDocument.CreateElement("RCmd");
                    attribute = xDocument.CreateAttribute("Name");
                    attribute.Value = remotecontrol.Name;
                    rCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Type");
                    attribute.Value = remotecontrol.Type.ToString();
                    rCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("AType");
                    attribute.Value = remotecontrol.AType.ToString();
                    rCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("VType");
                    attribute.Value = remotecontrol.VType.ToString();
                    rCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("GCode");
                    attribute.Value = remotecontrol.GCode.ToString();
                    rCmdElement.Attributes.Append(attribute);
                    attribute = xDocument.CreateAttribute("Help");
                    attribute.Value = remotecontrol.Help;
                    rCmdElement.Attributes.Append(attribute);

                    remoteCtrlElement.AppendChild(rCmdElement);
                }

                modulElement.AppendChild(remoteCtrlElement);

                // Appended after the existing modules, so the new module's index equals the
                // previous number of children.
                xDocument.DocumentElement.AppendChild(modulElement);
            }

            // Saves over the loaded file; failures in Load or Save surface as exceptions rather
            // than as a result code.
            xDocument.Save(path);

            return 0;
        }

        /// <summary>
        /// Reads an object dictionary file
        /// </summary>
        /// <param name="path">filename</param>
        /// <param name="ModuleIndex">Index</param>
        /// <returns>IDString</returns>
        public string ReadOffline(string path, int ModuleIndex)
        {
            // Clearing first means that a missing module or a parse failure leaves the dictionary
            // empty or only partly filled.
            this.FlushOD();

            var xDocument = new XmlDocument();
            xDocument.XmlResolver = null;
            xDocument.Load(path);

            // XmlNodeList returns null for an index outside the list, so a missing module yields
            // an empty ID.
            var moduleNode = xDocument.DocumentElement.ChildNodes[ModuleIndex];
            if (moduleNode == null)
            {
                return string.Empty;
            }

            // Sections are located by position, not by name: commands, process data, status info,
            // remote control, then an optional remote-control IO section.
            var commandsNode = moduleNode.FirstChild;
            var prozessDataNode = commandsNode.NextSibling;
            var statusInfoNode = prozessDataNode.NextSibling;
            var remoteCtrlNode = statusInfoNode.NextSibling;
            var rcIoNode = remoteCtrlNode.NextSibling;

            // IDs written by the new-module branch of WriteOffline end in "(index)".
            var sid = ((XmlElement)moduleNode).Attributes["ID"].Value;
            // A trailing "(n)" is cut off at the last opening parenthesis, e.g. "ABC(2)" becomes
            // "ABC"; IDs that don't end in ')' are returned unchanged.
            if (sid.Reverse().FirstOrDefault() == ')')
            {
                var j = sid.LastIndexOf("(");
                sid = sid.Substring(0, j);
            }

            foreach (XmlNode cCmd in commandsNode.ChildNodes)
            {
                // Child nodes without attributes are skipped.
                if (cCmd.Attributes.Count > 0)
                {
                    // Numeric attributes are parsed with int.Parse, so each must be present and
                    // hold an integer or the load stops with an exception.
                    this._listeCommands.Add(new LiCommands
                    {
                        AType = int.Parse(cCmd.Attributes["AType"]?.InnerText),
                        Type = int.Parse(cCmd.Attributes["Type"]?.InnerText),
                        Name = cCmd.Attributes["Name"]?.InnerText,
                        VList = cCmd.Attributes["VList"]?.InnerText,
                        Help = cCmd.Attributes["Help"]?.InnerText,
                        VType = int.Parse(cCmd.Attributes["VType"]?.InnerText),
                        Min = int.Parse(cCmd.Attributes["Min"]?.InnerText), // Min and Max have to be re-casted to int when readoutting
                        Max = int.Parse(cCmd.Attributes["Max"]?.InnerText),
                        GCode = int.Parse(cCmd.Attributes["GCode"]?.InnerText)
                    });
                    // The entry just added is fetched to fill its parameter value by type.
                    var pos = this._listeCommands[this._listeCommands.Count - 1];

                    if (pos.Type == Constants.NUMPARA)
                    {
                        int res;
                        // The Val text may not be numeric; TryParse then leaves NumPara 0 while
                        // TextPara keeps the raw text.
                        int.TryParse(cCmd.FirstChild.Attributes["Val"]?.InnerText, out res);
                        pos.NumPara = res;
                        pos.TextPara = cCmd.FirstChild.Attributes["Val"]?.InnerText;
                    }

                    if (pos.Type == Constants.TEXTPARA)
                    {
                        pos.TextPara = cCmd.FirstChild.Attributes["Txt"]?.InnerText;
                        // Options are rebuilt from the pipe-separated VList, the same way
                        // ReCreateCommands builds them.
                        pos.Options = pos.VList.Split(this.stringSeparators, StringSplitOptions.None);
                        pos.NoOfOptions = pos.Options.Length;
                    }

                    if (pos.Type == Constants.AINPARA)
                    {
                        pos.AinPara[0] = short.Parse(cCmd.FirstChild.Attributes["A"]?.InnerText);
                        pos.AinPara[1] = short.Parse(cCmd.FirstChild.Attributes["B"]?.InnerText);
                        pos.AinPara[2] = short.Parse(cCmd.FirstChild.Attributes["C"]?.InnerText);
                        pos.AinMode = cCmd.FirstChild.Attributes["X"]?.InnerText;

                        // The display text joins A, B, C and the mode with two spaces between
                        // each.
                        pos.TextPara = cCmd.FirstChild.Attributes["A"]?.InnerText + "  "
                                       + cCmd.FirstChild.Attributes["B"]?.InnerText + "  "
                                       + cCmd.FirstChild.Attributes["C"]?.InnerText + "  "
                                       + cCmd.FirstChild.Attributes["X"]?.InnerText;
                    }

                    if (pos.Type == Constants.CCPARA)
                    {
                        // Only indices from Min/1000 up to 10 are loaded, from attributes
                        // X(i+10)/Y(i+10); e.g. Min -3000 loads 14 points, i = -3..10 from
                        // X7..X20, the first one named "Name:-3", matching the layout WriteOffline
                        // uses.
                        var n = pos.Min / 1000;
                        for (var i = -10; i <= 10; i++)
                        {
                            if (i >= n)
                            {
                                pos.Points.Add(
                                    new LiPoints
                                    {
                                        Name = pos.Name + ":" + i,
                                        Xpoint =
                                            short.Parse(
                                                cCmd.FirstChild.Attributes["X" + (i + 10)]
                                                   ?.InnerText),
                                        Ypoint =
                                            short.Parse(
                                                cCmd.FirstChild.Attributes["Y" + (i + 10)]?.InnerText)
                                    });
                            }
                        }

                        // Curves show this fixed text rather than a value.
                        pos.TextPara = "characteristic curve";
                    }
                }
            }

            foreach (XmlNode pCmd in prozessDataNode.ChildNodes)
            {
                // GCode is not read from the file here; every entry gets the same constant, and
                // Value starts at 0.
                this._listeProzessData.Add(
                    new LiProzessdaten
                    {
                        AType = int.Parse(pCmd.Attributes["AType"]?.InnerText),
                        Type = int.Parse(pCmd.Attributes["Type"]?.InnerText),
                        Name = pCmd.Attributes["Name"]?.InnerText,
                        PhysUnit = pCmd.Attributes["PhysUnit"]?.InnerText,
                        Help = pCmd.Attributes["Help"]?.InnerText,
                        VType = int.Parse(pCmd.Attributes["VType"]?.InnerText),
                        CompFactor = int.Parse(pCmd.Attributes["CompFactor"]?.InnerText),
                        GCode = 65468,
                        Value = 0
                    });
            }

            foreach (XmlNode sCmd in statusInfoNode.ChildNodes)
            {
                // BIndex and BColor must fit in a byte and the two flags must read "True" or
                // "False", or the parse throws.
                this._listeStatusInfo.Add(
                    new LiStatusinfo
                    {
                        AType = int.Parse(sCmd.Attributes["AType"]?.InnerText),
                        Type = int.Parse(sCmd.Attributes["Type"]?.InnerText),
                        Name = sCmd.Attributes["Name"]?.InnerText,
                        BIndex = byte.Parse(sCmd.Attributes["BIndex"]?.InnerText),
                        BActive = bool.Parse(sCmd.Attributes["BActive"]?.InnerText),
                        BInvers = bool.Parse(sCmd.Attributes["BInvers"]?.InnerText),
                        BColor = byte.Parse(sCmd.Attributes["BColor"]?.InnerText),
                        Help = sCmd.Attributes["Help"]?.InnerText
                    });
            }

            // Remote-control entries are read with only their descriptive attributes.
            foreach (XmlNode rCmd in remoteCtrlNode.ChildNodes)
            {
                this._listeRemote.Add(
                    new LiRemotecontrol
                    {
                        AType = int.Parse(rCmd.Attributes["AType"]?.InnerText),
                        Type = int.Parse(rCmd.Attributes["Type"]?.InnerText),
                        Name = rCmd.Attributes["Name"]?.InnerText,
                        VType = int.Parse(rCmd.Attributes["VType"]?.InnerText),
                        Help = rCmd.Attributes["Help"]?.InnerText
                    });
            }

            // The IO section exists only in files that contain a fifth section; the new-module
            // branch of WriteOffline writes none.
            if (rcIoNode != null)
            {
                foreach (XmlNode ioCmd in rcIoNode.ChildNodes)
                {
                    this._listeRCio.Add(
                        new LiRCio
                        {
                            AType = int.Parse(ioCmd.Attributes["AType"]?.InnerText),
                            Type = int.Parse(ioCmd.Attributes["Type"]?.InnerText),
                            Name = ioCmd.Attributes["Name"]?.InnerText,
                            VType = int.Parse(ioCmd.Attributes["VType"]?.InnerText),
                            Help = ioCmd.Attributes["Help"]?.InnerText
                        });
                }
            }

            // Returns the module ID without its index suffix.
            return sid;
        }

        /// <summary>
        /// Gets  all serial ports
        /// </summary>
        /// <returns>array of string</returns>
        public string[] GetPorts()
        {
            // Returns the names the operating system lists, without checking whether they can be
            // opened.
            return System.IO.Ports.SerialPort.GetPortNames();
        }

        /// <summary>
        /// Gets the port. which is used by pc-software
        /// </summary>
        /// <returns>array of string</returns>
        public string GetPort()
        {
            return this.myserP.PortName;
        }

        /// <summary>
        /// Starts the serial port connection with a module.
        /// </summary>
        /// <param name="port">used serial port</param>
        /// <param name="chosenBaudRate">baudrate id faster then 19200</param>
        /// <param name="autoBaud">true = uses automatic baudrate detection</param>
        /// <param name="autoID">true = send ID command after establishing connection</param>
        /// <returns>Baudrate or Errorcode</returns>
        public int Open(string port, int chosenBaudRate, bool autoBaud, bool autoID)
        {
            // Closing first lets PortName be changed, which SerialPort refuses while the port is
            // open.
            if (this.myserP.IsOpen)
            {
                this.myserP.Close();
            }

            this.myserP.PortName = port;

            if (autoBaud)
            {
                // Routes all received text into _inbuf so the detection loop can inspect it.
                this._flgAutobaud = true;

                try
                {
                    this.myserP.Open();
                    int i1 = 0;
                    // Tries 9600, 19200, 38400, 57600 and 115200 in turn, each time writing a bare
                    // CR and waiting 150 ms for whatever the handler collects.
                    for (; i1 < 5; i1++)
                    {
                        this._inbuf = "";
                        this.myserP.DiscardInBuffer();
                        this.myserP.BaudRate = this._baudrates[i1];
                        this.myserP.Write("\r");

                        Thread.Sleep(150);
                        // A '>' prompt counts only at 19200 and marks a half-duplex module: the
                        // rate stays 19200 (7-tick limit) whatever chosenBaudRate asks for, and
                        // the method returns 19200.
                        if (this.myserP.BaudRate == 19200 && this._inbuf.Contains(">"))
                        {
                            this.myserP.DiscardInBuffer();
                            this._baud = this.myserP.BaudRate;
                            this._flgAutobaud = false;
                            this._inbuf = "";
                            this.CalcTimeoutLimit(this._baud);
                            this._halfDuplex = true;

                            if (autoID)
                            {
                                this._returnbuf = "";
                                // _flgAutobaud is already false, so this runs through the
                                // command-mode handler and, since half duplex is set,
                                // SendHdCommand; the answer is left in _returnbuf.
                                this.SendCommand("ID");

                                this.autobaudtimer.Start();
                                // Spins until the 20 ms autobaud timer fires once more before
                                // reading the answer.
                                while (this._flgTimeoutAutoB == false)
                                {
                                }

                                this._flgTimeoutAutoB = false;

                                this.autobaudtimer.Stop();

                                // The port name is left-aligned to width 5, e.g. "COM3" becomes
                                // "COM3 "; the ID loses line feeds, carriage returns, the echoed
                                // "ID " and the prompt, and anything still longer than 30
                                // characters becomes "No ID".
                                var tpt = new LiPorts
                                {
                                    Port = $"{port,-5}",
                                    ID = this._returnbuf.Replace("\n", "")
                                };
                                tpt.ID = tpt.ID.Replace("\r", "");
                                tpt.ID = tpt.ID.Replace("ID ", "");
                                tpt.ID = tpt.ID.Replace(">", "");
                                if (tpt.ID.Length > 30)
                                {
                                    tpt.ID = "No ID";
                                }

                                this.ListePorts.Add(tpt);
                            }
                            else
                            {
                                var tpt = new LiPorts
                                {
                                    Port = $"{port,-5}"
                                };
                                this.ListePorts.Add(tpt);
                            }

                            return this._baud;
                        }

                        // A CR LF in reply at any tried rate marks a full-duplex module.
                        if (this._inbuf.Contains("\r\n"))
                        {
                            this._halfDuplex = false;

                            if (autoID)
                            {
                                // _flgAutobaud is still true here, so the reply to ID is collected
                                // raw in _inbuf during the 20 ms wait.
                                this._inbuf = "";

                                this.myserP.Write("ID\r");
                                this.autobaudtimer.Enabled = true;
                                while (this._flgTimeoutAutoB == false)
                                {
                                }

                                this._flgTimeoutAutoB = false;
                                this.autobaudtimer.Enabled = false;

                                var tpt = new LiPorts
                                {
                                    Port = $"{port,-5}",
                                    ID = this._inbuf.Replace("\n", "")
                                };

                                tpt.ID = tpt.ID.Replace("\r", "");
                                tpt.ID = tpt.ID.Replace("ID ", "");
                                tpt.ID = tpt.ID.Replace(">", "");
                                if (tpt.ID.Length > 30)
                                {
                                    tpt.ID = "No ID";
                                }

                                this.ListePorts.Add(tpt);
                            }
                            else
                            {
                                var tpt = new LiPorts
                                {
                                    Port = $"{port,-5}"
                                };
                                this.ListePorts.Add(tpt);
                            }

                            // A rate change is requested when chosenBaudRate is positive and
                            // differs from the detected rate; the quotient is sent, e.g. 57600
                            // sends "BR 6" and 115200 sends "BR 12".
                            if (this.myserP.BaudRate != chosenBaudRate && chosenBaudRate > 0)
                            {
                                this.myserP.Close();
                                this.myserP.Open();
                                this._inbuf = "";
                                this.myserP.DiscardInBuffer();
                                var tempBaudRate = chosenBaudRate / 9600;
                                this.myserP.Write("BR " + tempBaudRate + "\r");

                                // The module is given one autobaud timer tick to take the command
                                // before the port changes rate.
                                this.autobaudtimer.Start();
                                while (this._flgTimeoutAutoB == false)
                                {
                                }

                                this._flgTimeoutAutoB = false;
                                this.autobaudtimer.Stop();

                                // The port switches to the chosen rate after the rate command has
                                // been written at the detected rate.
                                this.myserP.BaudRate = chosenBaudRate;

                                while (this.myserP.BaudRate != chosenBaudRate)
                                {
                                }

                                this.myserP.Close();

                                this.myserP.Open();
                                this.myserP.BaudRate = chosenBaudRate;
                                this.myserP.DiscardInBuffer();
                                this._inbuf = "";
                                // Verification: a CR at the new rate must bring back CR LF before
                                // the autobaud timer fires, otherwise the port is closed and -5
                                // returned.
                                this.myserP.Write("\r");
                                this.autobaudtimer.Start();
                                while (!this._inbuf.Contains("\r\n") && !this._flgTimeoutAutoB)
                                {
                                }

                                this.autobaudtimer.Stop();

                                if (this._flgTimeoutAutoB)
                                {
                                    this.myserP.Close();
                                    this._flgAutobaud = false;
                                    this._flgTimeoutAutoB = false;
                                    this._inbuf = "";
                                    return -5;
                                }

                                // Reopened at the chosen rate for normal use, with the timeout
                                // flag cleared.
                                this.myserP.Close();

                                this.myserP.Open();
                                this.myserP.BaudRate = chosenBaudRate;
                                this._flgTimeoutAutoB = false;
                            }

                            // The final rate is recorded and leaves autobaud mode, so later input
                            // goes to the mode handlers.
                            this.myserP.DiscardInBuffer();
                            this._baud = this.myserP.BaudRate;
                            this._flgAutobaud = false;
                            this._inbuf = "";
                            this.CalcTimeoutLimit(this._baud);
                           return this._baud;
                        }
                    }

                    // No rate answered: the port is listed, with "No ID" when an ID was asked for,
                    // and the method falls through to close it and return -1.
                    if (i1 == 5)
                    {
                        var tpt = new LiPorts
                        {
                            Port = port
                        };
                        if (autoID)
                        {
                            tpt.ID = "No ID";
                        }

                        this.ListePorts.Add(tpt);
                    }
                }
                catch (Exception)
                {
                    // Any exception during detection, such as a port that cannot be opened, closes
                    // the port and returns -2.
                    this.myserP.Close();
                    this._flgAutobaud = false;
                    return -2;
                }

                this.myserP.Close();
                this._flgAutobaud = false;
                this._inbuf = "";
                // Result codes of Open: the rate in use on success, -1 when no rate answered, -2
                // on an exception during detection, -3 when a fixed-rate open fails, -5 when the
                // module is silent at the new rate.
                return -1;
            }
            else
            {
                // no fast Baudrate used
                try
                {
                    // Fixed-rate path: no answer is checked, so success only means the port
                    // opened, and the half-duplex setting stays as it was.
                    this.myserP.BaudRate = chosenBaudRate;
                    this.myserP.Open();
                    this._baud = this.myserP.BaudRate;
                }
                catch (Exception)
                {
                    this._inbuf = "";
                    return -3;
                }

                this._inbuf = "";
                this.CalcTimeoutLimit(this._baud);
                return this._baud;
            }
        }

        /// <summary>
        /// Sets the per-command tick budget: 9600 and 19200 give 7 ticks (about 6.3 s at 900 ms
        /// each), 38400 gives 4, 57600 gives 3, 115200 gives 2, and any other rate 6; READOUT and
        /// half-duplex strings use twice this.
        /// </summary>
        private void CalcTimeoutLimit(int baud)
        {
            switch (baud)
            {
                case 9600:
                    this._timeoutLimit = 7;
                    break;
                case 19200:
                    this._timeoutLimit = 7;
                    break;
                case 38400:
                    this._timeoutLimit = 4;
                    break;
                case 57600:
                    this._timeoutLimit = 3;
                    break;
                case 115200:
                    this._timeoutLimit = 2;
                    break;
                default:
                    this._timeoutLimit = 6;
                    break;
            }
        }

        /// <summary>
        /// Stops and closes the serial port which is used by the pc software
        /// </summary>
        /// <returns>Code 1 if comport is closed, else ErrorCode -1</returns>
        public int Close()
        {
            // Returns 1 when it closed an open port, and -1 when the port was already closed or
            // Close threw.
            try
            {
                if (this.myserP.IsOpen)
                {
                    this.myserP.Close();
                    return 1;
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Discards input buffer of serial port
        /// </summary>
        public void DiscardInBuffer()
        {
            // SerialPort throws if the port is not open.
            this.myserP.DiscardInBuffer();
        }

        /// <summary>
        /// Sends a command to the module asynchronously and waits for an answer.
        /// </summary>
        /// <param name="befehl">the module command</param>
        /// <returns>the answer of the module</returns>
        public string SendCommandAsync(string befehl)
        {
            // Blocks the caller until the answer arrives or the limit passes, polling every 5 ms;
            // unlike SendCommand it does not enable Comtimer, so ticks advance only if
            // startComtimer was called.
            this._returnbuf = "";

            this._waitingForAnswer = true;

            try
            {
                this._comTimerTicks = 0;
                // The comparison ignores case; READOUT switches the handler to readout mode and
                // doubles the tick limit because the whole dictionary is sent.
                if (befehl.ToUpper() == "READOUT")
                {
                    this._shellMode = false;
                    this._commandMode = false;
                    this._fwUpdateMode = false;
                    this._readoutMode = true;
                    this._inbuf = "";
                    this._timeoutLimitAct = this._timeoutLimit * 2;

                    if (!this._halfDuplex)
                    {
                        // Full duplex writes the command and CR at once; in half duplex
                        // SendHdCommand handles echoes, and its result is not checked on this
                        // path.
                        this.myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        this.SendHdCommand(befehl);
                    }
                }
                else
                {
                    this._shellMode = false;
                    this._commandMode = true;
                    this._fwUpdateMode = false;
                    this._readoutMode = false;
                    // Stored so the handler can remove the echoed command from the answer.
                    this._ActualCommand = befehl;
                    this._timeoutLimitAct = this._timeoutLimit;

                    if (!this._halfDuplex)
                    {
                        this._inbuf = "";
                        this.myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        this._inbuf = string.Empty;
                        if (this.SendHdCommand(befehl) < 0)
                        {
                            return "ERROR!!";
                        }
                    }
                }

                // The handler clears _waitingForAnswer once it sees the prompt; the timeout
                // returns "ERROR!!" instead.
                while (this._waitingForAnswer)
                {
                    if (this._comTimerTicks > this._timeoutLimitAct)
                    {
                        return "ERROR!!";
                    }

                    Thread.Sleep(5);
                }

                return this._returnbuf;
            }
            catch (Exception)
            {
                return "ERROR!!";
            }
            finally
            {
                // The flag is cleared on every exit, timeouts included, so PortIsBusy reports the
                // port free again.
                this._waitingForAnswer = false;
            }
        }

        /// <summary>
        /// Sends a command to the module synchronously and waits for an answer.
        /// </summary>
        /// <param name="befehl">the module command</param>
        /// <returns>the answer of the module</returns>
        public string SendCommandAndWaitForResul(string befehl)
        {
            // The event handler is detached so that ReadChar here sees every byte; finally
            // attaches it again.
            this.myserP.DataReceived -= this.DataReceivedHandler;
            var timeBuffer = string.Empty;
            try
            {
                // Read timeout per character is the tick limit times the timer interval, e.g.
                // limit 7 gives 7 × 900 = 6300 ms.
                this.myserP.ReadTimeout = this._timeoutLimit * (int)this.Comtimer.Interval;
                // Written as given with no CR appended, so the caller includes any terminator.
                this.myserP.Write(befehl);
                while (true)
                {
                    // Reads until the first '>' and keeps it; the result therefore holds the echo
                    // and the prompt, and a read timeout throws and turns into "ERROR!!".
                    var x = (char)this.myserP.ReadChar();
                    timeBuffer += x;

                    if (x == '>')
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                return "ERROR!!";
            }
            finally
            {
                // Restores a blocking read timeout before the event handler takes over again.
                this.myserP.ReadTimeout = SerialPort.InfiniteTimeout;
                this.myserP.DataReceived += this.DataReceivedHandler;
            }

            return timeBuffer;
        }

        /// <summary>
        /// Starts the Comtimer for max busytime
        /// </summary>
        public void startComtimer()
        {
            // Lets the tick counter advance for SendCommandAsync, which does not enable the timer
            // itself.
            this.Comtimer.Enabled = true;
        }

        /// <summary>
        /// Stops the Comtimer
        /// </summary>
        public void stopComtimer()
        {
            this.Comtimer.Enabled = false;
        }

        /// <summary>
        /// Check if port is used
        /// </summary>
        /// <returns>true if used</returns>
        public bool PortIsBusy()
        {
            // True while a sender waits for its answer.
            return this._waitingForAnswer;
        }

        /// <summary>
        /// Sends a command to the module synchronously and waits for an answer. Also starts the Comtimer
        /// </summary>
        /// <param name="befehl">the module command</param>
        /// <returns>the answer of the module</returns>
        public string SendCommand(string befehl)
        {
            // Enables Comtimer itself and disables it in finally, so ticks count only during this
            // call.
            this.Comtimer.Enabled = true;
            this._returnbuf = "";
            this._comTimerTicksbusy = 0;

            try
            {
                this._comTimerTicks = 0;
                this._waitingForAnswer = true;
                if (befehl.ToUpper() == "READOUT")
                {
                    // ReadOut is cleared first, so a readout that times out leaves it empty.
                    this.ReadOut = "";
                    this._shellMode = false;
                    this._commandMode = false;
                    this._fwUpdateMode = false;
                    this._readoutMode = true;
                    this._inbuf = "";
                    this._timeoutLimitAct = this._timeoutLimit * 2;

                    if (!this._halfDuplex)
                    {
                        this.myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        this.SendHdCommand(befehl);
                    }
                }
                else
                {
                    this._shellMode = false;
                    this._commandMode = true;
                    this._fwUpdateMode = false;
                    this._readoutMode = false;
                    this._ActualCommand = befehl;
                    // Ordinary commands get the plain limit; READOUT above gets twice that.
                    this._timeoutLimitAct = this._timeoutLimit;

                    if (!this._halfDuplex)
                    {
                        this._inbuf = "";
                        this.myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        this._inbuf = "";
                        // A half-duplex echo timeout aborts the command before any answer is
                        // awaited.
                        if (this.SendHdCommand(befehl) < 0)
                        {
                            return "ERROR!!";
                        }
                    }
                }

                while (this._waitingForAnswer)
                {
                    if (this._comTimerTicks > this._timeoutLimitAct)
                    {
                        return "ERROR!!";
                    }

                    // READOUT polls every 10 ms, other commands every 5 ms.
                    if (befehl.ToUpper() == "READOUT")
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                }

                return this._returnbuf;
            }
            catch (Exception)
            {
                this.Comtimer.Enabled = false;
                return "ERROR!!";
            }
            finally
            {
                // Comtimer stops and the waiting flag clears on every exit, including timeouts and
                // exceptions.
                this.Comtimer.Enabled = false;
                this._waitingForAnswer = false;
            }
        }

        /// <summary>
        /// Sends commands to half duplex station
        /// </summary>
        /// <param name="befehl">Command</param>
        /// <returns>  0 if success; -1 timeout </returns>
        public int SendHdCommand(string befehl)
        {
            // ASCII gives one byte per character, so the byte array lines up with the loop over
            // befehl.Length.
            var chars = System.Text.Encoding.ASCII.GetBytes(befehl);
            // While this flag is set the handler treats received bytes as echoes of _HdOutChar
            // rather than as the answer.
            this._HdPreCommand = true;
            this.HdGarbage = false; // if this is set (in shell-mode) this command will be flushed
            for (var i = 0; i < befehl.Length; i++)
            {
                // Each character is written separately and its echo awaited before the next one.
                this._HdRecieved = false;
                this._HdOutChar = (char)chars[i];
                this.myserP.Write(chars, i, 1);

                // Polls every 5 ms until the echo arrives, the handler flags garbage or the shared
                // tick budget runs out; one budget covers the whole command, and Comtimer must be
                // running for it to end.
                for (; (this._HdRecieved == false) && (this._comTimerTicks < this._timeoutLimitAct);
                Thread.Sleep(5))
                {
                    // Garbage ends the wait for this character and sending goes on with the next
                    // one.
                    if (this.HdGarbage)
                    {
                        break;
                    }
                }

                // Timeout returns -1 with _HdPreCommand still set.
                if (this._comTimerTicks >= this._timeoutLimitAct)
                {
                    return -1;
                }

                this._HdRecieved = false;
            }

            // Echoes are discarded and answer mode resumes before the CR is written, so the
            // handler collects only the reply; the CR itself is written without waiting for an
            // echo.
            this._inbuf = "";
            this._HdPreCommand = false;
            this.myserP.Write("\r");
            return 0;
        }

        /// <summary>
        /// Use to send strings to the comport in shell mode
        /// </summary>
        /// <param name="c">one character to send</param>
        public void SendString(string c)
        {
            // Only shell and command flags are changed; because the handler tests shell mode
            // before readout and firmware mode, shell handling wins unless autobaud is active.
            this._shellMode = true;
            this._commandMode = false;
            if (!this._halfDuplex)
            {
                // Full duplex writes and returns at once; echoes and answers reach the
                // ByteReceived event.
                this.myserP.Write(c);
            }
            else
            {
                // Half duplex waits for the shell branch to report the echo, with twice the limit;
                // Comtimer must already be running for the timeout to fire.
                this._timeoutLimitAct = this._timeoutLimit * 2;

                this._comTimerTicks = 0;
                this._HdRecieved = false;
                // Stored so the handler can remove this string's echo from what it forwards.
                this._HdOutString = c;
                this.myserP.Write(c);

                while (this._HdRecieved == false)
                {
                    Thread.Sleep(5);
                    if (this._comTimerTicks >= this._timeoutLimitAct)
                    {
                        // Reports a lost link with a translated message when no echo arrives in
                        // time.
                        throw new Exception(
                            LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnectedError", "Content"));
                    }
                }

                this._HdRecieved = false;
            }
        }

        /// <summary>
        /// Half duplex sends one character at a time with a single budget of twice the limit for
        /// the whole string; once that budget is spent the remaining characters are written without
        /// waiting for echoes. Full duplex writes the string at once.
        /// </summary>
        public void SendFwString(string c)
        {
            if (this._halfDuplex)
            {
                this.HdGarbage = false;
                var chars = System.Text.Encoding.ASCII.GetBytes(c);
                this._HdPreCommand = true;
                this._timeoutLimitAct = this._timeoutLimit * 2;
                this._comTimerTicks = 0;
                // Enabled here and disabled after the loop, so ticks count only while this string
                // is sent.
                this.Comtimer.Enabled = true;
                for (var i = 0; i < c.Length; i++)
                {
                    this._HdRecieved = false;
                    this._HdOutChar = (char)chars[i];
                    this.myserP.Write(chars, i, 1);

                    // sending, until the echo comes or the time for the whole string is up
                    while (this._HdRecieved == false && this._comTimerTicks < this._timeoutLimitAct)
                    {
                        Thread.Sleep(5);
                    }

                    this._HdRecieved = false;
                }

                this.Comtimer.Enabled = false;
                // Discards the collected echoes and leaves echo mode so later bytes reach
                // FwUByteReceived.
                this._inbuf = "";
                this._HdPreCommand = false;
            }
            else
            {
                this.myserP.Write(c);
            }
        }

        /// <summary>
        /// Writes a single character
        /// </summary>
        /// <param name="c">character</param>
        public void SendFwSingleChar(string c)
        {
            // Resets the garbage flag that the firmware echo check may have set, then writes
            // without waiting for an echo.
            this.HdGarbage = false;
            this.myserP.Write(c);
        }

        /// <summary>
        /// Writes byte array to serial port
        /// </summary>
        /// <param name="c">Array</param>
        /// <param name="i">Offset</param>
        /// <param name="s">Size</param>
        public void SendFwArray(byte[] c, int i, int s)
        {
            // Writes s bytes from offset i; no echo is awaited.
            this.HdGarbage = false;
            this.myserP.Write(c, i, s);
        }

        /// <summary>
        /// Asks all Commands in LiCommands and checks all MIN- MAX values of all commands, process data and status information.
        /// If a command has no min amd max values it is checked if
        /// the command can be used by the device.
        /// </summary>
        /// <param name="DontLookForMode">false too if no mode command is available.</param>
        /// <returns>count of commands</returns>
        public int QueeryAllValues(bool DontLookForMode)
        {
            // For each non-comment command the bare name is sent as a query and the trimmed answer
            // stored as its text; numeric, analog-input and curve types are then parsed further.
            string answer;
            // Starts true when the caller passes true, which skips adding a MODE entry at the end.
            var ModeFound = DontLookForMode;
            try
            {
                int ergint;
                foreach (var cmd in this._listeCommands)
                {
                    if (cmd.Type != Constants.NOPARA)
                    {
                        answer = this.SendCommand(cmd.Name);
                        // A timeout stores "ERROR!!" as the text, and NumPara then keeps its
                        // previous value because the parse fails.
                        cmd.TextPara = answer.Trim();

                        if (cmd.Type == Constants.NUMPARA)
                        {
                            if (int.TryParse(answer, out ergint))
                            {
                                cmd.NumPara = ergint;
                            }
                        }

                        if (cmd.Type == Constants.AINPARA)
                        {
                            if (answer != String.Empty)
                            {
                                // Runs of whitespace collapse to one space, e.g. "100   -50  20
                                // U" becomes "100 -50 20 U", which splits into the four fields
                                // needed below.
                                answer = Regex.Replace(answer, @"\s+", " ");
                                var tem = answer.Split(this.stringSeparators_space, StringSplitOptions.None);
                                // With fewer than four fields the entry keeps only the raw trimmed
                                // answer as its text.
                                if (tem.Length < 4)
                                {
                                    continue;
                                }

                                if (int.TryParse(tem[0], out ergint))
                                {
                                    cmd.AinPara[0] = (short)ergint;
                                }

                                if (int.TryParse(tem[1], out ergint))
                                {
                                    cmd.AinPara[1] = (short)ergint;
                                }

                                if (int.TryParse(tem[2], out ergint))
                                {
                                    cmd.AinPara[2] = (short)ergint;
                                }

                                // The fourth field is kept as text; fields beyond the fourth are
                                // ignored for the values but stay in TextPara.
                                cmd.AinMode = tem[3];
                                cmd.TextPara = answer;
                            }
                        }

                        if (cmd.Type == Constants.CCPARA)
                        {
                            // Curve points come from one query per point; an exception there ends
                            // the whole pass with -1.
                            this.QueeryCCValues(cmd);
                        }

                        if (cmd.Name == "MODE")
                        {
                            ModeFound = true;
                        }
                    }
                }

                // With no MODE command in the dictionary, one is added as a text parameter whose
                // options are the space-separated answer to "MODE ?".
                if (!ModeFound)
                {
                    answer = this.SendCommand("MODE ?");
                    this._listeCommands.Add(
                        new LiCommands
                        {
                            AType = 3,
                            Type = Constants.TEXTPARA,
                            Name = "MODE",
                            VList = answer,
                            Help = "",
                            VType = 8,
                            Min = 128,
                            Max = 0,
                            GCode = int.MaxValue
                        });
                    var pos = this._listeCommands[this._listeCommands.Count - 1];
                    // Split on spaces here, unlike the pipe-separated VList of dictionary entries.
                    pos.Options = pos.VList.Split(this.stringSeparators_space, StringSplitOptions.None);
                    pos.NoOfOptions = pos.Options.Length;
                }
            }
            catch (Exception)
            {
                // Any exception returns -1, and commands already handled keep their new values.
                return -1;
            }

            // Returns 1 after a full pass.
            return 1;
        }

        /// <summary>
        /// Parses ReadOut into the inherited lists, one backslash-separated line per object; it
        /// appends, so callers flush the dictionary beforehand when a fresh build is wanted.
        /// </summary>
        internal void ReCreateCommands()
        {
            var readout = string.Empty;
            var inbuf = string.Empty;
            int pos;
            string[] split;
            int type;
            var includeIo = false;
            var includePinFunction = false;
            // The variable named semicolon holds a space, so the remote-control name lists below
            // split on spaces.
            var semicolon = ' ';
            var backSlash = '\\';

            try
            {
                // A null or empty ReadOut leaves readout empty, so no objects are parsed.
                if (!string.IsNullOrEmpty(this.ReadOut))
                {
                    readout = this.ReadOut;
                }

                // Each line feed counts as one object, so text with three line feeds yields three
                // lines to parse.
                this._NoOfObjects = readout.Length - readout.Replace("\n", "").Length; // count of \n characters;

                for (var oNo = 0; oNo < this._NoOfObjects; oNo++)
                {
                    // Pauses 5 ms per line, so 200 lines take at least one second.
                    Thread.Sleep(5);

                    // Every line but the last is cut at its line feed; the last is cut at its
                    // first carriage return.
                    if (this._NoOfObjects - oNo > 1)
                    {
                        pos = readout.IndexOf("\n", StringComparison.Ordinal);
                    }
                    else
                    {
                        pos = readout.IndexOf("\r", StringComparison.Ordinal);
                    }

                    // Only a positive position cuts a line; otherwise the cursor stays put for the
                    // next pass.
                    if (pos > 0)
                    {
                        inbuf = readout.Substring(0, pos);

                        // Most types read fields up to index 8, so shorter lines throw and end
                        // parsing through the catch below.
                        split = inbuf.Split(backSlash);

                        // [0] AType = dez
                        // [1] Type
                        // [2] Name / Commandmnemonic
                        // [3] Physunit/ ValueBlock
                        // [4] Help
                        // [5] Value Type
                        // [6] Min 
                        // [7] Max
                        // [8] GCode
                        // [9] CompFactor
                        type = string.IsNullOrEmpty(split[1]) ? 0 : int.Parse(split[1]);

                        // CompFactor is taken from field 7 and GCode from field 8.
                        if (type == Constants.PROZESSPARA)
                        {
                            // process data
                            this._listeProzessData.Add(
                                new LiProzessdaten
                                {
                                    AType = string.IsNullOrEmpty(split[0]) ? 0 : int.Parse(split[0]),
                                    Type = type,
                                    Name = split[2],
                                    PhysUnit = split[3],
                                    Help = split[4],
                                    VType = string.IsNullOrEmpty(split[5]) ? 0 : int.Parse(split[5]),
                                    CompFactor = string.IsNullOrEmpty(split[7]) ? 0 : int.Parse(split[7]),
                                    GCode = string.IsNullOrEmpty(split[8]) ? 0 : int.Parse(split[8])
                                });
                        }

                        // All command types go to the command list, including comment lines of
                        // type NOPARA.
                        if (type == Constants.TEXTPARA || type == Constants.NUMPARA || type == Constants.CCPARA || type == Constants.AINPARA || type == Constants.NOPARA)
                        {
                            // commands
                            this._listeCommands.Add(
                                new LiCommands
                                {
                                    AType = string.IsNullOrEmpty(split[0]) ? 0 : int.Parse(split[0]),
                                    Type = type,
                                    Name = split[2],
                                    VList = split[3],
                                    Help = split[4],
                                    VType = string.IsNullOrEmpty(split[5]) ? 0 : int.Parse(split[5]),
                                    Min = string.IsNullOrEmpty(split[6]) ? 0 : int.Parse(split[6]),
                                    Max = string.IsNullOrEmpty(split[7]) ? 0 : int.Parse(split[7]),
                                    GCode = string.IsNullOrEmpty(split[8]) ? 0 : int.Parse(split[8])
                                });

                            var pos1 = this._listeCommands[this._listeCommands.Count - 1];

                            if (pos1.Type == Constants.NOPARA)
                            {
                                // A NOPARA line becomes a comment entry: its help text becomes the
                                // name, and WriteOffline and QueeryAllValues skip it.
                                pos1.Name = pos1.Help;
                                pos1.Help = "";
                                pos1.IsComment = true;
                            }

                            if (pos1.Type == Constants.TEXTPARA)
                            {
                                // Options come from the pipe-separated VList.
                                pos1.Options = pos1.VList.Split(this.stringSeparators, StringSplitOptions.None);
                                pos1.NoOfOptions = pos1.Options.Length;
                            }

                            // Keeps the low 16 bits, e.g. -2 becomes 65534.
                            if (pos1.GCode < 0) // for correct cast to ushort
                            {
                                pos1.GCode &= 65535;
                            }
                        }

                        if (type == Constants.INFOPARA)
                        {
                            // Field 7 packs flags in its low bits: bit 0 active, bit 1 inverted,
                            // bits 2 and 3 colour; e.g. 13 (binary 1101) gives active true,
                            // inverted false, colour 3. Field 6 is the bit index.
                            var tempGCODE =
                                (byte)(string.IsNullOrEmpty(split[7]) ? 0 : int.Parse(split[7]));
                            this._listeStatusInfo.Add(
                                new LiStatusinfo
                                {
                                    AType = string.IsNullOrEmpty(split[0]) ? 0 : int.Parse(split[0]),
                                    Type = type,
                                    Name = split[2],
                                    Help = split[4],
                                    BIndex =
                                        (byte)(string.IsNullOrEmpty(split[6]) ? 0 : int.Parse(split[6])),
                                    BActive = Convert.ToBoolean(tempGCODE & 0x01), // 1
                                    BInvers = Convert.ToBoolean((tempGCODE & 0x02) >> 1), // 2
                                    BColor = (byte)((tempGCODE & 0x0C) >> 2) // 12
                                });
                        }

                        if (type == Constants.RCPARA)
                        {
                            // Any remote-control line marks the device capable, even when it only
                            // names pins.
                            this._RemoteControlCapable = true;
                            if (split[2] == "RC:M")
                            {
                                if (split[4] != "")
                                {
                                    // Analog names are the space-separated words of the help
                                    // field, with empty entries dropped.
                                    this.AnalogRcNames = split[4].Split(semicolon);
                                    this.AnalogRcNames = this.AnalogRcNames.Where(
                                            x => !string.IsNullOrEmpty(x))
                                        .ToArray();
                                    if (this.AnalogRcNames.Count() > 0)
                                    {
                                        includePinFunction = true;
                                    }
                                }
                            }
                            else if (split[2] == "RC:S")
                            {
                                if (split[4] != "")
                                {
                                    // Each non-empty name becomes an IO entry whose bit is 2 to
                                    // the power of its position, so an empty name skips an entry
                                    // but keeps its bit, e.g. names "A  C" give A bit 1 and C bit
                                    // 4.
                                    this.DigitalRcNames = split[4].Split(semicolon);
                                    for (var i = 0; i < this.DigitalRcNames.Length; i++)
                                    {
                                        if (this.DigitalRcNames[i] != "")
                                        {
                                            this._listeRCio.Add(
                                                new LiRCio
                                                {
                                                    AType = 3,
                                                    Type = Constants.RCPARA,
                                                    Name = this.DigitalRcNames[i],
                                                    State = false,
                                                    BitPosition = (byte)Math.Pow(2, i)
                                                });
                                        }
                                    }

                                    includeIo = true;
                                }
                            }
                            else if (split[2] == "RC:K")
                            {
                                // Splits the help field at runs of '#': e.g. "In##Out###" gives
                                // lastpos 2, separator1 4 and separator2 7, so the headers are
                                // "In" and "Out" with 2 and 3 boxes.
                                var lastpos = 0;
                                var separator1 = 0;
                                var separator2 = 0;
                                for (var i = 0; i < split[4].Length; i++)
                                {
                                    if (split[4][i] == '#' && lastpos == 0)
                                    {
                                        lastpos = i;
                                    }

                                    if (split[4][i] != '#' && lastpos > 0 && separator1 == 0)
                                    {
                                        separator1 = i;
                                    }

                                    if (split[4][i] == '#' && lastpos > 0 && separator1 > 0)
                                    {
                                        separator2 = i;
                                        break;
                                    }
                                }

                                // Text before the first '#' run is the first header; text between
                                // the two runs is the second.
                                this.DigitalRcHeaders[0] = split[4].Substring(0, lastpos);
                                this.DigitalRcHeaders[1] = split[4].Substring(separator1, separator2 - separator1);

                                // Box counts are the lengths of the two '#' runs; the second run
                                // is taken to end at the end of the field.
                                this.DigitalRcNoOfBoxes1 = separator1 - lastpos;
                                this.DigitalRcNoOfBoxes2 = split[4].Length - separator2;
                            }
                            else
                            {
                                // Version 3 (<3.5.x)
                                this._listeRemote.Add(
                                    new LiRemotecontrol
                                    {
                                        AType = string.IsNullOrEmpty(split[0]) ? 0 : int.Parse(split[0]),
                                        Type = type,
                                        Name = split[2],
                                        Help = string.IsNullOrEmpty(split[4]) ? "" : split[4],
                                        VType = string.IsNullOrEmpty(split[5]) ? 0 : int.Parse(split[5]),
                                        Min = string.IsNullOrEmpty(split[6]) ? 0 : int.Parse(split[6]),
                                        Max = string.IsNullOrEmpty(split[7]) ? 0 : int.Parse(split[7]),
                                    });
                            }
                        }

                        // Advances past the line and its two-character terminator.
                        readout = readout.Substring(pos + 2, readout.Length - pos - 2);
                    }
                }

                if (this._RemoteControlCapable)
                {
                    // Without analog names from the readout, three default pin names are used.
                    if (!includePinFunction)
                    {
                        var bRCnames = new[] { "PIN 9/10", "PIN 14", "PIN 15" };
                        this.AnalogRcNames = bRCnames;
                    }

                    // Without digital names from the readout, eight default IO entries are added
                    // with bits 1 through 128.
                    if (!includeIo)
                    {
                        var bRCnames =
                            new[]
                                {
                                    "Pin 8 (Enable)", "Pin 7 (START/RUN)", "Pin 5", "Pin 6 (Enable B for PAM)",
                                    "Pin 13", "Pin 14", "Pin 15 (Enable for PAM)", "free"
                                };
                        for (var i = 0; i < 8; i++)
                        {
                            this._listeRCio.Add(
                                new LiRCio
                                {
                                    AType = 3,
                                    Type = Constants.RCPARA,
                                    Name = bRCnames[i],
                                    State = false,
                                    BitPosition = (byte)Math.Pow(2, i)
                                });
                        }
                    }

                    // Analog names go to remote entries in list order; entries beyond the number
                    // of names keep their current AnzName.
                    var analogCnt = 0;

                    // Pin FUNctions
                    foreach (var rc in this._listeRemote)
                    {
                        if (this.AnalogRcNames.Count() > analogCnt)
                        {
                            rc.AnzName = this.AnalogRcNames[analogCnt++];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any parse error shows a translated message with the exception text, and the
                // lists keep the entries parsed so far.
                var messageBoxMessage = LanguageDictionary.Current.Translate<string>(
                    "BelroDexMsgerrorreadout",
                    "Message");
                var messageBoxTitle = LanguageDictionary.Current.Translate<string>(
                    "BelroDexMsgerrorreadout",
                    "Title");
                // Escaped "\n" sequences in the translated text become real line breaks.
                MessageBox.Show(messageBoxMessage.Replace("\\n", "\n") + e.Message, messageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Queries "Name:j" for each curve index from Min/1000 to 10 and takes the second and third
        /// space-separated fields of each answer as X and Y; e.g. Min -2000 sends 13 queries,
        /// Name:-2 to Name:10.
        /// </summary>
        public void QueeryCCValues(LiCommands ccParameter)
        {
            string answer;
            var i = 0;
            ccParameter.TextPara = "characteristic curve";
            // Points are cleared first, so a new query replaces the curve rather than extending
            // it.
            ccParameter.Points.Clear();
            i = ccParameter.Min / 1000;
            string[] others;
            for (var j = i; j <= 10; j++)
            {
                answer = this.SendCommand(ccParameter.Name + ":" + j);
                // A timed-out query returns "ERROR!!", which has one field, so others[1] throws
                // and the exception reaches the caller.
                others = answer.Split(this.stringSeparators_2space, StringSplitOptions.RemoveEmptyEntries);
                ccParameter.Points.Add(
                    new LiPoints
                    {
                        Name = ccParameter.Name + ":" + j,
                        Xpoint = short.Parse(others[1]),
                        Ypoint = short.Parse(others[2])
                    });
            }
        }

        /// <summary>
        /// Handler for incoming serial data events
        /// </summary>
        /// <param name="sender">Port which received data</param>
        /// <param name="e">event args</param>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread, not the caller's; when no mode flag is set,
            // the received data is left unread.
            var sp = (SerialPort)sender;

            var timeBuffer = string.Empty;

            if (this._flgAutobaud)
            {
                // Detection only gathers text; Open reads and clears _inbuf itself.
                this._inbuf = this._inbuf + sp.ReadExisting();
            }
            else if (this._shellMode)
            {
                if (!this._halfDuplex)
                {
                    timeBuffer = sp.ReadExisting();

                    // That three-character sequence is removed first, then every remaining line
                    // feed, so carriage returns still reach ByteReceived subscribers.
                    timeBuffer = timeBuffer.Replace("\n\n\r", "");
                    timeBuffer = timeBuffer.Replace("\n", "");
                    // Invoked without a null check, so shell mode needs a subscriber.
                    this.ByteReceived(this, new ByteReceivedEventArgs(timeBuffer));
                }
                else
                {
                    // The half-duplex shell branch replaces _inbuf rather than appending to it.
                    this._inbuf = sp.ReadExisting();

                    // A one-character chunk while a string is pending counts as the echo of typed
                    // input; nothing is forwarded.
                    if (this._inbuf.Length == 1 && !string.IsNullOrEmpty(this._HdOutString))
                    {
                        // the general detection of Terminal input
                        this._HdOutString = "";
                        this._HdRecieved = true;
                    }
                    else
                    {
                        // The first occurrence of the sent string is removed and the rest
                        // forwarded; with no string pending, IndexOf("") is 0 and Remove(0, 0)
                        // leaves the text unchanged.
                        var x = this._inbuf.IndexOf(this._HdOutString);
                        this._inbuf = x < 0 ? this._inbuf : this._inbuf.Remove(x, this._HdOutString.Length);

                        this.ByteReceived(this, new ByteReceivedEventArgs(this._inbuf));
                        this._HdRecieved = true;
                    }
                }
            }
            else if (this._commandMode)
            {
                // Half-duplex command echo: chunks build up until exactly two characters equal to
                // the sent one are present, so "a" then "a" across two events also counts.
                if (this._HdPreCommand)
                {
                    // preheader before a command
                    this._inbuf = this._inbuf + sp.ReadExisting();
                    if (this._inbuf.Length == 2)
                    {
                        if (this._inbuf[0] == this._HdOutChar && this._inbuf[1] == this._HdOutChar)
                        {
                            this._HdRecieved = true;
                            this._inbuf = "";
                        }
                    }
                    else if (this._inbuf.Length > 2)
                    {
                        // More than two characters flags garbage, which ends the sender's wait for
                        // this character.
                        this.HdGarbage = true;
                    }
                }
                else
                {
                    if (!this.HdGarbage)
                    {
                        this._inbuf = this._inbuf + sp.ReadExisting();

                        // The answer is complete once a CR LF prompt or the command prompt
                        // arrives; until then chunks keep building up.
                        if (this._inbuf.Contains("\r\n>") || this._inbuf.Contains("CMD>"))
                        {
                            this._inbuf = this._inbuf.Replace("CMD>", "");

                            // Full duplex removes the echo, e.g. "VOLT\r\n230\r\n>" becomes
                            // "\r\n230\r\n>", then "\r\n230", and the trimmed answer is "230".
                            if (this._inbuf.Contains(this._ActualCommand) && !this._halfDuplex)
                            {
                                timeBuffer = this._inbuf.Replace(this._ActualCommand, "");
                                if (this._ActualCommand == "ACODE" && timeBuffer.Trim().StartsWith("command error!"))
                                {
                                    // For ACODE an error reply is replaced by the text of
                                    // int.MaxValue.
                                    timeBuffer = "2147483647";
                                }

                                timeBuffer = timeBuffer.Replace("\r\n>", "");
                            }
                            else
                            {
                                // Half-duplex echoes were already taken character by character, so
                                // only the prompt is removed.
                                timeBuffer = this._inbuf.Replace("\r\n>", "");
                            }

                            this._inbuf = "";
                            this._returnbuf = timeBuffer.Trim();
                            // Clearing the flag releases the sender polling for the answer.
                            this._waitingForAnswer = false;
                        }
                    }
                    else
                    {
                        // After garbage the buffers are cleared without reading the port, and the
                        // flag is reset.
                        this._returnbuf = "";
                        this._inbuf = "";
                        this.HdGarbage = false;
                    }
                }
            }
            else if (this._readoutMode)
            {
                // In readout mode any chunk counts as the echo; the first occurrence of the sent
                // character is removed.
                if (this._HdPreCommand)
                {
                    // preheader before a command
                    this._inbuf = sp.ReadExisting();
                    var x = this._inbuf.IndexOf(this._HdOutChar);
                    this._inbuf = x < 0 ? this._inbuf : this._inbuf.Remove(x, 1);
                    this._HdRecieved = true;
                }
                else
                {
                    try
                    {
                        // The whole dictionary builds up in _inbuf until the prompt arrives.
                        this._inbuf = this._inbuf + sp.ReadExisting();
                        if (this._inbuf.Contains("\r\n>") || this._inbuf.Contains("CMD>"))
                        {
                            this._inbuf = this._inbuf.Replace("CMD>", "");

                            this._NoOfObjects = 0; // reset number of objects every readout cycle
                            timeBuffer = "";

                            this.DigitalRcNoOfBoxes1 = 0;

                            if (this._halfDuplex)
                            {
                                // Half duplex only drops the CR LF CR sequences.
                                timeBuffer = this._inbuf.Replace("\r\n\r", "");
                            }
                            else
                            {
                                // replace empty lines:
                                if (this._inbuf.IndexOf("\n\r\r") >= 0)
                                {
                                    this._inbuf = this._inbuf.Replace("\n\r\r", "\n\r");
                                }

                                if (this._inbuf.IndexOf("\r\n\r") >= 0)
                                {
                                    this._inbuf = this._inbuf.Replace("\r\n\r", "\r\n");
                                }

                                // Everything after the 9-character echoed marker is kept; if the
                                // marker is missing IndexOf gives -1, and the text is taken from
                                // index 8 onward.
                                var ind = this._inbuf.IndexOf("READOUT\n\r");
                                timeBuffer = this._inbuf.Substring(9 + ind, this._inbuf.Length - 9 - ind);
                            }

                            // The dictionary text goes to ReadOut for ReCreateCommands, and the
                            // sender receives a fixed confirmation.
                            this.ReadOut = timeBuffer;
                            this._returnbuf = "READOUT DONE!";
                            this._inbuf = "";
                            this._waitingForAnswer = false;
                        }
                    }
                    catch (Exception except)
                    {
                        // Exceptions here are shown in a message box, and _waitingForAnswer stays
                        // true, so the sender ends by timeout.
                        var messageBoxMessage = LanguageDictionary.Current.Translate<string>(
                            "BelroDexMsgerrorreadout",
                            "Message");
                        var messageBoxTitle = LanguageDictionary.Current.Translate<string>(
                            "BelroDexMsgerrorreadout",
                            "Title");
                        MessageBox.Show(messageBoxMessage.Replace("\\n", "\n") + except.Message, messageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            else if (this._fwUpdateMode)
            {
                // Firmware echo: two identical echoes of the sent character mark success; more
                // than two characters, or a lone CR, mark garbage and still release the sender.
                if (this._HdPreCommand)
                {
                    this._inbuf = this._inbuf + sp.ReadExisting();
                    if (this._inbuf.Length == 2)
                    {
                        // send two bytes
                        if (this._inbuf[0] == this._HdOutChar && this._inbuf[1] == this._HdOutChar)
                        {
                            this._HdRecieved = true;
                            this._inbuf = "";
                        }
                    }
                    else if (this._inbuf.Length > 2)
                    {
                        this.HdGarbage = true;
                        this._HdRecieved = true;
                    }
                    else if (this._inbuf == "\r")
                    {
                        // have to flash in normal firmware
                        this.HdGarbage = true;
                        this._HdRecieved = true;
                    }
                }
                else
                {
                    // While flashing over a half-duplex link, received data is discarded and a
                    // single "." is reported instead.
                    if (this._fwUflashing && this._halfDuplex)
                    {
                        sp.ReadExisting(); // flush reading pipe
                        this._inbuf = ".";
                    }
                    else
                    {
                        this._inbuf = sp.ReadExisting();
                    }

                    // Invoke throws without a subscriber, so firmware mode needs one attached.
                    this.FwUByteReceived.Invoke(this, new ByteReceivedEventArgs(this._inbuf));
                }
            }
        }

        /// <summary>
        /// Handler for autobaudrate timeouts
        /// </summary>
        /// <param name="source">Originating autobaudtimer</param>
        /// <param name="e">argumtents</param>
        private void OnAutobaudTimeoutEvent(object source, ElapsedEventArgs e)
        {
            // Only sets the flag; Open clears it after each wait.
            this._flgTimeoutAutoB = true;
        }

        /// <summary>
        /// Handler for Communication timeouts
        /// </summary>
        /// <param name="source">Originating Comtimer</param>
        /// <param name="e">argumtents</param>
        private void OnComTimeoutEvent(object source, ElapsedEventArgs e)
        {
            // Both counters advance once per 900 ms tick while Comtimer is enabled.
            this._comTimerTicks++;
            this._comTimerTicksbusy++;
        }
    }
}
