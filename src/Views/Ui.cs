using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>
    /// Peças das telas, montadas em código. Os textos entram em português e saem traduzidos
    /// (Localization.T) aqui dentro.
    /// </summary>
    public static class Ui
    {
        public static TextBlock Label(string text, double size, FontWeight? weight = null, string brush = null, bool wrap = false)
        {
            var t = new TextBlock
            {
                Text = Localization.T(text),
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush ?? "TextBrush");
            return t;
        }

        /// <summary>A button; style is a resource key such as "AccentButton" or "DangerButton".</summary>
        public static Button Button(string text, RoutedEventHandler click, string style = null)
        {
            // The right margin spaces buttons in a row; views reset it on the last one.
            var b = new Button { Content = Localization.T(text), Margin = new Thickness(0, 0, 8, 0) };
            if (click != null) b.Click += click;
            if (style != null) b.SetResourceReference(FrameworkElement.StyleProperty, style);
            return b;
        }

        public static StackPanel H(params UIElement[] items) => Stack(Orientation.Horizontal, items);

        public static StackPanel V(params UIElement[] items) => Stack(Orientation.Vertical, items);

        private static StackPanel Stack(Orientation o, UIElement[] items)
        {
            var panel = new StackPanel { Orientation = o };
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        public static T M<T>(T e, double l = 0, double t = 0, double r = 0, double b = 0) where T : FrameworkElement
        {
            e.Margin = new Thickness(l, t, r, b);
            return e;
        }

        /// <summary>One line with items on the left and items on the right.</summary>
        public static DockPanel Row(UIElement[] left, UIElement[] right)
        {
            var row = new DockPanel { LastChildFill = true };
            var r = H(right);
            r.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(r, Dock.Right);
            row.Children.Add(r);
            // Docked left (the default), each item keeps its width and a trimming label gets what is left.
            var l = new DockPanel { LastChildFill = false, VerticalAlignment = VerticalAlignment.Center };
            foreach (var item in left) l.Children.Add(item);
            row.Children.Add(l);
            return row;
        }

        /// <summary>Text that wraps, with the button at its right.</summary>
        public static DockPanel TextAndButton(TextBlock text, Button button)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            button.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            text.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(text);
            return row;
        }

        /// <summary>A rounded surface.</summary>
        public static Border Card(UIElement content, Thickness padding)
        {
            var card = new Border { CornerRadius = new CornerRadius(8), Padding = padding, Child = content };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            return card;
        }

        /// <summary>A list whose rows use the template of that resource key (the theme's ListBox style stretches them).</summary>
        public static ListBox List(string templateKey)
        {
            var list = new ListBox();
            list.SetResourceReference(ItemsControl.ItemTemplateProperty, templateKey);
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            return list;
        }

        /// <summary>
        /// Sorts the collection's default view by property (then thenBy, ascending) and keeps it
        /// sorted as the property changes on the items.
        /// </summary>
        public static void SortLive(IEnumerable collection, string property, ListSortDirection direction, string thenBy = null)
        {
            var view = CollectionViewSource.GetDefaultView(collection);
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(property, direction));
            if (thenBy != null) view.SortDescriptions.Add(new SortDescription(thenBy, ListSortDirection.Ascending));
            if (view is ICollectionViewLiveShaping live && live.CanChangeLiveSorting)
            {
                live.LiveSortingProperties.Clear();
                live.LiveSortingProperties.Add(property);
                if (thenBy != null) live.LiveSortingProperties.Add(thenBy);
                live.IsLiveSorting = true;
            }
        }

        /// <summary>Opens Explorer with the item selected; a registry key opens nothing.</summary>
        public static void RevealInExplorer(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("HK", StringComparison.OrdinalIgnoreCase)) return;
            try { Process.Start("explorer.exe", "/select,\"" + path.TrimEnd('\\') + "\""); } catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Asks Windows for a dark title bar; older builds that don't know the attribute just keep theirs.</summary>
        public static void DarkTitleBar(Window window)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                int on = 1;
                // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; Windows 10 before 20H1 knew it as 19.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
            }
            catch { }
        }
    }
}
