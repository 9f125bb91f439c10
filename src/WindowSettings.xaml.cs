/*
 * Backs a WPF settings window that keeps serial transfer options and oscilloscope colours in the
 * application settings, and that runs a firmware update over the serial link held by the static
 * pBelroDex. Every received chunk reaches pBelroDex_ByteReceived, which appends it to PRecChar on
 * the data-context object (the text the window shows) and to InbufControll, the buffer each
 * firmware step searches until an expected reply appears or fwUpdateTimer sets _flgTimeoutFwU.
 * BtFwuBurn_Click queries the device ID and, once the user confirms, takes one of two routes. In
 * manual mode, typed single characters drive TbFwuShell_TextInput and the bgwFwUProg worker. In
 * automatic mode, bgwFwUAutoprog enters the bootloader, erases, streams the file and sends the
 * closing commands in that order. Closing only hides the window so the same instance is reused,
 * and InitWindow prepares the controls for the current connection state before it is shown.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for WindowSettings.xaml
    /// </summary>
    public partial class WindowSettings : System.Windows.Window
    {

        /// <summary>
        /// Shared by every WindowSettings instance; the methods below open it, close it and switch
        /// it between normal and firmware-update modes, and its FwUByteReceived event feeds the
        /// receive buffers.
        /// </summary>
        public static BelroDex pBelroDex = new BelroDex();
        private System.Timers.Timer fwUpdateTimer;
        /// <summary>
        /// Set as the window's DataContext, so bindings show its PRecChar text, while InbufControll
        /// is the buffer the wait loops search; pBelroDex_ByteReceived appends to both.
        /// </summary>
        private EmpfangsdatenNotifier ReceiveAndNotify = new EmpfangsdatenNotifier();
        /// <summary>
        /// Set only by the fwUpdateTimer Elapsed handler. Each wait loop ends when this is true or
        /// its expected text appears, so it must be false before a wait starts or that wait ends at
        /// once.
        /// </summary>
        private bool _flgTimeoutFwU = false;
        /// <summary>
        /// Whole firmware file, read again from FwuPath at the start of each programming run.
        /// </summary>
        private byte[] UpdatefileBytes;
        private string FwuPort;
        /// <summary>
        /// Set from the path text box when a file is chosen or the update is confirmed; both
        /// programming routines read the file from here, not from the text box.
        /// </summary>
        private string FwuPath;
        /// <summary>
        /// Copied from the manual-update check box at confirmation: true leaves the sequence to
        /// typed shell commands, false runs bgwFwUAutoprog.
        /// </summary>
        private bool FwuModeManual;
        /// <summary>
        /// Runs the record transfer after the user types 2 in the shell; it has no completion
        /// handler, so the port stays open afterwards for further shell commands.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgwFwUProg = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Runs the whole automatic sequence; its completion handler restores the cursor and closes
        /// the port.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgwFwUAutoprog = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Locked only around the buffer clear that follows the record loop in ProgrammFlash.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// Outcome of the last programming run. 1 means the text ending in a question mark, newline
        /// and carriage return followed G, and 2 means it did not. -1 is a record timeout, -5 a
        /// timeout with Bad Checksum in the buffer, -2 no prompt after the records, and -4 any
        /// exception. bgwFwUAutoProg_DoWork also stores -1, -2 and -3 for its own steps. Every
        /// return path sets it before the finally switch reads it.
        /// </summary>
        private int ProgResultcode = 0;
        /// <summary>
        /// Text of the last keystroke in the shell, compared against the command characters.
        /// </summary>
        private string ShellBuf;
        /// <summary>
        /// A DispatcherTimer, so its Tick runs on the UI thread; while an erase runs it appends a
        /// progress mark to the shown text every 250 ms.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer fwUpdateEraseAnzTimer;
        /// <summary>
        /// Set when the shell user types 1. The receive handler clears it, and stops the erase
        /// indicator, once a chunk other than the echo or a progress mark arrives.
        /// </summary>
        private bool isErasing = false;
        /// <summary>
        /// Shared scratch for localized message box text; the stored strings carry literal
        /// backslash-n pairs, which are turned into line breaks when shown.
        /// </summary>
        private string message = "";
        private string title = "";
        /// <summary>
        /// Set when the ID reply shows the device already waiting for a flash program command, so
        /// the next update skips EnterBootloader; each update path clears it again once the
        /// bootloader is in use.
        /// </summary>
        private bool blAlreadyStarted = false;
        /// <summary>
        /// Connection state passed to InitWindow: zero, negative and positive values select
        /// different firmware tab setups, and BtFwuBurn_Click disconnects first when it is
        /// positive.
        /// </summary>
        private int _constate;

        /// <summary>
        /// Wires the worker, receive and timer events, binds the receive notifier and restores the
        /// transfer radio buttons from settings. Setting IsChecked raises the Checked handlers,
        /// which write settings back, so the order of these assignments matters.
        /// </summary>
        public WindowSettings()
        {
            InitializeComponent();
            bgwFwUProg.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwFwUProg_DoWork);
            bgwFwUAutoprog.DoWork += new System.ComponentModel.DoWorkEventHandler(bgwFwUAutoProg_DoWork);
            bgwFwUAutoprog.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bgwFwUAutoProg_RunWorkerCompleted);
            // pBelroDex is static, so this subscription attaches this window's handler to the
            // shared object.
            pBelroDex.FwUByteReceived += new ByteReceivedEventHandler(pBelroDex_ByteReceived);
            this.DataContext = ReceiveAndNotify;
            // 2000 ms is only the starting timeout: the firmware steps set 1000, 2000, 4000 or
            // 8000 ms before their waits, and Start restarts the count each time. Elapsed fires on
            // a thread-pool thread.
            this.fwUpdateTimer = new System.Timers.Timer(2000);
            this.fwUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnfwUpdateTimerTimeoutEvent);
            // The timeout timer runs only between the Start and Stop around each wait.
            this.fwUpdateTimer.Enabled = false;
            this.fwUpdateEraseAnzTimer = new System.Windows.Threading.DispatcherTimer();
            this.fwUpdateEraseAnzTimer.Tick += new EventHandler(OnfwUpdateEraseAnzTimerTimeoutEvent);
            // 250 ms gives four progress marks per second while erasing.
            this.fwUpdateEraseAnzTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
            // RbFullDuplex_Checked preselects 19200, which must not replace the stored fixed baud rate.
            int baudrate = WPC40.Properties.Settings.Default.Baudrate;
            rbFullDuplex.IsChecked = !WPC40.Properties.Settings.Default.HalfDuplex;
            WPC40.Properties.Settings.Default.Baudrate = baudrate;
            // Checking half duplex here raises RbHalfDuplex_Checked, which stores a baud rate of
            // 19200, so the stored fixed rate survives only in full duplex. Example: stored
            // HalfDuplex true and Baudrate 57600 ends with Baudrate 19200.
            rbHalfDuplex.IsChecked = WPC40.Properties.Settings.Default.HalfDuplex;
            rbFixBaud.IsChecked = !WPC40.Properties.Settings.Default.AutoBaud;
            // RbFixBaud_Checked and RbAutoBaud_Checked also run here and enable or dim the baud
            // combo boxes to match.
            rbAutoBaud.IsChecked = WPC40.Properties.Settings.Default.AutoBaud;
            tbFwuPath.Text = WPC40.Properties.Settings.Default.LastFwPath;
        }

        /// <summary>
        /// Raised after bgwFwUAutoProg_DoWork returns on any path, including its early returns and
        /// the exceptions it catches. It runs on the thread that started the worker, so UI access
        /// is allowed here.
        /// </summary>
        private void bgwFwUAutoProg_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            // Closes the port after every automatic run, so a following update reopens it in
            // BtFwuBurn_Click.
            pBelroDex.Close();
        }

        /// <summary>
        /// Prepares the window for the connection state before it is shown. Zero enables the
        /// firmware tab and the transfer options. A negative state selects the firmware tab, opens
        /// the port and locks the shell. A positive state shows the tab, locks the options and
        /// clears the shell text. Every state falls to the hidden-tab branch when the main window
        /// disables firmware update. In every case, colours, template, burn button and terminal
        /// visibility are then loaded from settings.
        /// </summary>
        public void InitWindow(int constate)
        {
            this._constate = constate;
            if (constate == 0 && MainWindow.AppWindow.EnableFwUpdate)
            {
                tabFirmwareUpdate.Visibility = System.Windows.Visibility.Visible;
                gbBaudOptions.IsEnabled = true;
                gbTransfermode.IsEnabled = true;
            }
            else if (constate < 0 && MainWindow.AppWindow.EnableFwUpdate)
            {
                //Firmwareupdate + shell
                tabFirmwareUpdate.Visibility = System.Windows.Visibility.Visible;
                tabControl.SelectedItem = tabFirmwareUpdate;
                gbBaudOptions.IsEnabled = false;
                gbTransfermode.IsEnabled = false;
                // A positive result means the port opened; only then is the device switched to
                // firmware-update mode and sent a carriage return, whose reply appears in the
                // shell through the receive handler.
                if (pBelroDex.Open(WPC40.Properties.Settings.Default.Port, 0, true, false) > 0)
                {
                    pBelroDex.FirmwareUpdateMode = true;
                    pBelroDex.SendFwSingleChar("\r");
                }
                // The shell is locked whether or not the port opened; BtFwuBurn_Click unlocks it
                // in manual mode.
                LockTheShell(true);

            }
            else if (constate > 0 && MainWindow.AppWindow.EnableFwUpdate)
            {
                //Firmwareupdate only
                tabFirmwareUpdate.Visibility = System.Windows.Visibility.Visible;
                gbBaudOptions.IsEnabled = false;
                gbTransfermode.IsEnabled = false;
                // Clears the text shown in the shell from an earlier session.
                ReceiveAndNotify.PRecChar = "";

            }
            else
            {
                // Reached for state zero, and for any state, when the main window disables
                // firmware update.
                tabFirmwareUpdate.Visibility = System.Windows.Visibility.Collapsed;
                gbBaudOptions.IsEnabled = false;
                gbTransfermode.IsEnabled = false;

            }


            cbBaudrate.SelectedValue = WPC40.Properties.Settings.Default.Baudrate;
            // Fills each picker from the stored System.Drawing colour, channel by channel; each
            // assignment may raise that picker's SelectedColorChanged handler, which writes the
            // same colour back and redraws.
            cpChannel1.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCh1.A,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh1.R,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh1.G,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh1.B);
            cpChannel2.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCh2.A,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh2.R,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh2.G,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh2.B);
            cpChannel3.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCh3.A,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh3.R,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh3.G,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh3.B);
            cpChannel4.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCh4.A,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh4.R,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh4.G,
                                                                           WPC40.Properties.Settings.Default.ScopeColorCh4.B);
            cpCursor1.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCursor1.A,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor1.R,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor1.G,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor1.B);
            cpCursor2.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeColorCursor2.A,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor2.R,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor2.G,
                                                                          WPC40.Properties.Settings.Default.ScopeColorCursor2.B);
            cpBackground.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeBackgColor.A,
                                                                             WPC40.Properties.Settings.Default.ScopeBackgColor.R,
                                                                             WPC40.Properties.Settings.Default.ScopeBackgColor.G,
                                                                             WPC40.Properties.Settings.Default.ScopeBackgColor.B);
            cpGrid.SelectedColor = System.Windows.Media.Color.FromArgb(WPC40.Properties.Settings.Default.ScopeGridColor.A,
                                                                       WPC40.Properties.Settings.Default.ScopeGridColor.R,
                                                                       WPC40.Properties.Settings.Default.ScopeGridColor.G,
                                                                       WPC40.Properties.Settings.Default.ScopeGridColor.B);
            // The template handler is detached while the stored index is applied, because running
            // it would overwrite the stored colours with that template's preset or saved user
            // colours.
            cbTemplate.SelectionChanged -= CbTemplate_SelectionChanged;
            cbTemplate.SelectedIndex = WPC40.Properties.Settings.Default.ScopeTemplate;
            cbTemplate.SelectionChanged += CbTemplate_SelectionChanged;
            // The burn button is enabled only when the saved path still points to an existing
            // file.
            if (System.IO.File.Exists(tbFwuPath.Text))
            {
                btFwuBurn.IsEnabled = true;
            }
            else
            {
                btFwuBurn.IsEnabled = false;
            }
            if (MainWindow.AppWindow.HideTerminal)
            {
                gbTerminal.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                gbTerminal.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// The close is always cancelled and the window collapsed, so the same instance can be
        /// shown again; settings are saved on every close.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With the user template selected, the current picker colours become the saved user
            // colours before saving.
            if (cbTemplate.SelectedIndex == 2)
            {
                //Save user color profile
                SaveUserColors();
            }
            WPC40.Properties.Settings.Default.Save();
            // Closes a port left open by InitWindow or a firmware step and resets the main
            // window's status bar to disconnected.
            if (pBelroDex.IsOpen)
            {
                pBelroDex.Close();
                MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.PaleVioletRed;
                MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                MainWindow.AppWindow.sbiDuplexmode.Content = "";
                MainWindow.AppWindow.sbiBaudrate.Content = "";
            }
            this.Cursor = System.Windows.Input.Cursors.Arrow;
            this.Visibility = Visibility.Collapsed;
            e.Cancel = true;
        }

        /// <summary>
        /// Leaving tab index 3 while the status background is Tomato resets the status bar. The
        /// test compares brush references, so it matches only a background assigned from
        /// Brushes.Tomato, as BtFwuBurn_Click does when an update is confirmed.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TabControl tmp = (TabControl)sender;
            if (!(tmp.SelectedIndex == 3))
            {
                if (MainWindow.AppWindow.sbiConstatus.Background == System.Windows.Media.Brushes.Tomato)
                {
                    MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.LightGray;
                    MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                    MainWindow.AppWindow.sbiDuplexmode.Content = "";
                    MainWindow.AppWindow.sbiBaudrate.Content = "";
                }
            }
        }

        /// <summary>
        /// Stores full duplex, shows the baud combo box and selects its second item. With fixed
        /// baud that combo box is enabled; with auto baud the after-detection combo box is enabled
        /// instead.
        /// </summary>
        private void RbFullDuplex_Checked(object sender, RoutedEventArgs e)
        {
            WPC40.Properties.Settings.Default.HalfDuplex = false;
            txtHDXBaudrate.Visibility = System.Windows.Visibility.Hidden;
            cbBaudrate.Visibility = System.Windows.Visibility.Visible;
            cbBaudrate.SelectedIndex = 1;
            if (rbFixBaud.IsChecked == true)
            {
                cbBaudrate.IsEnabled = true;
                cbBaudrate.Opacity = 1.0;
            }
            else
            {
                cbBaudrateAfter.IsEnabled = true;
                cbBaudrateAfter.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Half duplex always uses 19200: the rate is stored, the combo box is replaced by a text
        /// label, and the after-detection rate is reset to its first item and disabled.
        /// </summary>
        private void RbHalfDuplex_Checked(object sender, RoutedEventArgs e)
        {
            WPC40.Properties.Settings.Default.HalfDuplex = true;
            WPC40.Properties.Settings.Default.Baudrate = 19200;
            txtHDXBaudrate.Visibility = System.Windows.Visibility.Visible;
            cbBaudrate.Visibility = System.Windows.Visibility.Hidden;
            cbBaudrate.Opacity = 0.2;
            // Selecting index 0 raises CbBaudrateAfter_SelectionChanged, which stores that item as
            // the desired rate.
            cbBaudrateAfter.SelectedIndex = 0;
            cbBaudrateAfter.IsEnabled = false;
            cbBaudrateAfter.Opacity = 0.2;

        }

        /// <summary>
        /// In half duplex only the setting and the label dimming change, because
        /// RbHalfDuplex_Checked has already hidden or disabled both baud combo boxes.
        /// </summary>
        private void RbFixBaud_Checked(object sender, RoutedEventArgs e)
        {
            WPC40.Properties.Settings.Default.AutoBaud = false;
            if (rbHalfDuplex.IsChecked == true)
            {
            }
            else
            {
                cbBaudrateAfter.IsEnabled = false;
                cbBaudrateAfter.Opacity = 0.2;
                cbBaudrate.IsEnabled = true;
                cbBaudrate.Opacity = 1.0;
            }
            lbAutobaud.Opacity = 0.2;
        }

        /// <summary>
        /// Mirror of RbFixBaud_Checked: outside half duplex, the after-detection rate becomes
        /// selectable and the fixed rate is dimmed.
        /// </summary>
        private void RbAutoBaud_Checked(object sender, RoutedEventArgs e)
        {
            WPC40.Properties.Settings.Default.AutoBaud = true;
            if (rbHalfDuplex.IsChecked == true)
            {
            }
            else
            {
                cbBaudrateAfter.IsEnabled = true;
                cbBaudrateAfter.Opacity = 1.0;
                cbBaudrate.IsEnabled = false;
                cbBaudrate.Opacity = 0.2;
            }
            lbAutobaud.Opacity = 1.0;
        }

        /// <summary>
        /// Stores the chosen post-detection rate as both a number and a string; a value that does
        /// not parse stores 0 in both.
        /// </summary>
        private void CbBaudrateAfter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int tmp;
            Int32.TryParse(cbBaudrateAfter.SelectedValue.ToString(), out tmp);
            WPC40.Properties.Settings.Default.DesiredBaudrate = tmp;
            WPC40.Properties.Settings.Default.DesiredBaudrateString = tmp.ToString();
        }

        /// <summary>
        /// Converts the WPF colour to the System.Drawing colour the settings store, channel by
        /// channel, then calls Scope.ChangeColors so the scope reads the new value. Every picker
        /// handler below works the same way. They also run when code sets SelectedColor, as
        /// InitWindow and the template handler do.
        /// </summary>
        private void CpChannel1_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCh1 = System.Drawing.Color.FromArgb(cpChannel1.SelectedColor.A,
                                                                                            cpChannel1.SelectedColor.R,
                                                                                            cpChannel1.SelectedColor.G,
                                                                                            cpChannel1.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for channel 2.
        /// </summary>
        private void CpChannel2_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCh2 = System.Drawing.Color.FromArgb(cpChannel2.SelectedColor.A,
                                                                                            cpChannel2.SelectedColor.R,
                                                                                            cpChannel2.SelectedColor.G,
                                                                                            cpChannel2.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for channel 3.
        /// </summary>
        private void CpChannel3_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCh3 = System.Drawing.Color.FromArgb(cpChannel3.SelectedColor.A,
                                                                                            cpChannel3.SelectedColor.R,
                                                                                            cpChannel3.SelectedColor.G,
                                                                                            cpChannel3.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for channel 4.
        /// </summary>
        private void CpChannel4_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCh4 = System.Drawing.Color.FromArgb(cpChannel4.SelectedColor.A,
                                                                                            cpChannel4.SelectedColor.R,
                                                                                            cpChannel4.SelectedColor.G,
                                                                                            cpChannel4.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for the first cursor colour.
        /// </summary>
        private void CpCursor1_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCursor1 = System.Drawing.Color.FromArgb(cpCursor1.SelectedColor.A,
                                                                                                cpCursor1.SelectedColor.R,
                                                                                                cpCursor1.SelectedColor.G,
                                                                                                cpCursor1.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for the second cursor colour.
        /// </summary>
        private void CpCursor2_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeColorCursor2 = System.Drawing.Color.FromArgb(cpCursor2.SelectedColor.A,
                                                                                                cpCursor2.SelectedColor.R,
                                                                                                cpCursor2.SelectedColor.G,
                                                                                                cpCursor2.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for the scope background.
        /// </summary>
        private void CpBackground_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeBackgColor = System.Drawing.Color.FromArgb(cpBackground.SelectedColor.A,
                                                                                               cpBackground.SelectedColor.R,
                                                                                               cpBackground.SelectedColor.G,
                                                                                               cpBackground.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Same conversion for the grid colour.
        /// </summary>
        private void CpGrid_SelectedColorChanged(object sender, C1.WPF.PropertyChangedEventArgs<System.Windows.Media.Color> e)
        {
            WPC40.Properties.Settings.Default.ScopeGridColor = System.Drawing.Color.FromArgb(cpGrid.SelectedColor.A,
                                                                                              cpGrid.SelectedColor.R,
                                                                                              cpGrid.SelectedColor.G,
                                                                                              cpGrid.SelectedColor.B);
            Scope.ChangeColors();
        }

        /// <summary>
        /// Applies the chosen template: 0 and 1 write fixed presets and 2 restores the saved user
        /// colours. Any other index, including -1 when nothing is selected, writes only the
        /// channel, background and grid colours and leaves cursor colours and pickers unchanged.
        /// Settings are written first and the pickers are then refreshed from them; each picker
        /// change raises its own handler, which writes the same colour back and redraws.
        /// </summary>
        private void CbTemplate_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            WPC40.Properties.Settings.Default.ScopeTemplate = cbTemplate.SelectedIndex;
            switch (cbTemplate.SelectedIndex)
            {
                case 0:
                    WPC40.Properties.Settings.Default.ScopeColorCh1 = Convert2DrawingColor(System.Windows.Media.Colors.Red);
                    WPC40.Properties.Settings.Default.ScopeColorCh2 = Convert2DrawingColor(System.Windows.Media.Colors.Blue);
                    WPC40.Properties.Settings.Default.ScopeColorCh3 = Convert2DrawingColor(System.Windows.Media.Colors.Green);
                    WPC40.Properties.Settings.Default.ScopeColorCh4 = Convert2DrawingColor(System.Windows.Media.Colors.Fuchsia);
                    WPC40.Properties.Settings.Default.ScopeBackgColor = Convert2DrawingColor(System.Windows.Media.Colors.GhostWhite);
                    // Grid colour given as explicit ARGB channels rather than a named colour.
                    WPC40.Properties.Settings.Default.ScopeGridColor = Convert2DrawingColor(System.Windows.Media.Color.FromArgb(255, 59, 59, 59));
                    WPC40.Properties.Settings.Default.ScopeColorCursor1 = Convert2DrawingColor(System.Windows.Media.Colors.DarkCyan);
                    WPC40.Properties.Settings.Default.ScopeColorCursor2 = Convert2DrawingColor(System.Windows.Media.Colors.DarkMagenta);
                    cpChannel1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh1);
                    cpChannel2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh2);
                    cpChannel3.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh3);
                    cpChannel4.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh4);
                    cpBackground.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeBackgColor);
                    cpGrid.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeGridColor);
                    cpCursor1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor1);
                    cpCursor2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor2);
                    break;
                case 1:
                    WPC40.Properties.Settings.Default.ScopeColorCh1 = Convert2DrawingColor(System.Windows.Media.Colors.Yellow);
                    WPC40.Properties.Settings.Default.ScopeColorCh2 = Convert2DrawingColor(System.Windows.Media.Colors.LawnGreen);
                    WPC40.Properties.Settings.Default.ScopeColorCh3 = Convert2DrawingColor(System.Windows.Media.Colors.Magenta);
                    WPC40.Properties.Settings.Default.ScopeColorCh4 = Convert2DrawingColor(System.Windows.Media.Colors.Aqua);
                    // ColorTranslator.FromHtml parses the eight-digit ARGB hex text into a
                    // System.Drawing colour.
                    WPC40.Properties.Settings.Default.ScopeBackgColor = System.Drawing.ColorTranslator.FromHtml("#FF215968");
                    WPC40.Properties.Settings.Default.ScopeGridColor = System.Drawing.ColorTranslator.FromHtml("#FF31859C");
                    WPC40.Properties.Settings.Default.ScopeColorCursor1 = Convert2DrawingColor(System.Windows.Media.Colors.Beige);
                    WPC40.Properties.Settings.Default.ScopeColorCursor2 = Convert2DrawingColor(System.Windows.Media.Colors.Salmon);
                    cpChannel1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh1);
                    cpChannel2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh2);
                    cpChannel3.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh3);
                    cpChannel4.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh4);
                    cpBackground.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeBackgColor);
                    cpGrid.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeGridColor);
                    cpCursor1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor1);
                    cpCursor2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor2);
                    break;
                case 2:
                    // Restores the colours last written by SaveUserColors.
                    WPC40.Properties.Settings.Default.ScopeColorCh1 = WPC40.Properties.Settings.Default.UserScopeColorCh1;
                    WPC40.Properties.Settings.Default.ScopeColorCh2 = WPC40.Properties.Settings.Default.UserScopeColorCh2;
                    WPC40.Properties.Settings.Default.ScopeColorCh3 = WPC40.Properties.Settings.Default.UserScopeColorCh3;
                    WPC40.Properties.Settings.Default.ScopeColorCh4 = WPC40.Properties.Settings.Default.UserScopeColorCh4;
                    WPC40.Properties.Settings.Default.ScopeBackgColor = WPC40.Properties.Settings.Default.UserScopeColorBackg;
                    WPC40.Properties.Settings.Default.ScopeGridColor = WPC40.Properties.Settings.Default.UserScopeColorGrid;
                    WPC40.Properties.Settings.Default.ScopeColorCursor1 = WPC40.Properties.Settings.Default.UserScopeColorCursor1;
                    WPC40.Properties.Settings.Default.ScopeColorCursor2 = WPC40.Properties.Settings.Default.UserScopeColorCursor2;
                    cpChannel1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh1);
                    cpChannel2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh2);
                    cpChannel3.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh3);
                    cpChannel4.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCh4);
                    cpBackground.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeBackgColor);
                    cpGrid.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeGridColor);
                    cpCursor1.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor1);
                    cpCursor2.SelectedColor = Convert2MediaColor(WPC40.Properties.Settings.Default.ScopeColorCursor2);
                    break;
                default:
                    WPC40.Properties.Settings.Default.ScopeColorCh1 = Convert2DrawingColor(System.Windows.Media.Colors.Red);
                    WPC40.Properties.Settings.Default.ScopeColorCh2 = Convert2DrawingColor(System.Windows.Media.Colors.Blue);
                    WPC40.Properties.Settings.Default.ScopeColorCh3 = Convert2DrawingColor(System.Windows.Media.Colors.Green);
                    WPC40.Properties.Settings.Default.ScopeColorCh4 = Convert2DrawingColor(System.Windows.Media.Colors.Fuchsia);
                    WPC40.Properties.Settings.Default.ScopeBackgColor = Convert2DrawingColor(System.Windows.Media.Colors.GhostWhite);
                    WPC40.Properties.Settings.Default.ScopeGridColor = Convert2DrawingColor(System.Windows.Media.Colors.Gainsboro);
                    break;
            }

            // Called once more after all picker updates, so the scope is redrawn even in the
            // default branch, where no picker changes.
            Scope.ChangeColors();
        }

        /// <summary>
        /// Copies the four 8-bit channels, so a round trip through Convert2MediaColor keeps the
        /// value exactly. The result is never a named System.Drawing colour, and
        /// System.Drawing.Color equality compares names too, so a colour converted from Colors.Red
        /// does not equal Color.Red.
        /// </summary>
        public static System.Drawing.Color Convert2DrawingColor(System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Channel-by-channel inverse of Convert2DrawingColor.
        /// </summary>
        public static System.Windows.Media.Color Convert2MediaColor(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Saves the pickers as the user template and selects it. If index 2 is already selected no
        /// selection change fires; otherwise the template handler copies the user colours just
        /// saved back into the active settings.
        /// </summary>
        private void BtSaveUser_Click(object sender, RoutedEventArgs e)
        {
            SaveUserColors();
            cbTemplate.SelectedIndex = 2;
        }

        /// <summary>
        /// Writes the picker colours to both the user slots and the active scope colours; it does
        /// not call Scope.ChangeColors itself.
        /// </summary>
        private void SaveUserColors()
        {
            WPC40.Properties.Settings.Default.UserScopeColorCh1 = Convert2DrawingColor(cpChannel1.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorCh2 = Convert2DrawingColor(cpChannel2.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorCh3 = Convert2DrawingColor(cpChannel3.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorCh4 = Convert2DrawingColor(cpChannel4.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorBackg = Convert2DrawingColor(cpBackground.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorGrid = Convert2DrawingColor(cpGrid.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorCursor1 = Convert2DrawingColor(cpCursor1.SelectedColor);
            WPC40.Properties.Settings.Default.UserScopeColorCursor2 = Convert2DrawingColor(cpCursor2.SelectedColor);

            //Set active colors
            WPC40.Properties.Settings.Default.ScopeColorCh1 = WPC40.Properties.Settings.Default.UserScopeColorCh1;
            WPC40.Properties.Settings.Default.ScopeColorCh2 = WPC40.Properties.Settings.Default.UserScopeColorCh2;
            WPC40.Properties.Settings.Default.ScopeColorCh3 = WPC40.Properties.Settings.Default.UserScopeColorCh3;
            WPC40.Properties.Settings.Default.ScopeColorCh4 = WPC40.Properties.Settings.Default.UserScopeColorCh4;
            WPC40.Properties.Settings.Default.ScopeBackgColor = WPC40.Properties.Settings.Default.UserScopeColorBackg;
            WPC40.Properties.Settings.Default.ScopeGridColor = WPC40.Properties.Settings.Default.UserScopeColorGrid;
            WPC40.Properties.Settings.Default.ScopeColorCursor1 = WPC40.Properties.Settings.Default.UserScopeColorCursor1;
            WPC40.Properties.Settings.Default.ScopeColorCursor2 = WPC40.Properties.Settings.Default.UserScopeColorCursor2;
        }

        /// <summary>
        /// A line width change triggers the same scope refresh as a colour change.
        /// </summary>
        private void CbLinewidth_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Scope.ChangeColors();
        }

        /// <summary>
        /// Lets the user pick a firmware file, but only when the main window grants firmware update
        /// permission.
        /// </summary>
        private void BtBrowseS19_Click(object sender, RoutedEventArgs e)
        {
            //Return if no firmware update is possible
            if (!MainWindow.AppWindow.checkPermissionFirmwareUpdate())
                return;
            Microsoft.Win32.OpenFileDialog dialogOpenfile = new Microsoft.Win32.OpenFileDialog
            {
                Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content"),
                Filter = "Firmware files (*.s19)|*.s19"
            };

            // A directory offered by the main window is used once; it is cleared after a file is
            // chosen.
            if (!string.IsNullOrEmpty(MainWindow.AppWindow.InitialDirectory))
            {
                dialogOpenfile.InitialDirectory = MainWindow.AppWindow.InitialDirectory;
            }
            if (dialogOpenfile.ShowDialog() == true)
            {
                MainWindow.AppWindow.InitialDirectory = "";
                this.tbFwuPath.Text = dialogOpenfile.FileName;
            }
            // Runs even when the dialog is cancelled, so an existing path already in the box is
            // stored again; a missing file leaves the burn button as it was.
            if (File.Exists(tbFwuPath.Text))
            {
                btFwuBurn.IsEnabled = true;
                WPC40.Properties.Settings.Default.LastFwPath = tbFwuPath.Text;
                FwuPath = tbFwuPath.Text;
            }
        }

        /// <summary>
        /// Starts a firmware update. It reopens the port, asks the device for its ID, rejects an
        /// ERROR reply and asks the user to confirm, with the reply shown in the title. On Yes it
        /// records path, port and mode, marks the status bar, then either enters the bootloader for
        /// manual shell use or starts bgwFwUAutoprog. On No, the port opened here stays open until
        /// the window closes or another update begins.
        /// </summary>
        private void BtFwuBurn_Click(object sender, RoutedEventArgs e)
        {
            string bld;
            // These flags are reset before the port is reopened; the later steps set
            // FirmwareUpdateMode again.
            pBelroDex.FirmwareUpdateMode = false;
            pBelroDex.Fwuflashing = false;
            pBelroDex.HalfDuplex = false;

            if (File.Exists(tbFwuPath.Text))
            {
                // A positive connection state is dropped through the main window before the port
                // is reopened here.
                if (_constate > 0) MainWindow.AppWindow.ConDiscon(true);

                //Open Port
                pBelroDex.Close();
                this.Cursor = System.Windows.Input.Cursors.Wait;
                // A negative result means the port could not be opened; the user is told and
                // nothing else changes.
                if (pBelroDex.Open(WPC40.Properties.Settings.Default.Port, 0, true, false) < 0)
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Title");
                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                else
                {
                    ReceiveAndNotify.InbufControll = "";
                    // The reply decides the path: a reply longer than 30 characters is taken as
                    // bootloader output, and a shorter one is checked for ERROR.
                    bld = pBelroDex.SendCommand("ID");

                    // Example: a 45-character reply containing the flash program text sets
                    // blAlreadyStarted, and the dialog title then ends with a question mark
                    // instead of the reply.
                    if (bld.Length > 30)
                    {
                        if (bld.Contains("FLASH program command"))
                        {
                            blAlreadyStarted = true;
                        }
                        bld = "?";
                        fwUpdateTimer.Interval = 8000; //if bootload allready was started use a little more timeout time
                    }
                    else
                    {
                        if (bld.Contains("ERROR"))
                        {
                            this.Cursor = System.Windows.Input.Cursors.Arrow;
                            message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Message");
                            title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Title");
                            System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Both branches leave an 8000 ms timeout, which the EnterBootloader and
                        // EraseFlash waits then use.
                        fwUpdateTimer.Interval = 8000;
                    }
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgpre", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgpre", "Title");
                    // Line breaks are stripped from the reply before it is appended to the title.
                    // Example: a reply of V1.0 followed by CR LF gives the title followed by V1.0.
                    System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title + System.Text.RegularExpressions.Regex.Replace(bld, @"\r\n?|\n", ""), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);

                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        FwuPath = tbFwuPath.Text;
                        FwuPort = WPC40.Properties.Settings.Default.Port;
                        FwuModeManual = (bool)cbManualFwUpdate.IsChecked;
                        // Tomato marks the status bar as busy with an update;
                        // TabControl_SelectionChanged looks for this exact brush.
                        MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.Tomato;
                        MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusFwu", "Content");
                        MainWindow.AppWindow.sbiBaudrate.Content = pBelroDex.Baud.ToString();
                        if (pBelroDex.HalfDuplex)
                        {
                            MainWindow.AppWindow.sbiDuplexmode.Content = "HDX";
                        }
                        else
                        {
                            MainWindow.AppWindow.sbiDuplexmode.Content = "FDX";
                        }


                        // Manual mode enters the bootloader here on the UI thread, then unlocks
                        // the shell so that typed characters drive the rest through
                        // TbFwuShell_TextInput.
                        if (FwuModeManual)
                        {
                            this.Cursor = System.Windows.Input.Cursors.Arrow;
                            if (!blAlreadyStarted)
                            {
                                // Blocks until the bootloader prompt or the 8000 ms timeout.
                                int _result = EnterBootloader(FwuPort, FwuPath);
                                if (_result != 0)
                                {
                                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Message");
                                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Title");
                                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                            }
                            pBelroDex.FirmwareUpdateMode = true;
                            blAlreadyStarted = false;
                            LockTheShell(false);
                            return;
                        }
                        else
                        {
                            // Automatic mode locks the shell and runs the sequence on
                            // bgwFwUAutoprog; its completion handler restores the cursor.
                            pBelroDex.FirmwareUpdateMode = true;
                            LockTheShell(true);
                            bgwFwUAutoprog.RunWorkerAsync();
                            return;
                        }
                    }
                    else this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Sends the firmware file record by record after the shell user typed 2, waiting for an
        /// acknowledgement after each record; it then waits for the prompt and sends G. The result
        /// lands in ProgResultcode, and the finally block unlocks the shell and shows any error. It
        /// reads the FwuPath field set at confirmation.
        /// </summary>
        private void bgwFwUProg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            bool flg = false;
            // Cleared so that only replies to this run's records are searched.
            ReceiveAndNotify.InbufControll = "";
            // Each record may take up to 1000 ms to be acknowledged.
            fwUpdateTimer.Interval = 1000;
            try
            {
                pBelroDex.Fwuflashing = true;
                UpdatefileBytes = System.IO.File.ReadAllBytes(FwuPath);
                int msgLength = 0;
                // msgLength counts the bytes since the last line feed; at a line feed, those bytes
                // without the line feed are sent as one record. Example: for a file starting abc
                // LF de LF, the line feed at index 3 sends offset 0 length 3; msgLength goes to -1
                // then 0, and the line feed at index 6 sends offset 4 length 2. Bytes after the
                // final line feed are sent only once flg is set.
                for (int i = 0; i < UpdatefileBytes.Length; ++i)
                {
                    if (UpdatefileBytes[i] == 0x0a && !flg)
                    {

                        // When the three bytes after this line feed match the marker, flg is set.
                        // This record is still sent and acknowledged, but every later byte, line
                        // feeds included, is sent singly with no acknowledgement wait.
                        if (i + 3 < UpdatefileBytes.Length && UpdatefileBytes[i + 1] == 0x53 && UpdatefileBytes[i + 2] == 0x39 && UpdatefileBytes[i + 3] == 0x30)
                        {
                            flg = true;
                        }
                        ReceiveAndNotify.InbufControll = "";
                        pBelroDex.SendFwArray(UpdatefileBytes, i - msgLength, msgLength);
                        //Wait for answer or timeout
                        fwUpdateTimer.Start();
                        // A dot anywhere in the buffer counts as the acknowledgement; the buffer
                        // is cleared before each send, so an earlier dot cannot satisfy the next
                        // wait.
                        while (!ReceiveAndNotify.InbufControll.Contains(".") && !_flgTimeoutFwU)
                        {

                        }

                        fwUpdateTimer.Stop();
                        // On timeout, Bad Checksum in the buffer selects -5 and anything else -1;
                        // both show the during-programming message.
                        if (_flgTimeoutFwU)
                        {
                            if (ReceiveAndNotify.InbufControll.Contains("Bad Checksum"))
                            {

                                ProgResultcode = -5;
                            }
                            else
                            {
                                ProgResultcode = -1;
                            }
                            pBelroDex.Fwuflashing = false;
                            return;
                        }

                        // Set to -1 so that the increment below starts the count at 0 for the next
                        // record.
                        msgLength = -1;
                    }
                    else
                        if (flg)
                    {
                        pBelroDex.SendFwArray(UpdatefileBytes, i, 1);
                    }

                    msgLength++;
                }

                //Finish hex-File
                pBelroDex.Fwuflashing = false;
                // The final wait has its own 2000 ms timeout. It searches the buffer as left since
                // the last acknowledged record, so a prompt that arrived while the tail was
                // streamed also counts.
                _flgTimeoutFwU = false;
                fwUpdateTimer.Interval = 2000;
                fwUpdateTimer.Start();
                while (!ReceiveAndNotify.InbufControll.Contains("\r\n>") && !_flgTimeoutFwU)
                {
                }
                fwUpdateTimer.Stop();
                if (_flgTimeoutFwU)
                {
                    ProgResultcode = -2;
                    return;
                }
                else
                {
                    // G is sent once the prompt arrives. A missing reply is not treated as an
                    // error here: it yields 2, the expected text yields 1, and neither shows a
                    // message.
                    pBelroDex.SendFwString("G");
                    _flgTimeoutFwU = false;
                    fwUpdateTimer.Start();
                    while (!ReceiveAndNotify.InbufControll.Contains("?\n\r") && !_flgTimeoutFwU)
                    {
                    }
                    fwUpdateTimer.Stop();
                    if (_flgTimeoutFwU)
                    {
                        ProgResultcode = 2;
                        return;
                    }
                    else
                    {
                        ProgResultcode = 1;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, such as a failure reading the file, ends the run with -4.
                ProgResultcode = -4;
                return;
            }
            finally
            {
                // Runs on every exit from the try block, including the returns above; the shell is
                // unlocked so the user can continue by hand.
                LockTheShell(false);
                // -4 shows the before-programming message, -5 and -1 the during-programming
                // message, and -2 and -3 the after-programming message; 1 and 2 show nothing.
                switch (ProgResultcode)
                {
                    case -4:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case -5:
                    case -1:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutwhileprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutwhileprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case -2:
                    case -3:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutafterprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutafterprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Runs the automatic update on a worker thread: enter the bootloader unless already there,
        /// erase, send 2 and wait for the send-file prompt, program the file, then send Y. Each
        /// failing step stores its code, shows a message and returns. The finally block posts a
        /// status-bar reset to the UI thread, and RunWorkerCompleted then closes the port.
        /// </summary>
        private void bgwFwUAutoProg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                LockTheShell(true);
                pBelroDex.FirmwareUpdateMode = true;
                if (!blAlreadyStarted)
                {
                    int temp = EnterBootloader(FwuPort, FwuPath);
                    if (temp != 0)
                    {
                        ProgResultcode = -1;
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgnoanswer", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                }
                // Cleared once the bootloader is reached either way, so the next update asks the
                // device again.
                blAlreadyStarted = false;
                // EraseFlash returns nonzero only when its wait timed out.
                int temp1 = EraseFlash();
                if (temp1 != 0)
                {
                    ProgResultcode = -2;
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Title");
                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                //Activate Flash memory
                pBelroDex.SendFwSingleChar("2");

                // Waits for the send-file prompt with the same interval that EraseFlash used.
                _flgTimeoutFwU = false;
                fwUpdateTimer.Start();
                while (!ReceiveAndNotify.InbufControll.Contains("Send file to Program\n\r") && !_flgTimeoutFwU)
                {

                }

                fwUpdateTimer.Stop();
                if (_flgTimeoutFwU)
                {
                    ProgResultcode = -3;
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Title");
                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }


                // ProgrammFlash shows its own error messages, so a negative result simply returns
                // here.
                int progResult = ProgrammFlash();

                if (progResult < 0)
                {
                    return;

                }

                // 1 means the expected reply followed G, and Y is sent on the same connection.
                if (progResult == 1)
                {
                    pBelroDex.SendFwString("Y");
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgsuccess", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgsuccess", "Title");
                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (progResult == 2)
                {
                    // 2 means no reply followed G; the port is reopened at 9600 before Y is sent.
                    pBelroDex.Close();
                    pBelroDex.Open(FwuPort, 9600, false, false);

                    pBelroDex.SendFwString("Y");
                    message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgsuccess", "Message");
                    title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgsuccess", "Title");
                    System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Information);
                }

            }
            catch (Exception)
            {
                // Any exception in the steps above shows the before-programming message;
                // ProgResultcode keeps whatever the last step set.
                message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Message");
                title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Title");
                System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {

                // Posted with InvokeAsync because this runs on the worker thread and the status
                // bar belongs to the UI thread.
                System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.PaleVioletRed;
                        MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                        MainWindow.AppWindow.sbiBaudrate.Content = "";
                    }
                    );
            }
        }

        /// <summary>
        /// Reopens the port at 57600 in full duplex or 19200 in half duplex, switches to
        /// firmware-update mode, drops stale input and sends BOOTLOADER with a carriage return. It
        /// returns 0 when CR LF followed by the prompt character arrives and -5 on timeout. The
        /// wait uses whatever interval the timer holds, which is 8000 ms when reached from
        /// BtFwuBurn_Click.
        /// </summary>
        private int EnterBootloader(string port, string filename)
        {
            // Both buffers are cleared so neither the shown text nor the wait sees output from
            // before the switch.
            ReceiveAndNotify.InbufControll = "";
            ReceiveAndNotify.PRecChar = "";
            pBelroDex.Close();
            if (!pBelroDex.HalfDuplex)
            {
                pBelroDex.Open(port, 57600, false, false);
            }
            else
            {
                pBelroDex.Open(port, 19200, false, false);
            }

            pBelroDex.FirmwareUpdateMode = true;
            pBelroDex.DiscardInBuffer();
            pBelroDex.SendFwString("BOOTLOADER\r");

            _flgTimeoutFwU = false;
            fwUpdateTimer.Start();
            while (!ReceiveAndNotify.InbufControll.Contains("\r\n>") && !_flgTimeoutFwU)
            {
            }
            fwUpdateTimer.Stop();
            if (_flgTimeoutFwU)
            {
                return -5;
            }
            else
            {

                _flgTimeoutFwU = false;

                return 0;
            }
        }

        /// <summary>
        /// Sends 1, pauses, then waits until the buffer holds both Erasing completed! and the
        /// prompt, with the timeout timer and the progress-mark timer running. Returns 0 on success
        /// and -1 on timeout; both timers are stopped either way.
        /// </summary>
        private int EraseFlash()
        {
            ReceiveAndNotify.InbufControll = "";
            //Erase Flash memory
            pBelroDex.SendFwSingleChar("1");
            // The pause comes before the timeout count starts, so the erase gets 500 ms more than
            // the timer interval, 8500 ms in total after BtFwuBurn_Click.
            System.Threading.Thread.Sleep(500);
            _flgTimeoutFwU = false;
            fwUpdateTimer.Start();
            fwUpdateEraseAnzTimer.Start();
            // Both texts must be present, in any order. The progress marks go only to PRecChar, so
            // they never affect this test.
            while ((!ReceiveAndNotify.InbufControll.Contains("Erasing completed!") || !ReceiveAndNotify.InbufControll.Contains("\r\n>")) && !_flgTimeoutFwU)
            {

            }
            fwUpdateEraseAnzTimer.Stop();
            fwUpdateTimer.Stop();
            if (_flgTimeoutFwU)
            {
                return -1;
            }
            else
            {
                _flgTimeoutFwU = false;
                return 0;
            }
        }

        /// <summary>
        /// Same record transfer as bgwFwUProg_DoWork, for the automatic sequence. It returns the
        /// code instead of unlocking the shell, clears the buffer before the prompt wait and before
        /// G, and gives the prompt 4000 ms instead of 2000. Its finally block shows the same
        /// messages for failures.
        /// </summary>
        private int ProgrammFlash()
        {
            bool flg = false;
            ReceiveAndNotify.InbufControll = "";
            pBelroDex.Fwuflashing = true;
            fwUpdateTimer.Interval = 1000;

            try
            {
                UpdatefileBytes = System.IO.File.ReadAllBytes(FwuPath);
                int msgLength = 0;
                for (int i = 0; i < UpdatefileBytes.Length; ++i)
                {
                    if (UpdatefileBytes[i] == 0x0a && !flg)
                    {

                        // Same marker test as in bgwFwUProg_DoWork; after it, the rest of the file
                        // is streamed byte by byte.
                        if (i + 3 < UpdatefileBytes.Length && UpdatefileBytes[i + 1] == 0x53 && UpdatefileBytes[i + 2] == 0x39 && UpdatefileBytes[i + 3] == 0x30)
                        {
                            flg = true;
                        }
                        ReceiveAndNotify.InbufControll = "";
                        pBelroDex.SendFwArray(UpdatefileBytes, i - msgLength, msgLength);
                        //Wait for answer or timeout
                        fwUpdateTimer.Start();
                        while (!ReceiveAndNotify.InbufControll.Contains(".") && !_flgTimeoutFwU)
                        {

                        }

                        fwUpdateTimer.Stop();
                        if (_flgTimeoutFwU)
                        {
                            if (ReceiveAndNotify.InbufControll.Contains("Bad Checksum"))
                            {

                                ProgResultcode = -5;
                            }
                            else
                            {
                                ProgResultcode = -1;
                            }
                            pBelroDex.Fwuflashing = false;
                            return ProgResultcode;
                        }

                        msgLength = -1;
                    }
                    else
                        if (flg)
                    {
                        pBelroDex.SendFwArray(UpdatefileBytes, i, 1);
                    }

                    msgLength++;
                }

                // Cleared so that the prompt wait below sees only text arriving after the records.
                lock (thisLock)
                {
                    ReceiveAndNotify.InbufControll = "";
                }

                //Finish hex-File
                pBelroDex.Fwuflashing = false;
                _flgTimeoutFwU = false;
                fwUpdateTimer.Interval = 4000;
                fwUpdateTimer.Start();
                while (!ReceiveAndNotify.InbufControll.Contains("\r\n>") && !_flgTimeoutFwU)
                {
                }
                fwUpdateTimer.Stop();
                if (_flgTimeoutFwU)
                {
                    ProgResultcode = -2;
                    return ProgResultcode;
                }
                else
                {
                    // Cleared before G so that only the reply to G satisfies the next wait.
                    ReceiveAndNotify.InbufControll = "";
                    pBelroDex.SendFwString("G");
                    _flgTimeoutFwU = false;
                    fwUpdateTimer.Start();
                    while (!ReceiveAndNotify.InbufControll.Contains("?\n\r") && !_flgTimeoutFwU)
                    {
                    }
                    fwUpdateTimer.Stop();
                    
                    // A missing reply to G gives 2, which makes bgwFwUAutoProg_DoWork reopen the
                    // port at 9600 before sending Y.
                    if (_flgTimeoutFwU)
                    {
                        ProgResultcode = 2;
                        return ProgResultcode;
                    }
                    else
                    {
                        ProgResultcode = 1;
                        return ProgResultcode;

                    }
                }
            }
            catch (Exception)
            {
                ProgResultcode = -4;
                return ProgResultcode;
            }
            finally
            {
                // Runs on every return; because the try block returns ProgResultcode itself, the
                // caller receives the same code the message was chosen from.
                switch (ProgResultcode)
                {
                    case -4:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutbeforeprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case -5:
                    case -1:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutwhileprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutwhileprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    case -2:
                    case -3:
                        message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutafterprog", "Message");
                        title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinSETFWUMsgtimeoutafterprog", "Title");
                        System.Windows.MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Marshals to the UI thread because the workers call it. True disables the shell text box
        /// and false enables it, and focus is requested either way.
        /// </summary>
        private void LockTheShell(bool lockme)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                tbFwuShell.IsEnabled = !lockme;
                tbFwuShell.Focus();
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread, and the flag it sets ends the current wait loop. With the
        /// timer's default auto-reset, it keeps setting the flag until Stop is called.
        /// </summary>
        private void OnfwUpdateTimerTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            _flgTimeoutFwU = true;
        }

        /// <summary>
        /// Runs on the UI thread every 250 ms while started; the marks go to the shown text only,
        /// not to InbufControll.
        /// </summary>
        private void OnfwUpdateEraseAnzTimerTimeoutEvent(Object sender, EventArgs e)
        {

            ReceiveAndNotify.PRecChar += "- ";

        }

        /// <summary>
        /// Keeps the newest output in view and the caret at the end, so typing continues after it.
        /// </summary>
        private void TbFwuShell_TextChanged(object sender, TextChangedEventArgs e)
        {
            tbFwuShell.ScrollToEnd();

            tbFwuShell.CaretIndex = tbFwuShell.Text.Length;
            tbFwuShell.Focus();
        }

        /// <summary>
        /// Handles single-character shell commands in manual mode. 1 starts an erase with progress
        /// marks and 2 starts programming. G, Y and N in either case are sent and mark the status
        /// bar disconnected, and Y and N also lock the shell. Any other text, including
        /// multi-character input, is not sent to the device.
        /// </summary>
        private void TbFwuShell_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The main window's tick timer is switched off on every keystroke in the shell.
            MainWindow.EnableMainTickTimer(false);
            ShellBuf = e.Text;
            // For 1, isErasing lets the receive handler stop the progress marks when real output
            // arrives; the buffer is cleared after the send.
            if (ShellBuf == "1")
            {
                isErasing = true;
                pBelroDex.SendFwSingleChar(ShellBuf);
                fwUpdateEraseAnzTimer.Start();
                ReceiveAndNotify.InbufControll = "";
            }
            else if (ShellBuf == "2")
            {

                // For 2, the UI thread itself waits for the send-file prompt; on timeout nothing
                // more happens and the shell stays unlocked.
                ReceiveAndNotify.InbufControll = "";
                pBelroDex.SendFwSingleChar(ShellBuf);

                _flgTimeoutFwU = false;
                fwUpdateTimer.Start();
                while (!ReceiveAndNotify.InbufControll.Contains("Send file to Program\n\r") && !_flgTimeoutFwU)
                {

                }
                fwUpdateTimer.Stop();
                if (_flgTimeoutFwU)
                {
                    return;
                }

                // The shell stays locked until the finally block of bgwFwUProg_DoWork unlocks it.
                LockTheShell(true);
                bgwFwUProg.RunWorkerAsync();

            }
            else if (ShellBuf.ToUpper() == "G")
            {
                // ToUpper makes G, Y and N case-insensitive, while 1 and 2 must match exactly.
                pBelroDex.SendFwSingleChar(ShellBuf);
                MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.PaleVioletRed;
                MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                MainWindow.AppWindow.sbiDuplexmode.Content = "";
                MainWindow.AppWindow.sbiBaudrate.Content = "";
            }
            else if (ShellBuf.ToUpper() == "Y")
            {
                pBelroDex.SendFwSingleChar(ShellBuf);
                LockTheShell(true);
                MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.PaleVioletRed;
                MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                MainWindow.AppWindow.sbiDuplexmode.Content = "";
                MainWindow.AppWindow.sbiBaudrate.Content = "";
            }
            else if (ShellBuf.ToUpper() == "N")
            {
                pBelroDex.SendFwSingleChar(ShellBuf);
                LockTheShell(true);
                MainWindow.AppWindow.sbiConstatus.Background = System.Windows.Media.Brushes.PaleVioletRed;
                MainWindow.AppWindow.sbiConstatus.Content = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnected", "Content");
                MainWindow.AppWindow.sbiDuplexmode.Content = "";
                MainWindow.AppWindow.sbiBaudrate.Content = "";
            }
        }

        /// <summary>
        /// Appends every received chunk to the shown text and to the wait buffer. While an erase
        /// started from the shell runs, chunks equal to 1, 11 or a progress mark keep the indicator
        /// going, and the first other chunk clears isErasing and stops it. Example: receiving 1 and
        /// then Erasing keeps the timer through the first chunk and stops it at the second.
        /// </summary>
        private void pBelroDex_ByteReceived(BelroDex sender, ByteReceivedEventArgs e)
        {
            ReceiveAndNotify.PRecChar += e.Zeichen;
            ReceiveAndNotify.InbufControll += e.Zeichen;
            if (isErasing)
            {
                if (!(e.Zeichen == "1" || e.Zeichen == "11" || e.Zeichen == "- "))
                {
                    isErasing = false;
                    fwUpdateEraseAnzTimer.Stop();
                }
            }
        }
    }
}
