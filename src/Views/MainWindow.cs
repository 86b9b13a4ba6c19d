/*
 * Builds the main window: a top bar with one button per page plus a license button, and a Border
 * host below that shows one page at a time. The constructor creates every page once and pairs it
 * with its button in _pages, so ShowPage only swaps the host's child and restyles the buttons.
 * UpdateLicense sets the license button at start and again whenever Licensing.Changed fires, and
 * that handler is detached when the window closes. After the first render an asynchronous check
 * may show a dialog, and closing also returns every held program to its priority.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>A janela do PCLimpo: uma página por tarefa e o botão da licença.</summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Holds only the current page; pages are swapped in and out rather than rebuilt, so each
        /// keeps its state between visits.
        /// </summary>
        private readonly Border _host = new Border { Margin = new Thickness(20, 8, 20, 20) };
        private readonly Button _license;
        /// <summary>
        /// Same order as the nav buttons; entry 0 is the page shown first.
        /// </summary>
        private readonly List<(Button Button, UIElement Page)> _pages = new List<(Button, UIElement)>();

        public MainWindow()
        {
            Title = "PCLimpo";
            Width = 1180;
            Height = 780;
            MinWidth = 960;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            // A resource reference resolves the key from the application resources, so the window
            // takes whatever brush Theme.Apply stored under "BgBrush".
            SetResourceReference(BackgroundProperty, "BgBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");
            // DarkTitleBar needs the native window handle, which exists only from
            // SourceInitialized on.
            SourceInitialized += (_, _) => Ui.DarkTitleBar(this);

            var nav = new StackPanel { Orientation = Orientation.Horizontal };
            // Every page is constructed here, up front, including pages the user never opens.
            foreach (var (name, page) in new (string, UIElement)[]
            {
                ("Desinstalar apps", new AppsView()),
                ("Resíduos órfãos", new OrphansView()),
                ("Limpar", new CleaningView()),
                ("Memória", new MemoryView()),
                ("Temperatura", new TemperatureView()),
            })
            {
                // The foreach deconstruction gives each iteration its own page variable, so each
                // click handler shows its own page.
                var button = Ui.Button(name, (_, _) => ShowPage(page));
                nav.Children.Add(button);
                _pages.Add((button, page));
            }
            // Empty at first; UpdateLicense fills in the text just after the layout is built.
            _license = Ui.Button("", (_, _) => LicenseWindow.Open(this));
            _license.Margin = new Thickness(0);
            // Page buttons on the left, the license button on the right.
            var top = Ui.Row(new UIElement[] { nav }, new UIElement[] { _license });
            top.Margin = new Thickness(20, 16, 20, 8);

            var root = new DockPanel();
            // The top bar is docked first, so _host, added last, takes the remaining space.
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            root.Children.Add(_host);
            Content = root;
            ShowPage(_pages[0].Page);

            UpdateLicense();
            // Changed can come from a worker thread (the revocation check), so the button is
            // updated on the UI thread.
            Action changed = () => Dispatcher.BeginInvoke(new Action(UpdateLicense));
            // Kept in a local so the very same delegate can be removed on close; a new lambda
            // there would not unsubscribe.
            Licensing.Changed += changed;
            SystemMonitor.Shared.Start();

            ContentRendered += async (_, _) =>
            {
                // The dialog appears only when the check returns true; after the await the handler
                // resumes on the UI thread.
                if (await Revogacao.ConferirAsync())
                    Dialog.Show(this, "Licença desativada", "A compra desta licença foi reembolsada ou contestada no cartão, então ela foi desativada neste computador. O app continua funcionando na versão grátis. Para voltar à versão completa, compre uma nova licença.");
            };
            Closed += (_, _) =>
            {
                // Without this the static Changed event would keep a reference to this closed
                // window.
                Licensing.Changed -= changed;
                // Every held program gets its priority back, so none stays held after the app.
                HeatGuard.ReleaseAll();
            };
        }

        private void ShowPage(UIElement page)
        {
            _host.Child = page;
            foreach (var (button, p) in _pages)
            {
                // Pages are matched by reference; the current page's button takes AccentButton,
                // and the rest clear back to the implicit Button style.
                if (p == page) button.SetResourceReference(StyleProperty, "AccentButton");
                else button.ClearValue(StyleProperty);
            }
        }

        private void UpdateLicense()
        {
            // Any state other than Licensed shows the free-version text.
            bool licensed = Licensing.State == LicenseState.Licensed;
            _license.Content = Localization.T(licensed ? "✓ Licenciado" : "Versão grátis · Ativar");
            // The button is accented while unlicensed and reverts to the plain button style once
            // licensed.
            if (licensed) _license.ClearValue(StyleProperty);
            else _license.SetResourceReference(StyleProperty, "AccentButton");
        }
    }
}
