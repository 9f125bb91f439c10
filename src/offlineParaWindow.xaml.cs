/*
 * Lets the user pick a saved parameter file, choose one module entry in it, and send that module's
 * parameters to the connected device, or save the current parameters back to a file. On load the
 * window raises the browse click, and cancelling that file dialog closes the window. Browse fills
 * the module combo box and asks the main window to read the parameters. Selecting another module
 * reloads them through ReadModule. Download checks the module identity against OnlineId, sends the
 * main window's command list and lists every command whose reply contains "error". Filename "--"
 * marks the no-file state.
 */
using System;
using System.Collections.Specialized;
using System.IO.Ports;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.IO;
using Microsoft.Win32;


namespace WPC40
{
    public partial class offlineParaWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Identity of the selected module, taken from its ID text up to the first "(". Download
        /// compares it with OnlineId, and save uses it as the default file name.
        /// </summary>
        string _id;
        /// <summary>
        /// Full path of the loaded file; module reads and the reload after saving use it.
        /// </summary>
        public string _FilenameAndPath;
        /// <summary>
        /// When true, a successful browse switches the main window to the OfflinePara state and
        /// closes, instead of starting a download.
        /// </summary>
        private bool _OfflinePara = false;
        /// <summary>
        /// File extension read from the manufacturer settings, reused for both dialog filters.
        /// </summary>
        public string _FileName;
        /// <summary>
        /// Records whether the main window's connection was open, taken at construction and in
        /// Clear or set through EnableBurn; download refuses to send without it.
        /// </summary>
        private bool _enableBurnFromMain = false;
        /// <summary>
        /// Set once a file's parameters have been read; download refuses to send until then.
        /// </summary>
        public bool _enableBurnLocal = false;
        /// <summary>
        /// Marks that the module list must be rebuilt after saving, because either the loaded file
        /// was overwritten or a new file was created.
        /// </summary>
        private bool _reloadRequired = false;
        /// <summary>
        /// Module index to reselect after that reload.
        /// </summary>
        private int _actualModuleIndex = 0;
        /// <summary>
        /// Note text of each module in file order, shown in the notes box for the selected module.
        /// </summary>
        StringCollection notes = new StringCollection();
        
        

        /// <summary>
        /// The DataContext is the window itself, so the Filename and OnlineId bindings resolve to
        /// the properties below.
        /// </summary>
        public offlineParaWindow()
        {
            
            InitializeComponent();
            DataContext = this;
            _enableBurnFromMain = MainWindow.cBelroDex.IsOpen;
        }

        /// <summary>
        /// Same as the default constructor, but also records whether browse should hand off to the
        /// offline parameter view.
        /// </summary>
        public offlineParaWindow(bool OfflinePara)
        {

            InitializeComponent();
            DataContext = this;
            _OfflinePara = OfflinePara;
            _enableBurnFromMain = MainWindow.cBelroDex.IsOpen;
        }
        /// <summary>
        /// Returns the window to its no-file state; "--" is the marker ReadModule checks before it
        /// reads anything.
        /// </summary>
        public void Clear()
        {
            Filename = "--";
            Id = "--";
            OnlineId = "--";
            _FilenameAndPath ="";
            // Takes the connection state again, so a reused window reflects whether the port is
            // open now.
            _enableBurnFromMain = MainWindow.cBelroDex.IsOpen;
            _enableBurnLocal = false;
            tbfailure.Text = ("");
            cbModules.Items.Clear();
            notes.Clear();
            tbNotes.Text = "";
        }

       
        private string _filename = "--";
        private string _onlineid = "--";
        

