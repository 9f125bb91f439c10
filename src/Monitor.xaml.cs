/*
 * Code-behind for the monitor panel, which only builds its grid and wrap panel from the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for Monitor.xaml
    /// </summary>
    public partial class Monitor : UserControl
    {
        public Monitor()
        {
            InitializeComponent();
        }
    }
}
