/*
 * Lists application cache groups found by CacheCleaner.Scan, lets the user pick which to clean and
 * opt in to cookie removal per browser, then hands the chosen paths to Remover.Perform. Scanning
 * runs on a background task whose continuation fills the list on the UI thread. A second
 * background task then sizes each group and posts every group's totals back through the
 * Dispatcher. A generation counter shared by both stages discards results from a superseded scan,
 * and the _busy flag blocks a scan or cleanup from starting while another is running. Cleaning
 * confirms with the user, can close running apps first, removes the items, then rescans and
 * reports the outcome from the rescan's completion callback.
 */
using PCLimpo.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace PCLimpo.Views
{
    /// <summary>
    /// Caches de aplicativos. Mesma mecânica dos lixos do Windows, e igualmente segura:
    /// provedor conhecido + pasta conhecida + arquivo conhecido + sempre para a Lixeira.
    /// Cookies estão aqui mas desativados por padrão — apagar cookies desconecta todos
    /// os sites daquele navegador, então exigimos opt-in explícito.
    /// </summary>
    public class CachesView : DockPanel
    {
        /// <summary>
        /// Backing collection for the list. Clear and Add are only called from the scan
        /// continuation and button handlers, which run on the UI thread.
        /// </summary>
        private readonly ObservableCollection<CacheGroup> _groups = new ObservableCollection<CacheGroup>();
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Headline total size. It shows "—" until the first scan finishes.
        /// </summary>
        private readonly TextBlock _big = Ui.Label("—", 40, FontWeights.SemiBold, "TextBrush");
        private readonly TextBlock _summary = Ui.Label("Analise para ver quanto espaço os caches ocupam.", 12, null, "TextSecondaryBrush");
        private readonly ProgressBar _progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0), Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly Button _scan;
        private readonly Button _clean;
        private readonly TextBlock _total = Ui.Label("", 12, FontWeights.SemiBold, "TextBrush");
        /// <summary>
        /// Blocks re-entry into Scan and CleanClicked and disables the scan and clean buttons while
        /// set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Separates "never scanned" ("—") from "scanned, nothing found" ("0 KB"). It also stops
        /// Loaded from rescanning every time the view is shown again.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// Bumped by each Scan. Continuations compare it with their captured value so that results
        /// from an older scan are dropped.
        /// </summary>
        private int _generation;

        public CachesView()
        {
            _scan = Ui.Button("⟳  Analisar de novo", (s, e) => Scan());

            var headText = Ui.V(
                Ui.Label("Caches de apps", 13, FontWeights.SemiBold, "TextSecondaryBrush"),
                _big, _summary, _progress);

            var headRight = Ui.V(
                _scan,
                Ui.M(Ui.Label("Só arquivos temporários que cada app recria sozinho.", 11, null, "TextTertiaryBrush"), 0, 8, 0, 0),
                Ui.Label("Senhas, favoritos e histórico nunca são tocados.", 11, null, "TextTertiaryBrush"),
                Ui.Label("Cookies só com sua autorização. Tudo vai para a Lixeira.", 11, null, "TextTertiaryBrush"));
            headRight.HorizontalAlignment = HorizontalAlignment.Right;
            // Aligns each child to the right as well as the panel, so the hint lines sit against
            // the right edge.
            foreach (var child in headRight.Children) ((FrameworkElement)child).HorizontalAlignment = HorizontalAlignment.Right;

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // In a DockPanel the right-docked block is added first, so the last child, headText,
            // fills the remaining width.
            DockPanel.SetDock(headRight, Dock.Right);
            head.Children.Add(headRight);
            head.Children.Add(headText);
            DockPanel.SetDock(head, Dock.Top);
            Children.Add(head);

            var header = new Grid { Margin = new Thickness(12, 0, 12, 4) };
            // A width of -1 means a star column that takes the leftover space. These widths must
            // match BuildTemplate's, or the headings will not line up over the row cells.
            foreach (var w in new double[] { 34, -1, 140, 150, 80, 90 })
                header.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w)
                });
            var titles = new[] { "", "App", "Tipo", "Situação", "Cookies", "Tamanho" };
            for (int i = 0; i < titles.Length; i++)
            {
                var tb = Ui.Label(titles[i], 11, FontWeights.SemiBold, "TextSecondaryBrush");
                // Column 5 holds the size, which the row template right-aligns, so its heading is
                // right-aligned too.
                if (i == 5) tb.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(tb, i);
                header.Children.Add(tb);
            }
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);

            _clean = Ui.Button("Limpar caches", (s, e) => CleanClicked(), "DangerButton");
            _clean.Margin = new Thickness(10, 0, 0, 0);
            var footer = Ui.Row(new UIElement[] { Ui.Button("Selecionar tudo", (s, e) => SetAll(true)),
                                                  Ui.Button("Nenhum", (s, e) => SetAll(false)),
                                                  Ui.Button("Ver pastas…", (s, e) => ShowFolders()) },
                                new UIElement[] { _total, _clean });
            footer.Margin = new Thickness(0, 10, 0, 0);
            // The footer is docked before the list is added, so the list, as the last child, fills
            // the space between header and footer.
            DockPanel.SetDock(footer, Dock.Bottom);
            Children.Add(footer);

            _list.ItemsSource = _groups;
            // Rows are kept ordered by Size, largest first, so rows can move as sizes arrive from
            // the background sizing.
            Ui.SortLive(_groups, nameof(CacheGroup.Size), ListSortDirection.Descending);
            _list.ItemTemplate = BuildTemplate();
            Children.Add(_list);

            // Before any scan this leaves _big at "—" and the clean button disabled, because no
            // group is selected.
            UpdateTotals();
            // Loaded can fire again when the view re-enters the visual tree. _scanned limits the
            // automatic scan to the first load.
            Loaded += (s, e) => { if (!_scanned) Scan(); };
        }

        private DataTemplate BuildTemplate()
        {
            // Builds the row template in code. The column widths repeat the header's so that cells
            // line up under their headings.
            var grid = new FrameworkElementFactory(typeof(Grid));
            foreach (var w in new double[] { 34, -1, 140, 150, 80, 90 })
            {
                var col = new FrameworkElementFactory(typeof(ColumnDefinition));
                col.SetValue(ColumnDefinition.WidthProperty, w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w));
                grid.AppendChild(col);
            }

            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CacheGroup.Selected)) { Mode = BindingMode.TwoWay });
            // Click is raised after the toggle has pushed the new value through the TwoWay
            // binding, so UpdateTotals sees the updated Selected.
            check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => UpdateTotals()));
            grid.AppendChild(check);

            var name = new FrameworkElementFactory(typeof(StackPanel));
            name.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            name.SetValue(Grid.ColumnProperty, 1);
            var icon = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            icon.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(CacheGroup.Icon)));
            icon.SetValue(FrameworkElement.WidthProperty, 26.0);
            icon.SetValue(FrameworkElement.HeightProperty, 26.0);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            name.AppendChild(icon);
            var nameStack = new FrameworkElementFactory(typeof(StackPanel));
            nameStack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(CacheGroup.DisplayName)));
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            title.SetValue(TextBlock.FontSizeProperty, 13.0);
            nameStack.AppendChild(title);
            var sub = new FrameworkElementFactory(typeof(TextBlock));
            sub.SetBinding(TextBlock.TextProperty, new Binding(nameof(CacheGroup.Subtitle)));
            sub.SetValue(TextBlock.FontSizeProperty, 11.0);
            sub.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            sub.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            nameStack.AppendChild(sub);
            name.AppendChild(nameStack);
            grid.AppendChild(name);

            var cat = new FrameworkElementFactory(typeof(TextBlock));
            cat.SetBinding(TextBlock.TextProperty, new Binding(nameof(CacheGroup.CategoryText)));
            cat.SetValue(Grid.ColumnProperty, 2);
            cat.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            cat.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            grid.AppendChild(cat);

            var st = new FrameworkElementFactory(typeof(TextBlock));
            st.SetBinding(TextBlock.TextProperty, new Binding(nameof(CacheGroup.StatusText)));
            // The status text's colour follows IsRunning through RunningBrush.
            st.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(CacheGroup.IsRunning)) { Converter = new RunningBrush() });
            st.SetValue(Grid.ColumnProperty, 3);
            st.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(st);

            // A caixa de cookies fica na própria linha.
            var cookies = new FrameworkElementFactory(typeof(CheckBox));
            // OneWay, so clicking never writes IncludeCookies directly. Only CookieClicked changes
            // it, after the user confirms.
            cookies.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CacheGroup.IncludeCookies)) { Mode = BindingMode.OneWay });
            // Groups without cookies get no checkbox at all.
            cookies.SetBinding(VisibilityProperty, new Binding(nameof(CacheGroup.HasCookies)) { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
            cookies.SetValue(Grid.ColumnProperty, 4);
            cookies.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cookies.SetValue(ToolTipProperty, Localization.T("Marque para autorizar a limpeza dos cookies deste navegador"));
            cookies.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CookieClicked));
            grid.AppendChild(cookies);

            var size = new FrameworkElementFactory(typeof(TextBlock));
            size.SetBinding(TextBlock.TextProperty, new Binding(nameof(CacheGroup.SizeText)));
            size.SetValue(Grid.ColumnProperty, 5);
            size.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            size.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            size.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            grid.AppendChild(size);

            return new DataTemplate { VisualTree = grid };
        }

        /// <summary>
        /// Cookies pedem um OK explícito a cada vez que entram na limpeza — marcar
        /// aqui não basta. A caixa só fica marcada depois da confirmação, e uma segunda
        /// pergunta na hora de limpar lembra da consequência.
        /// </summary>
        private void CookieClicked(object sender, RoutedEventArgs e)
        {
            // The sender is the row's cookie CheckBox. Its DataContext is the CacheGroup for that
            // row.
            var box = (CheckBox)sender;
            var group = box.DataContext as CacheGroup;
            if (group == null) return;

            // Cookies already authorized: a click withdraws the authorization at once, with no
            // confirmation.
            if (group.IncludeCookies)
            {
                group.IncludeCookies = false;
                box.IsChecked = false;
                UpdateTotals();
                return;
            }

            // Reverts the tick the click just made, so the box stays clear unless the dialog below
            // is confirmed.
            box.IsChecked = false;
            int choice = Dialog.Show(Window.GetWindow(this),
                Localization.T("Autorizar a limpeza dos cookies do {0}?", group.Name),
                "Os cookies guardam seus logins. Ao limpá-los você será desconectado de todos os sites nesse navegador (e-mail, bancos, redes sociais) e perderá preferências de sites.\n\nSenhas salvas, favoritos e histórico não são apagados. O navegador precisa estar fechado.",
                new[] { "Cancelar", "Autorizar limpeza de cookies" }, 1, -1);
            // 1 is the index of the "Autorizar" button. Any other result, including dismissal,
            // leaves cookies excluded.
            if (choice != 1) return;

            group.IncludeCookies = true;
            // Also selects the group, because CleanClicked only processes selected groups. Without
            // this, authorized cookies could be silently skipped.
            group.Selected = true;
            box.IsChecked = true;
            UpdateTotals();
        }

        private void Scan(Action completion = null)
        {
            // A call made while busy returns without invoking completion. CleanClicked clears
            // _busy before rescanning for this reason.
            if (_busy) return;
            _scanned = true;
            SetBusy(true, Localization.T("Procurando caches…"));
            // gen is captured by both continuations below. Any later Scan increments _generation,
            // and their pending work then does nothing.
            int gen = ++_generation;

            Task.Run(() => CacheCleaner.Scan()).ContinueWith(t =>
            {
                if (gen != _generation) return;
                _groups.Clear();
                // Reading t.Result on a faulted task would throw. A failed scan therefore just
                // leaves the list empty.
                if (!t.IsFaulted) foreach (var g in t.Result) _groups.Add(g);
                SetBusy(false);
                UpdateTotals();

                // Tamanhos entram aos poucos — contar milhares de arquivos de uma vez
                // deixaria a tela presa na tela de análise.
                var groupsLive = _groups.ToList();
                Task.Run(() =>
                {
                    foreach (var g in groupsLive)
                    {
                        long total = 0, cookieTotal = 0;
                        // Item sizes are written on the background thread. ShowFolders later reads
                        // these values to sort and label paths.
                        foreach (var i in g.Items) { i.Size = Remover.SizeOf(i.Path); total += i.Size.Value; }
                        foreach (var i in g.CookieItems) { i.Size = Remover.SizeOf(i.Path); cookieTotal += i.Size.Value; }
                        // One post per group, so rows fill in as each finishes. Until then g.Size
                        // stays null, which UpdateTotals shows as a trailing "…".
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (gen != _generation) return;
                            g.Size = total;
                            g.CookieSize = cookieTotal;
                            UpdateTotals();
                        }));
                    }
                });
                // Runs as soon as the list is filled, before sizing completes.
                completion?.Invoke();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// With no message, the summary text is left as is. UpdateTotals rewrites it when not busy.
        /// </summary>
        private void SetBusy(bool on, string message = null)
        {
            _busy = on;
            _progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _scan.IsEnabled = !on;
            if (message != null) _summary.Text = message;
        }

        private void SetAll(bool on)
        {
            foreach (var g in _groups) g.Selected = on;
            UpdateTotals();
        }

        private void UpdateTotals()
        {
            // A null Size marks a group whose background sizing has not reported yet.
            bool stillSizing = _groups.Any(g => g.Size == null);
            long total = _groups.Sum(g => g.Size ?? 0L);

            // While busy, the headline and summary keep the progress message set by SetBusy.
            if (!_busy)
            {
                if (_groups.Count == 0)
                {
                    _big.Text = _scanned ? "0 KB" : "—";
                    if (_scanned) _summary.Text = Localization.T("Nenhum cache encontrado. 🎉");
                }
                else
                {
                    _big.Text = Format.Bytes(total) + (stillSizing ? "…" : "");
                    _summary.Text = Localization.T("em {0}", ItemCount(_groups.Count)) + (stillSizing ? " · " + Localization.T("calculando tamanhos…") : "");
                }
            }

            var selected = _groups.Where(g => g.Selected).ToList();
            // Cookie bytes count only for groups with cookies authorized. A group of 120 MB with 2
            // MB of cookies adds 120 MB, or 122 MB once IncludeCookies is true.
            long selTotal = selected.Sum(g => (g.Size ?? 0L) + (g.IncludeCookies ? g.CookieSize ?? 0L : 0L));
            // Needs at least one selected row and no scan or cleanup in progress.
            _clean.IsEnabled = selected.Count > 0 && !_busy;
            _total.Text = selected.Count == 0 ? "" : ItemCount(selected.Count) + " · " + Format.Bytes(selTotal) + "   ";
        }

        private void ShowFolders()
        {
            var group = _list.SelectedItem as CacheGroup;
            var win = Window.GetWindow(this);
            if (group == null) { Dialog.Show(win, "Selecione um item", "Clique em uma linha para ver as pastas incluídas."); return; }

            // Shows the 25 largest items, with unsized items treated as 0 so they sort last. The
            // profile path is shortened to %USERPROFILE%.
            var lines = group.Items.OrderByDescending(i => i.Size ?? 0L).Take(25)
                .Select(i => "• " + i.Path.Replace(Protection.UserProfile, "%USERPROFILE%") + (i.Size != null ? " — " + Format.Bytes(i.Size.Value) : ""));
            string list = string.Join("\n", lines);
            // With 30 items, 25 are listed and the text adds "e mais 5".
            if (group.Items.Count > 25) list += "\n… " + Localization.T("e mais {0}", group.Items.Count - 25);
            if (group.HasCookies)
                list += "\n\nCookies (" + Localization.T(group.IncludeCookies ? "autorizado" : "não serão limpos sem sua autorização") + "):\n" +
                        string.Join("\n", group.CookieItems.Take(8).Select(i => "• " + i.Path.Replace(Protection.UserProfile, "%USERPROFILE%")));
            // The administrator note appears only for admin-only groups that have a path
            // containing "*".
            if (group.AdminOnly && group.Items.Any(i => i.Path.Contains("*")))
                list += "\n\n" + Localization.T("Esta pasta só abre com administrador. O Windows vai pedir permissão na hora da limpeza.");
            Dialog.Show(win, group.DisplayName, list);
        }

        /// <summary>
        /// async void because it is a button handler. Each await resumes on the UI thread, so the
        /// control updates that follow stay valid.
        /// </summary>
        private async void CleanClicked()
        {
            var window = Window.GetWindow(this);
            if (_busy) return;
            // Returns when LicenseWindow.Require returns false, before any state is read or
            // changed.
            if (!LicenseWindow.Require("Limpar caches", window)) return;

            // Refreshes each group's running state just before the dialogs, so the running branch
            // uses current information.
            foreach (var g in _groups) g.RefreshRunning();
            var selected = _groups.Where(g => g.Selected).ToList();
            if (selected.Count == 0) return;

            var running = selected.Where(g => g.IsRunning).ToList();
            var withCookies = selected.Where(g => g.IncludeCookies && g.HasCookies).ToList();
            // Same total formula as UpdateTotals, so the dialog shows the figure the footer
            // showed.
            long total = selected.Sum(g => (g.Size ?? 0L) + (g.IncludeCookies ? g.CookieSize ?? 0L : 0L));
            string cookieWarning = withCookies.Count == 0 ? "" :
                "\n\n⚠️ " + Localization.T("Você autorizou limpar os cookies de: {0}. Você será desconectado dos sites nesses navegadores.", string.Join(", ", withCookies.Select(g => g.Name)));

            List<CacheGroup> quitting = new List<CacheGroup>();
            if (running.Count == 0)
            {
                // Mentions administrator permission only when the process is not already elevated.
                bool needsAdmin = selected.Any(g => g.AdminOnly && !SystemInfo.IsAdmin);
                int ok = Dialog.Show(window,
                    Localization.T(withCookies.Count == 0 ? "Limpar {0} de cache?" : "Limpar {0} de cache e cookies?", Format.Bytes(total)),
                    Localization.T("{0}. Tudo vai para a Lixeira e é recriado quando for preciso.", ItemCount(selected.Count)) +
                    cookieWarning + (needsAdmin ? "\n\n" + Localization.T("Algumas pastas do Windows pedem permissão de administrador.") : ""),
                    new[] { "Limpar", "Cancelar" }, 0, -1);
                // 0 is "Limpar". Cancelling or dismissing the dialog aborts.
                if (ok != 0) return;
            }
            else
            {
                int choice = Dialog.Show(window, "Há apps abertos",
                    string.Join(", ", running.Select(g => g.Name)) + " " + Localization.T(running.Count == 1 ? "está aberto" : "estão abertos") + ". " +
                    Localization.T("Apagar o cache de um app em uso pode causar erros nele.\n\nVocê pode pular esses apps ou fechá-los antes da limpeza (salve seu trabalho antes).") + cookieWarning,
                    new[] { "Pular apps abertos", "Fechar e limpar", "Cancelar" }, -1);
                // 0 drops running groups, 1 schedules them to be closed, and anything else,
                // including "Cancelar", aborts.
                if (choice == 0) selected = selected.Where(g => !g.IsRunning).ToList();
                else if (choice == 1) quitting = running;
                else return;
                // Every selected group was running and skipped, so there is nothing left to clean.
                if (selected.Count == 0) return;
            }

            SetBusy(true, Localization.T(quitting.Count > 0 ? "Fechando apps e limpando caches…" : "Limpando caches…"));
            // SetBusy does not touch the clean button, so it is disabled here explicitly.
            _clean.IsEnabled = false;

            if (quitting.Count > 0)
                await Task.Run(() => CloseApps(quitting));

            // Cookie paths are appended only for groups whose cookies were authorized.
            var items = selected.SelectMany(g => g.Items.Concat(g.IncludeCookies ? g.CookieItems : new List<FoundItem>())).ToList();
            bool cookiesCleaned = selected.Any(g => g.IncludeCookies && g.HasCookies);
            // Removal runs off the UI thread. Its result supplies the byte count, removed and
            // failed lists, and the admin-cancel flag used in the summary.
            var result = await Task.Run(() => Remover.Perform(items, Remover.RunElevated));

            // Must come before Scan. Otherwise Scan sees _busy, returns, and the completion with
            // the summary never runs.
            SetBusy(false);
            Scan(() =>
            {
                string summary = Localization.T(cookiesCleaned
                    ? "{0} de cache e cookies movidos para a Lixeira ({1}). Esvazie a Lixeira para liberar o espaço."
                    : "{0} de cache movidos para a Lixeira ({1}). Esvazie a Lixeira para liberar o espaço.",
                    Format.Bytes(result.Bytes), ItemCount(result.Removed.Count));
                // A refused elevation replaces the failure list in the message. Failures are
                // listed only when permission was not the issue.
                if (result.AdminCancelled)
                    summary += "\n\n" + Localization.T("As pastas que pedem administrador ficaram de fora porque a permissão não foi dada.");
                else if (result.Failed.Count > 0)
                    summary += "\n\n" + Localization.T("Não removidos (em uso ou protegidos):") + "\n" + string.Join("\n", result.FailureLines(8));
                Dialog.Show(window, "Limpeza concluída", summary);
            });
        }

        /// <summary>
        /// Singular text for exactly one item, otherwise the plural pattern with the count.
        /// </summary>
        private static string ItemCount(int n) { return n == 1 ? Localization.T("1 item") : Localization.T("{0} itens", n); }

        private static void CloseApps(List<CacheGroup> groups)
        {
            // Collects every process matching any name of any group being closed.
            var procs = groups.SelectMany(g => g.ProcessNames).SelectMany(n => Process.GetProcessesByName(n)).ToList();
            // First asks each process to close its main window. Errors are ignored per process, so
            // one failure does not stop the others.
            foreach (var p in procs) { try { p.CloseMainWindow(); } catch { } }
            DateTime end = DateTime.Now.AddSeconds(8);
            while (DateTime.Now < end && procs.Any(p => { try { return !p.HasExited; } catch { return false; } })) Thread.Sleep(300);
            // Processes still running after the wait are killed.
            foreach (var p in procs) { try { if (!p.HasExited) p.Kill(); } catch { } }
            foreach (var p in procs) p.Dispose();
            // Waits a further 800 ms before returning to CleanClicked, which then starts the
            // removal.
            Thread.Sleep(800);
        }

        /// <summary>
        /// true maps to Theme.Orange, and anything else, including null, maps to
        /// Theme.TextSecondary. ConvertBack returns Binding.DoNothing because the binding only
        /// flows one way.
        /// </summary>
        private class RunningBrush : IValueConverter
        {
            public object Convert(object value, Type t, object p, CultureInfo c)
            { return value is bool b && b ? Theme.Orange : Theme.TextSecondary; }
            public object ConvertBack(object value, Type t, object p, CultureInfo c) { return Binding.DoNothing; }
        }
    }
}