        public string Filename
        {
            get { return _filename; }
            set
            {
                _filename = value;
                OnPropertyChanged("Filename");
            }
        }

        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public string OnlineId
        {
            get { return _onlineid; }
            set
            {
                _onlineid = value;
                OnPropertyChanged("OnlineId");
            }
        }
        /// <summary>
        /// Write-only; lets the owner replace the recorded connection state after construction.
        /// </summary>
        public bool EnableBurn
        {
            set
            {
                _enableBurnFromMain = value;
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so the bound labels refresh; does nothing when no handler is
        /// attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
                

            }
        }
        
        
        private void Button_browse_Click(object sender, RoutedEventArgs e)
        {
            // The extension comes from the settings file next to the executable. Its last
            // top-level node carries ChosenMan, and the Manufacturer node with that ID carries
            // FileType.
            string strPath = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument doc = new XmlDocument();
            doc.Load(strPath + "/WpcSettings.xml");
            XmlNode General = doc.LastChild;
            string ChosenMan = General.Attributes["ChosenMan"].Value;
            string searchString = "descendant::Manufacturer[@ID='" + ChosenMan + "']";
            XmlNode ManNode = General.SelectSingleNode(searchString);
            _FileName = ManNode.Attributes["FileType"].Value;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content");
            // For FileType "xyz" the filter becomes "XYZ files (*.xyz)|*.xyz".
            openFileDialog1.Filter = _FileName.ToUpper() + " files (*." + _FileName.ToLower() + ")|*." + _FileName.ToLower();
            if (openFileDialog1.ShowDialog() == true)
            {
                
                tbNotes.Clear();
                
                _FilenameAndPath = openFileDialog1.FileName;
                // Fills the module combo first. Filename still holds its previous value here, so
                // on a first load ReadModule ignores the selection change raised inside this call,
                // and the read below is what loads the module.
                this.Get_modules_in_file(_FilenameAndPath);
                Filename = System.IO.Path.GetFileName(_FilenameAndPath);
                
                cbModules.SelectedIndex = 0;
               
                
                int index = (cbModules.SelectedIndex) ;
                // When nothing is selected (index -1), the read falls back to module 0.
                if (index <0) { index =0; }
                
                MainWindow.AppWindow.ReadParametersFromFileAsync(openFileDialog1.FileName, index);
                _enableBurnLocal = true;
                tbfailure.Text = "";
                // In offline mode the loaded parameters go to the main window's offline view.
                // Otherwise the download starts at once, as if its button were clicked, so the
                // connection, data and identity checks all run.
                if (_OfflinePara)
                {
                    MainWindow.AppWindow.SwitchGuiState(MainWindow.GuiStates.OfflinePara);
                    this.Close();
                }
                else
                {
                    button_download.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                
              
            }
            else { this.Close(); }
        }
        /// <summary>
        /// Rebuilds the module list from a parameter file. Every child of the file's last top-level
        /// node is one module, listed by its ID attribute with line breaks removed. Each module
        /// adds its Note, or an empty note when it has no Note attribute. Selecting index 0 raises
        /// SelectionChanged. Id takes the selected text up to the first "(", so "AB-12 (x)" gives
        /// "AB-12 " with its trailing space.
        /// </summary>
        public void Get_modules_in_file(string file)
        {
            XmlDocument doc_mod = new XmlDocument();
            doc_mod.Load(file);
            cbModules.Items.Clear();
            notes.Clear();
            XmlNode root = doc_mod.LastChild;
            foreach (XmlNode moduleNode in root)
            {
                string temp = Regex.Replace(moduleNode.Attributes["ID"].Value, @"\r\n?|\n", "");

                cbModules.Items.Add(temp);
                notes.Add(moduleNode.Attributes["Note"] != null ? moduleNode.Attributes["Note"].Value : "");
            }
            if (notes.Count > 0)
            {
                tbNotes.Text = notes[0];
            }
            cbModules.SelectedIndex = 0;
            Id = Regex.Match(cbModules.SelectedValue.ToString(), @"[^\(]*").Value;
        }
       

        /// <summary>
        /// Each selection change reloads the parameters for that module and clears any failure text
        /// left by an earlier download.
        /// </summary>
        private void CbModules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        
        {
           
            ReadModule(cbModules.SelectedIndex);
            tbfailure.Text = "";
        }
        /// <summary>
        /// Does nothing while no file is loaded or when nothing is selected (index -1). Otherwise
        /// it asks the main window to read that module's parameters from the loaded file, then
        /// updates the notes and Id.
        /// </summary>
        public void ReadModule(int nodeindex)
        {
            if (Filename != "--")
            {
                if (nodeindex < 0) { return; }
                MainWindow.AppWindow.ReadParametersFromFileAsync(_FilenameAndPath, nodeindex);
                if (notes.Count > 0)
                {
                    tbNotes.Text = notes[nodeindex];
                }
                Id = Regex.Match(cbModules.SelectedValue.ToString(), @"[^\(]*").Value;
            }
        }
        

        /// <summary>
        /// Sends the selected module's parameters to the device. It first requires an open
        /// connection, then loaded data, then, when Id differs from OnlineId, a compatible identity
        /// or the user's consent.
        /// </summary>
        private void Button_download_Click(object sender, RoutedEventArgs e)
        {
            bool flagFail = false;
            string response = "";
            if (!_enableBurnFromMain)
            {
                string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgNoConnection", "Message");
                string caption = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgNoConnection", "Title");
                MessageBox.Show(message.Replace("\\n", "\n"), caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                if (!_enableBurnLocal)
                {
                    string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgNoData", "Message");
                    string caption = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgNoData", "Title");
                    MessageBox.Show(message.Replace("\\n", "\n"), caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    if (Id != _onlineid)
                    {
                        // Both identities are split on "-" and compared case-insensitively segment
                        // by segment, leaving out the last segment. "AB-12-3" and "ab-12-7" pass;
                        // "AB-12" and "AB-12-3" have different segment counts and bring up the
                        // prompt.
                        bool triggerMessageBox = false;
                        string[] idOffline = Id.Split('-');
                        string[] idOnline = _onlineid.Split('-');
                        if (idOffline.Length != idOnline.Length) triggerMessageBox = true;
                        if (!triggerMessageBox)
                        {
                            for (int i = 0; i < (idOnline.Length - 1); i++)
                            {
                                if (idOffline[i].ToLower() != idOnline[i].ToLower()) triggerMessageBox = true;
                            }
                        }
                        if(triggerMessageBox)
                        {
                            string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgMissmatch", "Message");
                            string caption = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowMsgMissmatch", "Title");
                            MessageBoxResult messageBoxResult = MessageBox.Show(message.Replace("\\n", "\n"), caption, MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                            // Answering No closes the window without sending anything; Yes goes on
                            // with the download.
                            if (messageBoxResult == MessageBoxResult.No)
                            {
                                this.Cursor = System.Windows.Input.Cursors.Arrow;
                                this.Close();
                                return;
                            }
                        }
                        
                    }
                    // Wait cursor while the commands are sent one after another through
                    // SendCommand.
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    // Commands of Type 5 are never sent. Each reply is checked for "error" (for
                    // Type 6 the replies of all its points), and the names of failing commands
                    // are collected in the failure box.
                    foreach (var command in MainWindow.cBelroDex.ListeCommands)
                    {
                        if (command.Type != Constants.NOPARA)
                        {
                            response = "";
                            // For FUNCTION, only a reply containing "command error!" is kept; any
                            // other reply is cleared so it cannot count as a failure.
                            if (command.Name == "FUNCTION")
                            {
                                response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.TextPara);
                                if (!(response.Contains("command error!")))
                                {
                                    response = "";
                                }
                            }
                            else
                            {
                                // Types 1 and 2 send the name followed by the text parameter.
                                if ((command.Type == Constants.NUMPARA) || (command.Type == Constants.TEXTPARA))
                                {
                                    response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.TextPara);
                                }
                                else if (command.Type == Constants.AINPARA)
                                {
                                    // Type 7 sends the three AinPara values and AinMode separated by spaces.
                                    response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.AinPara[0].ToString()
                                                                                        + " " + command.AinPara[1].ToString()
                                                                                        + " " + command.AinPara[2].ToString()
                                                                                        + " " + command.AinMode);
                                }
                                else if (command.Type == Constants.CCPARA)
                                {
                                    // Type 6 sends one point per step, with the step after a ":",
                                    // from Min/1000 up to 10, and a start below -10 is clipped to
                                    // -10. With Min -5000 the start is -5, so steps -5 to 10 send
                                    // Points[0] to Points[15]. Integer division truncates toward
                                    // zero, so -5500 also starts at -5.
                                    int index = (command.Min/1000);
                                    int counter = 0;
                                    for (int i = -10; i <= 10; i++)
                                    {
                                        if (i >= index)
                                        {
                                            response += MainWindow.cBelroDex.SendCommand(command.Name + ":" + i.ToString() + " " + command.Points[counter].Xpoint.ToString() + " " + command.Points[counter].Ypoint.ToString());
                                            counter++;
                                        }
                                    }
                                }
                            }
                            if (response.Contains("error"))
                            {
                                // The header text is written only before the first failure; each
                                // failing command name then follows on its own line.
                                if (!flagFail)
                                {
                                    tbfailure.Text = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTextFailure", "Text").Replace("\\n", "\n");
                                    flagFail = true;
                                }
                                
                                tbfailure.Text += command.Name + "\n";
                            }
                            response = response.Trim();
                        }
                    }
                    // Second pass over the same command list with the same rules, adding to the
                    // same failure list, so a command that fails in both passes appears twice.
                    foreach (var command in MainWindow.cBelroDex.ListeCommands)
                    {
                        if (command.Type != Constants.NOPARA)
                        {
                            response = "";
                            if (command.Name == "FUNCTION")
                            {
                                response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.TextPara);
                                if (!(response.Contains("command error!")))
                                {
                                    
                                    response = "";
                                }
                            }
                            else
                            {
                                if ((command.Type == Constants.NUMPARA) || (command.Type == Constants.TEXTPARA))
                                {
                                    response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.TextPara);
                                }
                                else if (command.Type == Constants.AINPARA)
                                {
                                    response = MainWindow.cBelroDex.SendCommand(command.Name + " " + command.AinPara[0].ToString()
                                                                                        + " " + command.AinPara[1].ToString()
                                                                                        + " " + command.AinPara[2].ToString()
                                                                                        + " " + command.AinMode);
                                }
                                else if (command.Type == Constants.CCPARA)
                                {

                                    int index = (command.Min / 1000);
                                    int counter = 0;
                                    for (int i = -10; i <= 10; i++)
                                    {
                                        if (i >= index)
                                        {
                                            response += MainWindow.cBelroDex.SendCommand(command.Name + ":" + i.ToString() + " " + command.Points[counter].Xpoint.ToString() + " " + command.Points[counter].Ypoint.ToString());
                                            counter++;
                                        }
                                    }
                                }
                            }
                            if (response.Contains("error"))
                            {
                                
                                if (!flagFail)
                                {
                                    tbfailure.Text = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTextFailure", "Text").Replace("\\n", "\n");
                                    flagFail = true;
                                }
                                
                                tbfailure.Text += command.Name + "\n";
                            }
                            response = response.Trim();
                        }
                    }
                    
                    // On success the success text is appended and the window closes; after a
                    // failure the window stays open and shows the failing names.
                    if (!flagFail)
                    {
                        tbfailure.AppendText(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTextSuccess", "Text").Replace("\\n", "\n")+"\n");
                            this.Cursor = System.Windows.Input.Cursors.Arrow;
                        this.Close();
                    }
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Saves the current parameters into a file of the manufacturer's type, either replacing
        /// the matching module or adding a new one, then reloads the list when the loaded file is
        /// affected.
        /// </summary>
        private void Button_save_Click(object sender, RoutedEventArgs e)
        {
            bool flagexists = false;
            int index = 0;
            string strPath = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument doc = new XmlDocument();
            doc.Load(strPath + "/WpcSettings.xml");
            XmlNode General = doc.LastChild;
            string ChosenMan = General.Attributes["ChosenMan"].Value;
            string searchString = "descendant::Manufacturer[@ID='" + ChosenMan + "']";
            XmlNode ManNode = General.SelectSingleNode(searchString);
            _FileName = ManNode.Attributes["FileType"].Value;
            SaveFileDialog saveFileDialog1 = new SaveFileDialog
            {
                Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogSave", "Content"),
                Filter = _FileName.ToUpper() + "|*." + _FileName.ToLower(),
                FileName = _id.Replace("\n", ""),

                OverwritePrompt = true
            };

            if (saveFileDialog1.ShowDialog() == true)
            {
                // Saving over the loaded file changes its module list, so the current selection is
                // remembered for the reload.
                if (saveFileDialog1.FileName == _FilenameAndPath)
                {
                    _reloadRequired = true;
                    _actualModuleIndex = cbModules.SelectedIndex;
                }
                XmlDocument doc_off = new XmlDocument();
                // A new file gets an empty root element before WriteOffline fills it. It then
                // becomes the loaded file, with module 0 selected after the reload.
                if (!System.IO.File.Exists(saveFileDialog1.FileName))
                {
                    XDocument newDoc = new XDocument();

                    newDoc.Add(new XElement("GARRORIO-ModulCmdList", new XAttribute("version", "1.1")));
                    
                    newDoc.Save(saveFileDialog1.FileName);
                    doc_off.Load(saveFileDialog1.FileName);
                    _reloadRequired = true;
                    _actualModuleIndex = 0;
                    _FilenameAndPath = saveFileDialog1.FileName;
                    Filename = System.IO.Path.GetFileName(_FilenameAndPath);
                }

                else
                {
                    doc_off.Load(saveFileDialog1.FileName);

                }

                // An existing module is reused only if its ID (line breaks removed) equals Id and
                // its Note (empty when missing) equals the notes text. The index counts the modules
                // before the match, so a match in the third module gives index 2.
                XmlNode root = doc_off.LastChild;
                foreach (XmlNode moduleNode in root)
                {
                    if (Regex.Replace(moduleNode.Attributes["ID"].Value, @"\r\n?|\n", "") == Id)
                    {
                        if ((moduleNode.Attributes["Note"] != null ? moduleNode.Attributes["Note"].Value : "") == tbNotes.Text)
                        {
                            flagexists = true;
                            break;
                        }
                    }
                    index = index + 1;
                }
                

                // Without a match, the index is the current module count, which places the entry
                // after the existing ones.
                if (flagexists)
                {
                    MainWindow.cBelroDex.WriteOffline(saveFileDialog1.FileName, index, _id, tbNotes.Text);
                }
                else
                {
                    MainWindow.cBelroDex.WriteOffline(saveFileDialog1.FileName, root.ChildNodes.Count, _id, tbNotes.Text);
                }
                // Order matters here: the module list is rebuilt first, then the parameters are
                // read and the remembered module reselected, which also turns download back on.
                if (_reloadRequired)
                {
                    _reloadRequired = false;
                    Get_modules_in_file(_FilenameAndPath);
                    MainWindow.AppWindow.ReadParametersFromFileAsync(_FilenameAndPath, _actualModuleIndex);
                    cbModules.SelectedIndex = _actualModuleIndex;
                    _enableBurnLocal = true;
                }
            }
        }

        /// <summary>
        /// Opening the window starts the browse flow at once.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            button_browse.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }
}
