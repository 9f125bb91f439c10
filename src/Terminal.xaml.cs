/*
 * Implements a line-based terminal. Typed characters are uppercased, echoed through
 * MainWindow.AppWindow and collected in _text. Enter validates the line, range-checks set commands
 * and sends it character by character over MainWindow.cBelroDex. PreviewKeyDown handles space,
 * backspace, history and escape, sharing _text, the _Commandssended history and commandindex with
 * the input handler. After each finished line the text moves to the end of the history and
 * commandindex is set one past the last entry. The font is read from and saved to application
 * settings, converting between points and WPF device-independent units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Text.RegularExpressions;
using Tomers.WPF.Localization;

namespace WPC40
{
    /// <summary>
    /// Terminal - Hyperterminal
    /// </summary>
    public partial class Terminal : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds only the latest TextInput chunk, already uppercased.
        /// </summary>
        string ShellBuf;
        /// <summary>
        /// The line being edited; the screen is kept in step by terminalrefresh and
        /// terminalrefreshremove calls rather than by reading the text box back.
        /// </summary>
        string _text;
        /// <summary>
        /// Command history with each entry at most once: finished lines are removed and then
        /// re-added, so a repeated command moves to the end.
        /// </summary>
        List<string> _Commandssended;
        /// <summary>
        /// Equal to Count means a fresh line past the newest entry. It starts at -1, so Up and Down
        /// do nothing before the first command.
        /// </summary>
        int commandindex;

        /// <summary>
        /// Konstruktor Terminal
        /// </summary>
        public Terminal()
        {
            InitializeComponent();
            _text = "";
            _Commandssended = new List<string>();
            commandindex = -1;
            Font font = WPC40.Properties.Settings.Default.Font;
            textBox.FontFamily = new System.Windows.Media.FontFamily(font.Name);
            // The setting is in points and WPF FontSize is in 1/96-inch units, so 9 pt becomes
            // 9*96/72 = 12.
            textBox.FontSize = font.Size * 96.0 / 72.0;
            textBox.FontWeight = font.Bold == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Regular;
            textBox.FontStyle = font.Italic == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            System.Windows.TextDecorationCollection textDecorationCollection  = new System.Windows.TextDecorationCollection();
            if (font.Underline) textDecorationCollection.Add(System.Windows.TextDecorations.Underline);
            if (font.Strikeout) textDecorationCollection.Add(System.Windows.TextDecorations.Strikethrough);
            textBox.TextDecorations = textDecorationCollection;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the caret at the end after every change, so echoed text is always appended.
            textBox.CaretIndex = textBox.Text.Length;
        }

        /// <summary>
        /// Aktuelles Textzeichen als TextInput
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_TextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Because input is uppercased here, the cls/clear test below compares through ToLower.
            ShellBuf = e.Text.ToUpper();

            // A chunk containing CR or LF ends the line; the newline itself is neither echoed nor
            // added to _text.
            if (ShellBuf.Contains("\n") || ShellBuf.Contains("\r"))
            {
                // Blank or whitespace-only lines are ignored and _text is kept as it is.
                if (string.IsNullOrEmpty(this._text.Trim()))
                    return;

                if (_text != null && _text != "") // Test für valide Command
                {
                    // A rejected line stays in _text, so the user can keep editing it.
                    bool valid = MainWindow.AppWindow.checkCommand(_text);
                    if (valid == false) return;
                }

                // Matches CLS or CLEAR and clears the display locally without sending anything to
                // the device.
                if (_text.ToLower() == "cls" || _text.ToLower() == "clear")
                {
                    _Commandssended.Remove(_text);
                    _Commandssended.Add(_text);
                    commandindex = _Commandssended.Count;
                    _text = "";
                    MainWindow.AppWindow.terminalrefreshclear();
                    return;
                }

                // Prüfung des Value ob ausserhalb des min. und max. Wert             
                if (Regex.IsMatch(_text, @"^[a-zA-Z]+[0-9]* (([+-]+\p{N})|[\p{N}])+$", RegexOptions.IgnoreCase))
                {
                    // Reached for lines such as 'ABC 12' or 'ABC2 -5' (letters, optional digits,
                    // one space, signed number). A non-empty result is an error message, printed
                    // instead of sending.
                    string retminmax =  CheckNumValue(_text);                    
                    if (!string.IsNullOrEmpty(retminmax))
                    {
                        MainWindow.AppWindow.terminalrefresh("\r" + retminmax + "\r>");
                        _Commandssended.Remove(_text);
                        _Commandssended.Add(_text);
                        commandindex = _Commandssended.Count;
                        _text = "";
                        return;
                    }
                }

                MainWindow.AppWindow.terminalrefreshremove(_text);// Command muss erst aus display entfernt werden (weil argumentliste erst nach Command notwendig)

                // Counts milliseconds waited: the loop polls every 100 ms while
                // MainWindow.isRunning is above zero and gives up once i reaches 5100, just over 5
                // s.
                int i=0;

                while (MainWindow.isRunning > 0)// wenn Messages fehlen Com halten
                {
                    i += 100;
                    Thread.Sleep(100);
                    if (i > 5000)
                    {                        
                        break;
                    }
                    if (MainWindow.isRunning == 0)
                    {
                        break;
                    }
                }


                // On the timeout path the line is not sent; a translated MsgBaud_6 message and a
                // new prompt are printed, and the line still goes to history.
                if (i > 5000 && MainWindow.isRunning>0)
                {
                    MainWindow.AppWindow.terminalrefresh("\r");
                    string msg = LanguageDictionary.Current.Translate<string>("MsgBaud_6", "Message");
                    MainWindow.AppWindow.terminalrefresh(msg);
                    MainWindow.AppWindow.terminalrefresh("\r");
                    MainWindow.AppWindow.terminalrefresh(">");
                    _Commandssended.Remove(_text);
                    _Commandssended.Add(_text);
                    commandindex = _Commandssended.Count;
                    _text = "";
                }
                else
                {
                    MainWindow.EnableMainTickTimer(false);

                    // stopComtimer runs after a successful send and again in finally, so the com
                    // timer is stopped whether sending succeeds or fails.
                    MainWindow.cBelroDex.startComtimer();
                    try
                    {
                        for (int i1 = 0; i1 < _text.Length; i1++) // String aufsplitten --> Stringweise senden wegen Puffer notwendig !!!
                        {
                            MainWindow.cBelroDex.SendString(_text[i1].ToString());
                        }
                        // A single carriage return ends the command after its characters.
                        MainWindow.cBelroDex.SendString("\r");
                        MainWindow.cBelroDex.stopComtimer();
                        
                        // Only reached if every SendString succeeded.
                        refreshParamList(_text);
                    }
                    catch (Exception)
                    {
                        // Any exception while sending is treated as a lost connection: the main
                        // window closes the link and a translated message is shown.
                        MainWindow.AppWindow.CloseOnComError();
                        System.Windows.MessageBox.Show(LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnectedError", "Content"));
                    }
                    finally
                    {
                        MainWindow.cBelroDex.stopComtimer();
                    }
                    // History is updated whether sending succeeded or failed.
                    _Commandssended.Remove(_text);
                    _Commandssended.Add(_text);
                    commandindex = _Commandssended.Count;
                    _text = "";
                }
            }
            else
            {              
                // Any chunk without CR or LF extends the line and is echoed as typed.
                _text += ShellBuf;
                MainWindow.AppWindow.terminalrefresh(ShellBuf);
            }
        }
        /// <summary>
        /// RefreshParameterListOnMainWindow
        /// </summary>
        /// <param name="text"></param>
        private void refreshParamList(string text)
        {
            // Only lines containing a space, that is a command plus an argument, can trigger a
            // refresh. The name is matched case-insensitively against ListeCommands, and unknown
            // names are ignored.
            string[] split = text.Split(new Char[] { ' ' });
            string commandname; 

            if (split.Count() > 1)
            {
                commandname  = split[0];

                if (MainWindow.cBelroDex.ListeCommands.Count == 0) return;

                LiCommands temp = MainWindow.cBelroDex.ListeCommands.Where(r => r.Name.ToLower() == commandname.ToLower()).FirstOrDefault();

                if (temp == null) return;

                Thread.Sleep(50);
                MainWindow.AppWindow.refreshParamList(temp.Name);
            }
        }
        /// <summary>
        /// RangeCheck für Set-Kommandos auf dem Terminal
        /// </summary>
        /// <param name="textcommand"></param>
        /// <returns></returns>
        private string CheckNumValue(string textcommand)
        {
            // Called only for lines matching the regex in TextBox_TextInput, which allows exactly
            // one space, so split[1] exists and holds the number part.
            string[] split = textcommand.Split(new Char[] { ' ' });
            string commandname = split[0];

            // If the list is still empty after this call, the lookup below finds nothing and the
            // method returns an empty string, so no range check happens.
            if (MainWindow.cBelroDex.ListeCommands.Count == 0) MainWindow.cBelroDex.SendCommand("readout");

            LiCommands temp = MainWindow.cBelroDex.ListeCommands.Where(r => r.Name.ToLower() == commandname.ToLower()).FirstOrDefault();

            if (temp == null) return "";

                int tempval;
                // Text that doesn't parse as Int32, such as '+-5' or a value above 2147483647,
                // gives MsgValueNotValid. Otherwise Min and Max are inclusive: with Min 0 and Max
                // 10, '10' passes and '11' gives MsgValueBig.
                if (Int32.TryParse(split[1], out tempval))
                {
                    if (tempval < temp.Min)
                    {
                        string message = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        return message;
                    }
                    else if (tempval > temp.Max)
                    {
                        string message = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        return message;
                    }
                    else
                    {
                        return ("");
                    }

                }
                else
                {
                    string message = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                    return message;
                }
        }

        /// <summary>
        /// Callback von PreviewKeyDown in Textbox
        /// Mit Space Taste wird der Prüfungsforgang von Command (Signal an Parent-Form) triggert
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Space is added to _text and echoed here, and marked handled so the text box doesn't
            // process the key itself.
            if (e.Key == Key.Space)
            {
                _text += " ";
                MainWindow.AppWindow.terminalrefresh(" ");
                e.Handled = true;
            }

            // Steps back through history, replacing the echoed line with the older entry. For
            // example, with 3 entries and commandindex 3, Up shows entry 2. At index 0, or with no
            // history, the key is only swallowed.
            if (e.Key == Key.Up)
            {
                if (_Commandssended.Count > 0 && commandindex > 0)
                {
                    MainWindow.AppWindow.terminalrefreshremove(_text);
                    commandindex--;
                    _text = _Commandssended[commandindex];
                    MainWindow.AppWindow.terminalrefresh(_text);
                    e.Handled = true;
                }
                else e.Handled = true;
            }

            if (e.Key == Key.Down)
            {
                // Stops at the newest entry (Count-1) and never returns to an empty line; Escape
                // does that.
                if (_Commandssended.Count > 0 && commandindex < _Commandssended.Count-1)
                {
                    MainWindow.AppWindow.terminalrefreshremove(_text);
                    commandindex++;
                    _text = _Commandssended[commandindex];
                    MainWindow.AppWindow.terminalrefresh(_text);
                    e.Handled = true;
                }
                else e.Handled = true;
            }

            if (e.Key == Key.Escape)
            {
                // Erases the echoed line and returns to a fresh line past the newest entry.
                // Without history, or when already on a fresh line, the key is swallowed and the
                // typed text stays.
                if (_Commandssended.Count > 0 && commandindex != _Commandssended.Count)
                {
                    MainWindow.AppWindow.terminalrefreshremove(_text);
                    commandindex = _Commandssended.Count;
                    _text = "";
                    e.Handled = true;
                }
                else e.Handled = true;
            }

            if (e.Key == Key.Back)
            {
                // On an empty line nothing is removed; otherwise the last character goes from both
                // _text and the display.
                if (_text.Length > 0)
                {
                    string temp1 = _text[_text.Length - 1].ToString();
                    _text = _text.Substring(0, _text.Length - 1);                 
                    MainWindow.AppWindow.terminalrefreshremove(temp1);
                } 
            }
        }

        /// <summary>
        /// Callback von Loaded Event - Focus nach Textbox setzen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            textBox.Focus();
        }

        /// <summary>
        /// Callback vom Font-Menüpunkt
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Font(object sender, RoutedEventArgs e)
        {
            FontDialog fontDialog = new FontDialog();
            // Converts WPF units back to points, the inverse of the constructor, so 12 becomes 9
            // pt. Only family and size are carried into the dialog.
            fontDialog.Font = new Font(textBox.FontFamily.ToString(), (float)(textBox.FontSize * 72.0 / 96.0));
            System.Windows.Forms.DialogResult result = fontDialog.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                textBox.FontFamily = new System.Windows.Media.FontFamily(fontDialog.Font.Name);
                textBox.FontSize = fontDialog.Font.Size * 96.0 / 72.0;
                textBox.FontWeight = fontDialog.Font.Bold == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Regular;
                textBox.FontStyle = fontDialog.Font.Italic == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
                System.Windows.TextDecorationCollection textDecorationCollection = new System.Windows.TextDecorationCollection();
                if (fontDialog.Font.Underline) textDecorationCollection.Add(System.Windows.TextDecorations.Underline);
                if (fontDialog.Font.Strikeout) textDecorationCollection.Add(System.Windows.TextDecorations.Strikethrough);
                textBox.TextDecorations = textDecorationCollection;
                // Stores the choice in the same setting the constructor reads, so new terminals
                // start with it.
                WPC40.Properties.Settings.Default.Font = new Font(fontDialog.Font.Name, fontDialog.Font.Size, fontDialog.Font.Style);
            }
        }
       
        /// <summary>
        /// Callback vom ContextMenu --> Clear Displaybereich
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Clear(object sender, RoutedEventArgs e)
        {
            // Like cls, the pending line goes to history even when it is empty, commandindex moves
            // past it, and the display is cleared.
            _Commandssended.Remove(_text);
            _Commandssended.Add(_text);
            commandindex = _Commandssended.Count;
            _text = "";
            MainWindow.AppWindow.terminalrefreshclear();
        }
    }
}
