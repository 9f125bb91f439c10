/*
 * Turns this user control into a four-channel oscilloscope: it polls process values through
 * MainWindow.cBelroDex, plots them on a C1 chart, and lets the user scroll, place two cursors,
 * export to CSV and reload a capture. StartStop clears every point collection and binds the series
 * to the rolling collections _pts1.._pts4. Each AquireAndDraw call then appends one point per
 * channel to both the rolling collection and the full-history collection _pts1b.._pts4b. StopScope
 * rebinds the series to the history and enables the slider for scrolling. Y ranges pass from the
 * min/max combo boxes through ScaleAxisY. The brushes and chart styles are static, so ChangeColors
 * recolors them in place without needing an instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using C1.WPF.Chart;
using CsvHelper;
using Microsoft.Win32;
using Tomers.WPF.Localization;

namespace WPC40
{
    public partial class Scope : UserControl
    {
        /// <summary>
        /// Snapshot of MainWindow.cBelroDex.ListeProzessData taken by InitScope; a new list is
        /// built on each call, so later changes to the source list are not reflected here.
        /// </summary>
        public List<LiProzessdaten> currentLiProzessdatens;
        /// <summary>
        /// Number of history samples written by the CSV export; set from _pts1b.Count just before
        /// the rows are built.
        /// </summary>
        private int LengthOfMeasurement;
        /// <summary>
        /// Measures milliseconds since the first sample after a start; AquireAndDraw resets and
        /// restarts it on the tick after justStarted is set.
        /// </summary>
        private Stopwatch stopWatch;
        /// <summary>
        /// Raw replies are divided by these to get plotted values; each comes from the CompFactor
        /// of the process-data entry whose Name matches the channel's source text. Because the
        /// numerator is a double, a zero divisor gives infinity or NaN rather than an exception.
        /// </summary>
        private int DivisorSeries1;
        private int DivisorSeries2;
        private int DivisorSeries3;
        private int DivisorSeries4;
        /// <summary>
        /// Wall-clock time of the last start; written to the CSV export as "Start time".
        /// </summary>
        private DateTime Startzeit;
        /// <summary>
        /// True between a start and the next StopScope; AquireAndDraw only samples while it is set.
        /// </summary>
        private bool _runscope;
        private bool _workgroudrun;
        /// <summary>
        /// Milliseconds per X grid division; the visible window always spans ten of them, e.g. 100
        /// gives a 1000 ms window.
        /// </summary>
        private int _timebase;
        private bool _offlineMode;
        private string answer1;
        private string answer2;
        private string answer3;
        private string answer4;
        /// <summary>
        /// Shared out-target for double.TryParse of every channel reply in AquireAndDraw.
        /// </summary>
        private double returnValY;
        /// <summary>
        /// Time in ms of the latest sample; StopScope uses it as the slider's maximum and start
        /// value.
        /// </summary>
        private int _timestamp;
        /// <summary>
        /// 1 while the chart is inside a BeginUpdate batch opened by AquireAndDraw, so a pending
        /// batch can still be closed after the scope stops.
        /// </summary>
        private int scope_update;

        /// <summary>
        /// Only stores the flag; the label/combo layout it selects is applied the next time
        /// InitScope runs, and Ch_SourceChanged ignores source changes while it is set.
        /// </summary>
        public bool OfflineMode
        {
            get { return _offlineMode; }
            set { _offlineMode = value; }
        }

        /// <summary>
        /// Rolling collections bound while running; after rollover the oldest point is dropped on
        /// every tick, so they hold one window of samples.
        /// </summary>
        private ObservableCollection<Point> _pts1 = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts2 = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts3 = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts4 = new ObservableCollection<Point>();
        /// <summary>
        /// Timestamps of every tick (Y is NaN). Ch_SourceChanged uses them to rebuild a channel's
        /// history at the same X positions when its source changes.
        /// </summary>
        private ObservableCollection<Point> _pts0b = new ObservableCollection<Point>();
        /// <summary>
        /// Full-history collections filled in step with the rolling ones. All four keep the same
        /// length and index order, which the CSV export relies on when it reads _pts2b.._pts4b at
        /// indexes taken from _pts1b.
        /// </summary>
        private ObservableCollection<Point> _pts1b = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts2b = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts3b = new ObservableCollection<Point>();
        private ObservableCollection<Point> _pts4b = new ObservableCollection<Point>();
        /// <summary>
        /// Cursor shapes: each holds five points once placed, and a count of 5 is used as the test
        /// that the cursor exists.
        /// </summary>
        private ObservableCollection<Point> _ptsM1 = new ObservableCollection<Point>();
        private ObservableCollection<Point> _ptsM2 = new ObservableCollection<Point>();
        private Series series1 = new Series();
        private Series series2 = new Series();
        private Series series3 = new Series();
        private Series series4 = new Series();
        private Series seriesM1 = new Series();
        private Series seriesM2 = new Series();
        /// <summary>
        /// Makes the next AquireAndDraw tick reset the stopwatch, use timestamp 0 and clear
        /// rolledover.
        /// </summary>
        private bool justStarted = true;
        /// <summary>
        /// Set once the elapsed time reaches ten timebases; from then on each tick removes the
        /// first point of each rolling collection before adding a new one.
        /// </summary>
        private bool rolledover = false;
        /// <summary>
        /// Only index 1 is used, as a tick counter for batching chart redraws. Starting from 0:
        /// tick 1 raises it to 1; tick 2 sees 1, calls BeginUpdate and raises it to 2; tick 3 goes
        /// to 3; tick 4 reaches 4, resets it to 1 and calls EndUpdate. From then on, every three
        /// ticks form one redraw.
        /// </summary>
        private double[] x_value = new double[12];
        /// <summary>
        /// Choices for the Y minimum, in descending order, and for the Y maximum, in ascending
        /// order. The DropDownClosed handlers depend on these orders: stepping an index forward
        /// lowers a minimum or raises a maximum.
        /// </summary>
        private int[] minvals = new int[] { 5000, 3000, 2000, 1000, 500, 200, 100, 75, 50, 25, 20, 10, 0, -10, -20, -25, -50, -75, -100, -200, -500, -1000, -2000, -5000 };
        private int[] maxvals = new int[] { 0, 10, 20, 25, 50, 75, 100, 200, 500, 1000, 2000, 3000, 5000, 10000 };

        /// <summary>
        /// Static, so every Scope instance shares these brushes and styles; changing a brush's
        /// Color recolors every series and axis that uses it.
        /// </summary>
        private static SolidColorBrush BrushChannel1 = new SolidColorBrush();
        private static SolidColorBrush BrushChannel2 = new SolidColorBrush();
        private static SolidColorBrush BrushChannel3 = new SolidColorBrush();
        private static SolidColorBrush BrushChannel4 = new SolidColorBrush();
        private static ChartStyle Style1 = new ChartStyle();
        private static ChartStyle Style2 = new ChartStyle();
        private static ChartStyle Style3 = new ChartStyle();
        private static ChartStyle Style4 = new ChartStyle();
        private static ChartStyle gridStyle = new ChartStyle();
        private static ChartStyle gridStyleRunning = new ChartStyle();
        private static SolidColorBrush BrushCursor1 = new SolidColorBrush();
        private static SolidColorBrush BrushCursor2 = new SolidColorBrush();
        private static ChartStyle StyleCursor1 = new ChartStyle();
        private static ChartStyle StyleCursor2 = new ChartStyle();
        private static SolidColorBrush BrushBackground = new SolidColorBrush();
        private static SolidColorBrush BrushGrid = new SolidColorBrush();

        /// <summary>
        /// Builds the chart after InitScope has filled the source combos and unit labels, so
        /// ChoseDefaultRange below can read the units of the preselected channels.
        /// </summary>
        public Scope(bool offline)
        {
            InitializeComponent();
            _offlineMode = offline;
            InitScope();
            // cbTimebase.Text must hold an integer or int.Parse throws here.
            _timebase = int.Parse(cbTimebase.Text);
            sbMeasure.IsEnabled = false;
            BrushChannel1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh1);
            BrushChannel2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh2);
            BrushChannel3.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh3);
            BrushChannel4.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh4);
            BrushCursor1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor1);
            BrushCursor2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor2);
            BrushBackground.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeBackgColor);
            BrushGrid.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeGridColor);
            Style1.Stroke = BrushChannel1;
            Style2.Stroke = BrushChannel2;
            Style3.Stroke = BrushChannel3;
            Style4.Stroke = BrushChannel4;
            StyleCursor1.Stroke = BrushCursor1;
            StyleCursor2.Stroke = BrushCursor2;
            gridStyle.Stroke = BrushGrid;
            gridStyle.StrokeThickness = 0.2;
            gridStyleRunning.Stroke = new SolidColorBrush(Color.FromArgb(240, 240, 240, 240));
            chart.RenderMode = RenderMode.Direct2D;
            chart.Background = BrushBackground;
            // The X axis starts as one empty window: 0 to ten timebases, with a grid line every
            // timebase and no labels until a capture is stopped.
            chart.AxisX = new Axis() { MajorGrid = true, Min = 0d, Max = 10 * int.Parse(cbTimebase.Text), Labels = false };
            chart.AxisX.MajorUnit = _timebase;
            chart.AxisX.MajorGridStyle = gridStyle;
            chart.LegendToggle = true;

            series1.ItemsSource = _pts1;
            series1.Binding = "Y";
            series1.BindingX = "X";
            series1.Style = Style1;
            // Channel 1's Y axis has Position None, so it is not drawn; channels 2 and 4 draw
            // theirs on the left, and channel 3's is also hidden.
            series1.AxisY = new Axis() { Position = C1.Chart.Position.None };
            series1.AxisY.Style = Style1;
            series1.AxisY.Style.StrokeThickness = 1d;
            series1.AxisY.Format = "F0";
            series1.SeriesName = cbSourceCh1.Text;
            series1.AxisY.MajorGridStyle = gridStyle;
            series1.AxisY.MajorGrid = true;
            lbChannel1.Foreground = BrushChannel1;

            series2.ItemsSource = _pts2;
            series2.Binding = "Y";
            series2.BindingX = "X";
            series2.Style = Style2;
            series2.AxisY = new Axis() { Position = C1.Chart.Position.Left };
            series2.AxisY.Style = Style2;
            series2.SeriesName = cbSourceCh2.Text;
            series2.AxisY.MajorGridStyle = gridStyle;
            series2.AxisY.MajorGrid = true;
            lbChannel2.Foreground = BrushChannel2;

            series3.ItemsSource = _pts3;
            series3.Binding = "Y";
            series3.BindingX = "X";
            series3.Style = Style3;
            series3.AxisY = new Axis() { Position = C1.Chart.Position.None };
            series3.AxisY.Style = Style3;
            series3.SeriesName = cbSourceCh3.Text;
            series3.AxisY.MajorGridStyle = gridStyle;
            series3.AxisY.MajorGrid = true;
            lbChannel3.Foreground = BrushChannel3;

            series4.ItemsSource = _pts4;
            series4.Binding = "Y";
            series4.BindingX = "X";
            series4.Style = Style4;
            series4.AxisY = new Axis() { Position = C1.Chart.Position.Left };
            series4.AxisY.Style = Style4;
            series4.SeriesName = cbSourceCh4.Text;
            lbChannel4.Foreground = BrushChannel4;
            series4.AxisY.MajorGridStyle = gridStyle;
            series4.AxisY.MajorGrid = true;

            // Tooltip template in which the chart substitutes series name, X in milliseconds and Y
            // value.
            chart.ToolTipContent = "Parameter: {seriesName}\nZeit: {x}ms\nMagnitude: {y}";

            // The cursor series are not added to the chart here; StopScope adds them and StartStop
            // removes them, so cursors exist only while stopped.
            seriesM1.ItemsSource = _ptsM1;
            seriesM1.Binding = "Y";
            seriesM1.BindingX = "X";
            seriesM1.AxisY = new Axis() { Position = C1.Chart.Position.Auto };
            seriesM1.Style = StyleCursor1;

            seriesM2.ItemsSource = _ptsM2;
            seriesM2.Binding = "Y";
            seriesM2.BindingX = "X";
            seriesM2.AxisY = new Axis() { Position = C1.Chart.Position.Auto };
            seriesM2.Style = StyleCursor2;

            // All four min combos share one array and all four max combos share the other, so
            // their index orders are the same for every channel.
            cbMin1.ItemsSource = minvals;
            cbMax1.ItemsSource = maxvals;
            cbMin2.ItemsSource = minvals;
            cbMax2.ItemsSource = maxvals;
            cbMin3.ItemsSource = minvals;
            cbMax3.ItemsSource = maxvals;
            cbMin4.ItemsSource = minvals;
            cbMax4.ItemsSource = maxvals;
            // Picks a default range for each channel's unit and applies it through ScaleAxisY.
            ChoseDefaultRange(series1, lbPhysUnit1.Content.ToString(), cbMin1, cbMax1);
            ChoseDefaultRange(series2, lbPhysUnit2.Content.ToString(), cbMin2, cbMax2);
            ChoseDefaultRange(series3, lbPhysUnit3.Content.ToString(), cbMin3, cbMax3);
            ChoseDefaultRange(series4, lbPhysUnit4.Content.ToString(), cbMin4, cbMax4);
            stopWatch = new Stopwatch();
        }

        public void InitScope()
        {
            // Resets acquisition state and empties every collection, including the cursors, before
            // the channel sources are rebound.
            justStarted = true;
            _workgroudrun = false;
            _pts1.Clear();
            _pts2.Clear();
            _pts3.Clear();
            _pts4.Clear();
            _pts0b.Clear();
            _pts1b.Clear();
            _pts2b.Clear();
            _pts3b.Clear();
            _pts4b.Clear();
            _ptsM1.Clear();
            _ptsM2.Clear();
            // Offline (showing a loaded file) shows fixed name labels; online shows the source
            // combo boxes instead.
            if (_offlineMode)
            {
                lbchName1.Visibility = Visibility.Visible;
                lbchName2.Visibility = Visibility.Visible;
                lbchName3.Visibility = Visibility.Visible;
                lbchName4.Visibility = Visibility.Visible;
                cbSourceCh1.Visibility = Visibility.Collapsed;
                cbSourceCh2.Visibility = Visibility.Collapsed;
                cbSourceCh3.Visibility = Visibility.Collapsed;
                cbSourceCh4.Visibility = Visibility.Collapsed;
            }
            else
            {
                lbchName1.Visibility = Visibility.Collapsed;
                lbchName2.Visibility = Visibility.Collapsed;
                lbchName3.Visibility = Visibility.Collapsed;
                lbchName4.Visibility = Visibility.Collapsed;
                cbSourceCh1.Visibility = Visibility.Visible;
                cbSourceCh2.Visibility = Visibility.Visible;
                cbSourceCh3.Visibility = Visibility.Visible;
                cbSourceCh4.Visibility = Visibility.Visible;
            }
            // Detaches the combos before the list is rebuilt, so no combo keeps pointing at a
            // stale list while it is replaced.
            cbSourceCh1.ItemsSource = null;
            cbSourceCh2.ItemsSource = null;
            cbSourceCh3.ItemsSource = null;
            cbSourceCh4.ItemsSource = null;
            currentLiProzessdatens = new List<LiProzessdaten>();
            foreach (LiProzessdaten processData in MainWindow.cBelroDex.ListeProzessData)
            {
                currentLiProzessdatens.Add(processData);
            }
            if (!_offlineMode)
            {
                cbSourceCh1.ItemsSource = MainWindow.cBelroDex.ListeProzessData;
                cbSourceCh2.ItemsSource = MainWindow.cBelroDex.ListeProzessData;
                cbSourceCh3.ItemsSource = MainWindow.cBelroDex.ListeProzessData;
                cbSourceCh4.ItemsSource = MainWindow.cBelroDex.ListeProzessData;
                // Preselects the first four process-data entries for channels 1 to 4. With fewer
                // than four entries, the indexer throws and the empty catch ends the block, so
                // later selections, units and divisors keep their previous values. A name that
                // Find cannot match throws in the same way.
                try
                {
                    if (cbSourceCh1.Items[0] != null)
                    {
                        cbSourceCh1.SelectedIndex = 0;
                    }
                    if (cbSourceCh2.Items[1] != null)
                    {
                        cbSourceCh2.SelectedIndex = 1;
                    }
                    if (cbSourceCh3.Items[2] != null)
                    {
                        cbSourceCh3.SelectedIndex = 2;
                    }
                    if (cbSourceCh4.Items[3] != null)
                    {
                        cbSourceCh4.SelectedIndex = 3;
                    }
                    // Looks up each channel's entry by matching Name against the combo's displayed
                    // Text, then takes its unit and compensation factor.
                    lbPhysUnit1.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh1.Text)).PhysUnit;
                    lbPhysUnit2.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh2.Text)).PhysUnit;
                    lbPhysUnit3.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh3.Text)).PhysUnit;
                    lbPhysUnit4.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh4.Text)).PhysUnit;
                    DivisorSeries1 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh1.Text)).CompFactor;
                    DivisorSeries2 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh2.Text)).CompFactor;
                    DivisorSeries3 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh3.Text)).CompFactor;
                    DivisorSeries4 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh4.Text)).CompFactor;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Static so it can be called without a Scope instance. It rereads the colors from settings
        /// into the shared brushes, reassigns them to the styles, and applies the line width. The
        /// main window is then asked to refresh, which can lead to RefreshColor reassigning the
        /// styles to the series.
        /// </summary>
        public static void ChangeColors()
        {
            BrushChannel1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh1);
            BrushChannel2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh2);
            BrushChannel3.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh3);
            BrushChannel4.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh4);
            BrushCursor1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor1);
            BrushCursor2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor2);
            BrushBackground.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeBackgColor);
            BrushGrid.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeGridColor);
            gridStyle.Stroke = BrushGrid;
            // Unlike the constructor and CbGridOnOff_Click, which use 0.2, this sets the grid line
            // thickness to 0.1.
            gridStyle.StrokeThickness = 0.1;
            Style1.Stroke = BrushChannel1;
            Style2.Stroke = BrushChannel2;
            Style3.Stroke = BrushChannel3;
            Style4.Stroke = BrushChannel4;
            StyleCursor1.Stroke = BrushCursor1;
            StyleCursor2.Stroke = BrushCursor2;
            Style1.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
            Style2.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
            Style3.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
            Style4.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
            MainWindow.AppWindow.RefreshScopColor();
        }

        private void Button_StartStop_Click(object sender, RoutedEventArgs e)
        {
            StartStop();
        }

        /// <summary>
        /// Does nothing unless running, so callers such as export and hardcopy can call it
        /// unconditionally.
        /// </summary>
        public void StopScope()
        {
            if (_runscope)
            {
                _runscope = false;
                _workgroudrun = false;
                // The slider covers the capture in milliseconds, from one window length up to the
                // last timestamp, and starts at the end.
                slData.Maximum = _timestamp;
                slData.Value = _timestamp;
                slData.IsEnabled = true;
                btStartStop.Content = FindResource("Start");
                chart.AxisX.MajorGridStyle = gridStyle;
                series1.AxisY.MajorGridStyle = gridStyle;
                series2.AxisY.MajorGridStyle = gridStyle;
                series3.AxisY.MajorGridStyle = gridStyle;
                series4.AxisY.MajorGridStyle = gridStyle;
                // Switches the plot from the trimmed rolling window to the full history so the
                // whole capture can be scrolled.
                series1.ItemsSource = _pts1b;
                series2.ItemsSource = _pts2b;
                series3.ItemsSource = _pts3b;
                series4.ItemsSource = _pts4b;
                // Only captures longer than one window are re-windowed to show their last ten
                // timebases. Example: timebase 100 and last timestamp 4200 show 3200..4200.
                if (slData.Value >= _timebase * 10)
                {
                    chart.AxisX.Max = slData.Value;
                    chart.AxisX.Min = slData.Value - _timebase * 10;
                }
                slData.Minimum = _timebase * 10;
                // Above 1e+06 ms (1000 s), the view updates only when the slider is released, with
                // a wait cursor until the next render; shorter captures update on every value
                // change. Each branch detaches the other handler, so only one of them is active.
                if (slData.Value > 1e+06)
                {
                    slData.ValueChanged -= SlData_ValueChanged;
                    slData.PreviewMouseUp += SlData_PreviewMouseUp;
                }
                else
                {
                    slData.ValueChanged += SlData_ValueChanged;
                    slData.PreviewMouseUp -= SlData_PreviewMouseUp;
                }
                // Adds the cursor series back so clicks can place markers on the stopped capture.
                chart.Series.Add(seriesM1);
                chart.Series.Add(seriesM2);
                sbMeasure.IsEnabled = true;
                chart.AxisX.Labels = true;
                rolledover = false;
            }
        }

        /// <summary>
        /// Reassigns the shared styles so the series pick up restyled brushes and widths.
        /// </summary>
        internal void RefreshColor()
        {
            series1.Style = Style1;
            series2.Style = Style2;
            series3.Style = Style3;
            series4.Style = Style4;
        }

        /// <summary>
        /// Toggles the scope. A start happens only if at least one channel series is on the chart.
        /// </summary>
        private void StartStop()
        {
            if (_runscope)
            {
                StopScope();
            }
            else if (chart.Series.Count > 0)
            {
                // Changes the opacity of the shared grid brush, which affects every chart using
                // gridStyle.
                gridStyle.Stroke.Opacity = 0.2;
                chart.AxisX.MajorGridStyle = gridStyle;
                series1.AxisY.MajorGridStyle = gridStyle;
                series2.AxisY.MajorGridStyle = gridStyle;
                series3.AxisY.MajorGridStyle = gridStyle;
                series4.AxisY.MajorGridStyle = gridStyle;
                chart.AxisX.MajorGridStyle.StrokeThickness = 0.2;
                Style1.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
                Style2.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
                Style3.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
                Style4.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
                // Clears both the rolling and the history data, so each start begins an empty
                // capture.
                _pts1.Clear();
                _pts2.Clear();
                _pts3.Clear();
                _pts4.Clear();
                _pts0b.Clear();
                _pts1b.Clear();
                _pts2b.Clear();
                _pts3b.Clear();
                _pts4b.Clear();
                chart.AxisX.Min = 0d;
                chart.AxisX.Max = 10 * int.Parse(cbTimebase.Text);
                chart.AxisX.MajorUnit = int.Parse(cbTimebase.Text);
                chart.AxisX.Labels = false;
                slData.Maximum = 10 * int.Parse(cbTimebase.Text);
                justStarted = true;
                // Rebinds the series to the rolling collections that AquireAndDraw trims.
                series1.ItemsSource = _pts1;
                series2.ItemsSource = _pts2;
                series3.ItemsSource = _pts3;
                series4.ItemsSource = _pts4;
                _ptsM1.Clear();
                _ptsM2.Clear();
                // Removes the cursor series and their points, so markers from a previous capture
                // are not drawn over live data.
                chart.Series.Remove(seriesM1);
                chart.Series.Remove(seriesM2);
                _runscope = true;
                btStartStop.Content = FindResource("Stop");
                expanderScopesettings.IsExpanded = false;
                slData.Value = 0d;
                slData.IsEnabled = false;
                sbMeasure.IsEnabled = false;
                Startzeit = DateTime.Now;
            }
        }

        /// <summary>
        /// Task.Run only hosts a synchronous Dispatcher.Invoke, so all sampling and chart work runs
        /// on the UI thread, and the returned task completes when that work is done.
        /// </summary>
        public async Task AquireAndDraw()
        {
            await Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_runscope)
                    {
                        // Opens a redraw batch on ticks where the counter is 1, so the chart
                        // renders once per three ticks instead of on every point.
                        if (x_value[1] == 1d)
                        {
                            chart.BeginUpdate();
                            scope_update = 1;
                        }
                        x_value[1] = x_value[1] + 1d;
                        // The first tick after a start restarts the stopwatch at zero.
                        if (justStarted)
                        {
                            justStarted = false;
                            _timestamp = 0;
                            stopWatch.Reset();
                            stopWatch.Start();
                            rolledover = false;
                        }
                        else
                        {
                            _timestamp = (int)stopWatch.ElapsedMilliseconds;
                        }
                        // Before rollover, the first tick at or past ten timebases switches the X
                        // axis to automatic (NaN) so it follows the data, and drops the oldest
                        // point. Example: timebase 50 rolls over at 500 ms. After rollover, one
                        // point is dropped per tick, so the window keeps a fixed number of points.
                        if (!rolledover)
                        {
                            if (!(_timestamp < _timebase * 10))
                            {
                                rolledover = true;
                                chart.AxisX.Min = double.NaN;
                                chart.AxisX.Max = double.NaN;
                                _pts1.RemoveAt(0);
                                _pts2.RemoveAt(0);
                                _pts3.RemoveAt(0);
                                _pts4.RemoveAt(0);
                            }
                        }
                        else
                        {
                            _pts1.RemoveAt(0);
                            _pts2.RemoveAt(0);
                            _pts3.RemoveAt(0);
                            _pts4.RemoveAt(0);
                        }
                        Point pointCh1 = default(Point);
                        Point pointCh2 = default(Point);
                        Point pointCh3 = default(Point);
                        Point pointCh4 = default(Point);
                        // Records this tick's time in the shared timestamp history;
                        // Ch_SourceChanged uses it to rebuild channel histories.
                        Point timePoint = new Point((int)stopWatch.ElapsedMilliseconds, double.NaN);
                        _pts0b.Add(timePoint);
                        // Each channel reads the stopwatch just before sending its command, so the
                        // four points of one tick carry slightly different X values. A channel
                        // with empty source text sends nothing.
                        if (cbSourceCh1.Text != "")
                        {
                            if (!justStarted) _timestamp = (int)stopWatch.ElapsedMilliseconds;
                            pointCh1.X = _timestamp;
                            answer1 = MainWindow.cBelroDex.SendCommand(cbSourceCh1.Text);
                        }
                        if (cbSourceCh2.Text != "")
                        {
                            if (!justStarted) _timestamp = (int)stopWatch.ElapsedMilliseconds;
                            pointCh2.X = _timestamp;
                            answer2 = MainWindow.cBelroDex.SendCommand(cbSourceCh2.Text);
                        }
                        if (cbSourceCh3.Text != "")
                        {
                            if (!justStarted) _timestamp = (int)stopWatch.ElapsedMilliseconds;
                            pointCh3.X = _timestamp;
                            answer3 = MainWindow.cBelroDex.SendCommand(cbSourceCh3.Text);
                        }
                        if (cbSourceCh4.Text != "")
                        {
                            if (!justStarted) _timestamp = (int)stopWatch.ElapsedMilliseconds;
                            pointCh4.X = _timestamp;
                            answer4 = MainWindow.cBelroDex.SendCommand(cbSourceCh4.Text);
                        }
                        // A channel that is not on the chart still gets a point, with NaN Y, so
                        // all rolling and history collections stay the same length and
                        // index-aligned.
                        if (chart.Series.Contains(series1))
                        {
                            // The reply is parsed as a double and divided by the channel's
                            // compensation factor; for example, reply "1234" with factor 10 plots
                            // 123.4. A reply that does not parse gives NaN, which leaves a gap in
                            // the line.
                            if (double.TryParse(answer1, out returnValY))
                            {
                                pointCh1.Y = returnValY / DivisorSeries1;
                            }
                            else
                            {
                                pointCh1.Y = double.NaN;
                            }
                        }
                        else
                        {
                            pointCh1.Y = double.NaN;
                        }
                        _pts1.Add(pointCh1);
                        _pts1b.Add(pointCh1);
                        if (chart.Series.Contains(series2))
                        {
                            if (double.TryParse(answer2, out returnValY))
                            {
                                pointCh2.Y = returnValY / DivisorSeries2;
                            }
                            else
                            {
                                pointCh2.Y = double.NaN;
                            }
                        }
                        else
                        {
                            pointCh2.Y = double.NaN;
                        }
                        _pts2.Add(pointCh2);
                        _pts2b.Add(pointCh2);
                        if (chart.Series.Contains(series3))
                        {
                            if (double.TryParse(answer3, out returnValY))
                            {
                                pointCh3.Y = returnValY / DivisorSeries3;
                            }
                            else
                            {
                                pointCh3.Y = double.NaN;
                            }
                        }
                        else
                        {
                            pointCh3.Y = double.NaN;
                        }
                        _pts3.Add(pointCh3);
                        _pts3b.Add(pointCh3);
                        if (chart.Series.Contains(series4))
                        {
                            if (double.TryParse(answer4, out returnValY))
                            {
                                pointCh4.Y = returnValY / DivisorSeries4;
                            }
                            else
                            {
                                pointCh4.Y = double.NaN;
                            }
                        }
                        else
                        {
                            pointCh4.Y = double.NaN;
                        }
                        _pts4.Add(pointCh4);
                        _pts4b.Add(pointCh4);
                        // Closes the redraw batch when the counter reaches 4 and restarts the
                        // counter at 1.
                        if (x_value[1] >= 4d)
                        {
                            x_value[1] = 1d;
                            chart.EndUpdate();
                            scope_update = 0;
                        }
                    }
                    else if (scope_update == 1)
                    {
                        chart.EndUpdate();
                        scope_update = 0;
                    }
                    // Clears MainWindow.isRunning after each call, whether or not a sample was
                    // taken.
                    MainWindow.isRunning = 0;
                });
            });
        }

        /// <summary>
        /// Maps a physical unit to default min/max choices; every value used exists in
        /// minvals/maxvals, so SelectedValue is set and the unboxing cast before ScaleAxisY
        /// succeeds. Unknown units fall back to -100..100.
        /// </summary>
        private void ChoseDefaultRange(Series series, string physunit, ComboBox minbox, ComboBox maxbox)
        {
            switch (physunit)
            {
                case "%":
                    minbox.SelectedValue = -100;
                    maxbox.SelectedValue = 100;
                    break;
                case "mA":
                    minbox.SelectedValue = 0;
                    maxbox.SelectedValue = 3000;
                    break;
                case "mm":
                    minbox.SelectedValue = 0;
                    maxbox.SelectedValue = 500;
                    break;
                case "bar":
                    minbox.SelectedValue = 0;
                    maxbox.SelectedValue = 500;
                    break;
                default:
                    minbox.SelectedValue = -100;
                    maxbox.SelectedValue = 100;
                    break;
            }
            ScaleAxisY(series, (int)minbox.SelectedValue, (int)maxbox.SelectedValue);
        }

        /// <summary>
        /// Adds or removes a channel's series from the chart by checkbox name. Series membership
        /// also controls whether AquireAndDraw parses that channel's reply.
        /// </summary>
        private void CkbCh_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            switch (checkBox.Name)
            {
                case "ckbCh1":
                    if (checkBox.IsChecked.Value)
                        chart.Series.Add(series1);
                    else
                        chart.Series.Remove(series1);
                    break;
                case "ckbCh2":
                    if (checkBox.IsChecked.Value)
                        chart.Series.Add(series2);
                    else
                        chart.Series.Remove(series2);
                    break;
                case "ckbCh3":
                    if (checkBox.IsChecked.Value)
                        chart.Series.Add(series3);
                    else
                        chart.Series.Remove(series3);
                    break;
                case "ckbCh4":
                    if (checkBox.IsChecked.Value)
                        chart.Series.Add(series4);
                    else
                        chart.Series.Remove(series4);
                    break;
            }
        }

        /// <summary>
        /// Offline, the combos are hidden and the channel data comes from a file, so source changes
        /// are ignored.
        /// </summary>
        private void Ch_SourceChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_offlineMode) return;
            ComboBox cbQuelle = (ComboBox)sender;
            // InvokeAsync postpones the work to a later dispatcher pass, after the current
            // selection-change handling has finished.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                switch (cbQuelle.Name)
                {
                    case "cbSourceCh1":
                        // Skips channels whose series has no Y axis yet, since ChoseDefaultRange
                        // would scale it.
                        if (series1.AxisY != null)
                        {
                            // Replaces this channel's history with NaN at every recorded
                            // timestamp, so values from the previous source are not shown under
                            // the new name and the collection stays aligned with the others.
                            _pts1b.Clear();
                            for (int i = 0; i < _pts0b.Count; i++)
                            {
                                _pts1b.Add(new Point(_pts0b[i].X, double.NaN));
                            }
                            series1.SeriesName = cbQuelle.Text;
                            // The new source's unit, divisor and default range are looked up by
                            // the selected name. If no entry matches, Find returns null and the
                            // access throws inside the dispatcher callback.
                            lbPhysUnit1.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).PhysUnit;
                            DivisorSeries1 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                            ChoseDefaultRange(series1, lbPhysUnit1.Content.ToString(), cbMin1, cbMax1);
                        }
                        break;
                    case "cbSourceCh2":
                        if (series2.AxisY != null)
                        {
                            _pts2b.Clear();
                            for (int i = 0; i < _pts0b.Count; i++)
                            {
                                _pts2b.Add(new Point(_pts0b[i].X, double.NaN));
                            }
                            series2.SeriesName = cbQuelle.Text;
                            lbPhysUnit2.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).PhysUnit;
                            DivisorSeries2 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                            ChoseDefaultRange(series2, lbPhysUnit2.Content.ToString(), cbMin2, cbMax2);
                        }
                        break;
                    case "cbSourceCh3":
                        if (series3.AxisY != null)
                        {
                            _pts3b.Clear();
                            for (int i = 0; i < _pts0b.Count; i++)
                            {
                                _pts3b.Add(new Point(_pts0b[i].X, double.NaN));
                            }
                            series3.SeriesName = cbQuelle.Text;
                            lbPhysUnit3.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).PhysUnit;
                            DivisorSeries3 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                            ChoseDefaultRange(series3, lbPhysUnit3.Content.ToString(), cbMin3, cbMax3);
                        }
                        break;
                    case "cbSourceCh4":
                        if (series4.AxisY != null)
                        {
                            _pts4b.Clear();
                            for (int i = 0; i < _pts0b.Count; i++)
                            {
                                _pts4b.Add(new Point(_pts0b[i].X, double.NaN));
                            }
                            series4.SeriesName = cbQuelle.Text;
                            lbPhysUnit4.Content = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).PhysUnit;
                            DivisorSeries4 = MainWindow.cBelroDex.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                            ChoseDefaultRange(series4, lbPhysUnit4.Content.ToString(), cbMin4, cbMax4);
                        }
                        break;
                }
            });
        }

        private void CbTimebase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Uses SelectedValue because the combo's Text may still hold the old choice during
            // SelectionChanged.
            _timebase = int.Parse(cbTimebase.SelectedValue.ToString());
            if (chart != null)
            {
                if (chart.AxisX != null)
                {
                    // While running, a timebase change restarts the capture: data is cleared,
                    // justStarted is set, and the axis is reset to 0..ten new timebases.
                    if (_runscope)
                    {
                        chart.AxisX.Max = slData.Value;
                        chart.AxisX.Min = slData.Value - _timebase * 10;
                        chart.AxisX.MajorUnit = int.Parse(cbTimebase.Text);
                        _pts1.Clear();
                        _pts2.Clear();
                        _pts3.Clear();
                        _pts4.Clear();
                        _pts0b.Clear();
                        _pts1b.Clear();
                        _pts2b.Clear();
                        _pts3b.Clear();
                        _pts4b.Clear();
                        justStarted = true;
                        chart.AxisX.Min = 0d;
                        chart.AxisX.Max = 10 * _timebase;
                        chart.AxisX.MajorUnit = _timebase;
                        slData.Maximum = 10 * _timebase;
                    }
                    else
                    {
                        // While stopped, the view is rebuilt around the slider position with the
                        // new window length. Example: timebase 50 at slider 300 gives -200..300,
                        // and since 300 <= 500, the slider minimum becomes 0 so a short capture
                        // can be viewed from its start.
                        chart.BeginUpdate();
                        chart.AxisX.Max = slData.Value;
                        chart.AxisX.Min = slData.Value - _timebase * 10;
                        chart.AxisX.MajorUnit = _timebase;
                        if (chart.AxisX.Max <= _timebase * 10)
                        {
                            slData.Minimum = 0d;
                        }
                        else
                        {
                            slData.Minimum = _timebase * 10;
                        }
                        chart.EndUpdate();
                    }
                }
            }
            // Passes the baud rate and the new timebase to the main window's timer setup.
            MainWindow.SetTimerIntervall(MainWindow.Baudrate, _timebase);
        }

        /// <summary>
        /// Right click places cursor 2, and left click (below) places cursor 1. Hits on the
        /// cursor's own series or outside the plot area are ignored.
        /// </summary>
        private void Chart_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            C1.Chart.HitTestInfo hitInfo = chart.HitTest(e.GetPosition(chart));
            if (hitInfo != null && hitInfo.ChartElement == C1.Chart.ChartElement.PlotArea && hitInfo.Series != seriesM2 && hitInfo.Series != null)
            {
                // Hit coordinates are rounded to integers, so cursor readouts and differences are
                // whole numbers.
                int markerX = Convert.ToInt32(hitInfo.X);
                int markerY = Convert.ToInt32(hitInfo.Y);
                // The five points trace one polyline: a horizontal line ten timebases to either
                // side of the hit, back to the centre, then a vertical line from the hit series'
                // Y-axis minimum to its maximum.
                _ptsM2.Clear();
                _ptsM2.Add(new Point(markerX - int.Parse(cbTimebase.Text) * 10, markerY));
                _ptsM2.Add(new Point(markerX + int.Parse(cbTimebase.Text) * 10, markerY));
                _ptsM2.Add(new Point(markerX, markerY));
                _ptsM2.Add(new Point(markerX, hitInfo.Series.AxisY.Min));
                _ptsM2.Add(new Point(markerX, hitInfo.Series.AxisY.Max));
                sbix2.Content = markerX.ToString();
                sbiy2.Content = markerY.ToString();
                // The distance readouts are computed only when the other cursor exists, so both
                // labels then hold numbers rather than "--" and Convert.ToInt32 can parse them.
                if (_ptsM1.Count == 5)
                {
                    sbix12.Content = Math.Abs(Convert.ToInt32(sbix2.Content) - Convert.ToInt32(sbix1.Content)).ToString();
                    sbiy12.Content = Math.Abs(Convert.ToInt32(sbiy2.Content) - Convert.ToInt32(sbiy1.Content)).ToString();
                }
            }
        }

        private void Chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            C1.Chart.HitTestInfo hitInfo = chart.HitTest(e.GetPosition(chart));
            if (hitInfo != null && hitInfo.ChartElement == C1.Chart.ChartElement.PlotArea && hitInfo.Series != seriesM1 && hitInfo.Series != null)
            {
                int markerX = Convert.ToInt32(hitInfo.X);
                int markerY = Convert.ToInt32(hitInfo.Y);
                _ptsM1.Clear();
                _ptsM1.Add(new Point(markerX - int.Parse(cbTimebase.Text) * 10, markerY));
                _ptsM1.Add(new Point(markerX + int.Parse(cbTimebase.Text) * 10, markerY));
                _ptsM1.Add(new Point(markerX, markerY));
                _ptsM1.Add(new Point(markerX, hitInfo.Series.AxisY.Min));
                _ptsM1.Add(new Point(markerX, hitInfo.Series.AxisY.Max));
                sbix1.Content = markerX.ToString();
                sbiy1.Content = markerY.ToString();
                if (_ptsM2.Count == 5)
                {
                    sbix12.Content = Math.Abs(Convert.ToInt32(sbix2.Content) - Convert.ToInt32(sbix1.Content)).ToString();
                    sbiy12.Content = Math.Abs(Convert.ToInt32(sbiy2.Content) - Convert.ToInt32(sbiy1.Content)).ToString();
                }
            }
        }

        /// <summary>
        /// Removes both cursors and resets every readout to "--". The count checks in the click
        /// handlers keep that text from being parsed.
        /// </summary>
        private void ButtonDeleteMarker_Click(object sender, RoutedEventArgs e)
        {
            _ptsM1.Clear();
            _ptsM2.Clear();
            sbix1.Content = "--";
            sbiy1.Content = "--";
            sbix2.Content = "--";
            sbiy2.Content = "--";
            sbix12.Content = "--";
            sbiy12.Content = "--";
        }

        /// <summary>
        /// Only while stopped and past nine timebases does the view follow the slider, with the
        /// window ending at the slider value. Example: timebase 100 and slider 2500 show
        /// 1500..2500.
        /// </summary>
        private void SlData_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_runscope && slData.Value > int.Parse(cbTimebase.Text) * 9)
            {
                chart.AxisX.Max = slData.Value;
                chart.AxisX.Min = slData.Value - int.Parse(cbTimebase.Text) * 10;
            }
        }

        /// <summary>
        /// Used for long captures: a wait cursor is shown and Chart_Rendered is hooked to clear it
        /// after the re-windowed chart has drawn.
        /// </summary>
        private void SlData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Mouse.OverrideCursor != Cursors.Wait)
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                }
            });
            chart.Rendered += Chart_Rendered;
            if (!_runscope && slData.Value > int.Parse(cbTimebase.Text) * 9)
            {
                chart.AxisX.Max = slData.Value;
                chart.AxisX.Min = slData.Value - int.Parse(cbTimebase.Text) * 10;
            }
        }

        /// <summary>
        /// Toggles the major grid on the X axis and all four Y axes. Turning it on also restores
        /// the shared grid thickness to 0.2.
        /// </summary>
        private void CbGridOnOff_Click(object sender, RoutedEventArgs e)
        {
            if (cbGridOnOff.IsChecked == true)
            {
                series1.AxisY.MajorGrid = true;
                series2.AxisY.MajorGrid = true;
                series3.AxisY.MajorGrid = true;
                series4.AxisY.MajorGrid = true;
                gridStyle.StrokeThickness = 0.2;
                chart.AxisX.MajorGrid = true;
            }
            else
            {
                chart.AxisX.MajorGrid = false;
                series1.AxisY.MajorGrid = false;
                series2.AxisY.MajorGrid = false;
                series3.AxisY.MajorGrid = false;
                series4.AxisY.MajorGrid = false;
            }
        }

        /// <summary>
        /// Stops acquisition first so the saved image shows a still chart.
        /// </summary>
        private void ScopeHardcopy(object sender, RoutedEventArgs e)
        {
            StopScope();
            SaveFileDialog saveDialog = new SaveFileDialog() { Filter = "PNG|*.png|JPEG |*.jpeg|BMP|*.bmp|SVG|*.svg" };
            if (saveDialog.ShowDialog() == true)
            {
                using (Stream stream = saveDialog.OpenFile())
                {
                    // The chosen file's extension, without the dot, is parsed case-insensitively
                    // as an ImageFormat name; for example, ".png" selects Png.
                    string extension = System.IO.Path.GetExtension(saveDialog.SafeFileName).TrimStart('.');
                    ImageFormat format = (ImageFormat)Enum.Parse(typeof(ImageFormat), extension, true);
                    chart.SaveImage(stream, format, 0, 0, null);
                }
            }
        }

        /// <summary>
        /// Exports only when history exists; StopScope runs first so no samples are added while the
        /// rows are built.
        /// </summary>
        private void Button_ScopeSaveExcel_click(object sender, RoutedEventArgs e)
        {
            StopScope();
            if (_pts1b.Count > 0)
            {
                dynamic record = new ExpandoObject();
                // Total capture time is the last history timestamp. Example: 3723004 ms gives
                // "01h:02m:03s:004ms".
                int lastTime = (int)_pts1b[_pts1b.Count - 1].X;
                TimeSpan captureTime = TimeSpan.FromMilliseconds(lastTime);
                string captureTimeText = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms", captureTime.Hours, captureTime.Minutes, captureTime.Seconds, captureTime.Milliseconds);
                List<ScopePoints> points = new List<ScopePoints>();
                LengthOfMeasurement = _pts1b.Count;
                for (int index = 0; index < LengthOfMeasurement; index++)
                {
                    // Builds one row per tick, reading all four history collections at the same
                    // index. This depends on them having equal length.
                    points.Add(new ScopePoints() { Time = (int)_pts1b[index].X, Channel1 = _pts1b[index].Y, Channel2 = _pts2b[index].Y, Channel3 = _pts3b[index].Y, Channel4 = _pts4b[index].Y });
                }
                SaveFileDialog saveDialog = new SaveFileDialog() { Title = "Save scope data to Excel (CSV)", Filter = "CSV|*.csv", FileName = "WPCscopeData", OverwritePrompt = true };
                if (saveDialog.ShowDialog() == true)
                {
                    List<Channelsettings> channelSettings = new List<Channelsettings>();
                    using (StreamWriter writer = new StreamWriter(saveDialog.FileName))
                    {
                        CsvWriter csv = new CsvWriter(writer);
                        // Layout written: comment lines, key/value rows (Para;Value) for module,
                        // export time, start time, capture time and timebase, then a
                        // Channelsettings header with Name, Unit, Min, Max and Is on rows, an
                        // empty record, and finally the ScopePoints header and samples.
                        // ReadExcelData reads these rows back in this order.
                        csv.Configuration.Delimiter = ";";
                        csv.Configuration.Comment = ' ';
                        csv.WriteComment("Scope data from WPC300.");
                        csv.NextRecord();
                        csv.WriteComment("------------------------------------------");
                        csv.NextRecord();
                        record.Para = "Module";
                        // Line breaks are stripped from the module id so it stays in a single CSV
                        // cell.
                        record.Value = Regex.Replace(MainWindow.ModuleId, "\\r\\n ?|\\n", "");
                        csv.WriteRecord(record);
                        csv.NextRecord();
                        record.Para = "Exported";
                        record.Value = DateTime.Now.ToString();
                        csv.WriteRecord(record);
                        csv.NextRecord();
                        record.Para = "Start time";
                        record.Value = Startzeit.ToString();
                        csv.WriteRecord(record);
                        csv.NextRecord();
                        record.Para = "Total capture time";
                        record.Value = captureTimeText;
                        csv.WriteRecord(record);
                        csv.NextRecord();
                        csv.WriteComment("------------------------------------------");
                        csv.NextRecord();
                        record.Para = "Timebase[ms]";
                        record.Value = cbTimebase.Text;
                        csv.WriteRecord(record);
                        csv.NextRecord();
                        csv.WriteComment("------------------------------------------");
                        csv.NextRecord();
                        csv.WriteHeader<Channelsettings>();
                        csv.NextRecord();
                        channelSettings.Add(new Channelsettings() { Cat = "Name", Ch1 = cbSourceCh1.Text, Ch2 = cbSourceCh2.Text, Ch3 = cbSourceCh3.Text, Ch4 = cbSourceCh4.Text });
                        channelSettings.Add(new Channelsettings() { Cat = "Unit", Ch1 = lbPhysUnit1.Content.ToString(), Ch2 = lbPhysUnit2.Content.ToString(), Ch3 = lbPhysUnit3.Content.ToString(), Ch4 = lbPhysUnit4.Content.ToString() });
                        // Min/max are written as the selected integers; ReadExcelData parses them
                        // back with int.Parse.
                        channelSettings.Add(new Channelsettings() { Cat = "Min", Ch1 = cbMin1.SelectedValue.ToString(), Ch2 = cbMin2.SelectedValue.ToString(), Ch3 = cbMin3.SelectedValue.ToString(), Ch4 = cbMin4.SelectedValue.ToString() });
                        channelSettings.Add(new Channelsettings() { Cat = "Max", Ch1 = cbMax1.SelectedValue.ToString(), Ch2 = cbMax2.SelectedValue.ToString(), Ch3 = cbMax3.SelectedValue.ToString(), Ch4 = cbMax4.SelectedValue.ToString() });
                        channelSettings.Add(new Channelsettings()
                        {
                            Cat = "Is on",
                            Ch1 = ckbCh1.IsChecked.ToString(),
                            Ch2 = ckbCh2.IsChecked.ToString(),
                            Ch3 = ckbCh3.IsChecked.ToString(),
                            Ch4 = ckbCh4.IsChecked.ToString()
                        });
                        foreach (Channelsettings setting in channelSettings)
                        {
                            csv.WriteRecord(setting);
                            csv.NextRecord();
                        }
                        csv.NextRecord();
                        csv.WriteHeader<ScopePoints>();
                        csv.NextRecord();
                        csv.WriteRecords(points);
                    }
                }
            }
        }

        private void Button_ScopeReadExcel_click(object sender, RoutedEventArgs e)
        {
            ReadExcelData();
        }

        /// <summary>
        /// Loads a CSV in the export layout into the history collections and shows it as a stopped
        /// capture. Any failure while parsing shows a translated message and clears the wait
        /// cursor; the reader is disposed in every case.
        /// </summary>
        public void ReadExcelData()
        {
            StopScope();
            bool showCh1, showCh2, showCh3, showCh4;
            ScopePoints point;
            Channelsettings settings;
            OpenFileDialog openDialog = new OpenFileDialog() { Title = "Load scope data (CSV)", Filter = "CSV|*.csv" };
            if (openDialog.ShowDialog() == true)
            {
                StreamReader reader = null;
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (Mouse.OverrideCursor != Cursors.Wait)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                        }
                    });
                    // Chart_Rendered clears the wait cursor once the loaded data has been drawn.
                    chart.Rendered += Chart_Rendered;
                    // FileShare.ReadWrite lets the file be opened even while another process has
                    // it open for writing.
                    Stream stream = new FileStream(openDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    reader = new StreamReader(stream);
                    CsvReader csv = new CsvReader(reader);
                    csv.Configuration.Delimiter = ";";
                    csv.Configuration.Comment = ' ';
                    // With comments and headers off, every line is read as a plain record mapped
                    // by column position, so the loop below can skip the key/value block by
                    // scanning the first field.
                    csv.Configuration.AllowComments = false;
                    csv.Configuration.HasHeaderRecord = false;
                    csv.Read();
                    // Skips forward to the "Name" row. A file without one runs past the end,
                    // GetField throws, and the catch reports the error.
                    while (!csv.GetField(0).Equals("Name"))
                    {
                        csv.Read();
                    }
                    settings = csv.GetRecord<Channelsettings>();
                    series1.SeriesName = settings.Ch1;
                    series2.SeriesName = settings.Ch2;
                    series3.SeriesName = settings.Ch3;
                    series4.SeriesName = settings.Ch4;
                    lbchName1.Content = settings.Ch1;
                    lbchName2.Content = settings.Ch2;
                    lbchName3.Content = settings.Ch3;
                    lbchName4.Content = settings.Ch4;
                    lbchName1.Background = Brushes.LightGray;
                    lbchName2.Background = Brushes.LightGray;
                    lbchName3.Background = Brushes.LightGray;
                    lbchName4.Background = Brushes.LightGray;
                    csv.Read();
                    settings = csv.GetRecord<Channelsettings>();
                    // Series names become the channel name, a space and the unit from the Unit
                    // row.
                    series1.SeriesName = series1.SeriesName + " " + settings.Ch1;
                    series2.SeriesName = series2.SeriesName + " " + settings.Ch2;
                    series3.SeriesName = series3.SeriesName + " " + settings.Ch3;
                    series4.SeriesName = series4.SeriesName + " " + settings.Ch4;
                    lbPhysUnit1.Content = settings.Ch1;
                    lbPhysUnit2.Content = settings.Ch2;
                    lbPhysUnit3.Content = settings.Ch3;
                    lbPhysUnit4.Content = settings.Ch4;
                    csv.Read();
                    settings = csv.GetRecord<Channelsettings>();
                    // Setting SelectedValue to a number not in minvals/maxvals leaves the combo
                    // without a selection, and the unboxing casts for ScaleAxisY below then throw
                    // into the catch.
                    cbMin1.SelectedValue = int.Parse(settings.Ch1);
                    cbMin2.SelectedValue = int.Parse(settings.Ch2);
                    cbMin3.SelectedValue = int.Parse(settings.Ch3);
                    cbMin4.SelectedValue = int.Parse(settings.Ch4);
                    csv.Read();
                    settings = csv.GetRecord<Channelsettings>();
                    cbMax1.SelectedValue = int.Parse(settings.Ch1);
                    cbMax2.SelectedValue = int.Parse(settings.Ch2);
                    cbMax3.SelectedValue = int.Parse(settings.Ch3);
                    cbMax4.SelectedValue = int.Parse(settings.Ch4);
                    csv.Read();
                    settings = csv.GetRecord<Channelsettings>();
                    showCh1 = bool.Parse(settings.Ch1);
                    showCh2 = bool.Parse(settings.Ch2);
                    showCh3 = bool.Parse(settings.Ch3);
                    showCh4 = bool.Parse(settings.Ch4);
                    // Consumes the row just before the samples (in files written by the export,
                    // the ScopePoints header), so the loop reads only data rows.
                    csv.Read();
                    _pts0b.Clear();
                    _pts1b.Clear();
                    _pts2b.Clear();
                    _pts3b.Clear();
                    _pts4b.Clear();
                    while (csv.Read())
                    {
                        point = csv.GetRecord<ScopePoints>();
                        // Rebuilds the timestamp history alongside the channels, so later source
                        // changes can be realigned against it.
                        _pts0b.Add(new Point(point.Time, double.NaN));
                        _pts1b.Add(new Point(point.Time, point.Channel1));
                        _pts2b.Add(new Point(point.Time, point.Channel2));
                        _pts3b.Add(new Point(point.Time, point.Channel3));
                        _pts4b.Add(new Point(point.Time, point.Channel4));
                    }
                    // Shows the last window of the file, with the slider at the end. A file with
                    // no sample rows makes the index -1 and ends in the catch.
                    chart.AxisX.Max = _pts1b[_pts1b.Count - 1].X;
                    chart.AxisX.Min = _pts1b[_pts1b.Count - 1].X - int.Parse(cbTimebase.Text) * 10;
                    slData.Maximum = _pts1b[_pts1b.Count - 1].X;
                    slData.Minimum = int.Parse(cbTimebase.Text) * 10;
                    slData.IsEnabled = true;
                    slData.Value = slData.Maximum;
                    // Chooses between live and release-time slider scrolling with the same 1e+06
                    // ms threshold as StopScope.
                    if (slData.Value > 1e+06)
                    {
                        slData.ValueChanged -= SlData_ValueChanged;
                        slData.PreviewMouseUp += SlData_PreviewMouseUp;
                    }
                    else
                    {
                        slData.ValueChanged += SlData_ValueChanged;
                        slData.PreviewMouseUp -= SlData_PreviewMouseUp;
                    }
                    series1.ItemsSource = _pts1b;
                    series2.ItemsSource = _pts2b;
                    series3.ItemsSource = _pts3b;
                    series4.ItemsSource = _pts4b;
                    ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
                    ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
                    ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
                    ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
                    // Setting IsChecked in code does not raise Click, so the chart's series list
                    // is rebuilt explicitly below to match the stored on/off flags.
                    ckbCh1.IsChecked = showCh1;
                    ckbCh2.IsChecked = showCh2;
                    ckbCh3.IsChecked = showCh3;
                    ckbCh4.IsChecked = showCh4;
                    chart.Series.Clear();
                    if (showCh1)
                    {
                        chart.Series.Add(series1);
                    }
                    if (showCh2)
                    {
                        chart.Series.Add(series2);
                    }
                    if (showCh3)
                    {
                        chart.Series.Add(series3);
                    }
                    if (showCh4)
                    {
                        chart.Series.Add(series4);
                    }
                    chart.AxisX.Labels = true;
                }
                catch (Exception)
                {
                    string message = LanguageDictionary.Current.Translate<string>("ScopeMsgExcelReadError", "Message");
                    string title = LanguageDictionary.Current.Translate<string>("ScopeMsgExcelReadError", "Title");
                    MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (Mouse.OverrideCursor == Cursors.Wait)
                        {
                            Mouse.OverrideCursor = null;
                        }
                    });
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// One-shot handler: it clears the wait cursor after the first render following its
        /// attachment, then detaches itself.
        /// </summary>
        private void Chart_Rendered(object sender, RenderEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Mouse.OverrideCursor == Cursors.Wait)
                {
                    Mouse.OverrideCursor = null;
                }
            });
            chart.Rendered -= Chart_Rendered;
        }

        /// <summary>
        /// Picks a ten-division Y axis that covers ChosenMin..ChosenMax. It starts with majorUnit =
        /// span/10 and aligns the minimum to a multiple of majorUnit at or below ChosenMin. If the
        /// top falls short, it widens majorUnit by step and realigns until axisMin + 10*majorUnit
        /// reaches ChosenMax. Example: -100..100 gives unit 20, min -100, max 100, format F0.
        /// </summary>
        private void ScaleAxisY(Series series, int ChosenMin, int ChosenMax)
        {
            double majorUnit = (ChosenMax - ChosenMin) / 10d;
            double axisMin = 0d;
            double axisMax;
            double step = 0d;
            // Units below 10 grow in steps of 0.5, all others in steps of 1.
            if (majorUnit < 10d)
            {
                step = 0.5;
            }
            else if (majorUnit < 50d)
            {
                step = 1d;
            }
            else if (majorUnit < 100d)
            {
                step = 1d;
            }
            else if (majorUnit < 500d)
            {
                step = 1d;
            }
            else
            {
                step = 1d;
            }
            if (ChosenMin == 0)
            {
                axisMin = 0d;
            }
            else if (ChosenMin < 0)
            {
                while (axisMin > ChosenMin)
                {
                    axisMin -= majorUnit;
                }
            }
            else if (ChosenMin > 0)
            {
                if (ChosenMin < majorUnit)
                {
                    axisMin = 0d;
                }
                else if (!(ChosenMin % majorUnit == 0d))
                {
                    do
                    {
                        axisMin += majorUnit;
                    } while (axisMin + majorUnit <= ChosenMin);
                }
                else
                {
                    axisMin = ChosenMin;
                }
            }
            axisMax = axisMin + 10d * majorUnit;
            // Worked case -25..50: unit 7.5 and min -30 reach only 45. Unit 8 and min -32 reach
            // 48. Unit 8.5 and min -25.5 reach 59.5, so the loop stops.
            while (axisMax < ChosenMax)
            {
                if (axisMin < 0d)
                {
                    majorUnit += step;
                    axisMin = 0d;
                    while (axisMin > ChosenMin)
                    {
                        axisMin -= majorUnit;
                    }
                }
                else if (axisMin > 0d)
                {
                    majorUnit += step;
                    axisMin = 0d;
                    do
                    {
                        axisMin += majorUnit;
                    } while (axisMin + majorUnit <= ChosenMin);
                }
                else
                {
                    majorUnit += step;
                }
                axisMax = axisMin + 10d * majorUnit;
            }
            if (series != null)
            {
                series.AxisY.Max = axisMax;
                series.AxisY.Min = axisMin;
                series.AxisY.MajorUnit = majorUnit;
                // Units that are not multiples of 2, such as 8.5 or 17.5, get one decimal on the
                // labels; the others get none.
                if (!(majorUnit % 2d == 0d))
                {
                    series.AxisY.Format = "F1";
                }
                else
                {
                    series.AxisY.Format = "F0";
                }
            }
        }

        /// <summary>
        /// Keeps min strictly below max after the min combo closes by stepping the max combo
        /// forward through the ascending maxvals. Example: min 500 and max 200 step the max to 500
        /// and then 1000.
        /// </summary>
        private void CbMin_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            switch (comboBox.Name)
            {
                case "cbMin1":
                    while (!((int)cbMin1.SelectedValue < (int)cbMax1.SelectedValue))
                    {
                        cbMax1.SelectedIndex++;
                    }
                    ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
                    break;
                case "cbMin2":
                    while (!((int)cbMin2.SelectedValue < (int)cbMax2.SelectedValue))
                    {
                        cbMax2.SelectedIndex++;
                    }
                    ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
                    break;
                case "cbMin3":
                    while (!((int)cbMin3.SelectedValue < (int)cbMax3.SelectedValue))
                    {
                        cbMax3.SelectedIndex++;
                    }
                    ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
                    break;
                case "cbMin4":
                    while (!((int)cbMin4.SelectedValue < (int)cbMax4.SelectedValue))
                    {
                        cbMax4.SelectedIndex++;
                    }
                    ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
                    break;
            }
        }

        /// <summary>
        /// Keeps min strictly below max after the max combo closes by stepping the min combo
        /// forward through the descending minvals, which lowers it. Example: max 20 and min 50 step
        /// the min to 25, then 20, then 10.
        /// </summary>
        private void CbMax_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            switch (comboBox.Name)
            {
                case "cbMax1":
                    while (!((int)cbMin1.SelectedValue < (int)cbMax1.SelectedValue))
                    {
                        cbMin1.SelectedIndex++;
                    }
                    ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
                    break;
                case "cbMax2":
                    while (!((int)cbMin2.SelectedValue < (int)cbMax2.SelectedValue))
                    {
                        cbMin2.SelectedIndex++;
                    }
                    ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
                    break;
                case "cbMax3":
                    while (!((int)cbMin3.SelectedValue < (int)cbMax3.SelectedValue))
                    {
                        cbMin3.SelectedIndex++;
                    }
                    ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
                    break;
                case "cbMax4":
                    while (!((int)cbMin4.SelectedValue < (int)cbMax4.SelectedValue))
                    {
                        cbMin4.SelectedIndex++;
                    }
                    ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
                    break;
            }
        }
    }
}
