/*
 * Stand-in for ComponentOne's C1FlexChart (C1.WPF.Chart, C1.Chart), an outside chart control.
 * Only the members the scope calls. The chart keeps its series and axes, draws each series as a
 * plain line over its axis range, answers HitTest in data units and saves what it shows as an image.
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
        Right,
        Top,
        Bottom,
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
        Default,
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

    public class ChartStyle
    {
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1d;
    }

    /// <summary>
    /// A range of data values; NaN for Min or Max takes the range from the data.
    /// </summary>
    public class Axis
    {
        public double Min { get; set; } = double.NaN;
        public double Max { get; set; } = double.NaN;
        public double MajorUnit { get; set; } = double.NaN;
        public bool MajorGrid { get; set; }
        public bool Labels { get; set; } = true;
        public ChartStyle MajorGridStyle { get; set; }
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
        public ChartStyle Style { get; set; }
        public Axis AxisY { get; set; }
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

        public C1FlexChart()
        {
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += (s, e) =>
            {
                foreach (Series series in Series)
                {
                    series.Changed -= OnSeriesChanged;
                    series.Changed += OnSeriesChanged;
                }
                OnSeriesChanged(s, e);
            };
            AxisX = new Axis();
        }

        public event EventHandler<RenderEventArgs> Rendered;

        public RenderMode RenderMode { get; set; }
        public Axis AxisX { get; set; }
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
        /// Writes what the chart shows in the format; width and height 0 take the chart's size.
        /// Svg has no encoder here and is written as Png.
        /// </summary>
        public void SaveImage(Stream stream, ImageFormat format, int width, int height, Color? background)
        {
            int w = width > 0 ? width : Math.Max(1, (int)ActualWidth);
            int h = height > 0 ? height : Math.Max(1, (int)ActualHeight);
            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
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
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Background ?? Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            double xMin, xMax;
            RangeX(out xMin, out xMax);
            if (AxisX.MajorGrid && AxisX.MajorGridStyle != null && AxisX.MajorUnit > 0)
            {
                var pen = new Pen(AxisX.MajorGridStyle.Stroke ?? Brushes.Gray, AxisX.MajorGridStyle.StrokeThickness);
                for (double x = xMin; x <= xMax; x += AxisX.MajorUnit)
                {
                    double sx = (x - xMin) / (xMax - xMin) * ActualWidth;
                    dc.DrawLine(pen, new Point(sx, 0), new Point(sx, ActualHeight));
                }
            }
            foreach (Series series in Series)
            {
                Point[] points = series.GetPoints().Where(p => !double.IsNaN(p.Y)).ToArray();
                double yMin, yMax;
                Range(series.AxisY, points.Select(p => p.Y), out yMin, out yMax);
                ChartStyle style = series.Style ?? new ChartStyle();
                var pen = new Pen(style.Stroke ?? Brushes.Black, style.StrokeThickness);
                for (int i = 1; i < points.Length; i++)
                {
                    dc.DrawLine(pen, ToScreen(points[i - 1], xMin, xMax, yMin, yMax), ToScreen(points[i], xMin, xMax, yMin, yMax));
                }
            }
            Rendered?.Invoke(this, new RenderEventArgs());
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

        private void OnSeriesChanged(object sender, EventArgs e)
        {
            if (_updates == 0)
            {
                Dispatcher.BeginInvoke(new Action(InvalidateVisual));
            }
        }
    }
}
