/*
 * Lists leftover folders and registry keys, either from a full orphan scan or from a name search,
 * lets the user tick them and moves the ticked ones to the Recycle Bin. Both searches go through
 * Begin, then a background task, then Finish on the UI thread. Finish adds the results and starts
 * a second background pass that measures each item's size. The _busy flag is set by Begin and by
 * removal; it blocks a second scan or search and, through UpdateTotals, keeps the remove and
 * registry buttons disabled. Registry keys go through RegistryReviewWindow, which writes the
 * user's choices back into each item's Selected flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PCLimpo.Core;
using Loc = PCLimpo.Core.Localization;

namespace PCLimpo.Views
{
    // Procura restos de programas que já foram desinstalados: pastas em
    // AppData / ProgramData / Program Files cujo nome não bate com nenhum
    // programa instalado nem com a pasta da própria Microsoft.
    public class OrphansView : DockPanel
    {
        /// <summary>
        /// Bound to the list box in the constructor; results, selection totals and removals all
        /// work on this collection.
        /// </summary>
        private readonly ObservableCollection<FoundItem> _items = new ObservableCollection<FoundItem>();
        private readonly ListBox _list = Ui.List("FoundItemTemplate");
        private readonly TextBox _term = new TextBox { Width = 320 };
        private readonly Button _scan, _remove, _registry;
        private readonly TextBlock _status = Ui.Label("Procure pastas deixadas por programas que não estão mais instalados.", 12, brush: "TextSecondaryBrush");
        private readonly ProgressBar _progress = new ProgressBar
        {
            IsIndeterminate = true,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 6)
        };
        private readonly TextBlock _total = Ui.Label("", 12, FontWeights.SemiBold);
        /// <summary>
        /// True from Begin until Finish, and while the removal task runs; ScanOrphans, Search,
        /// RemoveClicked and UpdateTotals all check it.
        /// </summary>
        private bool _busy;

        public OrphansView()
        {
            _scan = Ui.Button("Procurar resíduos órfãos", (_, _) => ScanOrphans(), "AccentButton");
            _term.ToolTip = "Busque por nome (ex.: Spotify)";
            _term.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return) Search(); };
            // The hint shares the Grid cell with the text box and shows only while the box is
            // empty. Hit testing is off, so clicks pass through it to the text box.
            var placeholder = Ui.Label("  ou busque por nome (ex.: Spotify)", 13, brush: "TextTertiaryBrush");
            placeholder.IsHitTestVisible = false;
            _term.TextChanged += (_, _) => placeholder.Visibility = string.IsNullOrEmpty(_term.Text) ? Visibility.Visible : Visibility.Collapsed;
            var box = new Grid();
            box.Children.Add(_term);
            box.Children.Add(placeholder);

            var row = Ui.Row(new UIElement[] { _scan }, new UIElement[]
            {
                box,
                Ui.M(Ui.Button("Buscar", (_, _) => Search()), 8, 0, 0, 0)
            });
            var hint = Ui.Label("Nada vem marcado: confira cada item. Pastas e chaves do registro do Windows, da Microsoft e usadas recentemente são sempre ignoradas.", 11, brush: "TextTertiaryBrush");
            _registry = Ui.Button("Ver registro…", (_, _) => ReviewRegistry());
            _registry.Margin = new Thickness(8, 0, 0, 0);
            var header = Ui.V(row, _progress, Ui.TextAndButton(_status, _registry), hint);
            header.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);

            _remove = Ui.Button("Mover para a Lixeira", (_, _) => RemoveClicked(), "DangerButton");
            _remove.Margin = new Thickness(10, 0, 0, 0);
            var footer = Ui.Row(
                new UIElement[]
                {
                    Ui.Button("Selecionar tudo", (_, _) => SetAll(true)),
                    Ui.Button("Nenhum", (_, _) => SetAll(false)),
                    Ui.Button("Mostrar no Explorador", (_, _) =>
                    {
                        if (_list.SelectedItem is FoundItem i) Ui.RevealInExplorer(i.Path);
                    })
                },
                new UIElement[] { _total, _remove });
            footer.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(footer, Dock.Bottom);
            Children.Add(footer);

            _list.ItemsSource = _items;
            Ui.SortLive(_items, "Size", System.ComponentModel.ListSortDirection.Descending);
            _list.MouseDoubleClick += (_, _) =>
            {
                if (_list.SelectedItem is FoundItem i) Ui.RevealInExplorer(i.Path);
            };
            Children.Add(_list);
            // Runs once so the buttons start disabled and the total starts empty, since the list
            // begins with no items.
            UpdateTotals();
        }

        /// <summary>
        /// Clears the old results and sets _busy before UpdateTotals, so the remove and registry
        /// buttons stay disabled for the whole run.
        /// </summary>
        private void Begin(string message)
        {
            _busy = true;
            _progress.Visibility = Visibility.Visible;
            _status.Text = Loc.T(message);
            _items.Clear();
            _scan.IsEnabled = false;
            UpdateTotals();
        }

        /// <summary>
        /// Runs on the UI thread; `empty` is the status text for zero results and `found` is the
        /// text for any other count.
        /// </summary>
        private void Finish(List<FoundItem> list, string empty, string found)
        {
            _busy = false;
            _progress.Visibility = Visibility.Collapsed;
            _scan.IsEnabled = true;
            foreach (var item in list)
            {
                // Subscribing to each item keeps the footer total in step when a single checkbox
                // in the list changes, not only when the bulk buttons run.
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(item.Selected)) UpdateTotals(); };
                _items.Add(item);
            }
            _status.Text = Loc.T(list.Count == 0 ? empty : found);
            UpdateTotals();

            // Sizes are measured after the list is shown, one item at a time, off the UI thread.
            // Each result is posted back through the dispatcher because the item and the totals
            // are bound to controls. Until then Size is null and counts as zero in the totals.
            _ = Task.Run(() =>
            {
                foreach (var item in list)
                {
                    long size = Remover.SizeOf(item.Path);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.Size = size;
                        UpdateTotals();
                    }));
                }
            });
        }

        private void ScanOrphans()
        {
            if (_busy) return;
            Begin("Analisando AppData, ProgramData, Arquivos de Programas e o registro…");
            // AppCatalog.Scan also runs inside the task, so reading the installed programs stays
            // off the UI thread. The continuation is scheduled on the UI context so Finish can
            // touch controls.
            _ = Task.Run(() => LeftoverFinder.Orphans(AppCatalog.Scan()))
                .ContinueWith(t =>
                {
                    // A failed search is shown as an empty list with the error in the status line,
                    // never as "nothing found".
                    var list = t.IsFaulted ? new List<FoundItem>() : t.Result;
                    // Only registry keys are counted here; everything else is reported as folders.
                    // For 7 results with 2 keys, the status reads 5 folders and 2 registry keys.
                    int keys = list.Count(i => i.Kind == ItemKind.Registry);
                    Finish(list,
                           t.IsFaulted ? Loc.T("Algo deu errado") + ": " + t.Exception.GetBaseException().Message : "Nenhum resíduo órfão encontrado. 🎉",
                           Loc.T("{0} pastas e {1} chaves do registro que parecem órfãs. Em \"Ver registro\" você vê o que tem em cada chave e escolhe o que apagar.", list.Count - keys, keys));
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Search()
        {
            // The term is trimmed before the length check. A box holding "  ab " counts as two
            // characters and only beeps, while " Spotify " searches for "Spotify".
            var term = _term.Text.Trim();
            if (_busy || term.Length < 3)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            Begin(Loc.T("Procurando \"{0}\"…", term));
            // When the search faults, the count argument is 0 and t.Result is never read, since
            // reading the result of a faulted task rethrows its exception.
            _ = Task.Run(() => LeftoverFinder.Search(term))
                .ContinueWith(t => Finish(
                    t.IsFaulted ? new List<FoundItem>() : t.Result,
                    t.IsFaulted ? Loc.T("Algo deu errado") + ": " + t.Exception.GetBaseException().Message : Loc.T("Nada encontrado para \"{0}\".", term),
                    Loc.T("{0} item(ns) relacionados a \"{1}\".", t.IsFaulted ? 0 : t.Result.Count, term)),
                    TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void ReviewRegistry()
        {
            // Only keys already in the list are reviewed; with none, the button does nothing. The
            // return value of Review is ignored here because cancelling leaves every Selected flag
            // as it was.
            var keys = _items.Where(i => i.Kind == ItemKind.Registry).ToList();
            if (keys.Count == 0) return;
            // Review copies the checkboxes into Selected only on confirm; UpdateTotals then
            // refreshes the count and the total.
            RegistryReviewWindow.Review(Window.GetWindow(this), keys, "Salvar escolha");
            UpdateTotals();
        }

        /// <summary>
        /// Setting Selected also fires the per-item handlers attached in Finish; the final call
        /// still refreshes the footer when the list is empty.
        /// </summary>
        private void SetAll(bool on) { foreach (var i in _items) i.Selected = on; UpdateTotals(); }

        /// <summary>
        /// Recomputes the footer from the whole collection each time. Items with no size yet count
        /// as 0: three ticked items of 100 B, unmeasured and 50 B show "3 item(ns)" and 150 B.
        /// </summary>
        private void UpdateTotals()
        {
            var selected = _items.Where(i => i.Selected).ToList();
            _remove.IsEnabled = selected.Count > 0 && !_busy;
            int keys = _items.Count(i => i.Kind == ItemKind.Registry);
            _registry.IsEnabled = keys > 0 && !_busy;
            // The count covers every registry key in the list, ticked or not, e.g. "Ver registro
            // (2)…".
            _registry.Content = keys == 0 ? Loc.T("Ver registro…") : Loc.T("Ver registro ({0})…", keys);
            _total.Text = selected.Count == 0 ? ""
                : $"{selected.Count} item(ns) · {Format.Bytes(selected.Sum(i => i.Size ?? 0))}   ";
        }

        private async void RemoveClicked()
        {
            var window = Window.GetWindow(this);
            var items = _items.Where(i => i.Selected).ToList();
            if (items.Count == 0 || _busy) return;
            // Removal needs the license check to pass; a false result ends the click with nothing
            // changed.
            if (!LicenseWindow.Require("Remover resíduos", window)) return;

            // Chaves do registro têm uma tela própria, com o conteúdo que
            // cada uma guarda, antes da confirmação genérica.
            var keys = _items.Where(i => i.Kind == ItemKind.Registry).ToList();
            // Every registry key in the list is reviewed, not only the ticked ones, so keys can
            // also be ticked here. The selection is read again afterwards because the review may
            // have changed it. Cancelling the review cancels the whole removal.
            if (keys.Count > 0)
            {
                if (!RegistryReviewWindow.Review(window, keys)) return;
                items = _items.Where(i => i.Selected).ToList();
                UpdateTotals();
                if (items.Count == 0) return;
            }

            string extra = items.Any(i => i.Kind == ItemKind.Registry)
                ? "\n\n" + Loc.T("Chaves do registro ganham backup (.reg) antes de sair.")
                : "";
            // Button 0 is the move action; any other result returns without removing anything.
            var confirm = Dialog.Show(window,
                Loc.T("Mover {0} item(ns) para a Lixeira?", items.Count),
                Format.Bytes(items.Sum(i => i.Size ?? 0)) + ". " + Loc.T("Você pode restaurá-los pela Lixeira até esvaziá-la.") + extra,
                new[] { "Mover para a Lixeira", "Cancelar" }, 0, -1);
            if (confirm != 0) return;

            _busy = true;
            _progress.Visibility = Visibility.Visible;
            // Remover.Perform runs off the UI thread and receives Remover.RunElevated. After the
            // await the code is back on the UI thread, where _busy and the progress bar are reset.
            var result = await Task.Run(() => Remover.Perform(items, Remover.RunElevated));
            _busy = false;
            _progress.Visibility = Visibility.Collapsed;

            // Only paths reported as removed leave the list, matched without regard to case. Items
            // that failed stay listed with their Selected flag unchanged.
            foreach (var removed in result.Removed)
            {
                var found = _items.FirstOrDefault(i =>
                    string.Equals(i.Path, removed, StringComparison.OrdinalIgnoreCase));
                if (found != null) _items.Remove(found);
            }
            string message = Loc.T("{0} item(ns) movido(s) para a Lixeira ({1}).", result.Removed.Count, Format.Bytes(result.Bytes));
            // The failures are listed from result.FailureLines(12), below the removed count and
            // size.
            if (result.Failed.Count > 0)
                message += "\n\n" + Loc.T("Não removidos:") + "\n" + string.Join("\n", result.FailureLines(12));
            Dialog.Show(window, "Concluído", message, null, -1, 0);
            UpdateTotals();
        }
    }
}
