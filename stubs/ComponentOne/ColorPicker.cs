/*
 * Stand-in for ComponentOne's C1ColorPicker (C1.WPF), an outside colour picker. Only the members
 * the settings window calls: a list of the named WPF colours, to which any other colour set in
 * SelectedColor is added, whose choice sets SelectedColor, and SelectedColorChanged whenever
 * SelectedColor changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace C1.WPF
{
    /// <summary>
    /// These event args carry nothing in this stub, while ComponentOne's
    /// PropertyChangedEventArgs&lt;T&gt; holds the old and the new value. A handler here must read
    /// SelectedColor from the picker.
    /// </summary>
    public class PropertyChangedEventArgs<T> : EventArgs
    {
    }

    public class C1ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(Color), typeof(C1ColorPicker),
                new PropertyMetadata(Colors.Black, OnSelectedColorChanged));

        private readonly ObservableCollection<Color> _colors;

        public C1ColorPicker()
        {
            _colors = new ObservableCollection<Color>(typeof(Colors).GetProperties().Select(p => (Color)p.GetValue(null, null)).Distinct());
            ItemsSource = _colors;
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(WidthProperty, 40d);
            swatch.SetValue(HeightProperty, 14d);
            swatch.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding { Converter = new ColorToBrush() });
            ItemTemplate = new DataTemplate { VisualTree = swatch };
            SelectionChanged += (s, e) =>
            {
                if (SelectedItem != null)
                {
                    SelectedColor = (Color)SelectedItem;
                }
            };
            SelectedItem = SelectedColor;
        }

        public event EventHandler<PropertyChangedEventArgs<Color>> SelectedColorChanged;

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (C1ColorPicker)d;
            if (!picker._colors.Contains((Color)e.NewValue))
            {
                picker._colors.Add((Color)e.NewValue);
            }
            picker.SelectedItem = e.NewValue;
            picker.SelectedColorChanged?.Invoke(picker, new PropertyChangedEventArgs<Color>());
        }

        private class ColorToBrush : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return new SolidColorBrush((Color)value);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
