/*
 * A dock panel that switches between a caches view and a disk view using a two-button toggle
 * docked at the top. Both child views are created once and kept. Show swaps which one sits in the
 * host border and restyles the buttons. The constructor ends with Show(false), so the caches view
 * appears first.
 */
using System.Windows;
using System.Windows.Controls;

namespace PCLimpo.Views
{
    /// <summary>Cleaning page: a caches / disk toggle hosting the existing scanners.</summary>
    public class CleaningView : DockPanel
    {
        public readonly CachesView Caches = new CachesView();
        public readonly DiskView Disk = new DiskView();

        private readonly Button _cachesButton, _diskButton;
        private readonly Border _host = new Border();

        public CleaningView()
        {
            _cachesButton = Ui.Button("Caches de apps", (_, _) => Show(false));
            _diskButton = Ui.Button("Espaço em disco", (_, _) => Show(true));
            _cachesButton.Margin = new Thickness(0);
            _diskButton.Margin = new Thickness(6, 0, 0, 0);

            var toggle = Ui.H(_cachesButton, _diskButton);
            toggle.HorizontalAlignment = HorizontalAlignment.Center;
            toggle.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(toggle, Dock.Top);
            Children.Add(toggle);

            Children.Add(_host);
            Show(false);
        }

        public void Show(bool disk)
        {
            _host.Child = disk ? Disk : Caches;
            var active = disk ? _diskButton : _cachesButton;
            var idle = disk ? _cachesButton : _diskButton;
            // The active button takes the AccentButton resource style, and the idle one has its
            // local style cleared, so only one button stays highlighted.
            active.SetResourceReference(StyleProperty, "AccentButton");
            idle.ClearValue(StyleProperty);
        }
    }
}
