/*
 * Fills the about box from WpcSettings.xml in the program's folder. The file names a chosen
 * manufacturer, and that manufacturer's element supplies the title, the address labels and the
 * optional mail and web links. The icon and the logo are fixed image files from the same folder,
 * and the version is the running assembly's own. Clicking either link opens its URI with the
 * system's default handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.IO;




namespace WPC40
{
    /// <summary>
    /// Interaction logic for WindowAbout.xaml
    /// </summary>
    public partial class WindowAbout : Window
    {
        public WindowAbout()
        {
            InitializeComponent();
                     
            LbVersion.Content = Assembly.GetExecutingAssembly().GetName().Version;
            string _exepath   = AppDomain.CurrentDomain.BaseDirectory;
            XmlDocument xml = new XmlDocument();
            // The constructor throws if the settings file is missing or cannot be parsed.
            xml.Load(_exepath + "/WpcSettings.xml");       //load xml-file
            // The document's last top-level node is used as the settings element, so any node
            // after it in the file would be read instead.
            XmlNode SettingNode = xml.LastChild;

            string mfrID = SettingNode.Attributes["ChosenMan"].Value;   //id of chosen manufacturer
            string searchstr = "descendant::Manufacturer[@ID='" + mfrID + "']";
            // If no Manufacturer element has the chosen ID, OneMfrNode is null and the next line
            // throws. Every attribute read below must also exist, because a missing one yields
            // null.
            XmlNode OneMfrNode = SettingNode.SelectSingleNode(searchstr);      //Selection-tree for searchstring

            Title = OneMfrNode.Attributes["AppName"].Value;                                  //Apps-Title
            lbCompany.Content = OneMfrNode.Attributes["Name"].Value;
            lbStreet.Content = OneMfrNode.Attributes["Street"].Value;
            lbTown.Content = OneMfrNode.Attributes["PLZ-Town"].Value;
            lbPhone.Content = OneMfrNode.Attributes["Tel"].Value;
            lbFax.Content = OneMfrNode.Attributes["Fax"].Value;
            LbProductName.Content = OneMfrNode.Attributes["AppName"].Value;

            // A link is filled in only when its attribute is non-empty. Otherwise the Hyperlink
            // keeps no text and no NavigateUri.
            if (OneMfrNode.Attributes["mailLinkText"].Value != "")
            {
                hyperlinkTextmail.Text = OneMfrNode.Attributes["mailLinkText"].Value;
                Uri uri = new Uri(OneMfrNode.Attributes["email"].Value);                 //mailadress
                HylinkMail.NavigateUri = uri;
            }
            // Whether the web link appears depends on website_de, but its visible text comes from
            // weblinkText.
            if (OneMfrNode.Attributes["website_de"].Value != "")
            {
                hyperlinkTextwww.Text = OneMfrNode.Attributes["weblinkText"].Value;
                Uri uri1 = new Uri(OneMfrNode.Attributes["website_de"].Value);           //web-address
                HylinkWWW.NavigateUri = uri1;
            }
            // Both image files must exist in the program folder, because BitmapFrame.Create fails
            // on a missing file.
            string fileicon = _exepath + "/" + "manuicon.ico";    //manufacturers logo-file
            Uri uriicon = new Uri(fileicon);
            Icon = BitmapFrame.Create(uriicon);          //setting the window-icon
            string fimage = _exepath + "/" + "manuimage.png";
            Uri uriimage = new Uri(fimage);
            manuimage.Source = BitmapFrame.Create(uriimage);    //showing the Mainwindow-image
        }

        /// <summary>
        /// Starts the default handler for the mail URI, then marks the event handled so WPF does no
        /// navigation of its own.
        /// </summary>
        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }


        /// <summary>
        /// Opens the web URI in the default handler. Unlike OnNavigate, it leaves the event
        /// unhandled.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
        }


    }
}
