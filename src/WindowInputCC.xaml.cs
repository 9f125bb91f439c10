/*
 * Lets the user edit a command's characteristic curve, a list of points with X and Y values. Two
 * views, a data grid and a line chart, are bound to the same collection. A point is dragged by
 * pressing on its chart symbol, which records it as the current plot element, and then moving the
 * mouse. The position is snapped to a multiple of 100 within the allowed range, and the point is
 * replaced in the collection so both views follow. Grid edits are corrected after commit to keep
 * the first and last X at the command's limits, Y inside them, and X between its neighbours.
 * Default resets the curve to a straight line in steps of 1000.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Tomers.WPF.Localization;
using C1.WPF.C1Chart;
using System.Collections.ObjectModel;
using System.Windows.Data;
using C1.WPF.DataGrid;
using System.Windows.Media;



namespace WPC40
{
    /// <summary>
    /// Interaktionslogik für WindowInputCC.xaml
    /// </summary>
    public partial class WindowInputCC : Window
    {
        /// <summary>
        /// Holds the point symbol being dragged. It is set on mouse down over a symbol and cleared
        /// on any left-button release, and null means no drag is in progress.
        /// </summary>
        private PlotElement currentPE;
        private ObservableCollection<LiPoints> _points = new ObservableCollection<LiPoints>();
        private LiCommands _command;
        private XYDataSeries ds;
        /// <summary>
        /// Defaults only. The constructor overwrites all three from the command's Min and Max.
        /// </summary>
        int globalLower = 0;
        int globalUpperIndex = 20;
        int globalLowerIndex = -10;

        public WindowInputCC(LiCommands command)
        {
            InitializeComponent();

            Uri uriicon = new Uri(MainWindow.AppWindow.Iconpath);
            Icon = BitmapFrame.Create(uriicon);          //setting the window-icon
            Root.Title = LanguageDictionary.Current.Translate<string>("WinCCroot", "Title");
            c1Chart1.Data.Children.Clear();
            _command = command;
            // The dialog works on a copy of the command's points, which OK hands to the command,
            // so Cancel discards drags and grid edits.
            foreach (LiPoints point in _command.Points)
            {
                _points.Add(new LiPoints() { Name = point.Name, Xpoint = point.Xpoint, Ypoint = point.Ypoint });
            }

            lbHelp.Content = _command.Help;

            // The chart reads the same collection as the grid, with Xpoint as the X value and
            // Ypoint as the value, so replacing an item redraws it in both views.
            ds = new XYDataSeries() { Label = "Series 1" };
            ds.SetResourceReference(DataSeries.PointTooltipTemplateProperty, "tooltip");
            ds.PlotElementLoaded += Ds_PlotElementLoaded;
            ds.ItemsSource = _points;
            ds.ValueBinding = new Binding("Ypoint");
            ds.XValueBinding = new Binding("Xpoint");
            
            c1Chart1.Data.Children.Add(ds);
            c1Chart1.MouseMove += C1Chart1_MouseMove;
            c1Chart1.MouseLeftButtonUp += Pe_MouseLeftButtonUp;
            globalLower = _command.Min;
            // Index of the last point. For example, Min 0 and Max 10000 give 10, which means 11
            // points spaced 1000 apart.
            globalUpperIndex = (_command.Max - _command.Min) / 1000;
            globalLowerIndex = _command.Min / 1000;
            // Both axes are fixed from Min to 10000, so the view does not rescale while a point is
            // dragged.
            c1Chart1.View.Axes[0].AutoMin = false;
            c1Chart1.View.Axes[0].AutoMax = false;
            c1Chart1.View.Axes[0].Min = globalLower;
            c1Chart1.View.Axes[0].Max = 10000;
            c1Chart1.View.Axes[1].AutoMin = false;
            c1Chart1.View.Axes[1].AutoMax = false;
            c1Chart1.View.Axes[1].Min = globalLower;
            c1Chart1.View.Axes[1].Max = 10000;
            c1Chart1.View.AxisX.AnnoAngle = 90;
            chartPanel.Background = null;
            dgCC.ItemsSource = _points;
        }

        /// <summary>
        /// Plot elements are created by the chart, so the mouse handlers are attached to each point
        /// symbol as it loads. This is what lets a press on any symbol start a drag.
        /// </summary>
        private void Ds_PlotElementLoaded(object sender, EventArgs e)
        {
            PlotElement pe = (PlotElement)sender;
            pe.MouseLeftButtonDown += Pe_MouseLeftButtonDown;
            pe.MouseLeftButtonUp += Pe_MouseLeftButtonUp;
        }

        private void Pe_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            currentPE = (PlotElement)sender;
        }

        /// <summary>
        /// Also attached to the whole chart, so releasing the button away from a symbol still ends
        /// the drag.
        /// </summary>
        private void Pe_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            currentPE = null;
        }

        /// <summary>
        /// While a drag is active, snaps the mouse position to a multiple of 100 and accepts it
        /// only if its X stays inside a window around the neighbours. The window runs from the
        /// previous point's X minus 50 to the next point's X plus 50. For example, with neighbours
        /// at 2000 and 4000 the window is 1950 to 4050, so the snapped X can be 2000 to 4000 and
        /// points keep their order.
        /// </summary>
        private void C1Chart1_MouseMove(object sender, MouseEventArgs e)
        {
            System.Drawing.Point myPointNew   = new System.Drawing.Point();
            System.Drawing.Point myPointRight = new System.Drawing.Point();
            System.Drawing.Point myPointLeft = new System.Drawing.Point();

            int indexNext, indexLast;
            int testX = 0;

            if ((currentPE != null) && (currentPE.DataPoint.PointIndex != -1))
            {
                indexNext = currentPE.DataPoint.PointIndex + 1;
                indexLast = currentPE.DataPoint.PointIndex - 1;


                // The last point has no right neighbour, so its own X plus 50 becomes the right
                // limit.
                if (indexNext > globalUpperIndex) {
                    indexNext = globalUpperIndex;
                }
                myPointRight.X = _points[indexNext].Xpoint + 50;
               

                // The first point has no left neighbour, so the left limit is set just below the
                // lowest allowed value.
                if (indexLast < 0)
                {
                    myPointLeft.X = globalLower - 1;
                }
                else
                {
                    myPointLeft.X = _points[indexLast].Xpoint - 50;
                }
                myPointNew.X = RundeAuf100((int)Math.Round(c1Chart1.View.PointToData(e.GetPosition(c1Chart1)).X));
                
                // Both limits are strict, but the 50 margin lets a snapped X equal a neighbour's
                // X.
                if ((myPointLeft.X < myPointNew.X) && (myPointRight.X > myPointNew.X))
                {
                    string name = _points[currentPE.DataPoint.PointIndex].Name;

                    // Inner points move in X and Y. The first and last point keep their X and only
                    // change Y, so the curve always spans the full range.
                    if ((currentPE.DataPoint.PointIndex < globalUpperIndex) && (currentPE.DataPoint.PointIndex > 0))
                    {
                        // Assigning through the indexer replaces the item, and
                        // ObservableCollection then raises a replace notification that refreshes
                        // the chart and the grid. The point's Name is carried over.
                        _points[currentPE.DataPoint.PointIndex] =  new LiPoints() { Name = name, Xpoint = RundeAuf100((int)Math.Round(c1Chart1.View.PointToData(e.GetPosition(c1Chart1)).X)), Ypoint = RundeAuf100((int)Math.Round(c1Chart1.View.PointToData(e.GetPosition(c1Chart1)).Y)) };
                    }
                    else
                    {
                        testX = _points[currentPE.DataPoint.PointIndex].Xpoint;
                        _points[currentPE.DataPoint.PointIndex] = new LiPoints() { Name = name, Xpoint =  testX, Ypoint = RundeAuf100((int)Math.Round(c1Chart1.View.PointToData(e.GetPosition(c1Chart1)).Y)) };
                    }


                }
            }
        }




        /// <summary>
        /// Rounds to the nearest multiple of 100, with a remainder of 50 or more rounding up.
        /// Results above 10000 become 10000, and results below globalLower become globalLower. For
        /// example, 1234 gives 1200, 1250 gives 1300, -170 gives -200 and 10060 gives 10000.
        /// </summary>
        public int RundeAuf100(int zahl)
        {
            int erg;
            // In C# the remainder takes the sign of zahl, so it is shifted into 0..99. For example,
            // -170 gives a remainder of 30 and a result of -200.
            erg = ((zahl % 100) + 100) % 100;
            if (erg < 50)
            {
                if (((zahl - erg) <= 10000) && ((zahl - erg) >= globalLower))
                {
                    return zahl - erg;
                }
                else
                {
                    if ((zahl - erg) > 10000)
                    {
                        return 10000;
                    }
                    else
                        if ((zahl - erg) < globalLower)
                        {
                            return globalLower;
                        }

                }

            }
            else
            {
                if (((zahl + (100 - erg)) <= 10000) && ((zahl + (100 - erg)) >= globalLower))
                {
                    return zahl + (100 - erg);
                }
                else
                {
                    if ((zahl + (100 - erg)) > 10000)
                    {
                        return 10000;
                    }
                    else
                        if ((zahl + (100 - erg)) < globalLower)
                        {
                            return globalLower;
                        }

                }
            }
            return 0;
        }




        // Button-Handler ------------------------------------------------------------------
        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }



        /// <summary>
        /// Hands the edited points to the command. Setting DialogResult closes a window shown with
        /// ShowDialog and makes the call return true.
        /// </summary>
        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            _command.Points = _points;
            DialogResult = true;                // OK in das Window-Flag                           
        }
        /// <summary>
        /// After a grid edit commits, forces the row back into the curve's rules and writes any
        /// correction into the edited cell. In the last row X must equal Max, and in the first row
        /// X must equal Min. Y must lie between Min and Max, and otherwise X is clamped between the
        /// X of the rows above and below.
        /// </summary>
        private void DgCC_CommittedEdit(object sender, DataGridCellEventArgs e)
        {
            LiPoints last = null;
            LiPoints next = null;

            // last is the row below and next is the row above. At either end of the grid the
            // edited row stands in for the missing neighbour.
            if (e.Cell.Row.Index < e.Cell.DataGrid.Rows.Count - 1)
                last = (LiPoints)e.Cell.DataGrid.Rows[e.Cell.Row.Index + 1].DataItem;
            else
                last = (LiPoints)e.Cell.DataGrid.Rows[e.Cell.Row.Index].DataItem;

            if (e.Cell.Row.Index > 0)
                next = (LiPoints)e.Cell.DataGrid.Rows[e.Cell.Row.Index - 1].DataItem;
            else
                next = (LiPoints)e.Cell.DataGrid.Rows[e.Cell.Row.Index].DataItem;

            LiPoints akt = (LiPoints)e.Cell.DataGrid.Rows[e.Cell.Row.Index].DataItem;

            if ((e.Cell.Row.Index == e.Cell.DataGrid.Rows.Count - 1) && (akt.Xpoint != _command.Max))
                e.Cell.Value = _command.Max;
            else
                if ((e.Cell.Row.Index == 0) && (akt.Xpoint != _command.Min))
                   e.Cell.Value = _command.Min;
               else
                    if (akt.Ypoint > _command.Max)
                   e.Cell.Value = _command.Max;
                else
                    if (akt.Ypoint < _command.Min)
                    e.Cell.Value = _command.Min;
                else
                {
                    // For example, with rows at X 2000, 3000 and 4000, typing 4500 in the middle
                    // row turns it into 4000, and typing 1500 turns it into 2000.
                    if (akt.Xpoint < next.Xpoint)
                    {
                        e.Cell.Value = next.Xpoint;
                    }
                    if (akt.Xpoint > last.Xpoint)
                    {
                        e.Cell.Value = last.Xpoint;
                    }
                }
            // Removing and re-adding the series makes the chart redraw with the changed values.
            c1Chart1.Data.Children.Clear();
            c1Chart1.Data.Children.Add(ds);
        }

        /// <summary>
        /// Writes j*1000 into cells 1 and 2 of each row, from Min/1000 to Max/1000. For example,
        /// Min 0 and Max 10000 fill rows 0 to 10 with 0, 1000, up to 10000. The grid has to hold at
        /// least that many rows.
        /// </summary>
        private void BtDefault_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            for (int j = _command.Min / 1000; j <= _command.Max / 1000; j++)
            {
                dgCC.GetCell(i, 1).Value = j*1000;
                dgCC.GetCell(i, 2).Value = j*1000;
                i++;
            }
            c1Chart1.Data.Children.Clear();
            c1Chart1.Data.Children.Add(ds);

        }
    }
}
