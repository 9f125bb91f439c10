/*
 * Stand-in for ComponentOne's C1FlexChart (C1.WPF.Chart, C1.Chart), an outside chart control.
 * Only the members the scope calls. The chart keeps its series and axes, draws the grid and each
 * series as a plain line over its axis range, clipped to its bounds, redraws when a series, an axis
 * or a style changes, answers HitTest in data units and saves what it shows as an image. This file
 * also maps the XAML namespace to the ComponentOne stand-ins beside it.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.Chart")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.C1Chart")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.DataGrid")]

namespace C1.Chart
{
    public enum ChartElement
    {
        None,
        PlotArea
    }

    public enum Position
    {
        None,
        Left,
        Auto
    }

    /// <summary>
    /// What lies under a point of the chart: the plot area, the series next to it and the point in
    /// data units of the x axis and of that series' y axis.
    /// </summary>
    public class HitTestInfo
    {
        public ChartElement ChartElement { get; set; }
        public C1.WPF.Chart.Series Series { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }
}

namespace C1.WPF.Chart
{
    public enum RenderMode
    {
        Direct2D
    }

    public enum ImageFormat
    {
        Png,
        Jpeg,
        Bmp,
        Svg
    }

    public class RenderEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The pen of a line; Changed tells the charts that draw with it.
    /// </summary>
    public class ChartStyle
    {
        private Brush _stroke;
        private double _strokeThickness = 1d;

        internal event EventHandler Changed;

        public Brush Stroke
        {
            get { return _stroke; }
            set { _stroke = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public double StrokeThickness
        {
            get { return _strokeThickness; }
            set { _strokeThickness = value; Changed?.Invoke(this, EventArgs.Empty); }
        }
    }

    /// <summary>
    /// A range of data values; NaN for Min or Max takes the range from the data. Changed tells the
    /// charts that draw with it.
    /// </summary>
    public class Axis
    {
        private double _min = double.NaN;
        private double _max = double.NaN;
        private double _majorUnit = double.NaN;
        private bool _majorGrid;
        private ChartStyle _majorGridStyle;

        internal event EventHandler Changed;

        public double Min
        {
            get { return _min; }
            set { _min = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public double Max
        {
            get { return _max; }
            set { _max = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public double MajorUnit
        {
            get { return _majorUnit; }
            set { _majorUnit = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public bool MajorGrid
        {
            get { return _majorGrid; }
            set { _majorGrid = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public ChartStyle MajorGridStyle
        {
            get { return _majorGridStyle; }
            set { _majorGridStyle = value; Changed?.Invoke(this, EventArgs.Empty); }
        }

        public bool Labels { get; set; } = true;
        public ChartStyle Style { get; set; }
        public string Format { get; set; }
        public C1.Chart.Position Position { get; set; } = C1.Chart.Position.Auto;
    }

    /// <summary>
    /// Items of ItemsSource whose properties Binding (y) and BindingX (x) name the values.
    /// </summary>
    public class Series
    {
        private IEnumerable _itemsSource;
        private ChartStyle _style;
        private Axis _axisY;

        internal event EventHandler Changed;

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (_itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)_itemsSource).CollectionChanged -= OnCollectionChanged;
                }
                _itemsSource = value;
                if (_itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)_itemsSource).CollectionChanged += OnCollectionChanged;
                }
                OnCollectionChanged(this, null);
            }
        }

        public string Binding { get; set; }
        public string BindingX { get; set; }
        public ChartStyle Style
        {
            get { return _style; }
            set { _style = value; OnCollectionChanged(this, null); }
        }

        public Axis AxisY
        {
            get { return _axisY; }
            set { _axisY = value; OnCollectionChanged(this, null); }
        }

        public string SeriesName { get; set; }

        internal Point[] GetPoints()
        {
            if (_itemsSource == null)
            {
                return new Point[0];
            }
            return _itemsSource.Cast<object>().ToArray().Select(item => new Point(Value(item, BindingX), Value(item, Binding))).ToArray();
        }

        private static double Value(object item, string name)
        {
            return Convert.ToDouble(item.GetType().GetProperty(name).GetValue(item, null));
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class C1FlexChart : Control
    {
        private int _updates;
        private Axis _axisX;

        public C1FlexChart()
        {
            ClipToBounds = true;
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += (s, e) =>
            {
                foreach (Series series in Series)
                {
                    series.Changed -= OnPartChanged;
                    series.Changed += OnPartChanged;
                }
                OnPartChanged(s, e);
            };
            AxisX = new Axis();
        }

        public event EventHandler<RenderEventArgs> Rendered;

        public RenderMode RenderMode { get; set; }

        public Axis AxisX
        {
            get { return _axisX; }
            set { _axisX = value; OnPartChanged(this, EventArgs.Empty); }
        }

        public bool LegendToggle { get; set; }
        public object ToolTipContent { get; set; }
        public ObservableCollection<Series> Series { get; private set; }

        public void BeginUpdate()
        {
            _updates++;
        }

        public void EndUpdate()
        {
            if (_updates > 0 && --_updates == 0)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Inside the chart: the plot area, the first series with data, and the point in its units.
        /// </summary>
        public C1.Chart.HitTestInfo HitTest(Point point)
        {
            var info = new C1.Chart.HitTestInfo();
            if (point.X < 0 || point.Y < 0 || point.X > ActualWidth || point.Y > ActualHeight)
            {
                return info;
            }
            info.ChartElement = C1.Chart.ChartElement.PlotArea;
            info.Series = Series.FirstOrDefault(s => s.GetPoints().Length > 0);
            double xMin, xMax;
            RangeX(out xMin, out xMax);
            info.X = xMin + (xMax - xMin) * point.X / ActualWidth;
            if (info.Series != null)
            {
                double yMin, yMax;
                Range(info.Series.AxisY, info.Series.GetPoints().Select(p => p.Y), out yMin, out yMax);
                info.Y = yMax - (yMax - yMin) * point.Y / ActualHeight;
            }
            return info;
        }

        /// <summary>
        /// Writes what the chart alone shows in the format; width and height 0 take the chart's
        /// size. Svg is written as an SVG file that holds the picture as an embedded Png.
        /// </summary>
        public void SaveImage(Stream stream, ImageFormat format, int width, int height, Color? background)
        {
            int w = width > 0 ? width : Math.Max(1, (int)ActualWidth);
            int h = height > 0 ? height : Math.Max(1, (int)ActualHeight);
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new VisualBrush(this) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, ActualWidth, ActualHeight) }, null, new Rect(0, 0, w, h));
            }
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            if (format == ImageFormat.Svg)
            {
                var png = new MemoryStream();
                SaveImage(png, bitmap, new PngBitmapEncoder());
                using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 1024, true))
                {
                    writer.Write("<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{0}\" height=\"{1}\">"
                                 + "<image width=\"{0}\" height=\"{1}\" xlink:href=\"data:image/png;base64,{2}\"/></svg>", w, h, Convert.ToBase64String(png.ToArray()));
                }
                return;
            }
            BitmapEncoder encoder;
            if (format == ImageFormat.Jpeg)
            {
                encoder = new JpegBitmapEncoder();
            }
            else if (format == ImageFormat.Bmp)
            {
                encoder = new BmpBitmapEncoder();
            }
            else
            {
                encoder = new PngBitmapEncoder();
            }
            SaveImage(stream, bitmap, encoder);
        }

        private static void SaveImage(Stream stream, BitmapSource bitmap, BitmapEncoder encoder)
        {
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Background ?? Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            double xMin, xMax;
            RangeX(out xMin, out xMax);
            Hook(AxisX);
            DrawGrid(dc, AxisX, xMin, xMax, true);
            foreach (Series series in Series)
            {
                Point[] points = series.GetPoints().Where(p => !double.IsNaN(p.Y)).ToArray();
                double yMin, yMax;
                Range(series.AxisY, points.Select(p => p.Y), out yMin, out yMax);
                Hook(series.AxisY);
                DrawGrid(dc, series.AxisY, yMin, yMax, false);
                ChartStyle style = series.Style ?? new ChartStyle();
                style.Changed -= OnPartChanged;
                style.Changed += OnPartChanged;
                var pen = new Pen(style.Stroke ?? Brushes.Black, style.StrokeThickness);
                for (int i = 1; i < points.Length; i++)
                {
                    dc.DrawLine(pen, ToScreen(points[i - 1], xMin, xMax, yMin, yMax), ToScreen(points[i], xMin, xMax, yMin, yMax));
                }
            }
            Rendered?.Invoke(this, new RenderEventArgs());
        }

        /// <summary>
        /// Redraws when the axis or its grid style changes.
        /// </summary>
        private void Hook(Axis axis)
        {
            if (axis == null)
            {
                return;
            }
            axis.Changed -= OnPartChanged;
            axis.Changed += OnPartChanged;
            if (axis.MajorGridStyle != null)
            {
                axis.MajorGridStyle.Changed -= OnPartChanged;
                axis.MajorGridStyle.Changed += OnPartChanged;
            }
        }

        /// <summary>
        /// One line at each multiple of MajorUnit in the range: vertical for the x axis, else
        /// horizontal.
        /// </summary>
        private void DrawGrid(DrawingContext dc, Axis axis, double min, double max, bool vertical)
        {
            if (axis == null || !axis.MajorGrid || axis.MajorGridStyle == null || !(axis.MajorUnit > 0))
            {
                return;
            }
            var pen = new Pen(axis.MajorGridStyle.Stroke ?? Brushes.Gray, axis.MajorGridStyle.StrokeThickness);
            for (double v = Math.Ceiling(min / axis.MajorUnit) * axis.MajorUnit; v <= max; v += axis.MajorUnit)
            {
                double s = (v - min) / (max - min);
                if (vertical)
                {
                    dc.DrawLine(pen, new Point(s * ActualWidth, 0), new Point(s * ActualWidth, ActualHeight));
                }
                else
                {
                    dc.DrawLine(pen, new Point(0, (1 - s) * ActualHeight), new Point(ActualWidth, (1 - s) * ActualHeight));
                }
            }
        }

        private Point ToScreen(Point p, double xMin, double xMax, double yMin, double yMax)
        {
            return new Point((p.X - xMin) / (xMax - xMin) * ActualWidth, (yMax - p.Y) / (yMax - yMin) * ActualHeight);
        }

        /// <summary>
        /// The x axis range, taken from the x values of all series where the axis leaves it open.
        /// </summary>
        private void RangeX(out double min, out double max)
        {
            Range(AxisX, Series.SelectMany(s => s.GetPoints()).Select(p => p.X), out min, out max);
        }

        private static void Range(Axis axis, System.Collections.Generic.IEnumerable<double> values, out double min, out double max)
        {
            double[] data = values.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0d).ToArray();
            min = axis == null || double.IsNaN(axis.Min) ? data.Min() : axis.Min;
            max = axis == null || double.IsNaN(axis.Max) ? data.Max() : axis.Max;
            if (max <= min)
            {
                max = min + 1d;
            }
        }

        /// <summary>
        /// A series, an axis or a style changed: redraw, once EndUpdate has run.
        /// </summary>
        private void OnPartChanged(object sender, EventArgs e)
        {
            if (_updates == 0)
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }
    }
}
