/*
 * Holds the dark palette as frozen brushes and writes them, together with button, list, text box
 * and check box styles and three list row templates, into a ResourceDictionary under fixed keys.
 * Views reach these by key through resource references, or implicitly through the styles keyed by
 * control type. The row templates are put together from small element factories: Row places left
 * cells, a stack of text lines and right cells in a DockPanel. Their cells bind by property name
 * (Icon, Name, Subtitle, SizeText, Selected, NeedsAdmin, Title, LocationText, ReasonText,
 * ShareText), so the bound items must expose those names.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>
    /// Cores e recursos do app (escuro). Os recursos entram uma vez, na abertura; as telas os pedem
    /// pelo nome ("TextBrush", "AccentButton", "AppTemplate"…).
    /// </summary>
    public static class Theme
    {
        /// <summary>
        /// Public brushes for code that sets colours directly; like all the others they are frozen
        /// by Brush.
        /// </summary>
        public static readonly SolidColorBrush Accent = Brush(0x3B, 0x82, 0xF6);
        public static readonly SolidColorBrush Orange = Brush(0xF5, 0x9E, 0x0B);
        public static readonly SolidColorBrush Green = Brush(0x22, 0xC5, 0x5E);
        public static readonly SolidColorBrush Red = Brush(0xEF, 0x44, 0x44);
        public static readonly SolidColorBrush Teal = Brush(0x14, 0xB8, 0xA6);
        public static readonly SolidColorBrush Purple = Brush(0xA8, 0x55, 0xF7);
        public static readonly SolidColorBrush Gray = Brush(0x6B, 0x72, 0x80);
        public static readonly SolidColorBrush TextSecondary = Brush(0xB0, 0xB0, 0xB5);

        /// <summary>
        /// These private brushes are reached only through the resource keys that Apply sets.
        /// </summary>
        private static readonly SolidColorBrush Bg = Brush(0x1C, 0x1C, 0x1E);
        private static readonly SolidColorBrush Surface = Brush(0x2A, 0x2A, 0x2D);
        private static readonly SolidColorBrush SurfaceHover = Brush(0x3A, 0x3A, 0x3E);
        private static readonly SolidColorBrush Foreground = Brush(0xF2, 0xF2, 0xF2);
        private static readonly SolidColorBrush TextTertiary = Brush(0x80, 0x80, 0x86);

        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot change and can be read from any thread, which these shared
            // static instances need.
            brush.Freeze();
            return brush;
        }

        /// <summary>Green, orange, then red as memory fills (the same steps as the pressure levels).</summary>
        public static SolidColorBrush MemoryBrush(double fraction) => fraction >= 0.9 ? Red : fraction >= 0.8 ? Orange : Green;

        /// <summary>Puts the app's brushes, styles and templates into the application's resources.</summary>
        public static void Apply(ResourceDictionary r)
        {
            // These keys must match the strings used by Ui.Label, Ui.Card and the windows, such as
            // "TextBrush", "SurfaceBrush" and "BgBrush".
            r["BgBrush"] = Bg;
            r["SurfaceBrush"] = Surface;
            r["SurfaceHoverBrush"] = SurfaceHover;
            r["TextBrush"] = Foreground;
            r["TextSecondaryBrush"] = TextSecondary;
            r["TextTertiaryBrush"] = TextTertiary;
            r["OrangeBrush"] = Orange;

            // Keyed by type, this becomes the implicit style of every Button without an explicit
            // one; clearing a button's Style falls back to it.
            r[typeof(Button)] = ButtonStyle(Surface, SurfaceHover, Foreground);
            // Each keyed variant supplies its own hover brush and white text but shares the
            // template shape built by ButtonStyle.
            r["AccentButton"] = ButtonStyle(Accent, Brush(0x2F, 0x6F, 0xE0), Brushes.White);
            r["DangerButton"] = ButtonStyle(Red, Brush(0xDC, 0x35, 0x35), Brushes.White);

            // Stock controls are light by default; these keep them readable on the dark windows.
            r[typeof(ListBox)] = StyleOf(typeof(ListBox),
                (Control.BackgroundProperty, Surface), (Control.ForegroundProperty, Foreground),
                (Control.BorderThicknessProperty, new Thickness(0)),
                (Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)); // rows as wide as the headers above them
            // The caret gets the same light colour as the text.
            r[typeof(TextBox)] = StyleOf(typeof(TextBox),
                (Control.BackgroundProperty, Surface), (Control.ForegroundProperty, Foreground),
                (TextBoxBase.CaretBrushProperty, Foreground), (Control.BorderBrushProperty, SurfaceHover),
                (Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
            r[typeof(CheckBox)] = StyleOf(typeof(CheckBox), (Control.ForegroundProperty, Foreground));

            // A row with a 32-pixel icon, name and subtitle lines, and the size at the right edge.
            r["AppTemplate"] = Row(
                new[] { IconCell(32) },
                Lines(TextCell("Name", 13, "TextBrush", true), TextCell("Subtitle", 11, "TextSecondaryBrush")),
                SizeCell("SizeText"));
            var check = new FrameworkElementFactory(typeof(CheckBox));
            // Two-way, so ticking the box writes back to the item's Selected property.
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
            check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            check.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            // Built with a null path, so no binding is made and the fixed text below is set
            // instead.
            var lockIcon = TextCell(null, 11, "TextSecondaryBrush");
            lockIcon.SetValue(TextBlock.TextProperty, "🔒 ");
            lockIcon.SetValue(FrameworkElement.ToolTipProperty, Localization.T("pede administrador"));
            // The converter maps true to Visible and false to Collapsed, so the lock shows only
            // for items whose NeedsAdmin is true.
            lockIcon.SetBinding(UIElement.VisibilityProperty, new Binding("NeedsAdmin") { Converter = new BooleanToVisibilityConverter() });
            // A horizontal stack keeps the lock and the title on one line.
            var title = new FrameworkElementFactory(typeof(StackPanel));
            title.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            title.AppendChild(lockIcon);
            title.AppendChild(TextCell("Title", 13, "TextBrush", true));
            // Check box, then a 24-pixel icon on the left; the title, location and reason lines
            // fill the middle.
            r["FoundItemTemplate"] = Row(
                new[] { check, IconCell(24) },
                Lines(title, TextCell("LocationText", 11, "TextSecondaryBrush"), TextCell("ReasonText", 11, "TextTertiaryBrush")),
                SizeCell("SizeText"));
            // Passed ahead of the size cell, so Row places it just left of the size.
            var share = TextCell("ShareText", 12, "TextSecondaryBrush");
            share.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 16, 0));
            share.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            r["ConsumerTemplate"] = Row(
                new[] { IconCell(24) },
                Lines(TextCell("Name", 13, "TextBrush", true), TextCell("Subtitle", 11, "TextSecondaryBrush")),
                share, SizeCell("SizeText"));
        }

        /// <summary>
        /// Builds a style for the given type, adding the setters in the order given.
        /// </summary>
        private static Style StyleOf(System.Type type, params (DependencyProperty Property, object Value)[] setters)
        {
            var style = new Style(type);
            foreach (var (p, v) in setters) style.Setters.Add(new Setter(p, v));
            return style;
        }

        /// <summary>A flat, rounded button that lightens under the mouse and fades when disabled.</summary>
        private static Style ButtonStyle(Brush background, Brush hover, Brush foreground)
        {
            // The name "Bd" lets the hover trigger reach this Border through its target name.
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            // Template bindings carry the button's own Background and Padding, set by the style,
            // through to the Border.
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // The hover setter changes only the Border's background; the button's Background stays
            // put, and the template binding takes over again when the mouse leaves.
            over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "Bd"));
            template.Triggers.Add(over);
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            // Applies to the whole button, so text and background fade together.
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabled);

            // The template is set inside the style, so a button switched to another keyed style
            // also takes that style's template; each call builds its own template.
            return StyleOf(typeof(Button),
                (Control.BackgroundProperty, background), (Control.ForegroundProperty, foreground),
                (Control.PaddingProperty, new Thickness(12, 5, 12, 5)), (FrameworkElement.CursorProperty, Cursors.Hand),
                (Control.TemplateProperty, template));
        }

        // -- templates, built in code as CachesView and DiskView build theirs ------------------

        /// <summary>One list row: cells on the left, the text lines taking the space, cells on the right.</summary>
        private static DataTemplate Row(FrameworkElementFactory[] left, FrameworkElementFactory lines, params FrameworkElementFactory[] right)
        {
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            dock.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 5, 4, 5));
            // Left cells are appended in order, so the first one sits at the outer edge.
            foreach (var cell in left) { cell.SetValue(DockPanel.DockProperty, Dock.Left); dock.AppendChild(cell); }
            // DockPanel places right-docked children from the edge inwards, so the last cell goes in first.
            for (int i = right.Length - 1; i >= 0; i--) { right[i].SetValue(DockPanel.DockProperty, Dock.Right); dock.AppendChild(right[i]); }
            // For ConsumerTemplate the right cells are [share, size]; the loop above appends size
            // first, so size sits at the edge with share to its left, and the lines fill the space
            // that remains.
            dock.AppendChild(lines); // a DockPanel fills with its last child
            return new DataTemplate { VisualTree = dock };
        }

        /// <summary>
        /// A square image bound to the item's Icon, vertically centred, with a gap before the text.
        /// </summary>
        private static FrameworkElementFactory IconCell(double size)
        {
            var icon = new FrameworkElementFactory(typeof(Image));
            icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
            icon.SetValue(FrameworkElement.WidthProperty, size);
            icon.SetValue(FrameworkElement.HeightProperty, size);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            return icon;
        }

        /// <summary>
        /// The text lines stack top to bottom and the group is centred vertically in the row.
        /// </summary>
        private static FrameworkElementFactory Lines(params FrameworkElementFactory[] lines)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            foreach (var line in lines) panel.AppendChild(line);
            return panel;
        }

        private static FrameworkElementFactory TextCell(string path, double size, string brush, bool bold = false)
        {
            var t = new FrameworkElementFactory(typeof(TextBlock));
            if (path != null) t.SetBinding(TextBlock.TextProperty, new Binding(path));
            t.SetValue(TextBlock.FontSizeProperty, size);
            if (bold) t.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            // Text that is too long is cut with an ellipsis rather than wrapped, so rows keep one
            // line per field.
            t.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            // A resource reference, so the colour comes from the key Apply set, such as
            // "TextBrush".
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        private static FrameworkElementFactory SizeCell(string path)
        {
            var t = TextCell(path, 13, "TextBrush", true);
            t.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The left margin keeps the size apart from the text lines it sits beside.
            t.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 4, 0));
            return t;
        }
    }
}
