/*
 * Dialog for editing one parameter of a LiCommands object. The parameter is either a bounded
 * integer typed into a text box or a text value picked from a combo box, chosen by the command's
 * Type. The constructor shows the controls for that type, fills them from the command and records
 * the starting value. OK writes the new value back into the command and sets DialogResult to true
 * only when the entry differs from that starting value. A rejected numeric entry restores the
 * command's current value and leaves the dialog open.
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
    /// Interaction logic for WindowInputTextNum.xaml
    /// </summary>
    public partial class WindowInputTextNum : Window
    {
        /// <summary>
        /// Command being edited in place; on a valid OK its NumPara or TextPara is updated, so the
        /// caller reads the result from this same object.
        /// </summary>
        LiCommands _command;
        /// <summary>
        /// Text as shown when the dialog opened, compared on OK to decide whether anything changed.
        /// </summary>
        string originalValue;

        public WindowInputTextNum(LiCommands command)
        {
            InitializeComponent();
            var uriSource = new Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(uriSource);
            _command = command;

            // For any other Type the controls keep their initial state, originalValue stays null
            // and OK does nothing.
            if (_command.Type == Constants.NUMPARA)
            {
                Root.Title = LanguageDictionary.Current.Translate<string>("WinITNroot", "Title2") + " " + _command.Name;
                this.cbValue.Visibility = Visibility.Hidden;
                this.lbLbMax.Visibility = Visibility.Visible;
                this.lbLbMin.Visibility = Visibility.Visible;
                this.lbMax.Visibility = Visibility.Visible;
                this.lbMin.Visibility = Visibility.Visible;

                this.lbMax.Content = _command.Max.ToString();
                this.lbMin.Content = _command.Min.ToString();
                this.lbHelp.Content = _command.Help;
                this.tbValue.Text = _command.NumPara.ToString();
                this.tbValue.Focus();
                this.tbValue.SelectAll();
                // Captured from the formatted NumPara, so the check on OK is textual: typing 05
                // when NumPara is 5 counts as a change.
                this.originalValue = this.tbValue.Text;
            }

            else if (_command.Type == Constants.TEXTPARA)
            {
                Root.Title = LanguageDictionary.Current.Translate<string>("WinITNroot", "Title1") + " " + _command.Name;
                this.cbValue.Visibility = Visibility.Visible;
                this.lbLbMax.Visibility = Visibility.Hidden;
                this.lbLbMin.Visibility = Visibility.Hidden;
                this.lbMax.Visibility = Visibility.Hidden;
                this.lbMin.Visibility = Visibility.Hidden;
                this.tbValue.Visibility = Visibility.Hidden;
                this.lbHelp.Content = _command.Help;
                this.cbValue.ItemsSource = _command.Options;
                // Trimmed so a stored value with surrounding spaces can still match an entry in
                // Options.
                this.cbValue.SelectedValue = _command.TextPara.Trim();
                this.cbValue.Focus();
                this.originalValue = Convert.ToString(this.cbValue.SelectedValue);
            }
        }

        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            if (_command.Type == Constants.NUMPARA)
            {
                CheckNumValue();
            }

            else if (_command.Type == Constants.TEXTPARA)
            {
                // TextPara is written even when unchanged; setting DialogResult then closes a
                // dialog opened with ShowDialog and tells the caller whether the choice differs.
                _command.TextPara = cbValue.Text;
                if (cbValue.Text == originalValue)
                {
                    this.DialogResult = false;
                }

                else
                {
                    this.DialogResult = true;
                }
            }
        }

        /// <summary>
        /// Rejects, in order, text that is not an integer, values below Min and values above Max,
        /// so both bounds are inclusive. For example, with Min 0, Max 10 and NumPara 5, entering 12
        /// shows the too-big warning and resets the box to 5, while entering 7 stores 7 and "7" and
        /// returns true.
        /// </summary>
        private void CheckNumValue()
        {
            if (int.TryParse(this.tbValue.Text, out int _))
            {
                if (int.Parse(this.tbValue.Text) < _command.Min)
                {
                    string message = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                    string title = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Title");
                    // Translated texts hold literal backslash-n sequences, turned into real line
                    // breaks here.
                    MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.tbValue.Text = _command.NumPara.ToString();
                    this.tbValue.Focus();
                    this.tbValue.SelectAll();
                }

                else if (int.Parse(this.tbValue.Text) > _command.Max)
                {
                    string message = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                    string title = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                    MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    this.tbValue.Text = _command.NumPara.ToString();
                    this.tbValue.Focus();
                    this.tbValue.SelectAll();
                }

                else
                {
                    _command.NumPara = int.Parse(this.tbValue.Text);
                    _command.TextPara = this.tbValue.Text;

                    if (this.tbValue.Text == originalValue)
                    {
                        this.DialogResult = false;
                    }

                    else
                    {
                        this.DialogResult = true;
                    }
                }
            }

            else 
            {
                string message = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                string title = LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                this.tbValue.Text = _command.NumPara.ToString();
                this.tbValue.Focus();
                this.tbValue.SelectAll();
            }
        }

        private void TbValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Drops any typed chunk containing a character other than a digit, dot, comma or
            // minus; text built from the allowed characters can still fail the integer parse on
            // OK.
            Regex textok = new Regex("[^0-9.,-]+");
            e.Handled = textok.IsMatch(e.Text);
        }
    }
}
