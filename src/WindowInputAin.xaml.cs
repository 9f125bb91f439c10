/*
 * Edits a command's three analog-input parameters A, B and C and its mode, which is one of a pair
 * of unit letters chosen by the mode the command already has. User mode leaves the fields
 * editable, while the Volt and Current buttons lock them and write fixed presets into the fields,
 * which reach the command only on OK. On OK each field must parse as an integer from -10000 to
 * 10000, and a bad field is reset to its stored value with a message while the dialog stays open.
 * Valid values are written back with a combined text, and the dialog returns true only if that
 * text differs from the starting one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Tomers.WPF.Localization;
using System.Text.RegularExpressions;



namespace WPC40
{
    /// <summary>
    /// Interaction logic for WindowInputAin.xaml
    /// </summary>
    public partial class WindowInputAin : Window
    {
        private LiCommands _command;
        /// <summary>
        /// The command's combined text as it was on opening. CheckNumValue compares against it to
        /// tell a real change from an unchanged OK.
        /// </summary>
        private string originalValue;  


        public  WindowInputAin(LiCommands command)
        {
            InitializeComponent();

            Uri uriicon = new Uri(MainWindow.AppWindow.Iconpath);
            Icon = BitmapFrame.Create(uriicon);          //setting the window-icon
            Root.Title = LanguageDictionary.Current.Translate<string>("WinAINroot", "Title");
            _command = command;
            // The combo box offers either V and C or U and I, depending on the current mode. For
            // any other mode it stays empty.
            if ((_command.AinMode == "V") || (_command.AinMode == "C"))
            {
                cbX.Items.Add("V");
                cbX.Items.Add("C");
            }
            else
                if ((_command.AinMode == "U") || (_command.AinMode == "I"))
                {
                    cbX.Items.Add("U");
                    cbX.Items.Add("I");
                }

            tbValueA.Text = _command.AinPara[0].ToString();
            tbValueB.Text = _command.AinPara[1].ToString();
            tbValueC.Text = _command.AinPara[2].ToString();
            tbValueA.Focus();
            tbValueA.SelectAll();
            cbX.SelectedValue = _command.AinMode;
            // Checking User fires RbUser_Checked, so the fields start out enabled.
            rbUser.IsChecked = true;
            lbHelp.Content = _command.Help;
            originalValue = _command.TextPara;

        }



        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }



        /// <summary>
        /// CheckNumValue returns 1 when the values are valid and changed, which closes with true,
        /// and 0 when they are valid and unchanged, which closes with false. On 2 some field was
        /// invalid, so nothing is set and the dialog stays open for another try.
        /// </summary>
        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            int valid = CheckNumValue();
            if (valid == 1)                         // all values valid and are changed
            {
                DialogResult = true;                    // OK in das Window-Flag
            }
            else
            {
                if (valid == 0)                     // all values valid but no change
                    DialogResult = false;
                 }
        }
        /// <summary>
        /// Checks A, B and C in turn and never stops early, so every bad field shows its own
        /// message and is reset to the command's stored value. Any failure sets the result to 2.
        /// The last failing field ends up with the focus, because each failure calls Focus again.
        /// </summary>
        int CheckNumValue()
        {
            int result = 0;
            int tValue;

            // TryParse already proved the text is an integer, so the following int.Parse calls on
            // the same text cannot fail. The accepted range is inclusive: -10000 and 10000 both
            // pass.
            if (int.TryParse(tbValueA.Text, out tValue))
            {
                if (int.Parse(tbValueA.Text) < -10000)
                {
                    // input of lower limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                    MessageBox.Show("A " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueA.Text = _command.AinPara[0].ToString();
                    tbValueA.Focus();
                    tbValueA.SelectAll();
                    result = 2;
                }
                else
                    if (int.Parse(tbValueA.Text) > 10000)
                {
                    // input of upper limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                    MessageBox.Show("A " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueA.Text = _command.AinPara[0].ToString();
                    tbValueA.Focus();
                    tbValueA.SelectAll();
                    result = 2;
                }
            }      // int.TryParse
            else
            {
                    // Reached when the text is not an integer, for example an empty field or
                    // "1.5", which the input filter lets through.
                    string msg2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                    string title2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                   MessageBox.Show(msg2.Replace(@"\n", "\n"), title2, MessageBoxButton.OK, MessageBoxImage.Warning);
                    tbValueA.Text = _command.AinPara[0].ToString();
                    tbValueA.Focus();
                    tbValueA.SelectAll();
                    result = 2;
            }
        // input Value B ---------------------
            if (int.TryParse(tbValueB.Text, out tValue))
            {
                if (int.Parse(tbValueB.Text) < -10000)
                {
                    // input of lower limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                    MessageBox.Show("B " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueB.Text = _command.AinPara[1].ToString();
                    tbValueB.Focus();
                    tbValueB.SelectAll();
                    result = 2;
                }
                else
                    if (int.Parse(tbValueB.Text) > 10000)
                {
                    // input of upper limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                    MessageBox.Show("B " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueB.Text = _command.AinPara[1].ToString();
                    tbValueB.Focus();
                    tbValueB.SelectAll();
                    result = 2;
                }
            }      // int.TryParse
            else
            {
                    string msg2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                    string title2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                   MessageBox.Show(msg2.Replace(@"\n", "\n"), title2, MessageBoxButton.OK, MessageBoxImage.Warning);
                    tbValueB.Text = _command.AinPara[1].ToString();
                    tbValueB.Focus();
                    tbValueB.SelectAll();
                    result = 2;
            }

            //input Value C -------------------------------
            if (int.TryParse(tbValueC.Text, out tValue))
            {
                if (int.Parse(tbValueC.Text) < -10000)
                {
                    // input of lower limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                    MessageBox.Show("C " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueC.Text = _command.AinPara[2].ToString();
                    tbValueC.Focus();
                    tbValueC.SelectAll();
                    result = 2;
                }
                else
                    if (int.Parse(tbValueC.Text) > 10000)
                {
                    // input of upper limit 
                    string msg = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                    MessageBox.Show("C " + msg.Replace(@"\n", "\n"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    tbValueC.Text = _command.AinPara[2].ToString();
                    tbValueC.Focus();
                    tbValueC.SelectAll();
                    result = 2;
                }
            }      // int.TryParse
            else
            {
                   string msg2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                   string title2 = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                   MessageBox.Show(msg2.Replace(@"\n", "\n"), title2, MessageBoxButton.OK, MessageBoxImage.Warning);
                   tbValueC.Text = _command.AinPara[2].ToString();
                   tbValueC.Focus();
                   tbValueC.SelectAll();
                   result = 2;
            }
            // Action if all values are valid.
            if (result == 0)                       
            {
                // The range check keeps every value inside short's range, so short.Parse succeeds
                // here.
                _command.AinPara[0] = short.Parse(tbValueA.Text);
                _command.AinPara[1] = short.Parse(tbValueB.Text);
                _command.AinPara[2] = short.Parse(tbValueC.Text);
                _command.AinMode = cbX.Text;                       // Combobox - "V" or "C"
                // Values and mode joined by single spaces, for example "1000 1000 0 V". The
                // command is updated even when this text equals the original.
                _command.TextPara = tbValueA.Text + " " + tbValueB.Text + " " + tbValueC.Text + " " + cbX.Text;
                if (originalValue == _command.TextPara)
                {
                    result = 0;         // settings not changed, no OK 
                }
                else
                {
                    result = 1;     // settings changed and are valid
                }
            }
            return result;
        }


        /// <summary>
        /// Only unlocks the inputs. The fields keep whatever values a preset wrote into them.
        /// </summary>
        private void RbUser_Checked(object sender, RoutedEventArgs e)
        {
            tbValueA.IsEnabled = true;
            tbValueB.IsEnabled = true;
            tbValueC.IsEnabled = true;
            cbX.IsEnabled = true;
        }

        /// <summary>
        /// Locks the inputs and writes the preset 1000, 1000, 0 into the fields only, so Cancel
        /// leaves the command as it was. OK then re-reads the fields and counts the preset as a
        /// change if the combined text differs.
        /// </summary>
        private void RbVolt_Checked(object sender, RoutedEventArgs e)
        {
            tbValueA.IsEnabled = false;
            tbValueB.IsEnabled = false;
            tbValueC.IsEnabled = false;
            cbX.IsEnabled = false;
            tbValueA.Text = "1000";
            tbValueB.Text = "1000";
            tbValueC.Text = "0";
            // Picks the letter from whichever pair the constructor loaded: V if present, otherwise
            // U.
            if (cbX.Items.Contains("V"))
            {
                cbX.SelectedValue = "V";
            }
            else
                cbX.SelectedValue = "U";
        }

        private void RbCurrent_Checked(object sender, RoutedEventArgs e)
        {
            tbValueA.IsEnabled = false;
            tbValueB.IsEnabled = false;
            tbValueC.IsEnabled = false;
            cbX.IsEnabled = false;
            tbValueA.Text = "1250";
            tbValueB.Text = "1000";
            tbValueC.Text = "2000";
            if (cbX.Items.Contains("C"))
            {
                cbX.SelectedValue = "C";
            }
            else
                cbX.SelectedValue = "I";
        }

        /// <summary>
        /// Rejects any typed text containing a character other than digits, '.', ',' or '-'. Text
        /// that passes can still fail the integer check in CheckNumValue.
        /// </summary>
        private void TbValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9\\.,\\-]+");      // nur Zahlen , . und -
            e.Handled = regex.IsMatch(e.Text);
        }



    }


}
