/*
 * Password prompt that returns what the user typed and can also remember the password by storing a
 * lab code in the current user's registry. EnsureExecute sets the static AllowRemember flag before
 * building the window, because the constructor reads it to show or hide the remember check box,
 * and clears it once the modal dialog closes. Ticking the box sticks only when the hash of the
 * typed password equals the current lab code. OK then writes that code under the manufacturer and
 * software subkey.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Security.AccessControl;
using Tomers.WPF.Localization;

namespace WPC40
{
    public partial class WindowPassword : Window
    {
        private enum ExitCode : int
        {
            Success = 0,
            NotAuthorized = 1,
            NoKey = 2,
            UnknownError = 10

        }

        public static string EnsureExecute()
        {
            AllowRemember = MainWindow.AppWindow.GetBoolean();
            WindowPassword psd = new WindowPassword();
            psd.Owner = MainWindow.AppWindow;
            psd.ShowDialog();
            AllowRemember = false;
            // The password field is set only by OK, so Cancel or closing the window returns null.
            return psd.password;
        }

        public string password;
        /// <summary>
        /// True only after the remember box was ticked with a matching password; read by OK to
        /// decide whether to write the registry.
        /// </summary>
        private bool check = false;
        private static bool AllowRemember;

        public WindowPassword()
        {
            InitializeComponent();
            var uriSource = new Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(uriSource);
            tbPassword.Focus();
            if (AllowRemember)
                ckbCh1.Visibility = Visibility.Visible;
            else
                ckbCh1.Visibility = Visibility.Hidden;

        }


        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            password = tbPassword.Password;

            if (check) 
            {
                string cod = MainWindow.AppWindow.GetLab();
                string softw = MainWindow.AppWindow.GetSoftware();
                string manuf = MainWindow.AppWindow.GetManufacturer();
                // Relative to HKEY_CURRENT_USER, giving SOFTWARE\manufacturer\software.
                string s =  "SOFTWARE\\" + manuf + "\\" +softw;
                RegistryKey key = null;
                var user = Environment.UserDomainName + @"\" + Environment.UserName;
                var security = new RegistrySecurity();
                key = Registry.CurrentUser;
                // Gives the current domain user full control, applied to the subkey before the lab
                // value is written.
                security.AddAccessRule(new RegistryAccessRule( user, RegistryRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                RegistryKey masterKeyR = key.OpenSubKey(s, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                masterKeyR.SetAccessControl(security);
                masterKeyR.SetValue("lab", cod);
                masterKeyR.Close();
            }
            this.Close();
        }

        private void CkbCh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckBox cb = (CheckBox)sender;
                string cod =  MainWindow.AppWindow.GetLab();
                // Uses the password as typed at the moment of the click; on a mismatch the box is
                // unticked and a localized notice is shown.
                string code = MainWindow.AppWindow.hash(tbPassword.Password);
                if (cod != code)
                {
                    MessageBox.Show(LanguageDictionary.Current.Translate<string>("PassWordRememberFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    cb.IsChecked = false;
                    check = false;
                    return;
                }
                check = cb.IsChecked == true;
            }
            catch (Exception ex)
            {
                var ms =  ex.Message;
            }
        }

        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
