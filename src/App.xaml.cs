/*
 * The program's start: registers the dictionary of each language in the Languages folder, sets the
 * language stored in the user settings, then opens the main window.
 */
using System;
using System.IO;
using System.Windows;
using Tomers.WPF.Localization;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            foreach (string path in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages"), "*.xml"))
            {
                LanguageDictionary.RegisterDictionary(new LanguageDictionary(path));
            }
            LanguageContext.Instance.Culture = WPC40.Properties.Settings.Default.Language;
            base.OnStartup(e);
        }
    }
}
