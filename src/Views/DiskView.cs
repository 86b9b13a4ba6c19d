/*
 * Measures a whole drive or a chosen folder on a background task and lists the heaviest entries of
 * one folder at a time, each with its size, its share of the folder and cleanup advice. Analyze
 * starts a scan with DiskScanner.Scan, raises _generation and keeps a CancellationTokenSource. Its
 * continuation runs on the UI thread, drops results from an older generation and hands the
 * DiskNode tree to Show. Show turns the children of a node into DiskRow items, and Open and GoUp
 * move _current down and up the tree. A pruned folder is scanned again on demand and its children
 * are grafted into the tree. Busy blocks folder choice, drive change and navigation while a scan
 * runs, and UpdateNav refreshes the breadcrumbs, buttons and folder total after each change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PCLimpo.Core;
using WinForms = System.Windows.Forms;

namespace PCLimpo.Views
{
    /// <summary>Quem está comendo o espaço: mede um disco ou uma pasta, mostra as pastas mais pesadas
    /// numa lista e diz o que pode ser limpo.</summary>
    public class DiskView : DockPanel
    {
        /// <summary>
        /// The ListBox's ItemsSource; Show clears and refills it, so the list updates in place
        /// without a new binding.
        /// </summary>
        private readonly ObservableCollection<DiskRow> _rows = new ObservableCollection<DiskRow>();
        private readonly DropDown _drives = new DropDown { MinWidth = 320 };
        /// <summary>
        /// These buttons are assigned in the constructor because their handlers call instance
        /// methods.
        /// </summary>
        private readonly Button _analyze, _choose, _back, _reveal;
        /// <summary>
        /// The track is 220 wide, and UpdateUsage sizes _usageFill as 220 times the used ratio, so
        /// the two numbers must stay equal.
        /// </summary>
        private readonly Border _usage = new Border { Height = 8, Width = 220, CornerRadius = new CornerRadius(4) };
        private readonly Border _usageFill = new Border { Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _usageText = Ui.Label("", 11, null, "TextSecondaryBrush");
        private readonly TextBlock _status = Ui.Label("Escolha um disco e clique em Analisar para ver as pastas mais pesadas.", 12, null, "TextSecondaryBrush");
        private readonly ProgressBar _progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBlock _path = Ui.Label("", 13, FontWeights.SemiBold, "TextBrush");
        private readonly TextBlock _folderTotal = Ui.Label("", 12, FontWeights.SemiBold, "TextSecondaryBrush");
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Replaced by each Analyze; while Busy, AnalyzeClicked cancels the current one.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Each Analyze increments this, and callbacks compare it with the value they captured, so
        /// a late result from an older scan is ignored instead of overwriting a newer one.
        /// </summary>
        private int _generation;
        /// <summary>
        /// _root is the tree from the last finished analysis and _current is the node whose
        /// children are listed; both are null while a scan runs.
        /// </summary>
        private DiskNode _root, _current;
        /// <summary>
        /// Null when the folder came from the dialog, which suppresses the "Sistema e outros" row
        /// in Show.
        /// </summary>
        private DiskScanner.Drive _rootDrive;
        private List<DiskScanner.Drive> _driveList = new List<DiskScanner.Drive>();

        /// <summary>
        /// True only between SetBusy(true) in Analyze and its continuation; rescans started by Open
        /// do not set it.
        /// </summary>
        public bool Busy { get; private set; }

        public DiskView()
        {
            // The same button starts and stops a scan, and SetBusy swaps its caption.
            _analyze = Ui.Button("Analisar", (_, __) => AnalyzeClicked(), "AccentButton");
            _choose = Ui.Button("Escolher pasta…", (_, __) => ChooseFolder());
            // The usage bar follows the selected drive even before any analysis runs.
            _drives.SelectionChanged += UpdateUsage;

            _usage.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
            _usage.Child = _usageFill;
            var usageStack = Ui.V(_usage, Ui.M(_usageText, 0, 3, 0, 0));

            var head = Ui.Row(new UIElement[] { _drives, Ui.M(_analyze, 8, 0, 0, 0), _choose }, new[] { usageStack });
            _back = Ui.Button("‹  Voltar", (_, __) => GoUp());
            _path.TextTrimming = TextTrimming.CharacterEllipsis;
            var nav = Ui.Row(new UIElement[] { _back, Ui.M(_path, 4, 0, 0, 0) }, new[] { _folderTotal });
            nav.Margin = new Thickness(0, 6, 0, 8);

            var top = Ui.V(head, _progress, Ui.M(_status, 0, 4, 0, 0), nav);
            DockPanel.SetDock(top, Dock.Top);
            Children.Add(top);

            var cols = new Grid { Margin = new Thickness(12, 0, 12, 4) };
            // A width of -1 becomes a star column; BuildTemplate uses the same widths so the
            // headers line up with the row cells.
            foreach (var w in new double[] { -1, 330, 220, 90 })
                cols.ColumnDefinitions.Add(new ColumnDefinition { Width = w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w) });
            var heads = new[] { "Pasta", "Pode limpar?", "Parte da pasta", "Tamanho" };
            for (int i = 0; i < heads.Length; i++)
            {
                var h = Ui.Label(heads[i], 11, FontWeights.SemiBold, "TextSecondaryBrush");
                if (i == 3) h.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(h, i);
                cols.Children.Add(h);
            }
            DockPanel.SetDock(cols, Dock.Top);
            Children.Add(cols);

            _reveal = Ui.Button("Mostrar no Explorador", (_, __) => Reveal());
            _reveal.Margin = new Thickness(0);
            var foot = Ui.Row(new[]
            {
                Ui.Label("Clique duas vezes numa pasta para ver o que tem dentro. Nada é apagado nesta tela: " +
                         "o PCLimpo diz o que pode ir para a Lixeira e por quê.",
                         11, null, "TextTertiaryBrush")
            }, new[] { _reveal });
            foot.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(foot, Dock.Bottom);
            Children.Add(foot);

            // ListBox + ItemTemplate, a receita oficial do WPF (ListView é um ListBox com GridView).
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
            _list.ItemsSource = _rows;
            _list.ItemTemplate = BuildTemplate();
            // Open ignores a null row, so a double-click on empty space does nothing.
            _list.MouseDoubleClick += (_, __) => Open(_list.SelectedItem as DiskRow);
            Children.Add(_list);

            // Only picks a drive and shows its usage; nothing is scanned until Analyze runs.
            ReloadDrives();
            UpdateNav();
        }

        /// <summary>Uma linha da lista, por template: ícone, nome, conselho, parte da pasta e tamanho.</summary>
        private DataTemplate BuildTemplate()
        {
            // The row template is built in code; every binding path names a DiskRow property.
            var grid = new FrameworkElementFactory(typeof(Grid));
            foreach (var w in new double[] { -1, 330, 220, 90 })
            {
                var cc = new FrameworkElementFactory(typeof(ColumnDefinition));
                cc.SetValue(ColumnDefinition.WidthProperty, w < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(w));
                grid.AppendChild(cc);
            }

            // Pasta: ícone + nome em cima e, embaixo, a contagem da pasta.
            var name = new FrameworkElementFactory(typeof(StackPanel));
            name.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var icon = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            icon.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding("Icon"));
            icon.SetValue(FrameworkElement.WidthProperty, 24.0);
            icon.SetValue(FrameworkElement.HeightProperty, 24.0);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            name.AppendChild(icon);
            name.AppendChild(TwoLines("Name", "Subtitle", null, 13, FontWeights.SemiBold));
            grid.AppendChild(name);

            // O que o PCLimpo acha que dá para fazer com esta pasta.
            var advice = TwoLines("AdviceText", "AdviceDetail", "AdviceBrush", 12, FontWeights.SemiBold, column: 1);
            grid.AppendChild(advice);

            // Parte da pasta + barra.
            var bar = new FrameworkElementFactory(typeof(StackPanel));
            bar.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            bar.SetValue(Grid.ColumnProperty, 2);
            bar.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bar.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));

            var track = new FrameworkElementFactory(typeof(Border));
            track.SetValue(FrameworkElement.WidthProperty, 150.0);
            track.SetValue(FrameworkElement.HeightProperty, 6.0);
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            track.SetResourceReference(Border.BackgroundProperty, "SurfaceHoverBrush");
            var fill = new FrameworkElementFactory(typeof(Border));
            fill.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            fill.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            // The fill width comes from the row's BarWidth inside a track fixed at 150 px.
            fill.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("BarWidth"));
            fill.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("BarBrush"));
            track.AppendChild(fill);
            bar.AppendChild(track);

            var pct = new FrameworkElementFactory(typeof(TextBlock));
            pct.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ShareText"));
            pct.SetValue(TextBlock.FontSizeProperty, 11.0);
            pct.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            pct.SetValue(FrameworkElement.WidthProperty, 50.0);
            pct.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
            bar.AppendChild(pct);
            grid.AppendChild(bar);

            var size = new FrameworkElementFactory(typeof(TextBlock));
            size.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("SizeText"));
            size.SetValue(Grid.ColumnProperty, 3);
            size.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            size.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            size.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            grid.AppendChild(size);

            return new DataTemplate { VisualTree = grid };
        }

        /// <summary>
        /// Builds a stacked title and subtitle. With a column it becomes the advice cell, with a
        /// left margin and a subtitle that wraps up to 30 px of height; without one it sits beside
        /// the icon in the name cell.
        /// </summary>
        private static FrameworkElementFactory TwoLines(string title, string sub, string titleBrush,
            double size, FontWeight weight, int? column = null)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            if (column.HasValue)
            {
                panel.SetValue(Grid.ColumnProperty, column.Value);
                panel.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
            }

            var t = new FrameworkElementFactory(typeof(TextBlock));
            t.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(title));
            t.SetValue(TextBlock.FontWeightProperty, weight);
            t.SetValue(TextBlock.FontSizeProperty, size);
            t.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            if (titleBrush != null)
                t.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(titleBrush));
            panel.AppendChild(t);

            var s = new FrameworkElementFactory(typeof(TextBlock));
            s.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(sub));
            // The tooltip repeats the subtitle, so a trimmed subtitle can still be read in full.
            s.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(sub));
            s.SetValue(TextBlock.FontSizeProperty, 11.0);
            s.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            if (column.HasValue)
            {
                s.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                s.SetValue(FrameworkElement.MaxHeightProperty, 30.0);
                s.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            }
            else s.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            panel.AppendChild(s);
            return panel;
        }

        // ----------------------------------------------------------------------- discos e pastas

        private void ReloadDrives()
        {
            _driveList = DiskScanner.Drives();
            _drives.Items = _driveList.Select(d => d.Title).ToList();
            // Prefers the drive whose root matches the root of the Windows path, compared
            // case-insensitively; otherwise the first drive, or -1 when the list is empty.
            int win = _driveList.FindIndex(d => d.Root.Equals(Path.GetPathRoot(Protection.Windows), StringComparison.OrdinalIgnoreCase));
            _drives.SelectedIndex = win >= 0 ? win : (_driveList.Count > 0 ? 0 : -1);
            UpdateUsage();
        }

        /// <summary>
        /// Null when nothing is selected or the index no longer fits the current drive list.
        /// </summary>
        private DiskScanner.Drive SelectedDrive =>
            _drives.SelectedIndex >= 0 && _drives.SelectedIndex < _driveList.Count ? _driveList[_drives.SelectedIndex] : null;

        private void UpdateUsage()
        {
            var d = SelectedDrive;
            if (d == null) { _usageText.Text = ""; _usageFill.Width = 0; return; }
            // Math.Max keeps a zero total from dividing by zero. For example, 400 GB used of 500
            // GB gives 0.8, a 176 px fill and orange, because 0.8 is above .75 but not above .9.
            double ratio = (double)d.Used / Math.Max(1, d.Total);
            // At least 4 px, so a nearly empty drive still shows a visible fill.
            _usageFill.Width = Math.Max(4, 220 * ratio);
            _usageFill.Background = ratio > .9 ? Theme.Red : ratio > .75 ? Theme.Orange : Theme.Accent;
            _usageText.Text = Localization.T("{0} usados de {1} ({2}%)", Format.Bytes(d.Used), Format.Bytes(d.Total), Math.Round(ratio * 100));
        }

        private void AnalyzeClicked()
        {
            // While a scan runs, the click only requests cancellation; the continuation then
            // reports the interruption.
            if (Busy) { _cancel?.Cancel(); return; }
            var d = SelectedDrive;
            if (d != null) Analyze(d.Root, d);
        }

        private void ChooseFolder()
        {
            if (Busy) return;
            using var dlg = new WinForms.FolderBrowserDialog { Description = Localization.T("Escolha a pasta que quer analisar"), ShowNewFolderButton = false };
            // A folder from the dialog has no drive, so Show never adds the system row for it.
            if (dlg.ShowDialog() == WinForms.DialogResult.OK) Analyze(dlg.SelectedPath, null);
        }

        public void Analyze(string path, DiskScanner.Drive drive)
        {
            int gen = ++_generation;
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            SetBusy(true);
            _status.Text = Localization.T("Medindo {0}…", path);
            // The old tree is dropped first, so the back and reveal buttons have nothing stale to
            // act on during the scan.
            _root = _current = null;
            _rows.Clear();
            UpdateNav();

            var sw = Stopwatch.StartNew();
            // Progress reports come from the worker and are posted to the UI thread. They only
            // write the status while this generation is current and still busy, so a late report
            // cannot overwrite the final message.
            Task.Run(() => DiskScanner.Scan(path, 50L * 1024 * 1024, (n, now) =>
                Dispatcher.BeginInvoke(new Action(() => { if (gen == _generation && Busy) _status.Text = Localization.T("{0} arquivos lidos · {1}", n.ToString("N0"), now); })), token))
                .ContinueWith(t =>
                {
                    // A newer Analyze owns Busy and the status, so a stale continuation returns
                    // without touching them.
                    if (gen != _generation) return;
                    SetBusy(false);
                    // A null root means cancellation or failure; the token decides which message
                    // is shown. Reading Result on a faulted task would throw, so it is skipped.
                    var root = t.IsFaulted ? null : t.Result;
                    if (root == null) { _status.Text = token.IsCancellationRequested ? Localization.T("Análise interrompida.") : Localization.T("Não foi possível ler {0}.", path); return; }
                    _root = root; _rootDrive = drive;
                    // For example, 120 GB in 850,000 files measured in 42 s, with the seconds
                    // rounded.
                    string msg = Localization.T("{0} em {1} arquivos, medidos em {2} s.", Format.Bytes(root.Size), root.FileCount.ToString("N0"), Math.Round(sw.Elapsed.TotalSeconds));
                    int unreadable = root.UnreadableTotal;
                    // The hint about running as administrator is shown only when the app is not
                    // already elevated.
                    if (unreadable > 0)
                        msg += " " + (SystemInfo.IsAdmin
                            ? Localization.T("{0} pastas protegidas pelo Windows ficaram de fora.", unreadable.ToString("N0"))
                            : Localization.T("{0} pastas sem permissão ficaram de fora (abra o PCLimpo como administrador para medir tudo).", unreadable.ToString("N0")));
                    _status.Text = msg;
                    Show(root);
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void SetBusy(bool on)
        {
            Busy = on;
            _progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            _analyze.Content = Localization.T(on ? "Parar" : "Analisar");
            _choose.IsEnabled = !on;
            _drives.IsEnabled = !on;
            // Refreshed here so the back button follows Busy.
            UpdateNav();
        }

        /// <summary>
        /// Turns the node's children and its aggregate buckets into rows, computes each share
        /// against the folder total and sorts by size, largest first.
        /// </summary>
        private void Show(DiskNode node)
        {
            _current = node;
            var rows = new List<DiskRow>();
            foreach (var c in node.Children)
            {
                var adv = DiskAdvice.For(c.Path, c.IsDirectory);
                rows.Add(new DiskRow { Node = c, Name = c.Name, Size = c.Size, Subtitle = c.IsDirectory ? Files(c.FileCount) : Localization.T("Arquivo"), Icon = Icons.ForPath(c.Path, c.IsDirectory ? ItemKind.Folder : ItemKind.File), Advice = adv });
            }
            // Os arquivos soltos e as pastas pequenas não viram pasta: ganham uma linha cada, para
            // o total bater com o Windows.
            var looseAdv = DiskAdvice.ForLoose(node.Path);
            if (node.LooseCount > 0)
                rows.Add(new DiskRow { Name = Localization.T("Arquivos soltos nesta pasta"), Subtitle = Files(node.LooseCount), Size = node.LooseBytes, Advice = looseAdv, Icon = Icons.ForPath(node.Path, ItemKind.File) });
            if (node.OtherCount > 0)
                rows.Add(new DiskRow { Name = Localization.T("Outras {0} pastas pequenas", node.OtherCount.ToString("N0")), Subtitle = Localization.T("Somadas numa linha só"), Size = node.OtherBytes, Advice = looseAdv, Icon = Icons.ForPath(node.Path, ItemKind.Folder) });

            long total = node.Size;
            // No topo do disco o que o Windows usa e as contas não enxergam entram como "Sistema e outros",
            // para que o tamanho do C: bata com o Explorador.
            if (node == _root && _rootDrive != null && _rootDrive.Used - node.Size > _rootDrive.Used / 100)
            {
                long extra = _rootDrive.Used - node.Size;
                rows.Add(new DiskRow { Name = Localization.T("Sistema e outros"), Subtitle = Localization.T("Pontos de restauração, tabela de arquivos e áreas que o Windows não mostra como pastas"), Size = extra, Icon = Icons.ForPath(node.Path, ItemKind.Folder), Advice = new DiskAdvice.Verdict { Level = AdviceLevel.Keep, Text = Localization.T("Não apague"), Detail = Localization.T("Gerenciado pelo Windows. Pontos de restauração se ajustam em Proteção do Sistema.") } });
                // The total grows by the gap, so the shares add up against the drive's used space.
                total += extra;
            }
            // In the example above, a 50 GB folder gets 50/200 = 0.25. Math.Max keeps an empty
            // folder from dividing by zero.
            foreach (var r in rows) r.Share = (double)r.Size / Math.Max(1, total);

            _rows.Clear();
            foreach (var r in rows.OrderByDescending(r => r.Size)) _rows.Add(r);
            // Jumps back to the top, because the previous folder's scroll position means nothing
            // here.
            if (_rows.Count > 0) _list.ScrollIntoView(_rows[0]);
            UpdateNav();
        }

        private void UpdateNav()
        {
            // Back is disabled at the root and while a scan runs.
            _back.IsEnabled = _current?.Parent != null && !Busy;
            _reveal.IsEnabled = _current != null;
            if (_current == null) { _path.Text = ""; _folderTotal.Text = ""; return; }
            var crumbs = new List<string>();
            // Builds the breadcrumbs from the root down. The root shows its full path without the
            // trailing backslash, for example "C:\" becomes "C:", and deeper levels show only
            // their names.
            for (var n = _current; n != null; n = n.Parent)
                crumbs.Insert(0, n.Parent == null ? n.Path.TrimEnd('\\') : n.Name);
            _path.Text = string.Join("  ›  ", crumbs);
            _path.ToolTip = _current.Path;
            _folderTotal.Text = Format.Bytes(_current.Size);
        }

        private void GoUp()
        {
            var from = _current;
            if (from?.Parent == null) return;
            Show(from.Parent);
            // The rows are rebuilt, so the folder just left is found by node reference and
            // selected again.
            var row = _rows.FirstOrDefault(r => ReferenceEquals(r.Node, from));
            if (row != null) { _list.SelectedItem = row; _list.ScrollIntoView(row); }
        }

        private void Open(DiskRow row)
        {
            var n = row?.Node;
            if (n == null || Busy) return;
            // Files have nothing to open, so they are shown in Explorer instead.
            if (!n.IsDirectory) { Ui.RevealInExplorer(n.Path); return; }
            if (!n.Pruned) { Show(n); return; }

            // Pasta que não coube no mapa: analisa esta agora, por dentro, e mostra.
            int gen = _generation;
            _progress.Visibility = Visibility.Visible;
            // This rescan passes 1 MiB where Analyze passes 50 MiB.
            Task.Run(() => DiskScanner.Scan(n.Path, 1024 * 1024)).ContinueWith(t =>
            {
                // A new analysis started meanwhile owns the progress bar, so it is left alone.
                if (gen == _generation) _progress.Visibility = Visibility.Collapsed;
                var fresh = t.IsFaulted ? null : t.Result;
                if (gen != _generation || fresh == null) return;
                // Only the contents are replaced, while n keeps its own Size and FileCount. Each
                // new child is linked back to n, so GoUp and the breadcrumbs work from it.
                n.Children = fresh.Children;
                foreach (var c in n.Children) c.Parent = n;
                n.LooseBytes = fresh.LooseBytes; n.LooseCount = fresh.LooseCount;
                n.OtherBytes = fresh.OtherBytes; n.OtherCount = fresh.OtherCount;
                // Cleared so a later double-click shows the grafted children instead of scanning
                // again.
                n.Pruned = false;
                Show(n);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Reveal()
        {
            // Uses the selected row's node, or else the current folder, which also covers the
            // aggregate rows that have no node.
            string path = (_list.SelectedItem as DiskRow)?.Node?.Path ?? _current?.Path;
            if (path == null) return;
            // Paths of three characters or fewer, such as a drive root like "C:\", are opened in
            // Explorer directly. A failure to start the process is ignored.
            if (path.Length <= 3) { try { Process.Start("explorer.exe", "\"" + path + "\""); } catch { } }
            else Ui.RevealInExplorer(path);
        }

        /// <summary>
        /// Uses the singular wording for exactly one file and a number-formatted plural otherwise.
        /// </summary>
        private static string Files(long n) => n == 1 ? Localization.T("1 arquivo") : Localization.T("{0} arquivos", n.ToString("N0"));
    }
}
