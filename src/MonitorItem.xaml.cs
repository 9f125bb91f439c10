/*
 * One monitor tile: a combo box picks a process value, and three labels show its help text, value
 * and unit. Closing the drop-down or double-clicking the tile starts the main window's sorting
 * timer so the panel can reorder its tiles.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for MonitorItem.xaml
    /// </summary>
    public partial class MonitorItem : UserControl
    {
        public MonitorItem()
        {
            //initialising...
            InitializeComponent();
        }

        /// <summary>
        /// While closed, the box shows the chosen entry at font 36; opening it switches to font 12
        /// for the list.
        /// </summary>
        private void CbChoose_DropDownClosed(object sender, EventArgs e)
        {
            cbChoose.Width = 125;
            cbChoose.Height = 40;
            cbChoose.FontSize = 36;

            //sort Monitor
            MainWindow.TimerMonitorSortierer.Start();
        }

        private void CbChoose_DropDownOpened(object sender, EventArgs e)
        {
            cbChoose.Height = 40;
            cbChoose.FontSize = 12;
        }

        private void CbChoose_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The labels get a copy of the values at selection time and do not follow later
            // changes to Value, which raises no change notification.
            LiProzessdaten tempProzessdaten = (LiProzessdaten)cbChoose.SelectedValue;
            lbHelp.Content = tempProzessdaten.Help;
            lbUnit.Content = tempProzessdaten.PhysUnit;
            lbValue.Content = tempProzessdaten.Value;
        }

        private void UcMonitor_MouseDoubleClick_1(object sender, MouseButtonEventArgs e)
        {
            // A double-click selects the last item in the list.
            cbChoose.SelectedIndex = cbChoose.Items.Count - 1;
            //sort Monitor
            MainWindow.TimerMonitorSortierer.Start();
        }
    }
}
