/*
 * Main window of a serial-port parameterization tool for a connected module. Every device exchange
 * goes through the static cBelroDex, which the constructor wires to the terminal text (Recda) and
 * the port list. Connecting (ConDiscon) opens the port and starts a periodic multimedia timer.
 * Identifying (DoID, DisplayOD, ChoseParametersAcordingtoACODE) builds the parameter list, the
 * monitor boxes, the status bulbs and the remote-control widgets. MainTickTimerElapsed then polls
 * monitor values and status bits through the shared isRunning flag, so that only one read is in
 * flight at a time. SwitchGuiState sets panel visibility for each mode, edits go back to the
 * device or stay local in offline mode, and parameter sets are read from and written to XML files.
 */
namespace WPC40
{
    using System;
    using System.Globalization;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Documents;
    using System.Windows.Media.Imaging;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public partial class MainWindow : Window
    {
        #region MyCommand
        /// <summary>
        /// Bound to the help menu items built in the constructor. Each item passes its file name as
        /// CommandParameter, and the RelayCommand hands it to OpenHelpFiles.
        /// </summary>
        public ICommand OpenFileCommand { get; private set; }
        #endregion

        #region Staticfields
        /// <summary>
        /// Shared by every window through MainWindow.cBelroDex. ConDiscon can replace it with a
        /// fresh instance when a full-duplex connect follows an ID made in half duplex. That path
        /// re-binds cbPortsID and re-subscribes ByteReceived on the new object.
        /// </summary>
        public static BelroDex cBelroDex = new BelroDex();
        /// <summary>
        /// Taken by the tick's test-and-claim of isRunning and by StopMainTickTimer. A stop from
        /// the UI thread therefore cannot interleave with a tick that is deciding whether to start
        /// a read.
        /// </summary>
        private static readonly object __LockTimer = new object();
        #endregion

        #region Public Fields
        /// <summary>
        /// Reports the baud held by the shared serial object, not the configured setting, so it
        /// reflects whatever Open negotiated.
        /// </summary>
        public static int Baudrate
        {
            get { return cBelroDex.Baud; }
        }

        /// <summary>
        /// Start folder for the next offline file dialog. The connect button sets it to a fixed
        /// string. MnuOpenOfflineFile_Click and MnuSaveOfflineFile_Click clear it as soon as they
        /// copy it into a dialog; the PC load and save handlers clear it only after the user
        /// confirms.
        /// </summary>
        public string InitialDirectory { get; set; }

        /// <summary>
        /// One entry per PDF found in the Manuals folder at start-up. The constructor turns each
        /// entry into a menu item under MiHelp.
        /// </summary>
        public ObservableCollection<Pdf> HelpFiles
        {
            get { return _helpfiles; }
            set { _helpfiles = value; }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// Created on the first scope button click or scope file open and reused afterwards. The
        /// tick handler tests it for null before acquiring data.
        /// </summary>
        private Scope Myscope = null;
        private WindowInputCC InputWindowCC;
        /// <summary>
        /// Recreated by every offline file open and every load-from-PC. It stays null until the
        /// first of these, so the disconnect paths check it before clearing OnlineId.
        /// </summary>
        private offlineParaWindow MyOfflinewindow = null;
        private WindowSettings windowSettings = null;
        /// <summary>
        /// Remembers, per module ID, which signals the monitor showed. Lookups compare keys with
        /// ToLower, so "ab1" and "AB1" share one entry. DisplayOD restores from it, and choosing a
        /// new FUNCTION value removes the entry.
        /// </summary>
        private Dictionary<string, List<LiProzessdaten>> ListeProzessdatenSelected;
        /// <summary>
        /// Periodic timer whose Tick runs MainTickTimerElapsed off the UI thread. The constructor
        /// sets a 250 ms period; SetTimerIntervall changes it after a successful connect according
        /// to the negotiated baud.
        /// </summary>
        private static Multimedia.Timer MainTickTimer;
        /// <summary>
        /// Poll arbitration flag shared by the timer thread, task threads and the UI thread. 0
        /// means idle. 2 means a tick has claimed the slot but started nothing yet. 1 means a
        /// status or monitor read is in flight. Readers reset it to 0 when they finish, and the ID
        /// paths wait only while it is above 1.
        /// </summary>
        public static volatile int isRunning = 0;

        /// <summary>
        /// The declaration order is relied on: the tick treats every state declared after connected
        /// as identified and polls it. WindowSettings.InitWindow also receives the state cast to
        /// int.
        /// </summary>
        public enum GuiStates
        {
            start,
            connected,
            IdMonitor,
            IdScope,
            IdTerminal,
            OfflinePara,
            OfflineScope,
            OnlinePara,
            IdParam,
        }

        /// <summary>
        /// Entered passwords are compared with this field after hashing with hash(). The
        /// constructor compares it with the "lab" registry value, and GetLab exposes it.
        /// </summary>
        private string lab = "";
        /// <summary>
        /// p1 through p5 each gate one password prompt. p1 gates opening the port and the terminal
        /// button, p2 the ID button, p3 parameter edits and terminal commands with arguments as
        /// well as default and load-from-PC, p4 firmware update, and p5 enabling remote control.
        /// </summary>
        private bool p1 = false;
        private bool p2 = false;
        private bool p3 = false;
        private bool p4 = false;
        private bool p5 = false;
        /// <summary>
        /// Once true, none of the p1–p5 prompts appear again. It is set by a correct password or in
        /// the constructor when the registry value equals lab.
        /// </summary>
        private bool labT = false;
        /// <summary>
        /// Set on entering the terminal state. From then on the terminal button skips its p1
        /// prompt.
        /// </summary>
        private bool terShell = false;
        /// <summary>
        /// True while a gate prompt is open and until a correct password is given; GetBoolean
        /// exposes it. A failed or cancelled prompt leaves it true.
        /// </summary>
        private bool AllowRemember = false;
        /// <summary>
        /// Owns MainTickTimer, which is constructed with this container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Held in a field so that Process_Exited can read the exit code of the elevated latency
        /// tool.
        /// </summary>
        private Process LatencySetterProzess;
        private ObservableCollection<Pdf> _helpfiles;
        /// <summary>
        /// The window's DataContext. RecChar is the terminal text that incoming bytes, the shell
        /// buttons and the terminal helper methods all modify.
        /// </summary>
        private Recdata Recda = new Recdata();
        private Monitor MyMon = new Monitor();
        private Terminal MyTerm = new Terminal();
        /// <summary>
        /// Window geometry, status row height and parameter grid width, restored in Root_Loaded and
        /// written by SaveWindowState.
        /// </summary>
        private Displaystates userPrefs;
        /// <summary>
        /// 100 ms DispatcherTimer that tidies the monitor boxes. The handler stops the timer first,
        /// so each Start yields exactly one pass.
        /// </summary>
        public static DispatcherTimer TimerMonitorSortierer;
        /// <summary>
        /// Width of the parameter grid while the help column is shown. It starts at 750 and is
        /// never below 400 after a splitter drag. Every wide-width animation uses it as its target.
        /// </summary>
        private double GridParaHelpWidth;
        /// <summary>
        /// The parameter subset shown in listViewPara, rebuilt by ChoseParametersAcordingtoACODE
        /// from cBelroDex.ListeCommands according to the access code.
        /// </summary>
        private List<LiCommands> listeCommandsAnz = new List<LiCommands>();
        /// <summary>
        /// Declared for a backup of the displayed commands.
        /// </summary>
        private List<LiCommands> listeCommandsBackup = new List<LiCommands>();
        /// <summary>
        /// Monitor choices: a copy of cBelroDex.ListeProzessData plus a trailing "--" entry. A
        /// monitor combobox's SelectedIndex indexes both this list and the values array in
        /// ReadModuleProcessData, so the two orders must match.
        /// </summary>
        private List<LiProzessdaten> listeProzessdatenAnz = new List<LiProzessdaten>();
        /// <summary>
        /// The narrow width used by these animations is 360 and the wide width is the value passed
        /// to InitAnimation; the "d" variant jumps to the wide width with zero duration.
        /// </summary>
        private DoubleAnimation myDoubleAnimation320to750 = new DoubleAnimation();
        private DoubleAnimation myDoubleAnimation320to750d = new DoubleAnimation();
        private DoubleAnimation myDoubleAnimation750to320 = new DoubleAnimation();
        private DoubleAnimation myDoubleAnimation320to0 = new DoubleAnimation();
        private DoubleAnimation myDoubleAnimation0to320 = new DoubleAnimation();
        private DoubleAnimation myDoubleAnimation750to0 = new DoubleAnimation();
        /// <summary>
        /// Each storyboard wraps exactly one of the animations above and animates GridPara.Width.
        /// Because the default fill behavior holds the end value, GridPara.Width reads the last
        /// animated width afterwards.
        /// </summary>
        private Storyboard myWidthAnimatedButtonStoryboard750to320 = new Storyboard();
        private Storyboard myWidthAnimatedButtonStoryboard320to0 = new Storyboard();
        private Storyboard myWidthAnimatedButtonStoryboard0to320 = new Storyboard();
        private Storyboard myWidthAnimatedButtonStoryboard320to750 = new Storyboard();
        private Storyboard myWidthAnimatedButtonStoryboard320to750d = new Storyboard();
        private Storyboard myWidthAnimatedButtonStoryboard750to0 = new Storyboard();
        /// <summary>
        /// Filled from the Languages folder in the constructor and bound to cbLanguages; the
        /// combobox index maps straight into this list.
        /// </summary>
        private List<Languages> Languagelist = new List<Languages>();
        /// <summary>
        /// Separator for AIN replies, which are split into four fields after runs of whitespace
        /// have been collapsed to one space.
        /// </summary>
        private string[] stringSeparators_space = new string[] { " " };

        /// <summary>
        /// Tick counters for monitor and status reads. A read fires when its counter exceeds its
        /// rate, that is on tick rate+1. Example: rate 2 at a 120 ms period gives one read every
        /// third tick, about 360 ms.
        /// </summary>
        private int _MonitorRefreshCounter = 0;
        private int _StatusRefreshCounter = 0;
        private int _MonitorRefreshRate = 10;    //monitor refresh after 10 * clock rate
        private int _StatusRefreshRate = 10;     //status refresh after 10 * clock rate

        private bool _MonitorActive;
        private bool _ScopeActive;

        /// <summary>
        /// Access code from the device's ACODE reply, or a fixed value in offline mode.
        /// ChoseParametersAcordingtoACODE filters on it, and int.MaxValue selects every parameter
        /// that has text.
        /// </summary>
        private int _ActualAcode;
        private string _Message = "";
        private string _Title = "";
        /// <summary>
        /// True while the parameter list shows values from a file. Edits then go to
        /// WritebackChangedParamOffline and never reach the device.
        /// </summary>
        private bool _OfflinePara = false;
        private string _Manufacturer;
        private string _AppName;
        private string _FileName;
        private string _ManufWebsite;
        private string _AppDir;
        /// <summary>
        /// Trimmed port name from the port combobox, used by ConDiscon and CheckLatencyTimer.
        /// </summary>
        private static string _ChosenPort;
        /// <summary>
        /// The current GUI mode. SwitchGuiState sets it, and the tick, the size handler and the ID
        /// handler read it.
        /// </summary>
        private MainWindow.GuiStates _StateofUI;
        /// <summary>
        /// Distinguishes the first ID after a connect, which lays out the parameter grid and
        /// animations, from later IDs, which only restore the current mode. Any disconnect clears
        /// it.
        /// </summary>
        private bool _FirstIDdone;
        /// <summary>
        /// Layout saved on entering file mode and restored by the ID handler when it leaves offline
        /// mode.
        /// </summary>
        private double _WidhtOfParaGridBeforeOffline;
        private GridLength _HeightOfStatusBeforeOffline;
        private string LanguagePath;
        private string _Manu;
        private string _ProductName;
        private string _DriverMainPath;
        private bool _PasswordEntered;
        /// <summary>
        /// Static handle to this window, assigned as the last step of the constructor.
        /// </summary>
        public static MainWindow AppWindow;
        public bool EnableFwUpdate;
        public bool HideTerminal;
        public string Iconpath;
        /// <summary>
        /// The ID reply with its newlines removed, or the module name read from an offline file. It
        /// keys ListeProzessdatenSelected and names saved files.
        /// </summary>
        public static string ModuleId;
        /// <summary>
        /// Computed by DisplayOD. When true, category buttons other than "no" stay collapsed until
        /// the password is entered.
        /// </summary>
        private bool modulSupportPassword;
        /// <summary>
        /// Records whether the last ID ran in half duplex. A later full-duplex connect with this
        /// set replaces cBelroDex with a new instance.
        /// </summary>
        private bool tryDoIDWithHalfDuplexMode;
        /// <summary>
        /// The mode to return to after a load from PC, used by the subsequent-ID path when the
        /// state is OnlinePara.
        /// </summary>
        private MainWindow.GuiStates beforOnlineParaGuiStates;
        /// <summary>
        /// Set by DoID when ACODE returns int.MaxValue. It makes ChoseParametersAcordingtoACODE
        /// ignore group codes.
        /// </summary>
        private bool addAllToGroup;
        /// <summary>
        /// Set when a status read fell due while another read held the slot. The next tick performs
        /// that status read before anything else.
        /// </summary>
        private bool readModuleStatusFource;
        /// <summary>
        /// Re-entry guard for CloseOnComError, so several failing reads close the port only once.
        /// The start state and DoID clear it.
        /// </summary>
        private bool tryToCloseComPort;
        #endregion Private Fields

        #region Constructors
        /// <summary>
        /// Construction runs in this order: priority setup, XAML, animations, manufacturer
        /// settings, registry, driver install, languages, manuals, port list, start state and
        /// timer. InitAnimation needs GridPara from InitializeComponent, and the timer is created
        /// but not started.
        /// </summary>
        public MainWindow()
        {
            // Raises the whole process to the real-time priority class and this thread above
            // normal. Every thread in the application is affected, not just polling.
            Process currentProcess = Process.GetCurrentProcess();
            currentProcess.PriorityBoostEnabled = true;
            currentProcess.PriorityClass = ProcessPriorityClass.RealTime;
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            
            // A XAML failure is only shown. Construction continues, and later lines that touch
            // named elements will then throw.
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            tryDoIDWithHalfDuplexMode = false;
            GridParaHelpWidth = 750;
            InitAnimation(GridParaHelpWidth);

            _AppDir = AppDomain.CurrentDomain.BaseDirectory;

            ListeProzessdatenSelected = new Dictionary<string, List<LiProzessdaten>>();

            XmlDocument DESettings = new XmlDocument();
            // WpcSettings.xml must exist beside the executable, and its last top-level node must
            // carry ChosenMan. A missing file, node or attribute throws out of the constructor.
            DESettings.Load(_AppDir + "/WpcSettings.xml");
            XmlNode settingsRoot = DESettings.LastChild;
            string actManID = settingsRoot.Attributes["ChosenMan"].Value;
            // XPath that picks the Manufacturer element whose ID attribute equals ChosenMan. No
            // match leaves manufacturerNode null, and the next reads of its attributes throw.
            string expression = "descendant::Manufacturer[@ID='" + actManID + "']";
            XmlNode manufacturerNode = settingsRoot.SelectSingleNode(expression);

            //Init Window
            Iconpath = _AppDir + "/manuicon.ico";
            // The window icon file must exist, or BitmapFrame.Create throws.
            Uri iconuri = new Uri(Iconpath);
            Icon = BitmapFrame.Create(iconuri);

            // All of these attributes are required on the chosen Manufacturer element. FileType
            // later becomes the extension and filter of offline parameter files.
            _AppName = manufacturerNode.Attributes["AppName"].Value;
            _Manu = manufacturerNode.Attributes["Manufacturer"].Value;
            _Manufacturer = manufacturerNode.Attributes["Name"].Value;
            _ManufWebsite = manufacturerNode.Attributes["website_de"].Value;
            _FileName = manufacturerNode.Attributes["FileType"].Value;
            _ProductName = manufacturerNode.Attributes["Productname"].Value;
            // The title is the AppName attribute, the translated key "0" and the manufacturer
            // name. CbLanguages_SelectionChanged_1 rebuilds it the same way after a language
            // change.
            Title = _AppName + "  -" + Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("0", "Title") + "-  " + _Manufacturer;
            // Both flags come from the Manufacturer element's last child node. bool.Parse accepts
            // "True" or "False" in any case and throws on anything else.
            EnableFwUpdate = bool.Parse(manufacturerNode.LastChild.Attributes["EnableFirmwareupdate"].Value);   

            HideTerminal = bool.Parse(manufacturerNode.LastChild.Attributes["HideTerminal"].Value);

            userPrefs = new Displaystates();

            string actProg = _ProductName;
            string actManu = _Manu;
            // The per-user key is HKCU\SOFTWARE\<Manufacturer attribute>\<Productname attribute>.
            // CreateSubKey makes sure it exists before it is reopened with full rights.
            string regPath = "SOFTWARE\\" + actManu + "\\" + actProg;

            Microsoft.Win32.RegistryKey regKey = null;
            string userName = Environment.UserDomainName + "\\" + Environment.UserName;
            RegistrySecurity regSec = new RegistrySecurity();
            regKey = Microsoft.Win32.Registry.CurrentUser;
            // The rule grants the current user full control. SetAccessControl then applies it to
            // the opened key before the "lab" value is read, which defaults to "" when absent.
            regSec.AddAccessRule(new RegistryAccessRule(userName, RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            regKey.CreateSubKey(regPath).Close();
            Microsoft.Win32.RegistryKey regKey3 = regKey.OpenSubKey(regPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            regKey3.SetAccessControl(regSec);
            string registryString = regKey3.GetValue("lab", "").ToString();
            regKey3.Close();
            // A stored value equal to lab sets labT, so none of the p1–p5 gates prompt in this
            // session.
            if (lab == registryString)
            {
                labT = true;
            }

            // The null second argument leaves the command with no can-execute check.
            OpenFileCommand = new WPC40.Helper.RelayCommand(param => OpenHelpFiles(param), null);

            _DriverMainPath = Path.Combine(_AppDir, "Driver");
            //INSTALL/UPDATE FTDI DRIVER if necessary
            bool inf = false;
            string driverPath = string.Empty;
            // The device driver .inf sits under Driver\DAVE_VCOM\inf. The braced block that
            // follows always runs.
            string driverFilePath = Path.Combine(Path.Combine(Path.Combine(_DriverMainPath, "DAVE_VCOM"), "inf"), "driver.inf");
            {
                inf = true;

                try
                {

                    // Runs the default install section of that .inf. A failure is appended to
                    // log.txt in the current directory, which may differ from the application
                    // folder.
                    WPC40.Helper.Setupapi.InstallHinfSection(IntPtr.Zero, IntPtr.Zero, driverFilePath, 0);
                }
                catch (Exception e)
                {
                    File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "log.txt"), "\n" + e.Message);

                }
                // The bundled USB serial installer runs only when the bus driver file is absent
                // from the system drivers folder. The installer executable is chosen by the
                // operating system's bitness.
                if (Directory.GetFiles(Path.Combine(Environment.SystemDirectory, "drivers"), "ftdibus.sys", SearchOption.TopDirectoryOnly).Count() > 0)
                {
                }
                else
                {
                    driverPath = Path.Combine(_DriverMainPath, "USB-FTDI");
                    inf = false;

                    if (Environment.Is64BitOperatingSystem)
                    {
                        // driverInstall blocks until the installer process exits, so the window
                        // does not finish constructing before then.
                        driverInstall(driverPath, inf, "dpinstX64.exe");
                    }
                    else
                    {
                        driverInstall(driverPath, inf, "dpinstX86.exe");
                    }
                }
            }

            //Read all languages from subfolder
            string[] pathsLanguages = Directory.GetFiles(Path.Combine(_AppDir, "Languages"), "*.xml", SearchOption.TopDirectoryOnly);

            if (pathsLanguages != null && pathsLanguages.Count() > 0)
            {
                foreach (var item in pathsLanguages)
                {
                    var xdoc = new XmlDocument();
                    xdoc.Load(item);
                    XmlElement el = (XmlElement)xdoc.SelectSingleNode("//Dictionary");

                    if(el != null)
                    {
                        Languagelist.Add(new Languages() { ID = CultureInfo.GetCultureInfo(el.Attributes["Culture"].Value), Flag = el.Attributes["Flag"].Value.Replace("\\", "/"), Name = el.Attributes["CultureName"].Value });
                    }
                }
            }

            if (Languagelist.Count() > 0)
            {
                foreach (Languages item in Languagelist)
                {
                    // Keeps only the flag's file name under images/. Example: "res\flags\de.png"
                    // becomes "res/flags/de.png" after the earlier Replace, then "images/de.png".
                    item.Flag = "images/" + item.Flag.Split('/').Last();
                }
            }

            //Read all manuals from subfolder
            HelpFiles = new ObservableCollection<Pdf>();
            // Every PDF in Manuals becomes a help entry named by the text after the last
            // backslash, up to its first dot. Example: "C:\App\Manuals\Manual_DE.pdf" gives
            // "Manual_DE".
            string[] paths = Directory.GetFiles(Path.Combine(_AppDir, "Manuals"), "*.pdf", SearchOption.TopDirectoryOnly);
            if (paths != null && paths.Count() > 0)
            {
                foreach (var item in paths)
                {
                    this.HelpFiles.Add(new Pdf { Filename = item.Split('\\').Last().Split('.').First() });
                }

            }

            foreach (Pdf item in this.HelpFiles)
            {
                // The file name serves as the menu item's Name, Header and CommandParameter, so it
                // must also be a valid element name.
                MiHelp.Items.Add(new System.Windows.Controls.MenuItem() { Name = item.Filename, Header = item.Filename, Command = OpenFileCommand, CommandParameter = item.Filename });

            }

            cbLanguages.ItemsSource = Languagelist;
            // Selects the current UI culture in the language box. FindIndex returns -1 when that
            // culture has no language file.
            cbLanguages.SelectedIndex = Languagelist.FindIndex(l => l.ID.Equals(Tomers.WPF.Localization.LanguageContext.Instance.Culture));

            cbPortsID.ItemsSource = cBelroDex.ListePorts;
            // The handler is attached to the current shared instance. ConDiscon attaches it again
            // when it replaces cBelroDex.
            cBelroDex.ByteReceived += new ByteReceivedEventHandler(CBelroDex_ByteReceived);
            cBelroDex.ShellMode = true;

            this.DataContext = Recda;

            TimerMonitorSortierer = new DispatcherTimer();
            TimerMonitorSortierer.Tick += TimerMonitorSortierer_Tick;
            // The sort timer is configured here but not started.
            TimerMonitorSortierer.Interval = TimeSpan.FromMilliseconds(100);

            // The port list is filled before the start state is applied, and that state reads the
            // port-related settings.
            RefreshPortsCombobox();

            SwitchGuiState(MainWindow.GuiStates.start);

            components = new System.ComponentModel.Container();

            // A periodic multimedia timer at 250 ms with 1 ms resolution. It starts only after a
            // successful connect or from the buttons that send a carriage return.
            MainTickTimer = new Multimedia.Timer(this.components);
            MainTickTimer.Mode = Multimedia.TimerMode.Periodic;
            MainTickTimer.Period = 250;
            MainTickTimer.Resolution = 1;
            MainTickTimer.Tick += new System.EventHandler(MainTickTimerElapsed);

            // Other classes reach this window through AppWindow only after construction has
            // completed.
            AppWindow = this;
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Starts the installer with the "runas" verb so Windows asks for elevation, then blocks
        /// until it exits. A refused elevation, a missing file or any other start error is appended
        /// to log.txt.
        /// </summary>
        private void driverInstall(string driverPath, bool inf, string fileName)
        {
            try
            {
                ProcessStartInfo psa = new ProcessStartInfo(driverPath + "\\" + fileName);
                psa.UseShellExecute = true;
                psa.Verb = "runas";
                Process prozessdriverInstalldave = new Process();
                prozessdriverInstalldave.EnableRaisingEvents = true;
                prozessdriverInstalldave.StartInfo = psa;
                prozessdriverInstalldave.Start();
                prozessdriverInstalldave.WaitForExit();
                prozessdriverInstalldave.Dispose();
            }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "log.txt"), "\n" + ex.Message);

            }
        }

        /// <summary>
        /// Appends text to the terminal buffer bound through Recda.
        /// </summary>
        internal void terminalrefresh(string shellBuf)
        {
            Recda.RecChar += shellBuf;
        }

        /// <summary>
        /// Removes shellBuf only when the terminal text ends with it. shellBuf must not be longer
        /// than the current text, or Substring throws.
        /// </summary>
        internal void terminalrefreshremove(string shellBuf)
        {
            if (Recda.RecChar.Substring(Recda.RecChar.Length - shellBuf.Length) == shellBuf)
                Recda.RecChar = Recda.RecChar.Substring(0, Recda.RecChar.Length - shellBuf.Length);
        }

        /// <summary>
        /// Resets the terminal to the single prompt character.
        /// </summary>
        internal void terminalrefreshclear()
        {
            Recda.RecChar = ">";
        }


        /// <summary>
        /// Exposes the comparison value that hashed passwords are checked against.
        /// </summary>
        public string GetLab()
        {
            return lab;
        }

        /// <summary>
        /// Returns the product name, which is also the last part of the registry path.
        /// </summary>
        public string GetSoftware()
        {
            return _ProductName;
        }

        /// <summary>
        /// Returns the manufacturer attribute used in the registry path, not the display name.
        /// </summary>
        public string GetManufacturer()
        {
            return _Manu;
        }

        /// <summary>
        /// Reports whether a gate prompt is currently pending.
        /// </summary>
        public bool GetBoolean()
        {
            return AllowRemember;
        }

        /// <summary>
        /// Decides whether a terminal command may be sent. Only commands with an argument whose
        /// first word is neither LG nor MODE require the p3 password, and only until labT is set.
        /// Example: "ACODE" passes at once, while "SPEED 100" prompts; a wrong or empty entry
        /// returns false.
        /// </summary>
        internal bool checkCommand(string command)
        {
            string passwordWindow = string.Empty;

            if (command.Contains(" "))
            {
                if (command.Split(' ')[0] != "LG" && command.Split(' ')[0] != "MODE")
                {
                    if (p3 && !labT)
                    {
                        AllowRemember = true;
                        // An empty or cancelled entry returns false without a message, and a wrong
                        // one shows PassWordFailed.
                        passwordWindow = WindowPassword.EnsureExecute();
                        if (passwordWindow != null && passwordWindow != string.Empty)
                        {
                            passwordWindow = hash(passwordWindow);
                            if (passwordWindow != lab)
                            {
                                MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                return false;
                            }
                            AllowRemember = false;
                            labT = true;
                            return true;
                        }
                        else
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Same gate as checkCommand, but driven by p4 and with no command inspection. When p4 is
        /// false or labT is set, it returns true at once.
        /// </summary>
        internal bool checkPermissionFirmwareUpdate()
        {
            string passwordWindow = string.Empty;
            if (p4 && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                    AllowRemember = false;
                    labT = true;
                    return true;
                }
                else return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Appends a bare carriage return to the terminal buffer.
        /// </summary>
        internal void AddnewLineToTerminal ()
        {
            Recda.RecChar += "\r";
        }

        /// <summary>
        /// Runs when the window closes. The timer is stopped first, so no poll touches the port
        /// during the prompt, and its previous state is kept so that Cancel can restart it. User
        /// settings are saved before the prompt, so they persist even when closing is cancelled.
        /// </summary>
        private void Root_Closing(object sender, CancelEventArgs e)
        {
            bool unsavedChange = false;
            bool tickTimerRunning = MainTickTimer.IsRunning;

            StopMainTickTimer();

            Properties.Settings.Default.Save();

            // Any command still flagged UnsavedChange in the device list triggers the
            // Yes/No/Cancel prompt.
            foreach (LiCommands item in cBelroDex.ListeCommands)
            {
                if (item.UnsavedChange)
                {
                    unsavedChange = true;
                }
            }

            if (unsavedChange)
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgNotsavedparameters","Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgNotsavedparameters","Title");

                MessageBoxResult result = MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Yes stores the values in the device with SAVE before closing the port.
                    // Neither Yes nor No returns, so both also reach the port check below.
                    cBelroDex.SendCommand("SAVE");
                    cBelroDex.Close();
                    SaveWindowState();
                    Application.Current.Shutdown();
                }
                else if (result == MessageBoxResult.No)
                {
                    cBelroDex.Close();
                    SaveWindowState();
                    Application.Current.Shutdown();
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    // Cancel keeps the window open and resumes polling only if the timer was
                    // running when closing began.
                    e.Cancel = true;
                    if (tickTimerRunning)
                    {
                        MainTickTimer.Start();
                    }
                    return;
                }
            }

            // With the port open, the status row height and parameter width are saved too. With it
            // closed, SaveWindowState(1) stores only position, size and window state.
            if (cBelroDex.IsOpen)
            {
                cBelroDex.Close();
                SaveWindowState();
            }
            else
                SaveWindowState(1);
        }

        /// <summary>
        /// kind 0 also stores status row 2's height and the parameter grid width; any other value
        /// stores only geometry and window state.
        /// </summary>
        private void SaveWindowState(int kind = 0)
        {
            userPrefs.WindowHeight = this.Height;
            userPrefs.WindowWidth = this.Width;
            userPrefs.WindowTop = this.Top;
            userPrefs.WindowLeft = this.Left;
            userPrefs.WindowState = this.WindowState;
            if (kind == 0)
            {
                userPrefs.StatusHeight = this.mainGrid.RowDefinitions[2].Height;
                userPrefs.GridParaWidth = this.GridPara.Width;
            }
            userPrefs.Save();
        }

        /// <summary>
        /// Static switch used by other code paths. Start is not taken under __LockTimer, while
        /// stopping is.
        /// </summary>
        public static void EnableMainTickTimer(bool enabled)
        {
            if (enabled)
            {
                MainTickTimer.Start();
            }
            else
            {
                StopMainTickTimer();
            }
        }

        private static void StopMainTickTimer()
        {
            // Taking the same lock as the tick's claim means a stop waits for a tick that is
            // deciding whether to start a read.
            lock (__LockTimer)
            {
                MainTickTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on the multimedia timer thread on every period and decides which single read, if
        /// any, to start. Reads are started without awaiting; each one sets isRunning back to 0
        /// when it ends, and the next tick then can claim again.
        /// </summary>
        private void MainTickTimerElapsed(object sender, EventArgs e)
        {
            lock (__LockTimer)
            {
                // The check and the claim of 2 happen under the lock, so two overlapping ticks
                // cannot both claim the slot.
                if (isRunning > 0) return; // one order at a time only
                isRunning = 2;
            }
            try
            {
                // Every state declared after connected is treated as identified and polled,
                // including the two file-based states.
                if (_StateofUI > MainWindow.GuiStates.connected)
                {

                    //Is a scope available     
                    if (Myscope != null)
                    {
                        // With a scope present, its acquisition runs first. Its continuation does
                        // a status read every rate+1 completions, but only once isRunning has
                        // dropped to 0.
                        Myscope.AquireAndDraw().ContinueWith(_task =>
                        {

                            _StatusRefreshCounter++;
                            //every X x timerinterval read the pcb status informations
                            if (_StatusRefreshCounter > _StatusRefreshRate && isRunning == 0)
                            {
                                isRunning = 1;
                                readModuleStatusFource = false;
                                _StatusRefreshCounter = 0;
                                ReadModuleStatus();
                            }

                        });
                        // When the monitor is inactive the tick returns here, leaving isRunning at
                        // 2.
                        if (!_MonitorActive) return; //pretend mon is inactive
                    }

                    // A status read postponed by an earlier tick takes precedence over the
                    // monitor. It runs while the claim still reads 2, and ReadModuleStatus resets
                    // it.
                    if (readModuleStatusFource)
                    {
                        readModuleStatusFource = false;
                        _StatusRefreshCounter = 0;
                        ReadModuleStatus();
                        return;
                    }

                    if (_MonitorActive)
                    {
                            //every X x timerinterval read the values for the monitor
                        _MonitorRefreshCounter++;
                        // Example: with rate 2 the counter reaches 3 on the third tick, so monitor
                        // values are read on every third tick and the status code below is skipped
                        // for that tick.
                        if (_MonitorRefreshCounter > _MonitorRefreshRate)
                        {
                            _MonitorRefreshCounter = 0;
                            isRunning = 1;
                            Task t1 = ReadModuleProcessData();
                            return;
                        }
                        else if (isRunning == 2)
                            isRunning = 0;  //none is performed so take back

                    }
                    else isRunning = 0; //monitor is inactive, so take back

                    // This counter advances only on ticks that did not start a monitor read, so
                    // status reads are spaced in non-monitor ticks.
                    _StatusRefreshCounter++;
                    //every X x timerinterval read the pcb status informations
                    if (_StatusRefreshCounter > _StatusRefreshRate && isRunning == 0)
                    {
                        isRunning = 1;
                        readModuleStatusFource = false;
                        _StatusRefreshCounter = 0;
                        ReadModuleStatus();
                    }
                    else if (_StatusRefreshCounter > _StatusRefreshRate && isRunning > 0)
                        readModuleStatusFource = true;  //statusread task is occupied, mark it for the next processcycle
                    // else none is performed so take back
                    else if (isRunning == 2)
                        isRunning = 0;
                }
                else if (_StateofUI == MainWindow.GuiStates.connected)
                {
                    // In the connected state, before any ID, the tick only checks that the module
                    // still answers ID. The call is not awaited.
                    CheckDivaceConnected();
                }
                else isRunning = 0;
            }
            finally
            {
            }
        }
        

        /// <summary>
        /// The Task.Run thread only waits: Dispatcher.Invoke runs the ID exchange on the UI thread.
        /// An "ERROR!!" reply or one containing the loader text counts as a lost device and closes
        /// the port.
        /// </summary>
        private async Task CheckDivaceConnected()
        {
                await Task.Run(() =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        string answ = MainWindow.cBelroDex.SendCommand("ID");
                        if (answ != "ERROR!!" && !answ.Contains("GARRORIO Loader"))
                        {
                            isRunning = 0;
                        }
                        else
                            CloseOnComError();
                    });
                });
            }
 
        /// <summary>
        /// Every N ms the sort function is called. 
        /// This function has to sort out all combineboxes from MonitoWindow
        /// which has the default entry "--"  except the most right ...
        /// On this way all parameters can be removed and new selcted again
        /// because there sits allways a unselected one at the most right!!!
        /// </summary>
        private void TimerMonitorSortierer_Tick(object sender, EventArgs e)
        {
            int counter = 0;
            // Stopping first turns the timer into a one-shot that runs only after another Start.
            TimerMonitorSortierer.Stop();

            LiProzessdaten item;
            MonitorItem mon;
            bool foundone;

            foreach (MonitorItem pitem in MyMon.wpMonitor.Children)
            {
                item = (LiProzessdaten)pitem.cbChoose.SelectedItem;
                // Every box must have a selected item, since SelectedItem is cast and read without
                // a null check.
                if (item.Name == "--")//find the empty boxes 
                {
                    counter++;          //count the empty boxes !
                }
            }

            if (counter == 0)  //if No empty found, than add one
            {
                MonitorItem newmon = new MonitorItem();
                newmon.Width = 395;
                newmon.Margin = new Thickness(1, 1, 1, 1);
                newmon.cbChoose.ItemsSource = listeProzessdatenAnz;
                // The new box selects the last choice, which is always the "--" entry added by
                // DisplayOD.
                newmon.cbChoose.SelectedIndex = listeProzessdatenAnz.Count - 1;
                MyMon.wpMonitor.Children.Add(newmon);
            }

            // Only one surplus empty box is removed per pass; further ones wait for later passes.
            if (counter >= 2)  //if there more empty in the row, remove those
            {
                for (int i = 0; i < MyMon.wpMonitor.Children.Count - 1; i++)
                {
                    mon = (MonitorItem)MyMon.wpMonitor.Children[i];
                    item = (LiProzessdaten)mon.cbChoose.SelectedItem;
                    if (item.Name == "--")
                    {
                        MyMon.wpMonitor.Children.RemoveAt(i);
                        break;
                    }
                }
                counter = 0;
            }

            //if max. readed then delete the last parameter box
            if (MyMon.wpMonitor.Children.Count == listeProzessdatenAnz.Count)
            {
                MyMon.wpMonitor.Children.RemoveAt(MyMon.wpMonitor.Children.Count - 1);
                counter = 0;
            }


            foundone = false;
            //FINAL Mapping
            for (int i = 0; i < MyMon.wpMonitor.Children.Count - 1; i++)
            {
                mon = (MonitorItem)MyMon.wpMonitor.Children[i];
                item = (LiProzessdaten)mon.cbChoose.SelectedItem;
                if (item.Name == "--" && i < MyMon.wpMonitor.Children.Count - 1)     //find the empty boxes 
                {
                    MyMon.wpMonitor.Children.RemoveAt(i);
                    foundone = true;
                    break;
                }
            }

            if (foundone)
            {
                foundone = false;
                MonitorItem newmon = new MonitorItem();
                newmon.Width = 395;
                newmon.Margin = new Thickness(1, 1, 1, 1);
                newmon.cbChoose.ItemsSource = listeProzessdatenAnz;
                newmon.cbChoose.SelectedIndex = listeProzessdatenAnz.Count - 1;
                MyMon.wpMonitor.Children.Add(newmon);
            }

            //Write it back to Dictonary
            PreviousParameterSelectedSave();
        }

        /// <summary>
        /// Passes a colour change to the scope when one exists; before the first scope use this
        /// does nothing.
        /// </summary>
        internal void RefreshScopColor()
        {
            if (Myscope != null)
                Myscope.RefreshColor();
        }

        /// <summary>
        /// Rebuilds all six width animations for the current wide width. Both the constructor and
        /// the splitter drag call it, and the Completed handlers below are attached again on each
        /// call.
        /// </summary>
        private void InitAnimation(double gridParaHelpWidth)
        {
            myWidthAnimatedButtonStoryboard320to750.Children.Clear();
            myWidthAnimatedButtonStoryboard320to750d.Children.Clear();
            myWidthAnimatedButtonStoryboard750to320.Children.Clear();
            myWidthAnimatedButtonStoryboard320to0.Children.Clear();
            myWidthAnimatedButtonStoryboard0to320.Children.Clear();
            myWidthAnimatedButtonStoryboard750to0.Children.Clear();

            // The narrow width is 360 and the wide width comes from gridParaHelpWidth. Every
            // animation lasts 500 ms except the "d" variant, which lasts 0 ms.
            myDoubleAnimation320to750.From = 360;
            myDoubleAnimation320to750.To = gridParaHelpWidth;
            myDoubleAnimation320to750.Duration = new Duration(TimeSpan.FromMilliseconds(500));

            myDoubleAnimation320to750d.From = 360;
            myDoubleAnimation320to750d.To = gridParaHelpWidth;
            myDoubleAnimation320to750d.Duration = new Duration(TimeSpan.FromMilliseconds(0));

            myDoubleAnimation750to320.From = gridParaHelpWidth;
            myDoubleAnimation750to320.To = 360;
            myDoubleAnimation750to320.Duration = new Duration(TimeSpan.FromMilliseconds(500));

            myDoubleAnimation320to0.From = 360;
            myDoubleAnimation320to0.To = 0;
            myDoubleAnimation320to0.Duration = new Duration(TimeSpan.FromMilliseconds(500));

            myDoubleAnimation0to320.From = 0;
            myDoubleAnimation0to320.To = 360;
            myDoubleAnimation0to320.Duration = new Duration(TimeSpan.FromMilliseconds(500));

            myDoubleAnimation750to0.From = gridParaHelpWidth;
            myDoubleAnimation750to0.To = 0;
            myDoubleAnimation750to0.Duration = new Duration(TimeSpan.FromMilliseconds(500));

            // Targets are named after GridPara, and every Begin call passes GridPara so the name
            // resolves in its scope.
            Storyboard.SetTargetName(myDoubleAnimation320to750, this.GridPara.Name);
            Storyboard.SetTargetName(myDoubleAnimation320to750d, this.GridPara.Name);
            Storyboard.SetTargetName(myDoubleAnimation750to320, this.GridPara.Name);
            Storyboard.SetTargetName(myDoubleAnimation320to0, this.GridPara.Name);
            Storyboard.SetTargetName(myDoubleAnimation0to320, this.GridPara.Name);
            Storyboard.SetTargetName(myDoubleAnimation750to0, this.GridPara.Name);

            Storyboard.SetTargetProperty(myDoubleAnimation320to750, new PropertyPath(Grid.WidthProperty));
            Storyboard.SetTargetProperty(myDoubleAnimation320to750d, new PropertyPath(Grid.WidthProperty));
            Storyboard.SetTargetProperty(myDoubleAnimation750to320, new PropertyPath(Grid.WidthProperty));
            Storyboard.SetTargetProperty(myDoubleAnimation320to0, new PropertyPath(Grid.WidthProperty));
            Storyboard.SetTargetProperty(myDoubleAnimation0to320, new PropertyPath(Grid.WidthProperty));
            Storyboard.SetTargetProperty(myDoubleAnimation750to0, new PropertyPath(Grid.WidthProperty));

            myWidthAnimatedButtonStoryboard320to750.Children.Add(myDoubleAnimation320to750);
            myWidthAnimatedButtonStoryboard750to320.Children.Add(myDoubleAnimation750to320);
            myWidthAnimatedButtonStoryboard320to0.Children.Add(myDoubleAnimation320to0);
            myWidthAnimatedButtonStoryboard0to320.Children.Add(myDoubleAnimation0to320);
            myWidthAnimatedButtonStoryboard750to0.Children.Add(myDoubleAnimation750to0);

            myWidthAnimatedButtonStoryboard320to750d.Children.Add(myDoubleAnimation320to750d);

            //Force the center grid with min width 0
            // On this way the left grid can grow to all size the like 

            myWidthAnimatedButtonStoryboard750to320.Completed +=
                delegate
                {
                    // After collapsing to the narrow width, column 0 is fixed at 360 with no
                    // minimum.
                    GridCenter.ColumnDefinitions[0].MinWidth = 0;
                    GridCenter.ColumnDefinitions[0].Width = new GridLength(360);

                };
            //And reverse ....
            myWidthAnimatedButtonStoryboard320to750.Completed +=
              delegate
              {
                  // After widening, column 0 gets a 400 minimum and the animated width, and the
                  // splitter appears so the user can resize again.
                  GridCenter.ColumnDefinitions[0].MinWidth = 400;
                  GridCenter.ColumnDefinitions[0].Width = new GridLength(myDoubleAnimation320to750.To.Value);
                  ParameterSplitter.Visibility = Visibility.Visible;
              };
        }

        /// <summary>
        /// Rebuilds the port list and preselects the port saved in the settings. With
        /// AutoIDenabled, every port is opened and closed during the scan, and this loop adds no
        /// LiPorts entries itself. Example: ports [COM3, COM5] with COM5 saved preselect index 1;
        /// with no match, index 0.
        /// </summary>
        private void RefreshPortsCombobox()
        {
            int preselectedItem = 0;
            int preselectedItemCounter = 0;

            Mouse.OverrideCursor = Cursors.Wait;
            // Called on the UI thread, so Invoke runs immediately and only repeats the wait
            // cursor.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Mouse.OverrideCursor != Cursors.Wait)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                }
            });
            
                cBelroDex.ListePorts.Clear();
                string[] ProschurowPorts = cBelroDex.GetPorts();

                foreach (var item in ProschurowPorts)
                {
                    if (Properties.Settings.Default.AutoIDenabled)
                    {
                        cBelroDex.Open(item, 0, true, true);
                        cBelroDex.Close();
                    }
                    else
                    {
                        var liport = new LiPorts { Port = item };
                        cBelroDex.ListePorts.Add(liport);
                    }

                    if (item == Properties.Settings.Default.Port)
                    {
                        preselectedItem = preselectedItemCounter;
                    }

                    preselectedItemCounter++;
                }

                cbPortsID.SelectedIndex = preselectedItem;
                // No selection leaves _ChosenPort at its previous value.
                if (cbPortsID.SelectedValue != null)
                {
                    LiPorts p = (LiPorts)cbPortsID.SelectedValue;
                    _ChosenPort = p.Port.Trim();
                }

            // Clears the override only if it is still the wait cursor, so a cursor another path
            // has set is kept.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            });
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. BitConverter
        /// yields "AB-01-…", which becomes "ab01…".
        /// </summary>
        public string hash(string plainText)
        {
            string returnPass = "";
            using (System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hashedBytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(plainText));

                returnPass = BitConverter
                  .ToString(hashedBytes)
                  .Replace("-", "")
                  .ToLower();
            }

            return returnPass;
        }

        /// <summary>
        /// Sets the visibility, widths, highlights and activity flags for one mode. _StateofUI is
        /// assigned before any UI change, so the tick sees the new mode immediately. Each case sets
        /// its whole group of controls because the previous mode is unknown.
        /// </summary>
        public void SwitchGuiState(GuiStates vis)
        {
            _StateofUI = vis;

            switch (vis)
            {

                // Disconnected layout: every panel is hidden, the parameter grid width is 0, and
                // the status bar shows the disconnected text.
                case MainWindow.GuiStates.start:
                    tryToCloseComPort = false;
                    mainGrid.RowDefinitions[2].Height = new GridLength(20);
                    GridPara.Width = 0;
                    this.Cursor = Cursors.Arrow;
                    lbValues.Visibility = Visibility.Hidden;
                    tbValue.Visibility = Visibility.Hidden;
                    cbValue.Visibility = Visibility.Hidden;
                    lbAinvalues.Visibility = Visibility.Hidden;
                    lblHelptext.Visibility = Visibility.Hidden;
                    Stp_Category.Visibility = Visibility.Hidden;
                    GridPara.Visibility = Visibility.Hidden;
                    ParameterSplitter.Visibility = Visibility.Hidden;
                    GridSelectedPara.Visibility = Visibility.Hidden;
                    mainGrid.Visibility = Visibility.Hidden;
                    ccMainwindow.Visibility = Visibility.Hidden;
                    VerticalGridMon.Visibility = Visibility.Hidden;
                    // With the terminal enabled, the ID button stays disabled until connecting
                    // reaches the connected state.
                    if (Properties.Settings.Default.TerminalEnabeled)
                        button_id.IsEnabled = false;
                    else
                        button_id.IsEnabled = true;
                    tbNavi.Visibility = Visibility.Collapsed;
                    tbLoadSave.Visibility = Visibility.Collapsed;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Collapsed;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));

                    //revert frimware update tab in the settings window
                    foreach (System.Windows.Window Ownedwindow in System.Windows.Application.Current.Windows)
                    {
                        if (Ownedwindow.GetType() == typeof(WindowSettings))
                        {
                            ((WindowSettings)Ownedwindow).tabFirmwareUpdate.IsEnabled = true;
                        }
                    }

                    _MonitorActive = false;
                    _ScopeActive = false;
                    ccMainwindow.Content = null;
                    mnuSaveOfflineFile.IsEnabled = false;
                    mnuOpenScopeFile.IsEnabled = true;
                    sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected","Content");
                    sbiConstatus.Background = Brushes.PaleVioletRed;
                    sbiDuplexmode.Content = "";
                    // This assignment is overwritten below: with AutoBaud the desired baud text is
                    // shown, otherwise the fixed baud setting.
                    sbiBaudrate.Content = Properties.Settings.Default.Baudrate.ToString();
                    sbiID.Content = "";

                    if (Properties.Settings.Default.AutoBaud)
                        sbiBaudrate.Content = Properties.Settings.Default.DesiredBaudrateString;
                    else
                        sbiBaudrate.Content = Properties.Settings.Default.Baudrate;

                    break;
                // After opening the port and before an ID, the terminal is the only content, and
                // only when it is enabled and not hidden. The file menus stay disabled until an
                // ID.
                case MainWindow.GuiStates.connected:
                    Stp_Category.Visibility = Visibility.Hidden;
                    GridPara.Visibility = Visibility.Collapsed;
                    GridSelectedPara.Visibility = Visibility.Hidden;
                    this.Cursor = Cursors.Arrow;
                    GridPara.Width = 0;
                    GridCenter.ColumnDefinitions[0].MinWidth = 0;
                    GridCenter.ColumnDefinitions[0].Width = new GridLength(0);
                    mainGrid.RowDefinitions[2].Height = new GridLength(20);
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        mainGrid.Visibility = Visibility.Visible;
                        ccMainwindow.Visibility = Visibility.Visible;
                        ccMainwindow.Content = MyTerm;
                        cBelroDex.ShellMode = true;
                        tbShell.Visibility = Visibility.Visible;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        mainGrid.Visibility = Visibility.Hidden;
                        ccMainwindow.Visibility = Visibility.Hidden;
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    VerticalGridMon.Visibility = Visibility.Collapsed;
                    mainGridSplitter.Visibility = Visibility.Collapsed;
                    mainGrid.RowDefinitions[2].MinHeight = 0;
                    // An Auto height lets the status row size itself to its content.
                    mainGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Auto);
                    button_id.IsEnabled = true;
                    tbNavi.Visibility = Visibility.Collapsed;
                    tbLoadSave.Visibility = Visibility.Collapsed;
                    tbSystem.Visibility = Visibility.Collapsed;
                    _MonitorActive = false;
                    _ScopeActive = false;
                    mnuSaveOfflineFile.IsEnabled = false;
                    mnuOpenOfflineFile.IsEnabled = false;
                    mnuOpenScopeFile.IsEnabled = false;
                    break;
                // Parameter list only, with no monitor, scope or terminal content. The category
                // and toolbar panels become visible.
                case MainWindow.GuiStates.IdParam:
                    Stp_Category.Visibility = Visibility.Visible;
                    GridPara.Visibility = Visibility.Visible;
                    GridSelectedPara.Visibility = Visibility.Visible;
                    mainGrid.Visibility = Visibility.Hidden;
                    ccMainwindow.Visibility = Visibility.Hidden;
                    VerticalGridMon.Visibility = Visibility.Hidden;
                    mainGridSplitter.Visibility = Visibility.Hidden;
                    button_id.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Visible;
                    tbLoadSave.Visibility = Visibility.Visible;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Visible;
                    _MonitorActive = false;
                    _ScopeActive = false;
                    ccMainwindow.Content = null;
                    listViewPara.Background = Brushes.White;
                    mnuSaveOfflineFile.IsEnabled = false;
                    break;
                // Monitor view. The status row may range between 10% and 50% of the current grid
                // height, and MainGrid_SizeChanged keeps those limits current.
                case MainWindow.GuiStates.IdMonitor:
                    Stp_Category.Visibility = Visibility.Visible;
                    GridPara.Visibility = Visibility.Visible;
                    GridSelectedPara.Visibility = Visibility.Visible;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Visible;
                    mainGridSplitter.Visibility = Visibility.Visible;
                    StatusRow.MinHeight = mainGrid.ActualHeight * 0.1;
                    StatusRow.MaxHeight = mainGrid.ActualHeight * 0.5;
                    button_id.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Visible;
                    tbLoadSave.Visibility = Visibility.Visible;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Visible;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    // Making the monitor active is what lets the tick start ReadModuleProcessData.
                    _MonitorActive = true;
                    _ScopeActive = false;
                    ccMainwindow.Content = MyMon;
                    listViewPara.Background = Brushes.White;
                    mnuSaveOfflineFile.IsEnabled = false;
                    break;
                // Scope view. Myscope must already exist, which Button_scope_Click ensures before
                // switching.
                case MainWindow.GuiStates.IdScope:
                    Stp_Category.Visibility = Visibility.Visible;
                    GridPara.Visibility = Visibility.Visible;
                    GridSelectedPara.Visibility = Visibility.Visible;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Visible;
                    mainGridSplitter.Visibility = Visibility.Visible;
                    StatusRow.MinHeight = mainGrid.ActualHeight * 0.1;
                    StatusRow.MaxHeight = mainGrid.ActualHeight * 0.5;
                    button_id.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Visible;
                    tbLoadSave.Visibility = Visibility.Visible;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Visible;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    _MonitorActive = false;
                    _ScopeActive = true;
                    ccMainwindow.Content = Myscope;
                    mnuSaveOfflineFile.IsEnabled = false;
                    listViewPara.Background = Brushes.White;
                    break;
                // Terminal view. Entering it sets terShell, so later terminal clicks skip the p1
                // prompt.
                case MainWindow.GuiStates.IdTerminal:
                    Stp_Category.Visibility = Visibility.Visible;
                    GridPara.Visibility = Visibility.Visible;
                    GridSelectedPara.Visibility = Visibility.Visible;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Visible;
                    mainGridSplitter.Visibility = Visibility.Visible;
                    StatusRow.MinHeight = mainGrid.ActualHeight * 0.1;
                    StatusRow.MaxHeight = mainGrid.ActualHeight * 0.5;
                    button_id.IsEnabled = true;
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Visible;
                    tbLoadSave.Visibility = Visibility.Visible;

                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Visible;
                        button_shell.Visibility = Visibility.Visible;
                        cBelroDex.ShellMode = true;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }

                    tbSystem.Visibility = Visibility.Visible;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                    _MonitorActive = false;
                    _ScopeActive = false;
                    ccMainwindow.Content = MyTerm;
                    mnuSaveOfflineFile.IsEnabled = false;
                    listViewPara.Background = Brushes.White;
                    terShell = true;
                    break;
                // Parameters loaded from a file. The ID button works only while a port is open,
                // the parameter grid is 750 wide, and saving to a file is enabled.
                case MainWindow.GuiStates.OfflinePara:
                    Stp_Category.Visibility = Visibility.Hidden;
                    GridPara.Visibility = Visibility.Visible;
                    GridSelectedPara.Visibility = Visibility.Hidden;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Hidden;
                    if (cBelroDex.IsOpen)
                    {
                        button_id.IsEnabled = true;
                    }
                    else
                    {
                        button_id.IsEnabled = false;
                    }
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Hidden;
                    tbLoadSave.Visibility = Visibility.Hidden;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Visible;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));

                    _MonitorActive = false;
                    GridPara.Width = 750;
                    mainGrid.RowDefinitions[2].MinHeight = 0;
                    mainGrid.RowDefinitions[2].Height = new GridLength(0);
                    // The list turns light yellow in both file-based states and white in the
                    // identified ones.
                    listViewPara.Background = Brushes.LightYellow;
                    ccMainwindow.Content = null;
                    mnuSaveOfflineFile.IsEnabled = true;
                    break;
                // Scope data read from a file. Myscope must exist; MnuOpenScopeFile_Click creates
                // it before switching.
                case MainWindow.GuiStates.OfflineScope:
                    Stp_Category.Visibility = Visibility.Hidden;
                    GridPara.Visibility = Visibility.Collapsed;
                    GridSelectedPara.Visibility = Visibility.Hidden;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Collapsed;
                    button_id.IsEnabled = false;
                    this.Cursor = Cursors.Arrow;
                    tbNavi.Visibility = Visibility.Hidden;
                    tbLoadSave.Visibility = Visibility.Hidden;
                    tbShell.Visibility = Visibility.Collapsed;
                    button_shell.Visibility = Visibility.Hidden;
                    tbSystem.Visibility = Visibility.Hidden;
                    GridPara.Width = 0;
                    mainGrid.RowDefinitions[2].MinHeight = 0;
                    mainGrid.RowDefinitions[2].Height = new GridLength(0);
                    Myscope.expanderScopesettings.IsExpanded = false;
                    _MonitorActive = false;
                    _ScopeActive = true;
                    ccMainwindow.Content = Myscope;
                    mnuSaveOfflineFile.IsEnabled = false;
                    break;
                // Parameters loaded from a file while online. A 150-pixel status row stays visible
                // and saving to a file is disabled.
                case MainWindow.GuiStates.OnlinePara:
                    Stp_Category.Visibility = Visibility.Hidden;
                    GridPara.Visibility = Visibility.Collapsed;
                    GridSelectedPara.Visibility = Visibility.Hidden;
                    mainGrid.Visibility = Visibility.Visible;
                    ccMainwindow.Visibility = Visibility.Visible;
                    VerticalGridMon.Visibility = Visibility.Hidden;
                    this.Cursor = Cursors.Arrow;
                    if (cBelroDex.IsOpen)
                    {
                        button_id.IsEnabled = true;
                    }
                    else
                    {
                        button_id.IsEnabled = false;
                    }
                    tbNavi.Visibility = Visibility.Hidden;
                    tbLoadSave.Visibility = Visibility.Hidden;
                    if (Properties.Settings.Default.TerminalEnabeled && !HideTerminal)
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tbShell.Visibility = Visibility.Collapsed;
                        button_shell.Visibility = Visibility.Hidden;
                    }
                    tbSystem.Visibility = Visibility.Visible;
                    button_monitor.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_scope.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    button_shell.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                    _MonitorActive = false;
                    _ScopeActive = false;
                    GridPara.Width = 750;
                    mainGrid.RowDefinitions[2].MinHeight = 0;
                    mainGrid.RowDefinitions[2].Height = new GridLength(150);
                    listViewPara.Background = Brushes.LightYellow;
                    ccMainwindow.Content = null;
                    mnuSaveOfflineFile.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// INTERRUPT FUNCTION FROM THE SERIAL DRIVER THREAD!!!!!!!
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CBelroDex_ByteReceived(BelroDex sender, ByteReceivedEventArgs e)
        {
            // The text is changed on the UI thread, in the order the bytes came.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Zeichen == "\b")
                {
                    Recda.RecChar = Recda.RecChar.Substring(0, Recda.RecChar.Length - 1);
                }
                else
                {
                    Recda.RecChar += e.Zeichen;
                }
            }));

            // This runs on the serial thread outside the dispatcher. A prompt character restarts
            // polling without taking __LockTimer.
            if (e.Zeichen.Contains(">"))
            {
                MainTickTimer.Start();
            }
        }

        /// <summary>
        /// Toggles the connection: an open port is closed, and a closed one is opened only when
        /// allowForOpen is true. Unless a file is shown, both paths end by clearing the parameter
        /// data and panels, so lists stay empty until the next ID.
        /// </summary>
        public void ConDiscon(bool allowForOpen)
        {
            string passwordWindow = string.Empty;

            // The p1 prompt guards opening only; closing never asks.
            if (p1 && !cBelroDex.IsOpen && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    labT = true;
                    AllowRemember = false;
                }
                else return;
            }

            int stat;

            if (cBelroDex.IsOpen)
            {
                mnuOpenOfflineFile.IsEnabled = true;
                StopMainTickTimer();
                // Close returning 1 is the success case. Only then is the UI reset to start; the
                // padlock resets either way.
                if (cBelroDex.Close() == 1)
                {
                    _FirstIDdone = false;
                    button_connect.Content = FindResource("Unconnected");
                    cbPortsID.IsEnabled = true;
                    button_id.IsEnabled = false;
                    sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected","Content");
                    sbiConstatus.Background = Brushes.PaleVioletRed;
                    sbiID.Content = "";
                    SwitchGuiState(GuiStates.start);
                    if (!_OfflinePara)
                    {
                        if (MyOfflinewindow != null)
                        {
                            MyOfflinewindow.OnlineId = "";
                        }
                    }

                    if (Properties.Settings.Default.AutoBaud)
                        sbiBaudrate.Content = Properties.Settings.Default.DesiredBaudrateString;
                    else
                        sbiBaudrate.Content = Properties.Settings.Default.Baudrate;

                    sbiDuplexmode.Content = "   ";
                }
                _PasswordEntered = false;
                var uri = new Uri("/WPC40;component/images/001-locked-padlock.png", UriKind.Relative);
                imgPassord.Source = new BitmapImage(uri);
            }
            else if (allowForOpen)
            {
                this.Cursor = Cursors.Wait;

                if (cbPortsID.SelectedItem != null)
                {
                    // May offer to run the latency tool before the port opens.
                    CheckLatencyTimer(_ChosenPort);

                    int speed;

                    if (!Properties.Settings.Default.HalfDuplex)
                    {
                        if (tryDoIDWithHalfDuplexMode)
                        {
                            tryDoIDWithHalfDuplexMode = false;
                            // Full duplex after a half-duplex ID gets a brand-new serial object.
                            // The combobox binding, byte handler and port list are rebuilt for it.
                            cBelroDex = new BelroDex();
                            cbPortsID.ItemsSource = MainWindow.cBelroDex.ListePorts;
                            cBelroDex.ByteReceived += new ByteReceivedEventHandler(CBelroDex_ByteReceived);
                            cBelroDex.ShellMode = true;
                            RefreshPortsCombobox();
                        }

                        cBelroDex.HalfDuplex = false;
                        if (Properties.Settings.Default.AutoBaud)
                            speed = Properties.Settings.Default.DesiredBaudrate;
                        else
                            speed = Properties.Settings.Default.Baudrate;
                    }
                    else
                    {
                        // Half duplex always opens at 19200, ignoring both baud settings.
                        speed = 19200;
                        cBelroDex.HalfDuplex = true;
                    }

                    // Returns the negotiated baud when positive and an error code otherwise; only
                    // -1 to -5 have messages below.
                    stat = cBelroDex.Open(_ChosenPort, speed, Properties.Settings.Default.AutoBaud, false);

                    if (stat > 0)
                    {
                        if (cBelroDex.HalfDuplex)
                            sbiDuplexmode.Content = "HDX";
                        else
                            sbiDuplexmode.Content = "FDX";

                        button_connect.Content = FindResource("Connected");
                        sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusConnected","Content");
                        sbiConstatus.Background = Brushes.PaleGreen;
                        sbiBaudrate.Content = stat;
                        cbPortsID.IsEnabled = false;
                        button_id.IsEnabled = true;
                        // The timebase is 1000, so for example 115200 gives a 50 ms period and
                        // 57600 gives 70 ms.
                        SetTimerIntervall(stat,1000);
                        // Integer division sets the read spacing. Example: period 50 gives 330/50
                        // = 6, so reads come every 7th tick, about 350 ms; period 200 gives 1,
                        // every 2nd tick.
                        _MonitorRefreshRate = 330 / MainTickTimer.Period;       //monitor refresh after ~ 330ms
                        _StatusRefreshRate = 330 / MainTickTimer.Period;        //status refresh after ~ 330ms

                        SwitchGuiState(GuiStates.connected);
                        MainTickTimer.Start();
                    }
                    else
                    {
                        switch (stat)
                        {
                            case -1:
                                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_1", "Message");
                                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_1", "Title");
                                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            case -3:
                            case -2:
                                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_2", "Message");
                                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_2", "Title");
                                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            case -4:
                                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_4", "Message");
                                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_4", "Title");
                                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            case -5:
                                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_5", "Message");
                                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgBaud_5", "Title");
                                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                        }
                    }
                }
            }
            // Runs after both the close and the open path, and also when opening was not allowed.
            if (!_OfflinePara)
            {
                ClearODandResetUI();
            }
            this.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Read the ID from the dev-system. That means request the command ID, readout, ACODE, ... and so on.
        /// The ACODE shows wich kind of parameters can be acess or not.
        /// The result of ACODE allow to draw the tabcontrol. 
        /// Dave group one and lg group one and group two parameter. 
        /// The description is given in the function ChoseParametersAcordingtoACODE
        /// </summary>
        /// <returns></returns>
        private int DoID()
        {
            string tmp;
            tryToCloseComPort = false;
            int returnResult = 0;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var orgCursor = this.Cursor;

                addAllToGroup = false;


                try
                {

                    // Remembers the duplex mode of this ID for the next connect.
                    tryDoIDWithHalfDuplexMode = cBelroDex.HalfDuplex;

                    this.Cursor = Cursors.Wait;

                    // Clears the previous module's lists and panels before the new ones are built.
                    ClearODandResetUI();

                    ModuleId = cBelroDex.SendCommand("ID");  //with corrclCode and code page
                    ModuleId = ModuleId.Replace("\n", "");

                    if (ModuleId != "ERROR!!" && !ModuleId.Contains("GARRORIO Loader"))
                    {
                        sbiID.Content = Regex.Replace(ModuleId, @"\r\n?|\n", "");
                        tmp = cBelroDex.SendCommand("readout");
                        cBelroDex.ReCreateCommands();
                        tmp = cBelroDex.SendCommand("ACODE");

                        // int.Parse ignores surrounding whitespace but throws on any other text,
                        // which ends the ID with -1.
                        _ActualAcode = int.Parse(tmp.Trim());
                        if (_ActualAcode == int.MaxValue)
                            addAllToGroup = true;

                        cBelroDex.QueeryAllValues(false);

                        DisplayOD();

                        ChoseParametersAcordingtoACODE(_ActualAcode);

                        tmp = cBelroDex.SendCommand("MODE").Trim();

                        foreach (Button item in Stp_Category.Children)
                        {
                            // Category button text has its underscores doubled so WPF shows them
                            // instead of treating "_" as an access key. Halving them restores the
                            // device's mode name for the comparison.
                            if (item.Content.ToString().Replace("__", "_") == tmp)
                            {
                                item.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                            }
                        }

                        if (cBelroDex.RemoteControlCapable)
                        {
                            tmp = cBelroDex.SendCommand("RC:M").Trim();

                            // A remote-control mode reply of 1 unlocks the controls and shows the
                            // disable label; any other number shows the enable label. Non-numeric
                            // text throws and fails the whole ID.
                            if (Convert.ToByte(tmp) == 1)
                            {
                                GridRC.IsEnabled = true;
                                GridRC.Opacity = 1;
                                LblRcDisable.Visibility = Visibility.Visible;
                                LblRcEnable.Visibility = Visibility.Hidden;
                            }
                            else
                            {
                                GridRC.IsEnabled = false;
                                GridRC.Opacity = 0.7;
                                LblRcDisable.Visibility = Visibility.Hidden;
                                LblRcEnable.Visibility = Visibility.Visible;
                            }

                            foreach (RcItem item in stpAnalog.Children)
                            {
                                // Each analog slider is set from the device's current value for
                                // its command; values outside Int16 throw.
                                tmp = cBelroDex.SendCommand(item.NameRc).Trim();
                                item.slider.Value = Convert.ToInt16(tmp);
                            }
                        }
                        else
                        {
                            GridRC.IsEnabled = false;
                            GridRC.Opacity = 0;
                            LblRcDisable.Visibility = Visibility.Hidden;
                            LblRcEnable.Visibility = Visibility.Hidden;
                        }
                        listViewPara.ItemsSource = listeCommandsAnz;

                        //Send a carriage retun to reactivate the terminal loop
                        if (!MainTickTimer.IsRunning)
                        {
                            cBelroDex.SendCommand("\r");
                            MainTickTimer.Start();
                        }
                        this.Cursor = orgCursor;

                        returnResult = 0;
                    }
                    else
                    {
                        this.Cursor = Cursors.Arrow;
                        _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgModuleNoAnswer", "Message");
                        _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgModuleNoAnswer", "Title");
                        MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        returnResult = -1;
                    }

                }
                catch (Exception)
                {
                    returnResult = -1;
                }

                this.Cursor = orgCursor;


            }));
            return returnResult;

        }

        /// <summary>
        /// List the Options like Group one and Group two.
        /// List the the Process Values. This are the scopable signals.
        /// Is Remote Control capable or it is a 6P with digital and analog ports...)
        /// </summary>
        private void DisplayOD()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                List<LiProzessdaten> previousSelection = new List<LiProzessdaten>();

                // Restores the signals last chosen for this module ID, matched case-insensitively.
                if (ListeProzessdatenSelected.Any(r => r.Key.ToLower() == ModuleId.ToLower()))
                {
                    previousSelection = ListeProzessdatenSelected.Where(r => r.Key.ToLower() == ModuleId.ToLower()).FirstOrDefault().Value;
                }

                modulSupportPassword = true;

                if (!_OfflinePara)
                {
                    int a = int.Parse(cBelroDex.SendCommand("ACODE").Trim());
                    LiCommands mode = cBelroDex.ListeCommands.Where(r => r.Name == "MODE").FirstOrDefault();

                    // Same group test as ChoseParametersAcordingtoACODE, applied to MODE: when
                    // MODE is reachable with the current access code, no password is needed for
                    // categories. Example: GCode 0x00000004 with code 0x0000000F gives low bits 4
                    // and a zero high byte, so the password is not required.
                    if ((mode.GCode & 0xffffff & a) > 0)
                    {
                        if (((mode.GCode & 0xff000000) & a) > 0 || (mode.GCode & 0xff000000) == 0)
                        {
                            modulSupportPassword = false;
                        }
                    }
                }
                else
                    modulSupportPassword = false;


                listeCommandsAnz.Clear();
                foreach (LiCommands item in cBelroDex.ListeCommands)
                {
                    listeCommandsAnz.Add(item);
                }


                listeProzessdatenAnz.Clear();
                foreach (LiProzessdaten item in cBelroDex.ListeProzessData)
                {
                    listeProzessdatenAnz.Add(item);
                }
                // The sentinel "--" is always last, which lets new boxes select Count − 1.
                // CompFactor 1 avoids dividing by zero for it.
                listeProzessdatenAnz.Add(new LiProzessdaten { AType = 2, Type = 2, Name = "--", PhysUnit = "", Help = "", VType = 0, CompFactor = 1, GCode = 0 });

                lblHelptext.Visibility = Visibility.Visible;

                LiCommands modeCommand = listeCommandsAnz.Find(x => x.Name == "MODE");

                if (modeCommand != null)
                {
                    foreach (string kat in modeCommand.Options)
                    {
                        // "ALL" becomes a category button only when the ShowTabAll setting is on.
                        if (string.Compare(kat, "ALL") == 0)
                        {
                            if (Properties.Settings.Default.ShowTabAll)
                                AddButton_Kategorie(kat);
                        }
                        else if (string.Compare(kat, "ALL") != 0)
                        {
                            AddButton_Kategorie(kat);
                        }
                    }
                }
                short index = 0;

                // Restores the previous boxes in saved order, skipping names the module no longer
                // offers. Then one empty box is added if fewer boxes than signals exist. Example:
                // saved [B, X] with choices [A, B, C, --] gives [B, --].
                if (previousSelection.Count > 0)
                {
                    foreach (LiProzessdaten previousItem in previousSelection)
                    {
                        LiProzessdaten item = listeProzessdatenAnz.Where(r => r.Name == previousItem.Name).FirstOrDefault();
                        if (item == null)
                        { continue; }

                        if (item.Name != "--")
                        {
                            MonitorItem newmon = new MonitorItem();
                            newmon.Width = 395;
                            newmon.Margin = new Thickness(1, 1, 1, 1);
                            newmon.cbChoose.ItemsSource = listeProzessdatenAnz;

                            int indx = listeProzessdatenAnz.FindIndex(r => r.Name == item.Name);

                            newmon.cbChoose.SelectedIndex = indx;
                            MyMon.wpMonitor.Children.Add(newmon);
                        }
                        index++;
                    }

                    if (MyMon.wpMonitor.Children.Count < listeProzessdatenAnz.Count - 1)
                    {
                        MonitorItem newmon = new MonitorItem();
                        newmon.Width = 395;
                        newmon.Margin = new Thickness(1, 1, 1, 1);
                        newmon.cbChoose.ItemsSource = listeProzessdatenAnz;
                        newmon.cbChoose.SelectedIndex = listeProzessdatenAnz.Count - 1;
                        MyMon.wpMonitor.Children.Add(newmon);
                    }
                }
                else
                {
                    // Without a history, one box is shown per signal, each selecting its own
                    // index. The trailing "--" gets no box, so no empty box exists yet.
                    foreach (LiProzessdaten item in listeProzessdatenAnz)
                    {
                        if (index >= 0 && item.Name != "--")
                        {
                            MonitorItem newmon = new MonitorItem();
                            newmon.Width = 395;
                            newmon.Margin = new Thickness(1, 1, 1, 1);
                            newmon.cbChoose.ItemsSource = listeProzessdatenAnz;
                            newmon.cbChoose.SelectedIndex = index;
                            MyMon.wpMonitor.Children.Add(newmon);
                        }
                        index++;
                    }
                }


                foreach (LiStatusinfo item in cBelroDex.ListeStatusInfo)
                {
                    if (item.BActive)
                    {
                        StatusItem newStatus = new StatusItem();
                        newStatus.ToolTip = item.Help;
                        // The label keeps the text after the first colon and doubles underscores.
                        // Example: "ST:READY_1" shows "READY_1" with the underscore preserved.
                        newStatus.label.Content = item.Name.Substring(item.Name.IndexOf(':') + 1).Replace("_", "__");
                        newStatus.BulbInvers = item.BInvers;
                        newStatus.BulbColor = item.BColor;
                        newStatus.BulbState = false;
                        newStatus.BitIndex = item.BIndex;

                        wrapPanelStatus.Children.Add(newStatus);
                    }
                }

                // With headers, the first DigitalRcNoOfBoxes1 inputs go to the left panel and the
                // next DigitalRcNoOfBoxes2 to the right. Example: 4 and 4 put entries 0–3 on the
                // left and 4–7 on the right.
                if (cBelroDex.DigitalRcHeaders[0] != null)
                {
                    Label IoHeadL = new Label();
                    IoHeadL.Content = cBelroDex.DigitalRcHeaders[0];

                    StpDCleft.Children.Add(IoHeadL);

                    int i;
                    for (i = 0; i < cBelroDex.DigitalRcNoOfBoxes1; i++)
                    {
                        RcDiItem newRcDiItem = new RcDiItem();

                        newRcDiItem.CbName = cBelroDex.ListeRCio[i].Name.Replace("_", "__");
                        newRcDiItem.CbIsChecked = cBelroDex.ListeRCio[i].State;
                        newRcDiItem.Bitposition = cBelroDex.ListeRCio[i].BitPosition;
                        newRcDiItem.cb.Click += new RoutedEventHandler(DIOchanged);

                        StpDCleft.Children.Add(newRcDiItem);
                    }
                    Label IoHeadR = new Label();
                    IoHeadR.Content = cBelroDex.DigitalRcHeaders[1];

                    StpDCright.Children.Add(IoHeadR);

                    for (int k = i; k < i + cBelroDex.DigitalRcNoOfBoxes2; k++)
                    {
                        RcDiItem newRcDiItem = new RcDiItem();

                        newRcDiItem.CbName = cBelroDex.ListeRCio[k].Name.Replace("_", "__");
                        newRcDiItem.CbIsChecked = cBelroDex.ListeRCio[k].State;
                        newRcDiItem.Bitposition = cBelroDex.ListeRCio[k].BitPosition;
                        newRcDiItem.cb.Click += new RoutedEventHandler(DIOchanged);

                        StpDCright.Children.Add(newRcDiItem);
                    }
                }
                else
                {
                    foreach (LiRCio item in cBelroDex.ListeRCio)
                    {
                        RcDiItem newRcDiItem = new RcDiItem();

                        newRcDiItem.CbName = item.Name.Replace("_", "__");
                        newRcDiItem.CbIsChecked = item.State;
                        newRcDiItem.Bitposition = item.BitPosition;
                        newRcDiItem.cb.Click += new RoutedEventHandler(DIOchanged);

                        wpDigitalIO.Children.Add(newRcDiItem);
                    }
                }


                foreach (LiRemotecontrol item in cBelroDex.ListeRemote)
                {
                    RcItem newRemItem = new RcItem();
                    newRemItem.Margin = new Thickness(5, 1, 1, 1);
                    newRemItem.NameRc = item.Name;
                    newRemItem.textBoxName.Text = item.AnzName;
                    newRemItem.slider.Value = 0;
                    newRemItem.slider.Maximum = item.Max;
                    newRemItem.slider.Minimum = item.Min;

                    // Every slider change sends the new value straight to the device through
                    // RCValueChanged.
                    newRemItem.ValueChanged += new ValueChangedEventHandler(RCValueChanged);

                    stpAnalog.Children.Add(newRemItem);
                }

                PreviousParameterSelectedSave();
            }));
        }

        /// <summary>
        /// Each category becomes a 90×24 button. With password support and no password yet, every
        /// category except "no" starts collapsed. The RotateTransform has angle 0, so the button is
        /// not rotated.
        /// </summary>
        private void AddButton_Kategorie(String Name)
        {
            Button btn = new Button() { Content = Name.Replace("_", "__"), Width = 90, Height = 24, Margin = new Thickness(0, 5, 0, 0), Background = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240)), BorderThickness = new Thickness(0, 0, 0, 0) };

            if (modulSupportPassword && !_PasswordEntered && btn.Content.ToString().ToLower()!="no")
                btn.Visibility = Visibility.Collapsed;

            btn.Click += new RoutedEventHandler(Button_Kategorie_click);
            Stp_Category.Children.Add(btn);

            RotateTransform objRotateTrans = new RotateTransform();
            TransformGroup objCombinedTrans = new TransformGroup();
            objCombinedTrans.Children.Add(objRotateTrans);
            btn.LayoutTransform = objCombinedTrans;

        }

        /// <summary>
        /// Selects the displayed parameters. A command is shown when the low 24 bits of its group
        /// code overlap the access code, its top byte overlaps the code's top byte or is zero, and
        /// its text is not empty. Example: GCode 0x01000002 with code 0x7fffff7f passes; with code
        /// 0x00000002 the top-byte check fails.
        /// </summary>
        private void ChoseParametersAcordingtoACODE(int acode)
        {
            listeCommandsAnz.Clear();

            foreach (LiCommands item in cBelroDex.ListeCommands)
            {
                if (addAllToGroup)
                {
                    if (item.TextPara != "")
                    {
                        listeCommandsAnz.Add(item);
                    }
                }
                else if ((item.GCode & 0xffffff & acode) > 0)
                {
                    //custom address check
                    if (((item.GCode & 0xff000000) & acode) > 0 || (item.GCode & 0xff000000) == 0)
                    {
                        if (item.TextPara != "")
                        {
                            listeCommandsAnz.Add(item);
                        }
                    }
                }
            }

            // The view is refreshed because the list is not observable.
            ICollectionView listCollectionView = CollectionViewSource.GetDefaultView(listeCommandsAnz);
            listCollectionView.Refresh();
            lblHelptext.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Will be called on disconnect, error ....
        /// Delete all lists and reset the UI
        /// </summary>
        private void ClearODandResetUI()
        {
            cBelroDex.FlushOD();
            Stp_Category.Children.Clear();
            listeCommandsAnz.Clear();
            listeProzessdatenAnz.Clear();

            ICollectionView listCollectionView = CollectionViewSource.GetDefaultView(listeCommandsAnz);
            listCollectionView.Refresh();
            lblHelptext.Visibility = Visibility.Visible;

            MyMon.wpMonitor.Children.Clear();
            wrapPanelStatus.Children.Clear();
            wpDigitalIO.Children.Clear();
            StpDCleft.Children.Clear();
            StpDCright.Children.Clear();
            stpAnalog.Children.Clear();

            if (InputWindowCC != null)
            {
                // Drops the field's reference; EditParameter uses its own local of the same name.
                InputWindowCC = null;
            }

            tbValue.Visibility = Visibility.Hidden;
            cbValue.Visibility = Visibility.Hidden;
            lbAinvalues.Visibility = Visibility.Hidden;
            lblHelptext.Content = "";
            lbValues.Visibility = Visibility.Hidden;
            tbValue.Text = "";
            cbValue.Items.Clear();
            lbAinvalues.Content = "";
            listViewPara.SelectedIndex = -1;
        }

        /// <summary>
        /// Read the status signals incl. remote control signals, like when activated, remote control values for analog outputs. 
        /// This taks will not be performed inside the timertick.
        /// from about 3ms - 30ms  ~10% CPU time is solved by async operation
        /// <summary/>        
        public async Task ReadModuleStatus()
        {
            await Task.Run(() =>
            {
                {
                    if (cBelroDex.ListeStatusInfo.Count == 0)
                    {
                        // No status entries means nothing to read, so the slot is released at
                        // once.
                        isRunning = 0;
                        return;
                    }

                    string tmp;
                    short buf;
                    short mask = 0x1;
                    // The exchange and all control updates run on the UI thread; the pool thread
                    // only waits.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        tmp = cBelroDex.SendCommand(cBelroDex.ListeStatusInfo[0].Name);

                        if (tmp != "ERROR!!")
                        {
                            try
                            {

                                buf = Convert.ToInt16(tmp);
                                foreach (StatusItem p in wrapPanelStatus.Children)
                                {
                                    mask = 1;
                                    mask <<= p.BitIndex;
                                    if (((buf & mask) >> p.BitIndex) == 0)
                                    {
                                        p.BulbState = true;
                                    }
                                    else
                                    {
                                        p.BulbState = false;
                                    }
                                }

                                if (cBelroDex.RemoteControlCapable)
                                {
                                    tmp = cBelroDex.SendCommand("RC:S");
                                    buf = Convert.ToInt16(tmp);

                                    if (cBelroDex.DigitalRcHeaders[0] != null)
                                    {
                                        RcDiItem dat;
                                        for (int i = 0; i < StpDCleft.Children.Count; i++)
                                        {
                                            if (StpDCleft.Children[i] is RcDiItem)
                                            {
                                                dat = (RcDiItem)StpDCleft.Children[i];
                                                if ((buf & dat.Bitposition) == 0)
                                                {
                                                    dat.CbIsChecked = false;
                                                }
                                                else
                                                {
                                                    dat.CbIsChecked = true;
                                                }
                                            }
                                        }

                                        for (int i = 0; i < StpDCright.Children.Count; i++)
                                        {
                                            if (StpDCright.Children[i] is RcDiItem)
                                            {
                                                dat = (RcDiItem)StpDCright.Children[i];
                                                if ((buf & dat.Bitposition) == 0)
                                                {
                                                    dat.CbIsChecked = false;
                                                }
                                                else
                                                {
                                                    dat.CbIsChecked = true;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foreach (RcDiItem item in wpDigitalIO.Children)
                                        {
                                            if ((buf & item.Bitposition) == 0)
                                            {
                                                item.CbIsChecked = false;
                                            }
                                            else
                                            {
                                                item.CbIsChecked = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                isRunning = 0;
                            }
                        }
                        else
                        {
                            CloseOnComError();
                            isRunning = 0;
                            return;
                        }
                        isRunning = 0;

                    }));
                    isRunning = 0;
                }
            });
        }

        /// <summary>
        /// Reads every listed signal except "--" in list order and divides it by its CompFactor.
        /// Example: reply "1234" with CompFactor 10 shows 123.40 in N2 format. An unparsable reply
        /// leaves 0, and the first "ERROR!!" stops the loop and closes the port.
        /// </summary>
        public async Task ReadModuleProcessData()
        {
            string tmp;
            if (listeProzessdatenAnz.Count == 0)
            {
                isRunning = 0;
                return;
            }
            // Sized to the choices, so each box's SelectedIndex indexes it directly; the "--" slot
            // stays 0.
            double[] values = new double[listeProzessdatenAnz.Count];
            bool closeCome = false;

            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    int i = 0;
                    while (i < listeProzessdatenAnz.Count)
                    {
                        if (closeCome)
                        {
                            break;
                        }
                        else if (listeProzessdatenAnz[i].Name != "--")
                        {
                            tmp = cBelroDex.SendCommand(listeProzessdatenAnz[i].Name);
                            if (tmp != "ERROR!!")
                            {
                                double tmpValue;
                                if (double.TryParse(tmp, out tmpValue))
                                {
                                    values[i] = tmpValue / listeProzessdatenAnz[i].CompFactor;
                                }
                            }
                            else
                            {
                                closeCome = true;
                                CloseOnComError();
                            }
                        }
                        i++;
                    }

                    if (!closeCome)
                    {
                        foreach (MonitorItem item in MyMon.wpMonitor.Children)
                        {
                            // Values are shown only when every read succeeded; on an error the
                            // boxes keep their old text.
                            item.lbValue.Content = values[item.cbChoose.SelectedIndex].ToString("N2");
                        }
                        isRunning = 0;
                    }
                }));
            });
        }

        /// <summary>
        /// stops the data stream and shows a disconnected app screen ...
        /// </summary>
        public void CloseOnComError()
        {
            if (tryToCloseComPort) return;
            tryToCloseComPort = true;

            StopMainTickTimer();
            if (isRunning > 0) isRunning = 0; //a running task will be interrupted

            mnuOpenOfflineFile.IsEnabled = true;
            if (Myscope != null)
            {
                Myscope.StopScope();
            }
            _FirstIDdone = false;
            button_connect.Content = FindResource("Unconnected");
            cbPortsID.IsEnabled = true;
            button_id.IsEnabled = false;
            sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected","Content");
            sbiConstatus.Background = Brushes.PaleVioletRed;
            sbiID.Content = "";
            SwitchGuiState(GuiStates.start);
            if (!_OfflinePara)
            {
                if (MyOfflinewindow != null)
                {
                    MyOfflinewindow.OnlineId = "";
                }
            }
            if (Properties.Settings.Default.AutoBaud)
                sbiBaudrate.Content = Properties.Settings.Default.DesiredBaudrateString;
            else
                sbiBaudrate.Content = Properties.Settings.Default.Baudrate;
            sbiDuplexmode.Content = "   ";
            _PasswordEntered = false;
            var uri = new Uri("/WPC40;component/images/001-locked-padlock.png", UriKind.Relative);
            imgPassord.Source = new BitmapImage(uri);
            _MonitorActive = false;
            button_connect.Content = FindResource("Unconnected");
            // These later assignments override the earlier ones: the final status shows the error
            // text and an empty baud field.
            sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnectedError","Content");
            sbiConstatus.Background = Brushes.PaleVioletRed;
            sbiBaudrate.Content = "";
            sbiID.Content = "";
            cbPortsID.IsEnabled = true;
            button_id.IsEnabled = false;
            SwitchGuiState(GuiStates.start);
            StopMainTickTimer();
            if (cBelroDex.IsOpen) cBelroDex.Close();
        }

        /// <summary>
        /// Opening the dropdown rescans the ports; with AutoIDenabled that opens and closes each
        /// port.
        /// </summary>
        private void CbPortsID_DropDownOpened(object sender, EventArgs e)
        {
            RefreshPortsCombobox();
        }

        /// <summary>
        /// Keeps the status bar, the saved setting and _ChosenPort in step with the selection. An
        /// empty list or a failed read of the selection shows "Port not selected".
        /// </summary>
        private void CbPortsID_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (cbPortsID.Items.Count == 0)
                {
                    sbiPort.Content = "Port not selected";
                    return;
                }
                LiPorts p = (LiPorts)cbPortsID.SelectedValue;
                sbiPort.Content = p.Port;
                Properties.Settings.Default.Port = p.Port.Trim();
                _ChosenPort = p.Port.Trim();
            }
            catch (Exception)
            {
                sbiPort.Content = "Port not selected";
            }
        }

        private void CbLanguages_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // The chosen language becomes the UI culture and is stored in the settings; the title
            // is then rebuilt in the new language.
            Tomers.WPF.Localization.LanguageContext.Instance.Culture = Languagelist[cbLanguages.SelectedIndex].ID;
            Properties.Settings.Default.Language = Tomers.WPF.Localization.LanguageContext.Instance.Culture;
            Title = _AppName + "  -" + Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("0", "Title") + "-  " + _Manufacturer;
        }
        /// <summary>
        /// Start the Boot Jig to perform a firmware update/flashing procedure.
        /// The COM to USB converter will be released.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DoFirmwareupdateF12(object sender, ExecutedRoutedEventArgs e)
        {
            if (EnableFwUpdate)
            {
                ConDiscon(false);
                if (!cBelroDex.IsOpen)
                {
                    if (windowSettings == null)
                    {
                        windowSettings = new WindowSettings();
                    }
                    windowSettings.InitWindow(-1);
                    windowSettings.tabControl.SelectedIndex = 3;
                    windowSettings.Owner = this;
                    windowSettings.ShowDialog();
                    if (Properties.Settings.Default.AutoBaud)
                        sbiBaudrate.Content = Properties.Settings.Default.DesiredBaudrateString;
                    else
                        sbiBaudrate.Content = Properties.Settings.Default.Baudrate;
                }
            }
        }

        /// <summary>
        /// Ctrl+A command, equivalent to the connect button without touching InitialDirectory.
        /// </summary>
        public void DoConectCtrlA(object sender, ExecutedRoutedEventArgs e)
        {
            ConDiscon(true);
        }

        private void Button_connect_Click(object sender, RoutedEventArgs e)
        {
            // Sets the start folder used by the next offline file dialog before toggling the
            // connection.
            InitialDirectory = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
            ConDiscon(true);
        }

        /// <summary>
        /// Applies the p2 gate, then starts the ID without awaiting it.
        /// </summary>
        private void Button_id_Click(object sender, RoutedEventArgs e)
        {
            string passwordWindow = string.Empty;

            if (p2 && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    labT = true;
                    AllowRemember = false;
                }
                else return;
            }
                Button_id_ClickAsync(sender, e );
        }

        /// <summary>
        /// All work runs on the UI thread through Task.Run and Dispatcher.Invoke. The first ID
        /// after a connect lays out the parameter grid; later IDs re-enter the current mode. Any
        /// failed ID closes the port through ConDiscon(false).
        /// </summary>
        private async Task  Button_id_ClickAsync(object sender, RoutedEventArgs e)
        {
            await Task.Run(() =>
           {
               Application.Current.Dispatcher.Invoke(new Action(() =>
               {
                   // Without a terminal, the ID button also connects when the port is closed.
                   if (!Properties.Settings.Default.TerminalEnabeled)
                       if (!cBelroDex.IsOpen)
                           ConDiscon(true);
                   // Leaving file mode restores the width and height saved on entry and highlights
                   // the toggles that match that width.
                   if (_OfflinePara)
                   {
                       _OfflinePara = false;

                       GridPara.Width = _WidhtOfParaGridBeforeOffline;
                       mainGrid.RowDefinitions[2].Height = _HeightOfStatusBeforeOffline;

                       if (GridPara.Width > 0)
                       {
                           button_parameters.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                       }

                       if (GridPara.Width > 360)
                       {
                           button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                       }
                   }

                   if (!_FirstIDdone)
                   {
                       //temp stop to make sure no interference with the timertick task!!!
                       MainTickTimer.Stop();
                       // Waits up to about a second, in 10 ms steps, for a tick that has claimed
                       // the slot. After 101 sleeps the claim is cleared by force; a read in
                       // flight (1) is simply released.
                       int timeout = 0;
                       while (isRunning > 1)
                       {
                           timeout += 10;
                           Thread.Sleep(10);
                           if (timeout > 1000)
                           {
                               isRunning = 0;   // the running task is forced to interrupt ...
                               break;
                           }
                       }
                       if (isRunning == 1) isRunning = 0;

                       int doid = DoID();
                       if (doid == 0)
                       {
                           StopMainTickTimer();
                           SwitchGuiState(GuiStates.IdParam);

                           // The grid takes the wide width at once and the storyboard animates
                           // from 360 to that width. Its Completed handler sets the column minimum
                           // and shows the splitter.
                           GridPara.Width = GridParaHelpWidth;
                           mainGrid.RowDefinitions[2].Height = userPrefs.StatusHeight;
                           _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;

                           myWidthAnimatedButtonStoryboard320to750.Begin(this.GridPara);

                           GridCenter.ColumnDefinitions[0].Width = new GridLength(GridParaHelpWidth);
                           GridCenter.ColumnDefinitions[0].MinWidth = 400;

                           button_parameters.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                           button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));

                           if (GridPara.Width > 0)
                           {
                               button_parameters.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                           }

                           if (GridPara.Width > 360)
                           {
                               button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                           }

                           // The fixed PASSWORD command is also what locking sends. ACODE and all
                           // values are then re-read with the access that results.
                           cBelroDex.SendCommand("PASSWORD MAD");

                           string tmp = cBelroDex.SendCommand("ACODE").Trim();
                           _ActualAcode = Int32.Parse(tmp);
                           cBelroDex.QueeryAllValues(true);
                           ChoseParametersAcordingtoACODE(_ActualAcode);

                           _PasswordEntered = false;
                           var uri = new Uri("/WPC40;component/images/001-locked-padlock.png", UriKind.Relative);
                           imgPassord.Source = new BitmapImage(uri);
                           _FirstIDdone = true;
                           this.Cursor = Cursors.Arrow;
                           MainTickTimer.Start();
                       }
                       else
                       {
                           ConDiscon(false);
                       }

                   }
                   else
                   {   //temp stop to make sure no interference with the timertick task!!!
                       MainTickTimer.Stop();
                       int timeout = 0;
                       while (isRunning > 1)
                       {
                           timeout += 10;
                           Thread.Sleep(10);
                           if (timeout > 1000)
                           {
                               isRunning = 0;   // the running task is forced to interrupt ...
                               break;
                           }
                       }
                       if (isRunning == 1) isRunning = 0;

                       int doid = DoID();
                       if (doid == 0)
                       {
                           mainGrid.RowDefinitions[2].Height = _HeightOfStatusBeforeOffline;

                           // Re-applying the current mode refreshes its content after the new ID.
                           if (_StateofUI == GuiStates.IdMonitor || _StateofUI == GuiStates.IdScope || _StateofUI == GuiStates.IdTerminal)
                               SwitchGuiState(_StateofUI);
                           // After a load from PC, the mode saved before the load is restored.
                           if (_StateofUI == GuiStates.OnlinePara)
                               SwitchGuiState(beforOnlineParaGuiStates);

                           this.Cursor = Cursors.Arrow;
                       }
                       else
                       {
                           ConDiscon(false);
                       }
                   }
               }));
           }); 
        }

        /// <summary>
        /// Reads out all combineboxes and write the selected values back to the Dictionary ListeProzessdatenSelected
        /// </summary>
        private void PreviousParameterSelectedSave()
        {
            List<LiProzessdaten> selectedProzessdaten = new List<LiProzessdaten>();

            foreach (MonitorItem mitem in MyMon.wpMonitor.Children)
            {
                LiProzessdaten prozessdaten = (LiProzessdaten)mitem.cbChoose.SelectedItem;
                if (prozessdaten.Name != "--")
                {
                    selectedProzessdaten.Add(new LiProzessdaten
                    {
                        AType = prozessdaten.AType,
                        CompFactor = prozessdaten.CompFactor,
                        GCode = prozessdaten.GCode,
                        Help = prozessdaten.Help,
                        Name = prozessdaten.Name,
                        PhysUnit = prozessdaten.PhysUnit,
                        Type = prozessdaten.Type,
                        Value = prozessdaten.Value,
                        VType = prozessdaten.VType
                    });
                }
            }

            if (ListeProzessdatenSelected.Any(r => r.Key.ToLower() == ModuleId.ToLower()))
            {
                string key = ListeProzessdatenSelected.Where(r => r.Key.ToLower() == ModuleId.ToLower()).FirstOrDefault().Key;
                ListeProzessdatenSelected[key] = selectedProzessdaten;
            }
            else
                ListeProzessdatenSelected.Add(ModuleId, selectedProzessdaten);
        }


        /// <summary>
        /// selection change permits to display the actual selected parameter in the Help box.
        /// In addition It permits to select the display type corresponding to the parameter required type.
        /// Values fixed will be shown in the text box,
        /// Option'list in a the combobox
        /// Ain will be shown in a separat text box. The Command AIN correpondents to it
        /// CC will be shown an gray text box with information. 
        /// Other type are not yet implemented like Percent values ...
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int i = 0;
            try
            {
                System.Type myType = listViewPara.SelectedItem.GetType();
                System.Reflection.PropertyInfo[] myProperties = myType.GetProperties();
                lblHelptext.Content = myProperties[4].GetValue(listViewPara.SelectedItem, null).ToString();

                byte se = byte.Parse(myProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());

                //Value type Constant
                if (se == Constants.NUMPARA)
                {
                    lbValues.Visibility = Visibility.Visible;
                    tbValue.Visibility = Visibility.Visible;
                    cbValue.Visibility = Visibility.Hidden;
                    lbAinvalues.Visibility = Visibility.Hidden;
                    tbValue.Text = myProperties[9].GetValue(listViewPara.SelectedItem, null).ToString();
                    Keyboard.Focus(tbValue);
                    tbValue.SelectAll();
                }

                //Value type option 
                if (se == Constants.TEXTPARA)
                {
                    lbValues.Visibility = Visibility.Visible;
                    tbValue.Visibility = Visibility.Hidden;
                    cbValue.Visibility = Visibility.Visible;
                    lbAinvalues.Visibility = Visibility.Hidden;
                    cbValue.Items.Clear();
                    string[] arr = (string[])myProperties[15].GetValue(listViewPara.SelectedItem, null);

                    for (int j = 0; j < arr.Length; j++)
                    {
                        cbValue.Items.Add(arr[j]);
                        // Selects the option equal to the current trimmed text; when none matches,
                        // the first option is selected.
                        if (String.Compare(arr[j], myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString().Trim()) == 0)
                        {
                            i = j;
                        }
                    }
                    cbValue.SelectedIndex = i;
                }

                //Value type Ain
                if (se == Constants.AINPARA)
                {
                    lbValues.Visibility = Visibility.Visible;
                    tbValue.Visibility = Visibility.Hidden;
                    cbValue.Visibility = Visibility.Hidden;
                    lbAinvalues.Visibility = Visibility.Visible;
                    lbAinvalues.Content = myProperties[10].GetValue(listViewPara.SelectedItem, null);
                }

                //Value type CC
                if (se == Constants.CCPARA)
                {
                    lbValues.Visibility = Visibility.Hidden;
                    tbValue.Visibility = Visibility.Hidden;
                    cbValue.Visibility = Visibility.Hidden;
                    lbAinvalues.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enter edits the selected parameter in the type-specific dialog.
        /// </summary>
        private void ListViewPara_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                EditParameter();
            }
        }

        private void ListViewPara_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            EditParameter();
        }


        /// <summary>
        /// Switches the device's mode when a category button that is not already highlighted is
        /// clicked. The highlight colour marks the active category. Afterwards ACODE and all values
        /// are re-read, the list is refiltered and the value editor is cleared.
        /// </summary>
        private void Button_Kategorie_click(object sender, RoutedEventArgs e)
        {
            SolidColorBrush brushsendstart = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
            SolidColorBrush brushsenddone = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));

            Button wrapBut = (Button)sender;
            SolidColorBrush brDo = (SolidColorBrush)wrapBut.Background;

            if (!ColorEquals(brDo, brushsendstart))
            {
                foreach (Button item in Stp_Category.Children)
                {
                    item.Background = brushsenddone;
                }
                wrapBut.Background = brushsendstart;

                // Doubled underscores are halved back to the device's mode name.
                cBelroDex.SendCommand("MODE " + wrapBut.Content.ToString().Replace("__", "_"));

                _ActualAcode = Int32.Parse(cBelroDex.SendCommand("ACODE"));
                cBelroDex.QueeryAllValues(true);
                ChoseParametersAcordingtoACODE(_ActualAcode);

                tbValue.Visibility = Visibility.Hidden;
                cbValue.Visibility = Visibility.Hidden;
                lbAinvalues.Visibility = Visibility.Hidden;
                lblHelptext.Content = "";
                lbValues.Visibility = Visibility.Hidden;
                tbValue.Text = "";
                cbValue.Items.Clear();
                lbAinvalues.Content = "";
                listViewPara.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Sends "&lt;command&gt; &lt;value&gt;" for an analog slider.
        /// </summary>
        private void RCValueChanged(object sender, ValueChangedArgs e)
        {
            cBelroDex.SendCommand(e.Name + " " + e.Value);
        }

        /// <summary>
        /// Builds the full output word from every checked box's Bitposition mask and sends it at
        /// once. Example: masks 0x01 and 0x04 checked give "RC:S 5".
        /// </summary>
        private void DIOchanged(object sender, RoutedEventArgs e)
        {
            RcDiItem ritem;
            short buf = 0;

            if (cBelroDex.DigitalRcHeaders[0] != null)
            {
                for (int i = 0; i < StpDCleft.Children.Count; i++)
                {
                    if (StpDCleft.Children[i] is RcDiItem)
                    {
                        ritem = (RcDiItem)StpDCleft.Children[i];

                        if (ritem.CbIsChecked)
                        {
                            buf |= ritem.Bitposition;
                        }
                    }
                }

                for (int i = 0; i < StpDCright.Children.Count; i++)
                {
                    if (StpDCright.Children[i] is RcDiItem)
                    {
                        ritem = (RcDiItem)StpDCright.Children[i];

                        if (ritem.CbIsChecked)
                        {
                            buf |= ritem.Bitposition;
                        }
                    }
                }
            }
            else
            {
                foreach (RcDiItem item in wpDigitalIO.Children)
                {
                    if (item.CbIsChecked)
                    {
                        buf |= item.Bitposition;
                    }
                }
            }

            cBelroDex.SendCommand("RC:S " + buf);
        }

        /// <summary>
        /// Any key tints the box pink until Enter sends the text and turns it white again.
        /// </summary>
        private void TbValue_KeyDown(object sender, KeyEventArgs e)
        {
            tbValue.Background = new SolidColorBrush(Color.FromArgb(255, 249, 182, 182));
            if (e.Key == Key.Return)
            {
                tbValue.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                if (!_OfflinePara)
                {
                    WritebackChangedParam(tbValue.Text);
                }
                else
                {
                    WritebackChangedParamOffline(tbValue.Text);
                }
            }
        }

        /// <summary>
        /// Blocks typed characters other than digits, '.', ',' and '-'. CheckNumValue still rejects
        /// non-integers such as "1.5".
        /// </summary>
        private void TbValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new Regex("[^0-9.,-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// A click on an unfocused box only focuses it, so the next handler can select the whole
        /// text.
        /// </summary>
        private void TbValue_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (!textBox.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    textBox.Focus();
                }
            }
        }

        private void TbValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Closing the dropdown writes the shown text back even when it has not changed.
        /// </summary>
        private void CbValue_DropDownClosed(object sender, EventArgs e)
        {
            if (!_OfflinePara)
            {
                WritebackChangedParam(cbValue.Text);
            }
            else
            {
                WritebackChangedParamOffline(cbValue.Text);
            }
        }

        /// <summary>
        /// Acts on three widths: 360 and anything wider collapse to 0, and 0 opens to 360. Widths
        /// strictly between 0 and 360, for example during an animation, are ignored.
        /// </summary>
        private void Button_Expand_parameters_Click(object sender, RoutedEventArgs e)
        {
            if (GridPara.Width == 360)
            {
                GridCenter.ColumnDefinitions[0].MinWidth = 0;
                GridCenter.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Auto);
                myWidthAnimatedButtonStoryboard320to0.Begin(this.GridPara);

                button_parameters.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                ParameterSplitter.Visibility = Visibility.Collapsed;
            }
            else if (GridPara.Width > 360)
            {
                ParameterSplitter.Visibility = Visibility.Collapsed;
                GridCenter.ColumnDefinitions[0].MinWidth = 0;
                GridCenter.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Auto);
                myWidthAnimatedButtonStoryboard750to0.Begin(this.GridPara);

                button_parameters.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            }
            else if (GridPara.Width == 0)
            {
                GridCenter.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Auto);
                myWidthAnimatedButtonStoryboard0to320.Begin(this.GridPara);

                button_parameters.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
                ParameterSplitter.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggles the help column: 360 widens to GridParaHelpWidth and anything wider narrows back
        /// to 360.
        /// </summary>
        private void Button_Expand_parameters_help_Click(object sender, RoutedEventArgs e)
        {
            if (GridPara.Width == 360)
            {
                GridCenter.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Auto);
                myWidthAnimatedButtonStoryboard320to750.Begin(this.GridPara);

                button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(255, 185, 209, 234));
            }
            else if (GridPara.Width > 360)
            {
                ParameterSplitter.Visibility = Visibility.Collapsed;
                GridCenter.ColumnDefinitions[0].MinWidth = 0;
                GridCenter.ColumnDefinitions[0].Width = new GridLength(0, GridUnitType.Auto);
                myWidthAnimatedButtonStoryboard750to320.Begin(this.GridPara);

                button_parameters_help.Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            }
        }

        /// <summary>
        /// A carriage return is sent before polling starts again.
        /// </summary>
        private void Button_monitor_Click(object sender, RoutedEventArgs e)
        {
            if (!MainTickTimer.IsRunning)
            {
                cBelroDex.SendCommand("\r");
                MainTickTimer.Start();
            }
            SwitchGuiState(GuiStates.IdMonitor);
        }

        /// <summary>
        /// Creates the scope on first use. An existing scope is re-initialised after offline use,
        /// or when any of its signals is missing from the current module.
        /// </summary>
        private void Button_scope_Click(object sender, RoutedEventArgs e)
        {
            if (!_OfflinePara)
            {
                if (!MainTickTimer.IsRunning)
                {
                    cBelroDex.SendCommand("\r");
                    MainTickTimer.Start();
                }
            }

            if (Myscope == null)
            {
                Myscope = new Scope(false);
                Myscope.InitScope();
            }
            else
            {
                if (Myscope.OfflineMode)
                {
                    Myscope.OfflineMode = false;
                    Myscope.InitScope();
                }
                else
                {
                    bool reini = false;
                    foreach (LiProzessdaten item in Myscope.currentLiProzessdatens)
                    {
                        if (!cBelroDex.ListeProzessData.Any(r => r.Name == item.Name))
                        {
                            reini = true;
                            break;
                        }
                    }
                    if (reini)
                        Myscope.InitScope();
                }
            }

            SwitchGuiState(GuiStates.IdScope);
            if (!_OfflinePara)
            {
                MainTickTimer.Start();
            }
        }

        /// <summary>
        /// Applies the p1 gate unless the terminal was already entered. The switch happens only
        /// when the terminal is enabled in the settings.
        /// </summary>
        private void Button_shell_Click(object sender, RoutedEventArgs e)
        {
            string passwordWindow = string.Empty;

            if (p1 && !labT && !terShell)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    labT = true;
                    AllowRemember = false;
                }
                else return;
            }

            if (Properties.Settings.Default.TerminalEnabeled)
            {
                SwitchGuiState(GuiStates.IdTerminal);
            }
        }

        /// <summary>
        /// The settings dialog receives the current mode number and opens on its first tab. While
        /// disconnected, the baud field is refreshed afterwards.
        /// </summary>
        private void Button_Settings_Click(object sender, RoutedEventArgs e)
        {
            if (windowSettings == null)
            {
                windowSettings = new WindowSettings();
            }
            windowSettings.InitWindow((int)_StateofUI);
            windowSettings.tabControl.SelectedIndex = 0;
            windowSettings.Owner = this;
            windowSettings.ShowDialog();
            if (!cBelroDex.IsOpen)
            {
                if (Properties.Settings.Default.AutoBaud)
                    sbiBaudrate.Content = Properties.Settings.Default.DesiredBaudrateString;
                else
                    sbiBaudrate.Content = Properties.Settings.Default.Baudrate;
            }
        }

        /// <summary>
        /// Enables remote control after the p5 gate and a confirmation. The mode is written, then
        /// read back to verify. On success every wrap-panel output is unchecked, the word 0 is sent
        /// and the sliders are reloaded.
        /// </summary>
        private void LblRcEnable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string verifizieren = "";
            string passwordWindow = string.Empty;

            if (p5 && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    AllowRemember = false;
                    labT = true;
                }
                else return;
            }

            _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgRcWarningOn", "Message");
            _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgRcWarningOn", "Title");
            MessageBoxResult result = MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.YesNo, MessageBoxImage.Hand);
            if (result == MessageBoxResult.Yes)
            {
                cBelroDex.SendCommand("RC:M 1");

                verifizieren = cBelroDex.SendCommand("RC:M").Trim();

                   if (Convert.ToByte(verifizieren) == 1)
                {
                    GridRC.IsEnabled = true;
                    GridRC.Opacity = 1;
                    LblRcDisable.Visibility = Visibility.Visible;
                    LblRcEnable.Visibility = Visibility.Hidden;

                    foreach (RcDiItem item in wpDigitalIO.Children)
                    {
                        item.CbIsChecked = false;
                    }
                    cBelroDex.SendCommand("RC:S 0");

                    foreach (RcItem item in stpAnalog.Children)
                    {
                        verifizieren = cBelroDex.SendCommand(item.NameRc).Trim();
                        item.slider.Value = Convert.ToInt16(verifizieren);
                    }
                }
            }
        }

        /// <summary>
        /// Disables remote control after a confirmation; the controls grey out only when the
        /// readback confirms 0.
        /// </summary>
        private void LblRcDisable_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgRcWarningOff", "Message");
            _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgRcWarningOff", "Title");
            string verifizieren = "";
            MessageBoxResult result = MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.YesNo, MessageBoxImage.Hand);
            if (result == MessageBoxResult.Yes)
            {
                cBelroDex.SendCommand("RC:M 0");
                verifizieren = cBelroDex.SendCommand("RC:M").Trim();
                if (Convert.ToByte(verifizieren) == 0)
                {
                    GridRC.IsEnabled = false;
                    GridRC.Opacity = 0.7;
                    LblRcDisable.Visibility = Visibility.Hidden;
                    LblRcEnable.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Stores the current values in the device, then clears every unsaved flag in both lists.
        /// </summary>
        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            cBelroDex.SendCommand("SAVE");

            foreach (LiCommands item in listeCommandsAnz)
            {
                item.UnsavedChange = false;
            }

            foreach (LiCommands item in cBelroDex.ListeCommands)
            {
                item.UnsavedChange = false;
            }

            ICollectionView listCollectionView = CollectionViewSource.GetDefaultView(listeCommandsAnz);
            listCollectionView.Refresh();
            _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamSaved", "Message");
            _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamSaved", "Title");
            MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Information);

        }

        /// <summary>
        /// LOADBACK is followed by a full DoID, after which the previous mode is restored. The
        /// literal "\n" marker in the translated text is replaced with "Loadback" plus a newline.
        /// </summary>
        private void Button_load_Click(object sender, RoutedEventArgs e)
        {
            GuiStates tempPara = _StateofUI;
            _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamLoadRelease", "Message");
            _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamLoadRelease", "Title");
            MessageBoxResult result = MessageBox.Show(_Message.Replace("\\n", "Loadback\n"), _Title, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.OK)
            {
                cBelroDex.SendCommand("LOADBACK");
                DoID();
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamLoad", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamLoad", "Title");
                SwitchGuiState(tempPara);
                this.Cursor = null;
                MessageBox.Show(_Message.Replace("\\n", "Loadback\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Resets the device to defaults after the p3 gate and a confirmation, then flags every
        /// changed value as unsaved.
        /// </summary>
        private void Button_default_Click(object sender, RoutedEventArgs e)
        {
            string passwordWindow = string.Empty;
            if (p3 && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    AllowRemember = false;
                    labT = true;
                }
                else return;
            }

            GuiStates tempPara = _StateofUI;

            // A snapshot of the list taken before DEFAULT and the re-ID, so old values can be
            // compared by position.
            List<LiCommands> compare = new List<LiCommands>(cBelroDex.ListeCommands);

            MessageBoxResult result = MessageBox.Show("Achtung, die aktuellen Parameter werden mit DEFAULT-Daten überschrieben.", "WARNING", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
            if (result == MessageBoxResult.OK)
            {
                cBelroDex.SendCommand("DEFAULT");
                DoID();

                int i = 0;
                foreach (LiCommands item in compare)
                {
                    // Entries are compared by index, so both lists must have the same order and
                    // length. AIN entries are never flagged.
                    if ((item.NumPara != cBelroDex.ListeCommands[i].NumPara || item.TextPara != cBelroDex.ListeCommands[i].TextPara))
                    {
                        if (!item.Name.Contains("AIN"))
                        {
                            cBelroDex.ListeCommands[i].UnsavedChange = true;
                        }
                    }
                    i++;
                }
                ChoseParametersAcordingtoACODE(_ActualAcode);
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamDefault", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgParamDefault", "Title");
                SwitchGuiState(tempPara);
                this.Cursor = null;
                MessageBox.Show(_Message.Replace("DDD\\n", "Default"), _Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Clears the terminal to the prompt character.
        /// </summary>
        private void Button_clear_shell_Click(object sender, RoutedEventArgs e)
        {
            Recda.RecChar = ">";
        }

        /// <summary>
        /// Replaces the whole terminal text with the chosen file's contents.
        /// </summary>
        private void Button_load_shell_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Title = "Load text";
            dlg.Filter = "TXT|*.txt";

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                using (StreamReader loadreader = new StreamReader(dlg.FileName))
                {
                    Recda.RecChar = loadreader.ReadToEnd();
                }
            }
        }

        private void Button_save_shell_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();

            sfd.Title = "Save text";
            sfd.Filter = "txt|*.txt";
            sfd.FileName = _AppName + "terminalData";
            sfd.OverwritePrompt = true;

            Nullable<bool> result = sfd.ShowDialog();

            if (result == true)
            {
                using (StreamWriter str = new StreamWriter(sfd.FileName))
                {
                    for (int i = 0; i < MyTerm.textBox.LineCount; i++)
                    {
                        // Carriage returns are removed from each line before it is written,
                        // leaving one line ending per line.
                        str.WriteLine(MyTerm.textBox.GetLineText(i).Replace("\r",""));
                    }
                }
            }
        }

        /// <summary>
        /// Prints one FixedPage with no pagination. It holds a header with the module ID and a
        /// German-formatted timestamp, the terminal text, and then each displayed parameter name
        /// padded to 15 columns followed by its text value.
        /// </summary>
        private void Button_print_Click(object sender, RoutedEventArgs e)
        {
            DateTime expdate = DateTime.Now;
            CultureInfo cult = new CultureInfo("de-DE");

            PrintDialog printDlg = new PrintDialog();
            Nullable<bool> print = printDlg.ShowDialog();
            if (print != true)
            {
                return;
            }

            System.Windows.Documents.FixedDocument fixDoc = new FixedDocument();

            fixDoc.DocumentPaginator.PageSize = new Size(printDlg.PrintableAreaWidth, printDlg.PrintableAreaHeight);

            FixedPage page = new FixedPage();
            page.Width = fixDoc.DocumentPaginator.PageSize.Width;
            page.Height = fixDoc.DocumentPaginator.PageSize.Height;

            TextBlock text = new TextBlock()
            {
                Text = _AppName + " Print\n\rModule:  " + sbiID.Content + "\n\rPrinted on:   " + expdate.ToString(cult) + "\n\r" + MyTerm.textBox.Text,

                FontSize = 12,
                FontFamily = new System.Windows.Media.FontFamily("Courier New"),
                Margin = new Thickness(40),

            };

            foreach (LiCommands item in listeCommandsAnz)
            {
                text.Text += item.Name;
                // Example: "SPEED" (5 characters) gets 10 spaces; names of 15 characters or more
                // get none.
                for (int i = 0; i < 15 - item.Name.Length; i++)
                {
                    text.Text += " ";
                }
                text.Text += item.TextPara + "\n";
            }
            page.Children.Add(text);

            PageContent pageContent = new System.Windows.Documents.PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);

            fixDoc.Pages.Add(pageContent);
            printDlg.PrintDocument(fixDoc.DocumentPaginator, _AppName + " Printout");     
        }

        private void MiOpenBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Opens the manufacturer's website string through the shell.
            Process.Start(_ManufWebsite);
        }

        private void MiAbout_Click(object sender, RoutedEventArgs e)
        {
            WindowAbout windowAbout = new WindowAbout();
            windowAbout.Owner = this;
            windowAbout.ShowDialog();
        }

        /// <summary>
        /// Loads the first module of a parameter file into the list in file mode. The timer stops,
        /// the lists are cleared and a fixed access code is used. A cancelled dialog still ends in
        /// file mode with empty lists.
        /// </summary>
        private void MnuOpenOfflineFile_Click(object sender, RoutedEventArgs e)
        {
            _OfflinePara = true;

            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;

            GridPara.Width = 750;
            myWidthAnimatedButtonStoryboard320to750.Begin(this.GridPara);
            if (MainTickTimer.IsRunning)
            {
                MainTickTimer.Stop();
            }
            ClearODandResetUI();
            MyOfflinewindow = new offlineParaWindow(_OfflinePara);
            // The fixed offline access code passed to ChoseParametersAcordingtoACODE.
            _ActualAcode = 0x7fffff7f;
            MyOfflinewindow.Id = ModuleId;

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content");
            // Example: FileType "par" gives the filter "PAR files (*.par)|*.par".
            dlg.Filter = _FileName.ToUpper() + " files (*." + _FileName.ToLower() + ")|*." + _FileName.ToLower();
            if (!string.IsNullOrEmpty(InitialDirectory))
            {
                dlg.InitialDirectory = InitialDirectory;
                InitialDirectory = "";
            }
            

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                MyOfflinewindow.tbNotes.Clear();
                MyOfflinewindow._FilenameAndPath = dlg.FileName;
                MyOfflinewindow.Get_modules_in_file(MyOfflinewindow._FilenameAndPath);
                MyOfflinewindow.Filename = System.IO.Path.GetFileName(MyOfflinewindow._FilenameAndPath);
                MyOfflinewindow.cbModules.SelectedIndex = 0;
                int index = MyOfflinewindow.cbModules.SelectedIndex;
                if (index < 0)
                {
                    index = 0;
                }

                // Reads module 0, since the selection index was just set to 0.
                ReadParametersFromFileAsync(dlg.FileName, index);

                MyOfflinewindow._enableBurnLocal = true;
                MyOfflinewindow.tbfailure.Text = "";
                if (_OfflinePara)
                {
                    AppWindow.SwitchGuiState(GuiStates.OfflinePara);
                    MyOfflinewindow.Close();
                }
                else
                    MyOfflinewindow.button_download.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            else
                MyOfflinewindow.Close();

            SwitchGuiState(GuiStates.OfflinePara);
        }

        /// <summary>
        /// Writes the displayed parameters to a file. With the password entered every parameter is
        /// written, otherwise the fixed offline set.
        /// </summary>
        private void MnuSaveOfflineFile_Click(object sender, RoutedEventArgs e)
        {
            _OfflinePara = true;

            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;

            GridPara.Width = 750;
            if (MainTickTimer.IsRunning)
            {
                MainTickTimer.Stop();
            }

            if (_PasswordEntered)
                _ActualAcode = int.MaxValue;
            else
            {
                _ActualAcode = 0x7fffff7f;
            }
            ChoseParametersAcordingtoACODE(_ActualAcode);

            // The offline window must exist; its previous Id is kept, because _OfflinePara is true
            // here.
            string Filename = MyOfflinewindow.Id;
            MyOfflinewindow.Clear();

            if (_OfflinePara)
                MyOfflinewindow.Id = Filename;
            else
                MyOfflinewindow.Id = ModuleId;

            bool moduleFound = false;
            int moduleIndex = 0;
            string Note = "";

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            dlg.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogSave", "Content");
            dlg.Filter = _FileName + "|*."+_FileName;
            dlg.FileName = MyOfflinewindow.Id;
            dlg.OverwritePrompt = true;
            if (!string.IsNullOrEmpty(InitialDirectory))
            {
                dlg.InitialDirectory = InitialDirectory;
                InitialDirectory = "";
            }
            

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                XmlDocument newDoc = new XmlDocument();
                XmlNode node;

                if (!File.Exists(dlg.FileName))
                {
                    XDocument xmldoc = new XDocument(
                    new XElement("GARRORIO-ModulCmdList",
                    new XAttribute("version", "1.1")));
                    xmldoc.Save(dlg.FileName);
                    newDoc.Load(dlg.FileName);
                }
                else
                {
                    // When the root element has the expected name, RemoveAll also drops its
                    // attributes and children. The search below then finds no entry, and
                    // WriteOffline gets the child count 0.
                    newDoc.Load(dlg.FileName);
                    XmlElement root = newDoc["GARRORIO-ModulCmdList"];
                    if (root != null)
                        root.RemoveAll();
                }
                node = newDoc.LastChild;

                //Look for same ID and Note     
                foreach (XmlNode xitem in node)
                {
                    // A module matches when its ID, with newlines removed, equals ModuleId and its
                    // Note equals the empty Note used here.
                    if (Regex.Replace(xitem.Attributes["ID"].Value, @"\r\n?|\n", "") == ModuleId)
                    {
                        if (xitem.Attributes["Note"].Value == Note)
                        {
                            moduleFound = true;
                            break;
                        }
                    }
                    moduleIndex++;
                }

                if (moduleFound)
                {
                    cBelroDex.WriteOffline(dlg.FileName, moduleIndex, ModuleId, Note);
                }
                else
                {
                    cBelroDex.WriteOffline(dlg.FileName, node.ChildNodes.Count, ModuleId, Note);
                }
            }
        }

        /// <summary>
        /// Stops polling, switches the scope to offline use and loads recorded data into it.
        /// </summary>
        private void MnuOpenScopeFile_Click(object sender, RoutedEventArgs e)
        {
            if (MainTickTimer.IsRunning)
            {
                MainTickTimer.Stop();
            }

            if (Myscope == null)
            {
                Myscope = new Scope(true);
            }
            else
            {
                Myscope.OfflineMode = true;
                Myscope.InitScope();
            }
            SwitchGuiState(GuiStates.OfflineScope);
            Myscope.ReadExcelData();
        }

        /// <summary>
        /// Toggles the password state. Online, the plain password goes to the device and a reply
        /// containing "OK" unlocks. Offline, the upper-cased entry is compared with a fixed string.
        /// Unlocking shows the hidden categories and widens the access code; locking hides them
        /// again.
        /// </summary>
        private void Button_password_Click(object sender, RoutedEventArgs e)
        {
            if (!_PasswordEntered)
            {
                string passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow == null || passwordWindow == string.Empty)
                {
                    return;
                }
                if (!_OfflinePara)
                {
                    string tmp = cBelroDex.SendCommand("PASSWORD " + passwordWindow);
                    if (tmp.Contains("OK"))
                    {
                        _PasswordEntered = true;
                        var uri = new Uri("/WPC40;component/images/002-padlock.png", UriKind.Relative);
                        imgPassord.Source = new BitmapImage(uri);

                        if (modulSupportPassword)
                        {
                            foreach (var item in Stp_Category.Children)
                            {
                                if(item is Button && ((Button)item).Content.ToString().ToLower() != "no")
                                    ((Button)item).Visibility = Visibility.Visible;
                            }
                        }

                        _ActualAcode = Int32.Parse(cBelroDex.SendCommand("ACODE").Trim());

                        cBelroDex.QueeryAllValues(true);
                        ChoseParametersAcordingtoACODE(_ActualAcode);
                    }
                }
                else
                {
                    if(passwordWindow.ToUpper() == "<OFFLINE_PASSWORD>")
                    {
                        _PasswordEntered = true;
                        var uri = new Uri("/WPC40;component/images/002-padlock.png", UriKind.Relative);
                        imgPassord.Source = new BitmapImage(uri);
                        _ActualAcode = int.MaxValue;
                        ChoseParametersAcordingtoACODE(_ActualAcode);
                    }
                }
            }
            else
            {
                if (!_OfflinePara)
                {
                    _PasswordEntered = false;
                    var uri = new Uri("/WPC40;component/images/001-locked-padlock.png", UriKind.Relative);
                    imgPassord.Source = new BitmapImage(uri);
                    cBelroDex.SendCommand("PASSWORD MAD");
                    var unselectedBrush = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
                    if (modulSupportPassword)
                    {
                        foreach (var item in Stp_Category.Children)
                        {
                            // Each locked category is hidden and unhighlighted. The "no" button
                            // loses its highlight before its click is raised, so
                            // Button_Kategorie_click switches the device to that mode.
                            if (item is Button && ((Button)item).Content.ToString().ToLower() != "no")
                            {
                                ((Button)item).Visibility = Visibility.Collapsed;
                                ((Button)item).Background = unselectedBrush;
                            }
                            else if (item is Button && ((Button)item).Content.ToString().ToLower() == "no")
                            {
                                ((Button)item).Background = unselectedBrush;
                                ((Button)item).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            }
                        }
                    }

                    _ActualAcode = Int32.Parse(cBelroDex.SendCommand("ACODE").Trim());
                    cBelroDex.QueeryAllValues(true);
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                    _ActualAcode = Int32.Parse(cBelroDex.SendCommand("ACODE").Trim());
                    cBelroDex.QueeryAllValues(true);
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                }
                else
                {
                    _PasswordEntered = false;
                    var uri = new Uri("/WPC40;component/images/001-locked-padlock.png", UriKind.Relative);
                    imgPassord.Source = new BitmapImage(uri);
                    _ActualAcode = 0x7fffff7f;
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                }
            }
        }

        /// <summary>
        /// Opens the manual that matches the stored language; unknown cultures fall back to the
        /// German file.
        /// </summary>
        private void MiHelp_Click(object sender, RoutedEventArgs e)
        {
            string _pdfFile = _AppDir + "Manuals/Manual_DE.pdf";

            if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("de-DE"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_DE.pdf";
            }
            else if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("en-US"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_EN.pdf";
            }
            else if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("es-ES"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_ES.pdf";
            }
            else if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("fr-FR"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_FR.pdf";
            }
            else if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("ru-RU"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_RU.pdf";
            }
            else if (Properties.Settings.Default.Language == CultureInfo.GetCultureInfo("zh-CHS"))
            {
                _pdfFile = _AppDir + "Manuals/Manual_CHS.pdf";
            }
            Process.Start(_pdfFile);
        }
        /// <summary>
        /// Opens Manuals/&lt;name&gt;.pdf through the shell for a help menu entry.
        /// </summary>
        public void OpenHelpFiles(object param)
        {
            string _pdfFile = _AppDir + "Manuals/" + param.ToString() + ".pdf";
            Process.Start(_pdfFile);
        }


        /// <summary>
        /// Checks the LatencyTimer dword value in key FTDIBUS\...\0000\Device Parameters of the chosen port; if it is greater than 2 the latency setter can be started to correct it
        /// </summary>
        /// <param name="port"></param>
        private void CheckLatencyTimer(string port)
        {
            string registryKey, registryKeyComplete;
            int find = 0;

            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS");

            try
            {
                string[] parts = localMachine.GetSubKeyNames();
                for (int i = 0; i <= parts.Length - 1; ++i)
                {
                    registryKey = "SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS\\" + parts[i] + "\\0000\\Device Parameters\\";
                    registryKeyComplete = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + registryKey, "PortName", -1);
                    // Port names compare trimmed and case-insensitively, so "com3 " matches
                    // "COM3".
                    if (registryKeyComplete.ToLower().Trim() == port.ToLower().Trim())
                    {
                        find = (int)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + registryKey, "LatencyTimer", -1);
                        if (find > 2)
                        {
                            _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatency", "Message");
                            _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatency", "Title");
                            MessageBoxResult result = MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.YesNo, MessageBoxImage.Hand);
                            if (result == MessageBoxResult.Yes)
                            {
                                string curDirectory = System.IO.Directory.GetCurrentDirectory();
                                ProcessStartInfo psa = new ProcessStartInfo((curDirectory + "\\WPClatencySetter.EXE"), "\"SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS\\" + parts[i] + "\\0000\\Device Parameters\"");
                                psa.UseShellExecute = true;
                                psa.Verb = "runas";
                                LatencySetterProzess = new Process();
                                LatencySetterProzess.EnableRaisingEvents = true;
                                LatencySetterProzess.StartInfo = psa;
                                // The tool is not waited for; Process_Exited reports its result
                                // later.
                                LatencySetterProzess.Exited += new EventHandler(Process_Exited);
                                LatencySetterProzess.Start();
                            }
                        }
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencyError", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencyError", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n") + "\n" + ex.ToString(), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Raised on a pool thread when the latency tool ends; exit code 0 counts as success.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            if (LatencySetterProzess.ExitCode == 0)
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencySuccess", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencySuccsess", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencyError", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgLatencyError", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        

        /// <summary>
        /// Maps the negotiated baud, the duplex mode and a timebase to a tick period. ConDiscon
        /// passes 1000, giving 200 ms at 9600, 120 ms at 19200 full duplex, 200 ms in half duplex,
        /// 100 ms at 38400, 70 ms at 57600 and 50 ms at 115200. Any other baud gets 200 ms.
        /// </summary>
        public static void SetTimerIntervall(int baud, int timebase)
        {
            switch (baud)
            {
                case 9600:
                    if (timebase == 2000)
                    {
                            MainTickTimer.Period = 200;
                    }
                    else if (timebase >= 5000)
                    {
                            MainTickTimer.Period = 200;
                    }
                    else
                    {
                            MainTickTimer.Period = 200;
                    }
                    break;
                case 19200:
                    if (cBelroDex.HalfDuplex)
                    {
                        if (timebase == 2000)
                        {
                            MainTickTimer.Period = 200;
                        }
                        else if (timebase == 5000)
                        {
                            MainTickTimer.Period = 200;
                        }
                        else 
                        {
                                MainTickTimer.Period = 200;
                        }
                    }
                    else
                    {
                        if (timebase == 2000)
                        {
                            MainTickTimer.Period = 120;
                        }
                        else if (timebase == 5000)
                        {
                            MainTickTimer.Period = 120;
                        }
                        else
                        {
                            MainTickTimer.Period = 120;
                        }
                    }
                    break;
                case 38400:
                    if (timebase == 2000)
                    {
                            MainTickTimer.Period = 100;
                    }
                    else if (timebase == 5000)
                    {
                            MainTickTimer.Period = 100;
                    }
                    else
                    {
                            MainTickTimer.Period = 100;
                    }
                    break;
                case 57600:
                    if (timebase == 1000)
                    {
                            MainTickTimer.Period = 70;
                    }
                    else if (timebase == 2000)
                    {
                            MainTickTimer.Period = 100;
                    }
                    else if (timebase >= 5000)
                    {
                            MainTickTimer.Period = 200;
                    }
                    else
                    {
                            MainTickTimer.Period = 50;
                    }
                    break;
                case 115200:
                    if (timebase == 2000)
                    {
                            MainTickTimer.Period = 70;
                    }
                    else if (timebase >= 5000)
                    {
                            MainTickTimer.Period = 150;
                    }
                    else
                    {
                            MainTickTimer.Period = 50;
                    }
                    break;
                default:
                    MainTickTimer.Period = 200;
                    break;
            }
        }

        /// <summary>
        /// Opens the dialog for the selected parameter's type and writes the result back, online or
        /// offline. LG and MODE skip the p3 gate. On any exception the cursor is reset and, online,
        /// polling restarts.
        /// </summary>
        private void EditParameter()
        {
            byte se = 0;
            WindowInputCC InputWindowCC = null;
            string[] stringSeparators = new string[] { " ", "  " };
            try
            {
                System.Type myType = listViewPara.SelectedItem.GetType();
                System.Reflection.PropertyInfo[] myProperties = myType.GetProperties();

                // Property 2 is the command name, as in WritebackChangedParam.
                if (myProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() != "LG" && myProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() != "MODE")
                {
                    string passwordWindow = string.Empty;
                    if (p3 && !labT)
                    {
                        AllowRemember = true;
                        passwordWindow = WindowPassword.EnsureExecute();
                        AllowRemember = false;
                        if (passwordWindow != null && passwordWindow != string.Empty)
                        {
                            passwordWindow = hash(passwordWindow);
                            if (passwordWindow != lab)
                            {
                                MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            AllowRemember = false;
                            labT = true;
                        }
                        else
                            return;
                    }
                }
                lblHelptext.Content = myProperties[4].GetValue(listViewPara.SelectedItem, null).ToString();

                se = byte.Parse(myProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());
                LiCommands comm = listViewPara.Items[listViewPara.SelectedIndex] as LiCommands;

                if (se == Constants.NUMPARA || se == Constants.TEXTPARA)
                {
                    WindowInputTextNum InputWindow = new WindowInputTextNum((LiCommands)listViewPara.SelectedItem);
                    InputWindow.Owner = this;
                    Nullable<bool> result = InputWindow.ShowDialog();
                    if (result == true)
                    {
                        if (!_OfflinePara)
                        {
                            // The dialog edits the selected item, so its value property is read
                            // back after the dialog closes.
                            WritebackChangedParam(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                        else
                        {
                            WritebackChangedParamOffline(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                    }
                }

                if (se == Constants.AINPARA)
                {
                    WindowInputAin InputWindow = new WindowInputAin((LiCommands)listViewPara.SelectedItem);
                    InputWindow.Owner = this;
                    Nullable<bool> result = InputWindow.ShowDialog();
                    if (result == true)
                    {
                        if (!_OfflinePara)
                        {
                            WritebackChangedParam(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                        else
                        {
                            WritebackChangedParamOffline(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                    }
                }

                if (se == Constants.CCPARA)
                {
                    LiCommands ccCommand = (LiCommands)listViewPara.SelectedItem;
                    this.Cursor = Cursors.Wait;

                    if (!_OfflinePara)
                    {
                        // Online, the curve points are fetched from the device before the dialog
                        // shows them.
                        cBelroDex.QueeryCCValues(ccCommand);
                    }

                    InputWindowCC = new WindowInputCC((LiCommands)listViewPara.SelectedItem);
                    InputWindowCC.Owner = this;
                    this.Cursor = Cursors.Arrow;

                    if (InputWindowCC != null)
                    {
                        Nullable<bool> result = InputWindowCC.ShowDialog();
                        if (result == true)
                        {
                            if (!_OfflinePara)
                            {
                                WritebackChangedParam(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                            }
                            else
                            {
                                WritebackChangedParamOffline(myProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                            }
                        }
                    }
                }

                // Under virtualization the row may have no container, so it is scrolled into view
                // and looked up again before being refocused.
                ListViewItem item = (ListViewItem)listViewPara.ItemContainerGenerator.ContainerFromItem(comm);
                if (item == null)
                {
                    listViewPara.ScrollIntoView(comm);
                    item = (ListViewItem)listViewPara.ItemContainerGenerator.ContainerFromItem(comm);
                }
                if (item != null)
                {
                    item.Focus();
                }
            }
            catch (Exception)
            {
                this.Cursor = Cursors.Arrow;
                if (!_OfflinePara)
                {
                    // a failed writeback may have stopped the tick timer that it restarts at its end
                    EnableMainTickTimer(true);
                }
            }
            this.Cursor = Cursors.Arrow;
        }

        //Update  the Commandlist and reaquire all values
        internal void refreshParamList(string comandName)
        {
            LiCommands Command = listeCommandsAnz.FirstOrDefault(r => r.Name == comandName);

            LiCommands findItemCommands = cBelroDex.ListeCommands.FirstOrDefault(r => r.Name == comandName);
            if (findItemCommands == null)
                return;

            byte se = byte.Parse(findItemCommands.Type.ToString());

            //Value type Constant
            if (se == Constants.NUMPARA)
            {
                string rev = cBelroDex.SendCommand(comandName).Trim();
                findItemCommands.TextPara = rev;
                // Int32.Parse throws on a reply that is not an integer.
                findItemCommands.NumPara = Int32.Parse(rev);
                findItemCommands.UnsavedChange = true;

                //Only refresh later called from new ( Menu WK)
                if (Command != null)
                {
                    listViewPara.ItemsSource = null;
                    listViewPara.ItemsSource = listeCommandsAnz;
                }
            }

            //Value type option 
            if (se == Constants.TEXTPARA)
            {
                string rev = cBelroDex.SendCommand(comandName).Trim();
                findItemCommands.TextPara = rev;
                findItemCommands.UnsavedChange = true;

                //Only refresh later called from new ( Menu WK)
                if (Command != null)
                {
                    listViewPara.ItemsSource = null;
                    listViewPara.ItemsSource = listeCommandsAnz;
                }
            }

            //Value type Ain
            if (se == Constants.AINPARA)
            {
                string rev = cBelroDex.SendCommand(comandName);
                if (rev != "")
                {
                    rev = Regex.Replace(rev, @"\s+", " ");
                    string[] myInput = rev.Split(stringSeparators_space, StringSplitOptions.None);

                    //Value for AIN:1..3 are enabled
                    int valueditem;
                    if (int.TryParse(myInput[0], out valueditem))
                    {
                        // The cast to Int16 wraps large values: 40000 becomes −25536.
                        findItemCommands.AinPara[0] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[1], out valueditem))
                    {
                        findItemCommands.AinPara[1] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[2], out valueditem))
                    {
                        findItemCommands.AinPara[2] = (Int16)valueditem;
                    }
                    findItemCommands.AinMode = myInput[3];
                    findItemCommands.UnsavedChange = true;
                }
            }
        }

        /// <summary>
        /// Parses the new value of a numeric parameter and checks it against the command's range.
        /// A value that is not an integer or lies outside the range shows its message, puts the
        /// command's text back into the value box and gives false.
        /// </summary>
        private bool CheckNumValue(string newvalue, LiCommands Command, out int numValue)
        {
            // numValue is 0 when parsing fails. Example with Min 0 and Max 100: "150" shows
            // MsgValueBig, "abc" MsgValueNotValid, and "-0" passes as 0.
            if (!Int32.TryParse(newvalue, out numValue))
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                tbValue.Text = Command.TextPara.Trim();
            }
            else if (Command.Min > numValue)
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                tbValue.Text = Command.TextPara.Trim();
            }
            else if (Command.Max < numValue)
            {
                _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                tbValue.Text = Command.TextPara.Trim();
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the edited value to the device, reads it back into the command and flags it
        /// unsaved. The low two bits of the command's property 8 choose the refresh: 1 refilters, 2
        /// re-queries all values and refilters, 3 runs a full DoID. Example: 6 &amp; 3 = 2. Polling
        /// restarts at the end whether or not it ran before.
        /// </summary>
        private void WritebackChangedParam(string newvalue)
        {
            System.Type myType = listViewPara.SelectedItem.GetType();
            System.Reflection.PropertyInfo[] myProperties = myType.GetProperties();

            byte se = 0;

            //Get the actual control group
            int exclCode = (int)myProperties[8].GetValue(listViewPara.SelectedItem);
            string comandName = myProperties[2].GetValue(listViewPara.SelectedItem).ToString();

            //Point to the selected parameter item
            LiCommands Command = listeCommandsAnz.FirstOrDefault(r => r.Name == comandName);
            int PositionlistSelectedPara = this.listeCommandsAnz.IndexOf(Command);

            //Point to the member in this.cBelroDex.ListeCommands)
            LiCommands findItemCommands = cBelroDex.ListeCommands.FirstOrDefault(r => r.Name == comandName);
            int PositionCommandDeviceDB = cBelroDex.ListeCommands.IndexOf(findItemCommands);

            se = byte.Parse(myProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());

            //Value type Constant
            if (se == Constants.NUMPARA)
            {
                int numValue;
                if (CheckNumValue(newvalue, Command, out numValue))
                {
                    cBelroDex.SendCommand(comandName + " " + newvalue);

                    // The device's readback, not the typed text, becomes the shown value.
                    string rev = cBelroDex.SendCommand(comandName).Trim();
                    Command.TextPara = rev;
                    if (Int32.TryParse(rev, out numValue))
                    {
                        Command.NumPara = numValue;
                    }
                    tbValue.Text = rev;
                }
            }

            //Value type option 
            if (se == Constants.TEXTPARA)
            {
                StopMainTickTimer();
                // Changing FUNCTION forgets the monitor selection and raises the ID click. That ID
                // hops through Task.Run and Dispatcher.Invoke, so it normally runs after this
                // method has sent the new value.
                if (comandName == "FUNCTION")
                {

                    StopMainTickTimer();
                    if (ListeProzessdatenSelected.Any(r => r.Key.ToLower() == ModuleId.ToLower()))
                    {
                        string key = ListeProzessdatenSelected.Where(r => r.Key.ToLower() == ModuleId.ToLower()).FirstOrDefault().Key;
                        ListeProzessdatenSelected.Remove(key);
                    }

                    button_id.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

                }
                cBelroDex.SendCommand(comandName + " " + newvalue);
                string rev = cBelroDex.SendCommand(comandName).Trim();
                Command.TextPara = rev;
                cbValue.SelectedItem = rev;
            }

            //Value type AIN 
            if (se == Constants.AINPARA)
            {
                cBelroDex.SendCommand(comandName + " " + newvalue);

                string rev = cBelroDex.SendCommand(comandName);
                if (rev != "")
                {
                    rev = Regex.Replace(rev, @"\s+", " ");
                    string[] myInput = rev.Split(stringSeparators_space, StringSplitOptions.None);
                    int valueditem;
                    if (int.TryParse(myInput[0], out valueditem))
                    {
                        Command.AinPara[0] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[1], out valueditem))
                    {
                        Command.AinPara[1] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[2], out valueditem))
                    {
                        Command.AinPara[2] = (Int16)valueditem;
                    }
                    Command.AinMode = myInput[3];
                }
                lbAinvalues.Content = rev;
            }

            //Value type cc  
            if (se == Constants.CCPARA)
            {
                // A curve parameter sends each point as "<name> <x> <y>".
                foreach (LiPoints item in cBelroDex.ListeCommands[PositionCommandDeviceDB].Points)
                {
                    cBelroDex.SendCommand(item.Name + " " + item.Xpoint + " " + item.Ypoint);
                }
            }


            //Learn the current selected from Command set it as saveable
            Command.UnsavedChange = true;

            //Propergate the change back to the cbsMAD and Command database
            listeCommandsAnz[PositionlistSelectedPara] = Command;
            cBelroDex.ListeCommands[PositionCommandDeviceDB] = Command;

            // A snapshot taken before the refresh, so flags can be restored by position after DoID
            // replaces the commands.
            List<LiCommands> recheck = new List<LiCommands>(cBelroDex.ListeCommands);

            //Read back all Values 
            _ActualAcode = int.Parse(cBelroDex.SendCommand("ACODE"));

            if ((exclCode & 0x3) == 0x1)
            {
                ChoseParametersAcordingtoACODE(_ActualAcode);
            }
            else if ((exclCode & 0x3) == 0x2)
            {
                cBelroDex.QueeryAllValues(true);
                listeCommandsAnz.Clear();
                ChoseParametersAcordingtoACODE(_ActualAcode);
            }
            else if ((exclCode & 0x3) == 0x3)
            {
                //Because of dependencies refresh the parameters
                DoID();

                int i = 0;
                foreach (LiCommands item in recheck)
                {
                    if (item.UnsavedChange)
                    {
                        cBelroDex.ListeCommands[i].UnsavedChange = true;
                    }
                    i++;
                }
            }

            ICollectionView listCollectionView = CollectionViewSource.GetDefaultView(listeCommandsAnz);
            listCollectionView.Refresh();

            EnableMainTickTimer(true);
        }

        /// <summary>
        /// File-mode edit. The value is validated for numbers and stored locally, AIN text is split
        /// into its four fields, and the command is flagged unsaved; nothing is sent.
        /// </summary>
        private void WritebackChangedParamOffline(string newvalue)
        {
            System.Type myType = listViewPara.SelectedItem.GetType();
            System.Reflection.PropertyInfo[] myProperties = myType.GetProperties();

            byte se = 0;

            int exclCode = (int)myProperties[8].GetValue(listViewPara.SelectedItem);
            string comandName = myProperties[2].GetValue(listViewPara.SelectedItem).ToString();

            //Point to the position of selected parameter item from the list
            LiCommands Command = listeCommandsAnz.FirstOrDefault(r => r.Name == comandName);
            int PositionlistCommands = this.listeCommandsAnz.IndexOf(Command);

            //Point to the positeion of member in the Device Database 
            LiCommands findItemCommands = cBelroDex.ListeCommands.FirstOrDefault(r => r.Name == comandName);
            int PositionCommandDeviceDB = cBelroDex.ListeCommands.IndexOf(findItemCommands);

            se = byte.Parse(myProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());
            //Value type Consatnt
            if (se == Constants.NUMPARA)
            {
                int numValue;
                if (CheckNumValue(newvalue, Command, out numValue))
                {
                    //Just a dummy to display the value
                    string rev = newvalue;
                    Command.TextPara = rev;
                    Command.NumPara = numValue;
                    tbValue.Text = rev;
                }
            }

            if (se == Constants.TEXTPARA)
            {
                //Just a dummy to display the value
                string rev = newvalue;
                Command.TextPara = rev;
                cbValue.SelectedItem = rev;
            }

            if (se == Constants.AINPARA)
            {
                //Just a dummy to display the value
                string rev = newvalue;
                if (rev != "")
                {
                    rev = Regex.Replace(rev, @"\s+", " ");
                    string[] myInput = rev.Split(stringSeparators_space, StringSplitOptions.None);
                    int valueditem;
                    if (int.TryParse(myInput[0], out valueditem))
                    {
                        Command.AinPara[0] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[1], out valueditem))
                    {
                        Command.AinPara[1] = (Int16)valueditem;
                    }
                    if (int.TryParse(myInput[2], out valueditem))
                    {
                        Command.AinPara[2] = (Int16)valueditem;
                    }
                    Command.AinMode = myInput[3];
                }
                lbAinvalues.Content = rev;
            }

            Command.UnsavedChange = true;
            //Propergate the change back to the cbsMAD and Command database
            listeCommandsAnz[PositionlistCommands] = Command;
            cBelroDex.ListeCommands[PositionCommandDeviceDB] = Command;

            ICollectionView listCollectionView = CollectionViewSource.GetDefaultView(listeCommandsAnz);
            listCollectionView.Refresh();
        }

        /// <summary>
        /// Reads the parameters of one module from an offline parameter file.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="nodeNr"></param>
        public void ReadParametersFromFileAsync(string file, int nodeNr)
        {
            MyOfflinewindow.Filename = System.IO.Path.GetFileName(file);

            ClearODandResetUI();
            string mod = cBelroDex.ReadOffline(file, nodeNr);
            ModuleId = mod;
            DisplayOD();
            listViewPara.ItemsSource = listeCommandsAnz;
            ChoseParametersAcordingtoACODE(_ActualAcode);

            // The offline Id keeps the text before the first "(": "ABC-12 (v3)" gives "ABC-12 ".
            if (_OfflinePara)
                MyOfflinewindow.Id = Regex.Match(mod, @"[^\(]*").Value;

            //Read the current module ID to compare with the offline loaded values
            if (cBelroDex.IsOpen)
            {
                string answ = cBelroDex.SendCommand("ID");
                if (answ != "ERROR!!")
                {
                    if (!answ.Contains("GARRORIO Loader"))
                    {
                        MyOfflinewindow.OnlineId = System.Text.RegularExpressions.Regex.Replace(answ, @"\r\n?|\n", "");
                    }
                }
            }
        }

        #endregion Methods

        /// <summary>
        /// Brushes count as equal when both colour and opacity match; the category buttons use this
        /// to detect the highlighted one.
        /// </summary>
        private bool ColorEquals(SolidColorBrush x, SolidColorBrush y)
        {
            return x.Color == y.Color
               && x.Opacity == y.Opacity;
        }

        /// <summary>
        /// Loads a parameter file into the connected device after the p3 gate. Polling is paused
        /// and an in-progress tick is waited out. Then the offline window's download is raised, a
        /// new ID is requested, and the timer restarts if it had been running.
        /// </summary>
        private void Button_load_PC_Click(object sender, RoutedEventArgs e)
        {
            _OfflinePara = false;

            string passwordWindow = string.Empty;
            // check is the lab active, if it is and no password is entered, one should be ask
            if (p3 && !labT)
            {
                AllowRemember = true;
                passwordWindow = WindowPassword.EnsureExecute();
                if (passwordWindow != null && passwordWindow != string.Empty)
                {
                    passwordWindow = hash(passwordWindow);
                    if (passwordWindow != lab)
                    {
                        MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    AllowRemember = false;
                    labT = true;
                }
                else return;
            }

            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;
            GridPara.Width = 750;
            // Saved so that the ID that follows the load can return to this mode.
            beforOnlineParaGuiStates = _StateofUI;
            MyOfflinewindow = new offlineParaWindow(_OfflinePara);
            _ActualAcode = 0x7fffff7f;
            MyOfflinewindow.Id = ModuleId;

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content");
            dlg.Filter = _FileName.ToUpper() + " files (*." + _FileName.ToLower() + ")|*." + _FileName.ToLower();
            // RestoreDirectory makes the dialog put the process's current directory back
            // afterwards.
            dlg.RestoreDirectory = true;
            if (!string.IsNullOrEmpty(InitialDirectory))
            {
                dlg.InitialDirectory = InitialDirectory;
            }
            

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                InitialDirectory = "";
                MyOfflinewindow.tbNotes.Clear();
                MyOfflinewindow._FilenameAndPath = dlg.FileName;
                MyOfflinewindow.Get_modules_in_file(MyOfflinewindow._FilenameAndPath);
                MyOfflinewindow.Filename = System.IO.Path.GetFileName(MyOfflinewindow._FilenameAndPath);
                MyOfflinewindow.cbModules.SelectedIndex = 0;
                int index = MyOfflinewindow.cbModules.SelectedIndex;
                if (index < 0)
                {
                    index = 0;
                }

                ReadParametersFromFileAsync(dlg.FileName, index);

                MyOfflinewindow._enableBurnLocal = true;
                MyOfflinewindow.tbfailure.Text = "";
                if (_OfflinePara)
                {
                    AppWindow.SwitchGuiState(GuiStates.OfflinePara);
                    MyOfflinewindow.Close();
                }
                else
                {
                    //a dialog windows will prevent the app to call the timer stop use. To avoid concurrency issues, this will be forced
                    bool timerWasRunning = MainTickTimer.IsRunning; // restore the timer state
                    MainTickTimer.Stop();
                    // but a running task has to be terminated
                    int timeout = 0;
                    // The same bounded wait as the ID handler: up to about a second for a tick
                    // that has claimed the slot.
                    while (isRunning > 1)
                    {
                        timeout += 10;
                        Thread.Sleep(10);
                        if (timeout > 1000)
                        {
                            isRunning = 0;   // the running task is forced to interrupt ...
                            break;
                        }
                    }
                    if (isRunning == 1) isRunning = 0;

                    MyOfflinewindow.button_download.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

                    button_id.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    MyOfflinewindow.Close();
                    //if it was active - restart it
                    if (timerWasRunning)
                    {
                        isRunning = 0;
                        MainTickTimer.Start();
                    }
                }
            }
            else
                MyOfflinewindow.Close();
        }

        /// <summary>
        /// Closing goes through Root_Closing, which handles unsaved values and the port.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        /// <summary>
        /// Deletes the "lab" value from the per-user key, ignoring its absence, then closes the
        /// window. The constructor created the key, so opening it succeeds.
        /// </summary>
        private void Logoff_Click(object sender, RoutedEventArgs e)
        {
            string actLab = GetLab();
            // Löschung der Passwortdaten
            string actProg = _ProductName;
            string actManu = _Manu;
            string regPath = "SOFTWARE\\" + actManu + "\\" + actProg;
            Microsoft.Win32.RegistryKey regKey = null;
            string userName = Environment.UserDomainName + "\\" + Environment.UserName;
            RegistrySecurity regSec = new RegistrySecurity();
            regKey = Microsoft.Win32.Registry.CurrentUser;
            regSec.AddAccessRule(new RegistryAccessRule(userName, RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
            Microsoft.Win32.RegistryKey regKey3 = regKey.OpenSubKey(regPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
            regKey3.SetAccessControl(regSec);
            regKey3.DeleteValue("lab", false);
            regKey3.Close();
            // Löschung der Passwortdaten
            base.Close();
        }

        /// <summary>
        /// Writes the connected module's parameters to a file named after its ID, without newlines.
        /// The full access code is used when the password is entered, otherwise the fixed offline
        /// code.
        /// </summary>
        private void Button_save_PC_Click(object sender, RoutedEventArgs e)
        {
            _OfflinePara = false;

            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;

            beforOnlineParaGuiStates = _StateofUI;
            if (_PasswordEntered)
                _ActualAcode = int.MaxValue;
            else
            {
                _ActualAcode = 0x7fffff7f;
            }

            bool moduleFound = false;
            int moduleIndex = 0;
            string Note = "";

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();

            dlg.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogSave", "Content");
            dlg.Filter = _FileName.ToUpper() + "|*." + _FileName.ToLower();
            dlg.FileName = ModuleId.Replace("\n", "");
            dlg.OverwritePrompt = true;
            if (!string.IsNullOrEmpty(InitialDirectory))
            {
                dlg.InitialDirectory = InitialDirectory;
            }
            

            Nullable<bool> result = dlg.ShowDialog();

            if (result == true)
            {
                InitialDirectory = "";
                XmlDocument newDoc = new XmlDocument();
                XmlNode node;

                if (!File.Exists(dlg.FileName))
                {
                    XDocument xmldoc = new XDocument(
                       new XElement("GARRORIO-ModulCmdList",
                           new XAttribute("version", "1.1")));
                    xmldoc.Save(dlg.FileName);
                    newDoc.Load(dlg.FileName);
                }
                else
                {
                    newDoc.Load(dlg.FileName);
                    XmlElement root = newDoc["GARRORIO-ModulCmdList"];
                    if (root != null)
                        root.RemoveAll();
                }
                // When the root element has the expected name, RemoveAll also drops its attributes
                // and children. The search below then finds no entry, and WriteOffline gets the
                // child count 0.
                node = newDoc.LastChild;

                //Look for same ID and Note     
                foreach (XmlNode xitem in node)
                {
                    if (Regex.Replace(xitem.Attributes["ID"].Value, @"\r\n?|\n", "") == ModuleId)
                    {
                        if (xitem.Attributes["Note"].Value == Note)
                        {
                            moduleFound = true;
                            break;
                        }
                    }
                    moduleIndex++;
                }

                if (moduleFound)
                {
                    cBelroDex.WriteOffline(dlg.FileName, moduleIndex, ModuleId, Note);
                }
                else
                {
                    cBelroDex.WriteOffline(dlg.FileName, node.ChildNodes.Count, ModuleId, Note);
                }
            }
        }

        /// <summary>
        /// Applies the geometry and window state held by userPrefs once the window is loaded.
        /// </summary>
        private void Root_Loaded(object sender, RoutedEventArgs e)
        {
            this.Height = userPrefs.WindowHeight;
            this.Width = userPrefs.WindowWidth;
            Top = userPrefs.WindowTop;
            Left = userPrefs.WindowLeft;
            WindowState = userPrefs.WindowState;
        }

        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                bool doItfurther = tbNavi.Visibility == Visibility.Visible;
                switch (e.Key)
                {
                    case Key.A:
                        ConDiscon(true);
                        e.Handled = true;
                        break;
                    case Key.I:
                        if (button_id.IsEnabled) button_id.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                    case Key.M:
                        if (doItfurther) button_monitor.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                    case Key.Q:
                        if (doItfurther) button_scope.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                    case Key.T:
                        if (doItfurther) button_shell.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                    case Key.L:
                        if (doItfurther) button_parameters.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                    case Key.H:
                        if (doItfurther) button_parameters_help.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        e.Handled = true;
                        break;
                }

            }
        }

        private void Root_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void GridPara_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Widens or narrows the help column by the drag distance, with a minimum total of 400.
        /// Example: 750 − 200 = 550 gives a 190-wide help column, and 750 − 500 is clamped to 400,
        /// leaving 40. The animations are rebuilt and the zero-duration one applies the width.
        /// </summary>
        private void ParameterSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            GridParaHelpWidth += e.HorizontalChange;
            if (GridParaHelpWidth < 400)
                GridParaHelpWidth = 400;

            gvParametersHelpColumn.Width = GridParaHelpWidth - 360;

            InitAnimation(GridParaHelpWidth);

            myWidthAnimatedButtonStoryboard320to750d.Begin(this.GridPara);

            GridCenter.ColumnDefinitions[0].Width = new GridLength(GridParaHelpWidth);
        }

        /// <summary>
        /// Keeps the status row between 10% and 50% of the grid height in the monitor, scope and
        /// terminal modes. Example: an 800-pixel grid allows 80 to 400.
        /// </summary>
        private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_StateofUI == MainWindow.GuiStates.IdMonitor || _StateofUI == MainWindow.GuiStates.IdScope || _StateofUI == MainWindow.GuiStates.IdTerminal)
            {
                StatusRow.MinHeight = e.NewSize.Height * 0.1;
                StatusRow.MaxHeight = e.NewSize.Height * 0.5;
            }
        }

        private void MenuItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }
    }
}
