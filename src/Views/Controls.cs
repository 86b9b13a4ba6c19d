using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>Escolha de um item numa lista suspensa.</summary>
    public class DropDown : ContentControl
    {
        private readonly ComboBox _box = new ComboBox { Padding = new Thickness(8, 4, 8, 4) };
        private List<string> _items = new List<string>();

        public event Action SelectionChanged;

        public DropDown()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Center;
            Content = _box;
            _box.ItemsSource = _items;
            _box.SelectionChanged += (_, _) => SelectionChanged?.Invoke();
        }

        /// <summary>Texts as shown; setting a new list clears the choice.</summary>
        public List<string> Items
        {
            get => _items;
            // Assigning a new list resets the box's selection. A null becomes an empty list, so
            // the getter never returns null. Changes made in place to the list are not shown until
            // the list is assigned again, because List raises no change notice.
            set { _items = value ?? new List<string>(); _box.ItemsSource = _items; }
        }

        /// <summary>-1 when nothing is chosen.</summary>
        public int SelectedIndex
        {
            get => _box.SelectedIndex;
            set => _box.SelectedIndex = value;
        }
    }

    /// <summary>Um selo pequeno e arredondado, como "Pressão normal".</summary>
    public class Pill : Border
    {
        private readonly TextBlock _text = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };

        public Pill(string text, Brush brush)
        {
            CornerRadius = new CornerRadius(10);
            Padding = new Thickness(9, 2, 9, 3);
            Margin = new Thickness(12, 0, 0, 0);
            VerticalAlignment = VerticalAlignment.Center;
            Child = _text;
            Set(text, brush);
        }

        public void Set(string text, Brush brush)
        {
            _text.Text = Localization.T(text);
            Background = brush;
        }
    }

    /// <summary>Uma barra dividida em partes proporcionais ao total; redesenha com InvalidateVisual.</summary>
    public class UsageBar : FrameworkElement
    {
        public double Total { get; set; }
        public List<(double Value, Brush Brush)> Parts { get; set; } = new List<(double Value, Brush Brush)>();

        protected override void OnRender(DrawingContext dc)
        {
            var area = new Rect(RenderSize);
            double radius = area.Height / 2;
            // The clip is a pill whose corner radius is half the height, so the square part
            // rectangles get rounded ends. The matching Pop comes after the loop.
            dc.PushClip(new RectangleGeometry(area, radius, radius));
            dc.DrawRectangle(TryFindResource("SurfaceHoverBrush") as Brush, null, area);
            double x = 0;
            foreach (var (value, brush) in Parts)
            {
                // Each part gets its share of the width: with Total 16, a 200 px bar and a value
                // of 4, the part is 50 px. Negative values draw nothing. A Total of 0 or less
                // leaves only the track. Parts that add up past Total run beyond the right edge
                // and are cut off by the clip.
                double w = Total > 0 ? area.Width * Math.Max(0, value) / Total : 0;
                dc.DrawRectangle(brush, null, new Rect(x, 0, w, area.Height));
                x += w;
            }
            dc.Pop();
        }
    }

    /// <summary>Um gráfico de linha pequeno com os valores recentes, o mais novo à direita.</summary>
    public class GraphView : FrameworkElement
    {
        private double[] _values = new double[0];

        public string Unit { get; set; } = "";
        /// <summary>The vertical range; without it, the range of the values shown.</summary>
        public (double Min, double Max)? FixedRange { get; set; }
        /// <summary>Colour of the line for a value (the newest decides).</summary>
        public Func<double, Brush> ColorFor { get; set; }

        public void Set(IEnumerable<double> values)
        {
            _values = values.ToArray();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var area = new Rect(RenderSize);
            dc.DrawRoundedRectangle(TryFindResource("SurfaceBrush") as Brush, null, area, 8, 8);
            if (_values.Length == 0) return;
            var (min, max) = FixedRange ?? (_values.Min(), _values.Max());
            // A flat series, or a fixed range with Max not above Min, would divide by zero.
            // Widening it to min + 1 puts a series of all 40s on the bottom line, labelled 40 and
            // 41.
            if (max <= min) max = min + 1;

            // A 10 px inset keeps the line off the rounded corners and leaves room for the labels.
            // Math.Max stops a control under 20 px from producing a negative size.
            var plot = new Rect(area.X + 10, area.Y + 10, Math.Max(0, area.Width - 20), Math.Max(0, area.Height - 20));
            var line = ColorFor?.Invoke(_values[_values.Length - 1]) ?? Theme.Accent;
            // Points are spread evenly from left to right: with 5 values and a 100 px plot they
            // are 25 px apart. A single value sits at the right edge. Values are clamped into
            // [min, max], so anything outside FixedRange is drawn on the top or bottom edge.
            Point At(int i) => new Point(
                plot.Left + (_values.Length == 1 ? plot.Width : plot.Width * i / (_values.Length - 1)),
                plot.Bottom - plot.Height * (Math.Max(min, Math.Min(max, _values[i])) - min) / (max - min));

            var curve = new StreamGeometry();
            var fill = new StreamGeometry();
            using (var c = curve.Open())
            using (var f = fill.Open())
            {
                c.BeginFigure(At(0), false, false);
                // The fill is a closed figure. It starts on the bottom edge under the first point,
                // follows the curve, and drops back under the last point.
                f.BeginFigure(new Point(At(0).X, plot.Bottom), true, true);
                f.LineTo(At(0), false, false);
                for (int i = 1; i < _values.Length; i++) { c.LineTo(At(i), true, true); f.LineTo(At(i), false, false); }
                f.LineTo(new Point(At(_values.Length - 1).X, plot.Bottom), false, false);
            }
            // Theme brushes are frozen, and ColorFor may return one of them, so the opacity is set
            // on a copy.
            var shade = line.Clone();
            shade.Opacity = 0.15;
            dc.DrawGeometry(shade, null, fill);
            dc.DrawGeometry(null, new Pen(line, 2), curve);

            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var grey = TryFindResource("TextTertiaryBrush") as Brush ?? Brushes.Gray;
            FormattedText Label(double v) => new FormattedText(v.ToString("0") + " " + Unit, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, grey, dpi);
            // Both labels sit 6 px outside the plot edges, inside the 10 px margin.
            dc.DrawText(Label(max), new Point(plot.Left, plot.Top - 6));
            var low = Label(min);
            dc.DrawText(low, new Point(plot.Left, plot.Bottom - low.Height + 6));
        }
    }
}
