/*
 * Shows installed programs in a searchable, sortable list on the left. For the selected program,
 * it shows the leftovers found for it on the right and then uninstalls it. Loading the catalogue,
 * scanning for leftovers and measuring sizes all run on background tasks, and their results are
 * applied back on the UI thread. A generation counter drops leftover scans for a program that is
 * no longer selected. Removal runs in a fixed order: license check, registry review, confirmation,
 * closing running copies, the official uninstaller if there is one, a fresh scan limited to the
 * ticked paths, and finally Remover.Perform.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>
    /// A Grid with three columns: a fixed 360-unit list column, a 16-unit gap, and a star-sized
    /// detail column that takes the remaining width.
    /// </summary>
    public class AppsView : Grid
    {
        /// <summary>
        /// Both overloads forward to Localization.T; the second one also passes format arguments,
        /// as in the "{0} programas instalados" count.
        /// </summary>
        static string T(string pt) => Localization.T(pt);
        static string T(string pt, params object[] args) => Localization.T(pt, args);

        /// <summary>
        /// Holds the full scanned catalogue and is replaced wholesale on each reload; _apps is the
        /// filtered subset bound to the list and is rebuilt from _all by Filter.
        /// </summary>
        List<InstalledApp> _all = new List<InstalledApp>();
        readonly ObservableCollection<InstalledApp> _apps = new ObservableCollection<InstalledApp>();
        /// <summary>
        /// Leftovers of the selected program; the Selected and Size of each item feed UpdateTotals.
        /// </summary>
        readonly ObservableCollection<FoundItem> _items = new ObservableCollection<FoundItem>();

        readonly ListBox _appList = Ui.List("AppTemplate");
        readonly ListBox _itemList = Ui.List("FoundItemTemplate");
        readonly TextBox _search = new TextBox();
        readonly DropDown _order = new DropDown { Width = 150, Margin = new Thickness(8, 0, 0, 0) };
        readonly TextBlock _count = Ui.Label("", 11, null, "TextSecondaryBrush");

        // Detalhe
        readonly Image _detailIcon = new Image { Width = 48, Height = 48, Margin = new Thickness(0, 0, 12, 0) };
        readonly TextBlock _detailName = Ui.Label("Selecione um programa", 18, FontWeights.SemiBold);
        readonly TextBlock _detailInfo = Ui.Label("Escolha um programa à esquerda para ver o que ele deixou no PC.", 12, null, "TextSecondaryBrush");
        readonly TextBlock _detailPath = Ui.Label("", 11, null, "TextTertiaryBrush");
        readonly TextBlock _warning = Ui.Label("", 12, FontWeights.SemiBold, "OrangeBrush", wrap: true);
        readonly Button _registry;
        readonly TextBlock _status = Ui.Label("", 12, null, "TextSecondaryBrush");
        readonly ProgressBar _progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        readonly TextBlock _total = Ui.Label("", 12, FontWeights.SemiBold);
        readonly Button _remove;
        InstalledApp _selected;
        /// <summary>
        /// Incremented at the start of each Scan; a completion whose captured value no longer
        /// matches returns early, so only the latest scan fills _items.
        /// </summary>
        int _generation; // para descartar resultados de um scan antigo
        /// <summary>
        /// Set only through SetBusy during removal; while true, Select ignores clicks and
        /// UpdateTotals disables the remove and registry buttons.
        /// </summary>
        bool _busy;

        public AppsView()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // === Lista à esquerda ===
            _search.ToolTip = T("Buscar programas");
            // Every keystroke rebuilds the visible list from _all.
            _search.TextChanged += (s, e) => Filter();
            var placeholder = Ui.Label("  🔍  Buscar programas", 13, null, "TextTertiaryBrush");
            // The placeholder sits over the text box in the same grid cell; turning off hit
            // testing lets clicks reach the box underneath.
            placeholder.IsHitTestVisible = false;
            _search.TextChanged += (s, e) => placeholder.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            var searchCell = new Grid();
            searchCell.Children.Add(_search);
            searchCell.Children.Add(placeholder);

            var refresh = Ui.Button("⟳", (s, e) => Reload());
            refresh.ToolTip = T("Atualizar lista");
            refresh.Margin = new Thickness(8, 0, 0, 0);

            _order.Items = new List<string>
            {
                T("Maior primeiro"),
                T("Nome (A–Z)")
            };
            _order.ToolTip = T("Ordem da lista");
            _order.SelectionChanged += ApplyOrder;
            _order.SelectedIndex = 0;

            var searchRow = new DockPanel();
            // Both controls are docked right in this order, so refresh ends up rightmost with the
            // dropdown to its left, and searchCell, added last, fills the rest.
            DockPanel.SetDock(refresh, Dock.Right);
            searchRow.Children.Add(refresh);
            DockPanel.SetDock(_order, Dock.Right);
            searchRow.Children.Add(_order);
            searchRow.Children.Add(searchCell);

            _appList.ItemsSource = _apps;
            // Called directly once the list is bound so the chosen ordering applies from the
            // start, whether or not setting SelectedIndex raised SelectionChanged.
            ApplyOrder();
            // Selection drives the detail pane; Select ignores null, which is what a cleared
            // selection produces.
            _appList.SelectionChanged += (s, e) => Select(_appList.SelectedItem as InstalledApp);
            var left = new DockPanel();
            DockPanel.SetDock(searchRow, Dock.Top);
            searchRow.Margin = new Thickness(0, 0, 0, 8);
            left.Children.Add(searchRow);
            DockPanel.SetDock(_count, Dock.Bottom);
            _count.Margin = new Thickness(2, 6, 0, 0);
            left.Children.Add(_count);
            left.Children.Add(_appList);
            Children.Add(left);

            // === Detalhe à direita ===
            var header = Ui.H(_detailIcon, Ui.V(_detailName, _detailInfo, _detailPath));
            _warning.Margin = new Thickness(0, 8, 0, 0);
            _warning.Visibility = Visibility.Collapsed;

            _itemList.ItemsSource = _items;
            // The leftover list is kept ordered by Size descending, so entries can move as their
            // sizes arrive from the background measuring.
            Ui.SortLive(_items, "Size", ListSortDirection.Descending);
            _itemList.MouseDoubleClick += (s, e) => { if (_itemList.SelectedItem is FoundItem i) Ui.RevealInExplorer(i.Path); };

            _remove = Ui.Button("Desinstalar", (s, e) => RemoveClicked(), "DangerButton");
            _remove.Margin = new Thickness(10, 0, 0, 0);
            var removeRow = Ui.Row(
                new UIElement[]
                {
                    Ui.Button("Selecionar tudo", (s, e) => SetAll(true)),
                    Ui.Button("Nenhum", (s, e) => SetAll(false)),
                    Ui.Button("Mostrar no Explorador", (s, e) => { if (_itemList.SelectedItem is FoundItem i) Ui.RevealInExplorer(i.Path); })
                },
                new UIElement[] { _total, _remove });
            removeRow.Margin = new Thickness(0, 10, 0, 0);

            var right = new DockPanel();
            // Created here rather than in a field initializer because its handler calls an
            // instance method.
            _registry = Ui.Button("Ver registro…", (s, e) => ReviewRegistry());
            _registry.Margin = new Thickness(8, 0, 0, 0);
            var statusRow = Ui.TextAndButton(_status, _registry);
            var detail = Ui.V(header, _warning, _progress, statusRow);
            detail.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(detail, Dock.Top);
            right.Children.Add(detail);
            DockPanel.SetDock(removeRow, Dock.Bottom);
            right.Children.Add(removeRow);
            // Added last so it fills the space between the detail header docked at the top and the
            // action row docked at the bottom.
            right.Children.Add(_itemList);

            SetColumn(right, 2);
            Children.Add(right);
            // With nothing selected, this leaves _total empty and _remove disabled at startup.
            UpdateTotals();

            // The catalogue loads on first display; later Loaded events skip the scan whenever
            // _all already has entries.
            Loaded += (s, e) => { if (_all.Count == 0) Reload(); };
        }

        /// <summary>
        /// Scans the catalogue off the UI thread, then continues on the UI thread to swap in the
        /// result, reapply the search and update the count.
        /// </summary>
        void Reload()
        {
            _count.Text = T("Carregando programas…");
            Task.Run(() => AppCatalog.Scan()).ContinueWith(t =>
            {
                _all = t.Result;
                Filter();
                _count.Text = T("{0} programas instalados", _all.Count);

                // calcula o tamanho dos que não informaram
                var missing = _all.Where(a => a.Size == null).ToList();
                // Apps with no reported size are measured one at a time on another task, so the
                // list shows up first and sizes fill in afterwards.
                Task.Run(() =>
                {
                    foreach (var app in missing)
                    {
                        var folder = app.SizeFolder();
                        // With no folder the size becomes 0 rather than staying null, so the app
                        // sorts as zero bytes instead of unknown.
                        var size = folder == null ? 0 : Remover.SizeOf(folder);
                        // Posted through the dispatcher because the app object is bound to the
                        // list, which lives on the UI thread.
                        Dispatcher.BeginInvoke(new Action(() => app.Size = size));
                    }
                });
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Keeps apps whose Name or Publisher contains the trimmed query, ignoring case, and treats
        /// a null Publisher as empty. An empty query keeps everything; "off" matches a name
        /// containing "Office".
        /// </summary>
        void Filter()
        {
            var q = _search.Text.Trim();
            _apps.Clear();
            foreach (var app in _all.Where(a => q.Length == 0
                || a.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0
                || (a.Publisher ?? "").IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0))
                _apps.Add(app);
        }

        /// <summary>
        /// Fills the detail header, sets the warning banner and starts a leftover scan. _detailInfo
        /// joins only the non-null parts with " · ", so an app with just a version and a publisher
        /// shows two parts.
        /// </summary>
        void Select(InstalledApp app)
        {
            if (app == null || _busy) return;
            _selected = app;
            _detailIcon.Source = app.Icon;
            _detailName.Text = app.Name;
            _detailInfo.Text = string.Join(" · ", new[]
            {
                app.Version != null ? T("Versão {0}", app.Version) : null,
                app.Publisher,
                app.InstallDate != null ? T("instalado em {0}", app.InstallDate.Value.ToString("d")) : null,
                app.PerUser ? T("só para este usuário") : null
            }.Where(x => x != null));
            _detailPath.Text = app.InstallLocation ?? T("Pasta de instalação não informada pelo instalador");

            // IsProtected takes priority over Warning; Warning is passed through T before display,
            // and when neither is set the banner is hidden.
            var blockReason = app.IsProtected ? T("Componente do Windows ou do próprio PCLimpo: não pode ser removido por aqui.")
                             : app.Warning == null ? null
                             : T(app.Warning);
            _warning.Text = blockReason ?? "";
            _warning.Visibility = blockReason == null ? Visibility.Collapsed : Visibility.Visible;

            Scan(app);
        }

        /// <summary>
        /// Clears the list and shows progress immediately, then runs LeftoverFinder.Find in the
        /// background and continues on the UI thread.
        /// </summary>
        void Scan(InstalledApp app)
        {
            var gen = ++_generation;
            _items.Clear();
            _progress.Visibility = Visibility.Visible;
            _status.Text = T("Procurando resíduos…");
            UpdateTotals();

            Task.Run(() => LeftoverFinder.Find(app)).ContinueWith(t =>
            {
                if (gen != _generation) return; // o usuário já trocou de programa
                _progress.Visibility = Visibility.Collapsed;
                // A failed search shows as zero leftovers, with the error in the status line, so
                // the totals still update.
                var found = t.IsFaulted ? new List<FoundItem>() : t.Result;
                foreach (var item in found)
                {
                    // Ticking or unticking an item recomputes the totals, so the selected size and
                    // count stay current.
                    item.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(FoundItem.Selected)) UpdateTotals(); };
                    _items.Add(item);
                }
                // The install folder is left out of the count shown in the status line, although
                // it is still listed and can be ticked.
                var countable = found.Count(i => i.Kind != ItemKind.InstallFolder);
                _status.Text = string.IsNullOrEmpty(app.UninstallString)
                    ? T("{0} resíduo(s). Sem desinstalador oficial: a pasta e os resíduos vão para a Lixeira.", countable)
                    : T("{0} resíduo(s) encontrados. Primeiro roda o desinstalador oficial, depois limpa o que sobrar. Itens de confiança baixa vêm desmarcados.", countable);
                // Replaces the count message when the search faulted, while the empty list still
                // goes through UpdateTotals.
                if (t.IsFaulted) _status.Text = T("Algo deu errado") + ": " + t.Exception.GetBaseException().Message;
                UpdateTotals();

                // calcula tamanhos aos poucos, sem travar
                Task.Run(() =>
                {
                    foreach (var item in found)
                    {
                        // Items are measured one after another in result order, and each size is
                        // posted to the UI thread together with a totals refresh.
                        var size = Remover.SizeOf(item.Path);
                        Dispatcher.BeginInvoke(new Action(() => { item.Size = size; UpdateTotals(); }));
                    }
                });
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Index 1 sorts by Name ascending; any other index, including the initial 0, sorts by Size
        /// descending with Name as the secondary key.
        /// </summary>
        void ApplyOrder()
        {
            if (_order.SelectedIndex == 1)
                Ui.SortLive(_apps, "Name", ListSortDirection.Ascending);
            else
                Ui.SortLive(_apps, "Size", ListSortDirection.Descending, "Name");
        }

        /// <summary>
        /// Opens the review window only when there are registry items; its return value is not used
        /// here, and totals are recomputed afterwards in case any selection changed.
        /// </summary>
        void ReviewRegistry()
        {
            var keys = _items.Where(i => i.Kind == ItemKind.Registry).ToList();
            if (keys.Count == 0) return;
            RegistryReviewWindow.Review(Window.GetWindow(this), keys, "Salvar escolha");
            UpdateTotals();
        }

        /// <summary>
        /// The closing UpdateTotals also covers an empty list, where no item handler would fire.
        /// </summary>
        void SetAll(bool on) { foreach (var i in _items) i.Selected = on; UpdateTotals(); }

        /// <summary>
        /// Sums the Size of the ticked items, counting unmeasured ones as 0: items of 1,000 bytes
        /// and null total 1,000. Removal needs a selected, unprotected app and no removal in
        /// progress, while the registry button needs at least one registry item and shows their
        /// count.
        /// </summary>
        void UpdateTotals()
        {
            var selected = _items.Where(i => i.Selected).ToList();
            var bytes = selected.Sum(i => i.Size ?? 0);
            _total.Text = _selected == null ? "" : string.Format("{0} item(ns) · {1}   ", selected.Count, Format.Bytes(bytes));

            _remove.IsEnabled = _selected != null && !_busy && !_selected.IsProtected;
            var keyCount = _items.Count(i => i.Kind == ItemKind.Registry);
            _registry.IsEnabled = keyCount > 0 && !_busy;
            _registry.Content = keyCount == 0 ? T("Ver registro…") : T("Ver registro ({0})…", keyCount);
        }

        async void RemoveClicked()
        {
            var window = Window.GetWindow(this);
            // The app is captured once and used for every step below, even across awaits.
            var app = _selected;
            if (app == null || _busy) return;
            // Stops here if the license gate declines; nothing has changed yet.
            if (!LicenseWindow.Require("Desinstalar apps", window)) return;

            var keys = _items.Where(i => i.Kind == ItemKind.Registry).ToList();
            // Declining the registry review aborts before any process is touched.
            if (!RegistryReviewWindow.Review(window, keys, "Continuar")) return;
            UpdateTotals();

            // The ticked items are read after the review, so choices made there count.
            var items = _items.Where(i => i.Selected).ToList();
            var hasUninstaller = !string.IsNullOrWhiteSpace(app.UninstallString);
            var plan = hasUninstaller
                ? T("1. Abre o desinstalador oficial do {0} (siga as telas dele).\n2. Depois move para a Lixeira os {1} resíduo(s) marcados que sobrarem ({2}). Chaves do registro ganham backup (.reg) antes de sair.", app.Name, items.Count, Format.Bytes(items.Sum(i => i.Size ?? 0)))
                : T("Este programa não tem desinstalador oficial. Os {0} item(ns) marcados vão para a Lixeira ({1}).", items.Count, Format.Bytes(items.Sum(i => i.Size ?? 0)));
            if (app.Warning != null) plan = "⚠️ " + T(app.Warning) + "\n\n" + plan;

            var answer = Dialog.Show(window, T("Desinstalar {0}?", app.Name), plan, new[] { "Desinstalar", "Cancelar" }, 0, -1);
            // Only answer 0 proceeds; any other result cancels.
            if (answer != 0) return;

            var running = app.RunningProcesses();
            if (running.Count > 0)
            {
                var ask = Dialog.Show(window, T("{0} está aberto", app.Name), "Feche o programa antes de desinstalar (salve seu trabalho).", new[] { "Fechar o programa", "Cancelar" }, defaultButton: -1, cancelButton: 1) == 0;
                if (!ask) return;
                // Each running copy is first asked to close its main window and is killed only if
                // that request fails; errors for a single process are swallowed. The 2.5-second
                // delay gives them time to exit.
                foreach (var p in running) { try { if (!p.CloseMainWindow()) p.Kill(); } catch { } }
                await Task.Delay(2500);
            }

            // From here the app list and the buttons stay disabled until SetBusy(false) runs.
            SetBusy(true, T(hasUninstaller ? "Aguardando o desinstalador oficial…" : "Movendo para a Lixeira…"));

            // executa o desinstalador e espera terminar
            if (hasUninstaller)
            {
                // RunUninstaller returns false when the user chose Cancel, so the cleanup is
                // skipped.
                var cancelled = !await RunUninstaller(app, window);
                if (cancelled) { SetBusy(false, T("Desinstalação cancelada.")); return; }

                // recalcula o que sobrou de verdade
                _status.Text = T("Procurando o que sobrou…");
                // Paths are compared ignoring case, as Windows paths are.
                var selectedPaths = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
                var fresh = await Task.Run(() => LeftoverFinder.Find(app));
                // Only items that were ticked before and still appear in the fresh scan are
                // removed, and their sizes are measured again so the summary reflects what was
                // left.
                items = fresh.Where(i => selectedPaths.Contains(i.Path)).ToList();
                foreach (var item in items) item.Size = Remover.SizeOf(item.Path);
            }

            // Lixeira, com uma única janela de permissão
            _status.Text = T("Movendo resíduos para a Lixeira…");
            var result = await Task.Run(() => Remover.Perform(items, Remover.RunElevated));
            SetBusy(false, "");

            var summary = T("{0} item(ns) removido(s) ({1}). Arquivos estão na Lixeira; chaves do registro têm backup em:", result.Removed.Count, Format.Bytes(result.Bytes)) + "\n" + result.BackupDir;
            // When nothing was left to remove, the summary depends on whether an uninstaller ran.
            if (items.Count == 0)
                summary = hasUninstaller
                    ? T("O desinstalador oficial removeu tudo. Nenhum resíduo sobrou. 🎉")
                    : T("Nada a remover.");
            if (result.Failed.Count > 0)
                summary += "\n\n" + T("Não removidos:") + "\n" + string.Join("\n", result.FailureLines(10));
            Dialog.Show(window, "Concluído", summary);

            // Reloads the catalogue and resets the detail pane to its empty state; UpdateTotals
            // then disables remove because nothing is selected.
            Reload();
            _selected = null;
            _items.Clear();
            _detailName.Text = T("Selecione um programa");
            _detailInfo.Text = "";
            _detailPath.Text = "";
            _detailIcon.Source = null;
            _warning.Visibility = Visibility.Collapsed;
            UpdateTotals();
        }

        // Abre o desinstalador oficial e só volta depois que ele terminar.
        async Task<bool> RunUninstaller(InstalledApp app, Window window)
        {
            Process p;
            // If starting fails, the user decides whether to go on with leftover cleanup only;
            // true means continue.
            try { p = AppCatalog.StartUninstaller(app); }
            catch (Exception ex)
            {
                var go = Dialog.Show(window, "Não foi possível abrir o desinstalador", ex.Message + "\n\n" + T("Continuar só com a limpeza dos resíduos?"), new[] { "Continuar", "Cancelar" }, cancelButton: 1) == 0;
                return go;
            }

            var start = DateTime.Now;
            // Polls every 1.5 seconds and stops when the registry key disappears, when the process
            // has exited with more than 8 seconds gone and no matching uninstaller window open, or
            // after 20 minutes.
            while (true)
            {
                await Task.Delay(1500);
                // A null process counts as exited, so the loop then relies on the registry key,
                // the 8-second mark and the window check.
                var exited = p == null || p.HasExited;
                var registryGone = !Registries.KeyExists(app.RegistryKey);
                if (registryGone) break;                       // o desinstalador apagou o registro
                if (exited && (DateTime.Now - start).TotalSeconds > 8
                    && !UninstallerStillRunning()) break;     // o processo terminou (inclusive ao ser relançado por ele mesmo)
                if ((DateTime.Now - start).TotalMinutes > 20) break;
            }
            // If the app is still registered after the loop, the user is asked whether to clean
            // anyway; only the first button returns true.
            if (Registries.KeyExists(app.RegistryKey))
                return Dialog.Show(window, "O desinstalador terminou?", T("O {0} ainda aparece como instalado. Se você cancelou o desinstalador, escolha Cancelar.", app.Name), new[] { "Limpar resíduos mesmo assim", "Cancelar" }, -1, -1) == 0;
            return true;
        }

        /// <summary>
        /// True if any process whose name starts with one of these prefixes, ignoring case, has a
        /// main window. Processes that throw when inspected count as not matching.
        /// </summary>
        static bool UninstallerStillRunning()
        {
            var names = new[] { "Au_", "Un_A", "unins000", "uninstall", "Uninst", "msiexec" };
            return Process.GetProcesses().Any(p =>
            {
                try { return names.Any(n => p.ProcessName.StartsWith(n, StringComparison.OrdinalIgnoreCase)) && p.MainWindowHandle != IntPtr.Zero; }
                catch { return false; }
            });
        }

        /// <summary>
        /// Disabling the app list keeps the selection fixed while removal runs; UpdateTotals then
        /// reflects _busy on the remove and registry buttons.
        /// </summary>
        void SetBusy(bool on, string message)
        {
            _busy = on;
            _progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _status.Text = message;
            _appList.IsEnabled = !on;
            UpdateTotals();
        }
    }
}
