/*
 * Stand-in for ComponentOne's C1Chart (C1.WPF.C1Chart), an outside chart control. Only the members
 * the curve editor calls. The chart places a dot, a PlotElement, for each item of each XYDataSeries
 * at its x and y value on fixed axes, redraws when the series or their items change, and maps a
 * point of the chart back to data units.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace C1.WPF.C1Chart
{
    public enum ChartType
    {
        LineSymbols
    }

    public class Axis
    {
        public bool AutoMin { get; set; }
        /// <summary>
        /// AutoMin and AutoMax are only stored in this stub, and drawing and PointToData always use
        /// Min and Max. In C1Chart, setting AutoMin or AutoMax to true takes that end of the axis
        /// from the data.
        /// </summary>
        public bool AutoMax { get; set; }
        public double Min { get; set; }
        public double Max { get; set; } = 1d;
        public double AnnoAngle { get; set; }
    }

    /// <summary>
    /// Axes[0] is the x axis, Axes[1] the y axis.
    /// </summary>
    public class ChartView
    {
        public ChartView()
        {
            Axes = new Collection<Axis> { new Axis(), new Axis() };
        }

        internal C1Chart Chart { get; set; }
        public Collection<Axis> Axes { get; private set; }

        public Collection<UIElement> Layers
        {
            get { return _layers; }
        }
        private readonly Collection<UIElement> _layers = new Collection<UIElement>();

        public Axis AxisX
        {
            get { return Axes[0]; }
        }

        public Point PointToData(Point point)
        {
            // This stub maps against the whole control, with no room kept for axis labels.
            double width = Math.Max(1d, Chart.ActualWidth);
            double height = Math.Max(1d, Chart.ActualHeight);
            return new Point(Axes[0].Min + (Axes[0].Max - Axes[0].Min) * point.X / width,
                             Axes[1].Max - (Axes[1].Max - Axes[1].Min) * point.Y / height);
        }
    }

    public class ChartPanel : Canvas
    {
    }

    public class ChartData
    {
        public ChartData()
        {
            Children = new ObservableCollection<DataSeries>();
        }

        public ObservableCollection<DataSeries> Children { get; private set; }
    }

    public class DataPoint
    {
        public int PointIndex { get; set; }
    }

    /// <summary>
    /// The dot of one data point; it raises its series' PlotElementLoaded when it loads.
    /// </summary>
    public class PlotElement : FrameworkElement
    {
        public PlotElement()
        {
            Width = 10;
            Height = 10;
        }

        public DataPoint DataPoint { get; set; }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawEllipse(Brushes.SteelBlue, null, new Point(5, 5), 5, 5);
        }
    }

    public class DataSeries : FrameworkElement
    {
        public static readonly DependencyProperty PointTooltipTemplateProperty =
            DependencyProperty.Register("PointTooltipTemplate", typeof(DataTemplate), typeof(DataSeries));

        public string Label { get; set; }
        public event EventHandler PlotElementLoaded;

        internal void OnPlotElementLoaded(PlotElement element)
        {
            PlotElementLoaded?.Invoke(element, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Items of ItemsSource whose bindings give the x and y values.
    /// </summary>
    public class XYDataSeries : DataSeries
    {
        public IEnumerable ItemsSource { get; set; }
        public Binding ValueBinding { get; set; }
        public Binding XValueBinding { get; set; }

        internal double Value(object item, Binding binding)
        {
            return Convert.ToDouble(item.GetType().GetProperty(binding.Path.Path).GetValue(item, null));
        }
    }

    public class C1Chart : Canvas
    {
        private ChartView _view;

        public C1Chart()
        {
            Data = new ChartData();
            Data.Children.CollectionChanged += OnChildrenChanged;
            View = new ChartView();
            Background = Brushes.White;
            SizeChanged += (s, e) => Redraw();
        }

        /// <summary>
        /// ChartType is only stored in this stub, which always draws each series as a line with a
        /// dot per item. C1Chart draws according to the chosen type.
        /// </summary>
        public ChartType ChartType { get; set; }
        public ChartData Data { get; private set; }

        public ChartView View
        {
            get { return _view; }
            set
            {
                _view = value;
                _view.Chart = this;
            }
        }

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (XYDataSeries series in Data.Children.OfType<XYDataSeries>())
            {
                var items = series.ItemsSource as INotifyCollectionChanged;
                if (items != null)
                {
                    items.CollectionChanged -= OnItemsChanged;
                    items.CollectionChanged += OnItemsChanged;
                }
            }
            Redraw();
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Redraw();
        }

        private void Redraw()
        {
            Children.Clear();
            foreach (UIElement layer in View.Layers)
            {
                Children.Add(layer);
            }
            foreach (XYDataSeries series in Data.Children.OfType<XYDataSeries>())
            {
                if (series.ItemsSource == null)
                {
                    continue;
                }
                int index = 0;
                var line = new System.Windows.Shapes.Polyline { Stroke = Brushes.SteelBlue, StrokeThickness = 1 };
                Children.Add(line);
                foreach (object item in series.ItemsSource)
                {
                    Point screen = ToScreen(series.Value(item, series.XValueBinding), series.Value(item, series.ValueBinding));
                    line.Points.Add(screen);
                    var element = new PlotElement { DataPoint = new DataPoint { PointIndex = index++ } };
                    element.Loaded += (s, e) => series.OnPlotElementLoaded((PlotElement)s);
                    SetLeft(element, screen.X - 5);
                    SetTop(element, screen.Y - 5);
                    Children.Add(element);
                }
            }
        }

        private Point ToScreen(double x, double y)
        {
            Axis ax = View.Axes[0];
            Axis ay = View.Axes[1];
            return new Point((x - ax.Min) / (ax.Max - ax.Min) * ActualWidth, (ay.Max - y) / (ay.Max - ay.Min) * ActualHeight);
        }
    }
}
