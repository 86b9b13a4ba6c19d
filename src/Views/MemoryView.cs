/*
 * Shows a live memory breakdown and a list of the largest memory consumers, and lets the user
 * close one or trim RAM. Snapshots arrive through the shared SystemMonitor's Memory event. Update
 * repaints the headline, pressure pill, legend, stacked bar and history graph from each snapshot,
 * and stores the total that RefreshList passes on. The consumer list is rebuilt off the UI thread
 * on a 3 second timer that runs only while the view is visible, and the results are applied back
 * on the UI thread. Closing first goes through WhyCannotClose, then either sends a polite window
 * close followed by a forced-close offer after 6 seconds, or kills the process at once; Liberar
 * RAM runs RamCleaner on a worker task and reports before and after figures.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using PCLimpo.Core;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PCLimpo.Views;

/// <summary>Tela de memória: barra de composição, quem consome e como liberar.</summary>
public class MemoryView : DockPanel
{
    // Em uso = mesma conta do Gerenciador de Tarefas.
    static readonly (string Name, Func<SolidColorBrush> Brush, string Tip)[] Segments =
    [
        ("Em uso", () => Theme.Accent, "Memória usada por apps, processos e pelo Windows."),
        ("Modificada", () => Theme.Orange, "Dados que precisam ser gravados no disco antes de liberar a memória."),
        ("Em espera", () => Theme.Teal, "Cache de arquivos recentes. O Windows libera sozinho quando precisar."),
        ("Comprimida", () => Theme.Purple, "Memória comprimida (já incluída em Em uso)."),
        ("Livre", () => Theme.Gray, "Memória sem uso."),
    ];

    readonly TextBlock _big = Ui.Label("—", 40, FontWeights.SemiBold, brush: "TextBrush");
    readonly Pill _pressure = new("Lendo…", Theme.Gray);
    readonly TextBlock _detail = Ui.Label("", 12, brush: "TextSecondaryBrush");
    readonly TextBlock _advice = Ui.Label("", 12, brush: "TextSecondaryBrush");
    readonly TextBlock _commit = Ui.Label("", 12, brush: "TextSecondaryBrush");
    readonly TextBlock _swap = Ui.Label("", 12, brush: "TextSecondaryBrush");
    readonly UsageBar _bar = new() { Height = 16, Margin = new Thickness(0, 10, 0, 6) };
    /// <summary>
    /// One value label per Segments entry, matched by index; Update fills them in the same order as
    /// Segments, so reordering one means reordering the other.
    /// </summary>
    readonly TextBlock[] _legendValues = new TextBlock[Segments.Length];
    /// <summary>
    /// The graph plots percentages on a fixed 0–100 scale; ColorFor divides by 100 so MemoryBrush
    /// gets the same 0–1 fraction that Update passes from UsedFraction, e.g. 75 becomes 0.75.
    /// </summary>
    readonly GraphView _graph = new()
    {
        Height = 120, Unit = "%", FixedRange = (0, 100), Margin = new Thickness(0, 12, 0, 12),
        ColorFor = v => Theme.MemoryBrush(v / 100),
    };

    readonly ObservableCollection<MemoryConsumer> _consumers = [];
    readonly ListBox _list = Ui.List("ConsumerTemplate");
    /// <summary>
    /// Both buttons share GroupName memmode, so checking one unchecks the other; IsChecked is set
    /// before the Checked handlers are attached, so construction does not trigger ModeChanged.
    /// </summary>
    readonly RadioButton _byApp = new() { Content = Localization.T("Por app"), IsChecked = true, GroupName = "memmode", Margin = new Thickness(12, 0, 0, 0) };
    readonly RadioButton _byProcess = new() { Content = Localization.T("Por processo"), GroupName = "memmode", Margin = new Thickness(10, 0, 0, 0) };
    readonly TextBlock _listStatus = Ui.Label("", 11, brush: "TextTertiaryBrush");
    readonly Button _quit;
    readonly Button _free;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Total RAM from the last snapshot, copied by RefreshList before it starts a background load;
    /// it stays 0 until the first snapshot arrives.
    /// </summary>
    ulong _total;
    /// <summary>
    /// Keeps a second load from starting while one is still running; it is set in RefreshList and
    /// cleared in its UI-thread continuation.
    /// </summary>
    bool _loading;

    public MemoryView()
    {
        var top = Ui.V(
            Ui.Label("Memória em uso", 13, FontWeights.SemiBold, brush: "TextSecondaryBrush"),
            Ui.H(_big, _pressure),
            _detail,
            Ui.M(_advice, t: 2));
        var side = Ui.V(
            _swap,
            _commit,
            Ui.Label("Em uso = mesma conta do Gerenciador de Tarefas.", 11, brush: "TextTertiaryBrush"),
            Ui.Label("Em espera não conta: o Windows libera sozinho.", 11, brush: "TextTertiaryBrush"));
        foreach (FrameworkElement f in side.Children)
            f.HorizontalAlignment = HorizontalAlignment.Right;
        // The side column is docked right and added before top, so top, as the DockPanel's last
        // child, takes the remaining width.
        var header = new DockPanel();
        DockPanel.SetDock(side, Dock.Right);
        header.Children.Add(side);
        header.Children.Add(top);

        var legend = new WrapPanel();
        for (var i = 0; i < Segments.Length; i++)
        {
            var dot = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Segments[i].Brush(), Margin = new(0, 0, 6, 0) };
            _legendValues[i] = Ui.Label("—", 12, FontWeights.SemiBold, brush: "TextBrush");
            var item = Ui.H(dot, Ui.V(Ui.Label(Segments[i].Name, 11, brush: "TextSecondaryBrush"), _legendValues[i]));
            item.Margin = new(0, 0, 22, 0);
            item.ToolTip = Localization.T(Segments[i].Tip);
            legend.Children.Add(item);
        }

        _quit = Ui.Button("Fechar app…", (_, _) => QuitClicked(), null);
        _quit.ToolTip = Localization.T("Escolha um programa na lista e clique aqui para fechá-lo e liberar a memória dele.");
        _free = Ui.Button("Liberar RAM", (_, _) => FreeClicked(), "AccentButton");
        _free.ToolTip = Localization.T("Tira dos programas a memória parada e esvazia a memória em espera. Nenhum programa é fechado.");
        foreach (var b in new[] { _quit, _free })
        {
            b.FontSize = 13;
            b.Padding = new Thickness(16, 7, 16, 7);
        }
        _free.Margin = new Thickness(0);
        _byApp.Checked += (_, _) => ModeChanged();
        _byProcess.Checked += (_, _) => ModeChanged();
        _byApp.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        _byProcess.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var listHead = Ui.Row(
            [Ui.Label("Maiores consumidores", 13, FontWeights.SemiBold, brush: "TextBrush"),
             _byApp, _byProcess,
             Ui.M(_listStatus, l: 12)],
            [_quit, _free]);
        listHead.Margin = new Thickness(0, 0, 0, 8);

        var upper = Ui.V(header, _bar, legend, _graph, listHead);
        // upper is docked at the top and _list is added last, so the list fills the remaining
        // height of the view.
        DockPanel.SetDock(upper, Dock.Top);
        Children.Add(upper);

        _list.ItemsSource = _consumers;
        _list.SelectionChanged += (_, _) => UpdateQuit();
        Children.Add(_list);

        // Subscribing only delivers later snapshots; the LastMemory check paints the most recent
        // one right away instead of leaving dashes until the next event.
        SystemMonitor.Shared.Memory += Update;
        if (SystemMonitor.Shared.LastMemory is { } last) Update(last);
        _timer.Tick += (_, _) => RefreshList();
        // The refresh timer runs only while the view is shown, and becoming visible triggers an
        // immediate refresh so the list is not up to 3 seconds stale.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { _timer.Start(); RefreshList(); }
            else _timer.Stop();
        };
    }

    void Update(MemorySnapshot m)
    {
        _total = m.Total;
        _big.Text = Format.Memory(m.InUse);
        _big.Foreground = Theme.MemoryBrush(m.UsedFraction);
        // PressureLevel 3 maps to red, 2 to orange and any other value to green; the advice text
        // below uses the same split.
        _pressure.Set(m.PressureText, m.PressureLevel == 3 ? Theme.Red : m.PressureLevel == 2 ? Theme.Orange : Theme.Green);

        _detail.Text = Localization.T("de {0} · {1:0} % da RAM", Format.Memory(m.Total), m.UsedFraction * 100);
        _advice.Text = Localization.T(m.PressureLevel switch
        {
            3 => "A RAM acabou: feche programas agora para o PC não travar.",
            2 => "A RAM está apertada: feche os programas que não está usando.",
            _ => "Tudo certo: o Windows usa a RAM livre para deixar o PC mais rápido.",
        });
        _commit.Text = Localization.T("Confirmada: {0} de {1}", Format.Memory(m.CommitUsed), Format.Memory(m.CommitLimit));
        _swap.Text = m.PageFileUsed > 0 ? Localization.T("Arquivo de paginação em uso: {0}", Format.Memory(m.PageFileUsed)) : Localization.T("Arquivo de paginação: sem uso relevante");

        // Order must match Segments. Only Compressed (index 3) shows a dash when it is zero; a
        // zero in any other slot still prints as a formatted size.
        var values = new[] { m.InUse, m.Modified, m.Standby, m.Compressed, m.Free };
        for (var i = 0; i < values.Length; i++)
            _legendValues[i].Text = values[i] > 0 || i != 3 ? Format.Memory(values[i]) : "—";

        _bar.Total = m.Total;
        // The bar has four parts and leaves out Compressed because it is already counted in Em
        // uso; the colours are repeated here rather than taken from Segments, so both places must
        // be changed together.
        _bar.Parts = [.. new[] { m.InUse, m.Modified, m.Standby, m.Free }.Select((v, i) => (
            (double)v, i == 0 ? Theme.Accent : i == 1 ? Theme.Orange : i == 2 ? Theme.Teal : Theme.Gray))];
        _bar.InvalidateVisual();
        _graph.Set(SystemMonitor.Shared.MemoryHistory);
    }

    void ModeChanged()
    {
        // Clearing first hides the old mode's rows at once. If a load is already running,
        // RefreshList returns early and that load's result is dropped by the mode check, so the
        // list stays empty until the next timer tick.
        _consumers.Clear();
        RefreshList();
    }

    void RefreshList()
    {
        if (_loading || !IsVisible) return;
        _loading = true;
        // The mode and total are captured on the UI thread before Task.Run because WPF controls
        // cannot be read from the worker thread.
        var byApp = _byApp.IsChecked == true;
        var total = _total;
        // The continuation is scheduled on the calling thread's synchronization context, so it can
        // touch _consumers and _list directly.
        Task.Run(() => ProcessMemory.Consumers(byApp, total)).ContinueWith(t =>
        {
            _loading = false;
            // A faulted load is dropped silently, and so is a result for the other mode, e.g. a
            // by-app list that finishes after the user switched to by-process.
            if (t.IsFaulted || byApp != (_byApp.IsChecked == true)) return;
            // The selection is remembered by Key and restored on the rebuilt collection, since
            // every refresh replaces the MemoryConsumer objects; if the key is gone,
            // FirstOrDefault yields null and nothing stays selected.
            var selectedKey = (_list.SelectedItem as MemoryConsumer)?.Key;
            _consumers.Clear();
            foreach (var c in t.Result) _consumers.Add(c);
            if (selectedKey is not null)
                _list.SelectedItem = _consumers.FirstOrDefault(c => c.Key == selectedKey);
            // The count sums PIDs across rows, so in app mode one row can contribute several
            // processes.
            _listStatus.Text = Localization.T("{0} processos · atualiza a cada 3 s", t.Result.Sum(c => c.Pids.Count));
            UpdateQuit();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    void UpdateQuit()
    {
        var c = _list.SelectedItem as MemoryConsumer;
        // The wording says app for consumers with a window and when nothing is selected, and says
        // process for windowless ones, matching the two branches in QuitClicked.
        _quit.Content = Localization.T(c is null || c.HasWindow ? "Fechar app…" : "Fechar processo…");
    }

    // Processos que encerram o Windows, a tela ou a própria sessão. Fechar esses
    // derruba tudo sem aviso, então o botão nem oferece.
    static readonly string[] Essential =
        ["csrss", "wininit", "winlogon", "services", "lsass", "smss", "dwm",
         "svchost", "system", "registry", "memory compression", "fontdrvhost",
         "sihost", "ctfmon", "explorer", "lsaiso", "secure system"];

    /// <summary>
    /// Returns a message saying why the consumer must not be closed, or null when closing is
    /// allowed. Checks run in order: this program itself (by PID or path), then an Essential name
    /// or a windowless executable under Windows\System32, then any consumer with no known path. For
    /// example, svchost.exe with no path gets the Windows-component message, not the system-process
    /// one, because Essential is checked first.
    /// </summary>
    static string? WhyCannotClose(MemoryConsumer c)
    {
        var selfPath = Process.GetCurrentProcess().MainModule.FileName;
        if (c.Pids.Contains(Process.GetCurrentProcess().Id)
            || string.Equals(c.Path, selfPath, StringComparison.OrdinalIgnoreCase))
            return Localization.T("É o próprio PCLimpo. Para fechá-lo, use o X da janela ou o ícone perto do relógio.");
        // Without a path the name is used with .exe stripped; the result is lowercased because
        // Essential holds lowercase entries.
        var bare = c.Path is null ? c.Name.Replace(".exe", "") : Path.GetFileNameWithoutExtension(c.Path);
        // && binds tighter than ||, so the System32 test needs both the path match and no window,
        // while an Essential name alone is enough.
        if (Essential.Contains(bare.ToLowerInvariant())
            || c.Path is not null && c.Path.IndexOf("\\Windows\\System32", StringComparison.OrdinalIgnoreCase) >= 0 && !c.HasWindow)
            return Localization.T("Faz parte do Windows e mantém a tela, a barra de tarefas ou a sua sessão funcionando. Fechar pode travar a tela ou reiniciar o PC.");
        if (c.Path is null)
            return Localization.T("É um processo do sistema. O Windows não deixa outros programas fecharem-no e, se ele parasse, o próprio Windows o abriria de novo. A memória dele volta sozinha quando não é mais necessária.");
        return null;
    }

    /// <summary>
    /// The windowed branch only asks each process to close its main window and hands over to
    /// OfferForce after 6 seconds; the windowless branch kills at once after confirmation. Any
    /// dialog answer other than 0 cancels.
    /// </summary>
    void QuitClicked()
    {
        var owner = Window.GetWindow(this);
        if (_list.SelectedItem is not MemoryConsumer c)
        {
            Dialog.Show(owner, "Escolha um programa na lista",
                "Clique no programa ou processo que quer fechar, na lista de maiores consumidores, e depois em Fechar.");
            return;
        }
        if (WhyCannotClose(c) is { } why)
        {
            Dialog.Show(owner, Localization.T("Não dá para fechar {0}", c.Name), why);
            return;
        }

        if (c.HasWindow)
        {
            // Pedido educado: o programa pode perguntar se quer salvar o que não salvou.
            if (Dialog.Show(owner, Localization.T("Fechar {0}?", c.Name),
                    Localization.T("Libera cerca de {0}. O programa recebe um pedido para fechar, então trabalhos não salvos podem pedir confirmação nele.",
                        Format.Memory(c.Bytes)),
                    ["Fechar", "Cancelar"], 0, -1) != 0)
                return;
            // Failures for one PID, such as a process that already exited, are swallowed so the
            // remaining PIDs still get the close request.
            foreach (var pid in c.Pids)
                try
                {
                    using var p = Process.GetProcessById(pid);
                    if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
                }
                catch { }
            // A new timer is created for each request and stops itself on its first tick, so
            // OfferForce runs once for this consumer.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                OfferForce(c);
            };
            timer.Start();
        }
        else
        {
            if (Dialog.Show(owner, Localization.T("Fechar o processo {0}?", c.Name),
                    Localization.T("Libera cerca de {0}. É o mesmo que Finalizar tarefa no Gerenciador de Tarefas. Se o processo for parte de um programa, esse programa pode parar de funcionar até ser aberto de novo.",
                        Format.Memory(c.Bytes)),
                    ["Fechar", "Cancelar"], 0, -1) != 0)
                return;
            if (Kill(c) is { } reason) Dialog.Show(owner, Localization.T("Não dá para fechar {0}", c.Name), reason);
        }
        // Queued at Background priority so the refresh runs after the current handler has
        // finished.
        Dispatcher.BeginInvoke(new Action(RefreshList), DispatcherPriority.Background);
    }

    /// <summary>
    /// Kills every PID of the consumer. A Win32Exception, which Process.Kill raises when access is
    /// denied, marks the result as blocked; other exceptions, such as GetProcessById on a PID that
    /// no longer exists, are ignored. Returns the blocked message if any PID was blocked, even if
    /// others were killed, and null otherwise.
    /// </summary>
    static string? Kill(MemoryConsumer c)
    {
        var blocked = false;
        foreach (var pid in c.Pids)
            try
            {
                using var p = Process.GetProcessById(pid);
                p.Kill();
            }
            catch (System.ComponentModel.Win32Exception) { blocked = true; }
            catch { }
        return blocked ? Localization.T("O Windows não deixou fechar: o processo pertence ao sistema ou a outro usuário. Abra o PCLimpo como administrador para tentar de novo.") : null;
    }

    void OfferForce(MemoryConsumer c)
    {
        // A PID counts as alive only if it can still be opened and has not exited; any exception
        // counts as gone.
        var anyAlive = c.Pids.Any(pid =>
        {
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch { return false; }
        });
        // If every process closed during the 6 second wait, there is nothing to offer and the list
        // is simply refreshed.
        if (!anyAlive) { RefreshList(); return; }
        // Button index 1 is Forçar fechamento; any other answer, including 0 for Esperar, leaves
        // the program running and schedules no further check.
        if (Dialog.Show(Window.GetWindow(this), Localization.T("{0} ainda está aberto", c.Name),
                "O programa pode estar esperando você salvar algo. Veja se ele mostrou alguma pergunta. Forçar o fechamento fecha na hora e perde o que não foi salvo.",
                ["Esperar", "Forçar fechamento"], 1, -1) != 1)
            return;
        // A blocked force close shows Kill's reason before the list refresh.
        if (Kill(c) is { } reason) Dialog.Show(Window.GetWindow(this), Localization.T("Não dá para fechar {0}", c.Name), reason);
        RefreshList();
    }

    /// <summary>
    /// Takes a before snapshot, asks for confirmation, and disables the button while RamCleaner
    /// runs on a worker task, then reads an after snapshot one second later on the UI thread.
    /// RamCleaner's string result decides the outcome: null ends silently, an empty string means
    /// success and shows the before and after figures, and any other text is shown as an error. A
    /// thrown exception is reported through its base message.
    /// </summary>
    void FreeClicked()
    {
        var owner = Window.GetWindow(this);
        var before = MemorySnapshot.Read(true);
        // If the snapshot cannot be read, the action ends without any dialog.
        if (before is null) return;
        if (Dialog.Show(owner, "Liberar RAM?",
                Localization.T("O PCLimpo tira dos programas a memória que eles não estão usando agora e esvazia a memória em espera (agora: {0}). Nenhum programa é fechado e nada se perde. O Windows vai pedir permissão de administrador.\n\nO efeito é passageiro: o Windows volta a guardar arquivos na RAM livre para o PC ficar rápido, e os programas pegam de volta o que precisarem. Para liberar a memória de um programa de vez, feche o programa.",
                    Format.Memory(before.Standby)),
                ["Liberar agora", "Cancelar"]) != 0)
            return;

        // Disabling the button prevents a second run while one is in progress; the delayed tick
        // re-enables it on every outcome.
        _free.IsEnabled = false;
        _free.Content = Localization.T("Liberando…");
        Task.Run(() => RamCleaner.Run()).ContinueWith(t =>
        {
            var error = t.IsFaulted ? t.Exception!.GetBaseException().Message : t.Result;
            // A medição vem antes do limpeza acabar: espera um pouco antes de ler.
            var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            wait.Tick += (_, _) =>
            {
                wait.Stop();
                _free.IsEnabled = true;
                _free.Content = Localization.T("Liberar RAM");
                if (error is null) return;
                if (error.Length > 0) { Dialog.Show(owner, "Não foi possível liberar a RAM", error); return; }
                // If the second read fails, before is reused, so the dialog then shows identical
                // before and after figures.
                var after = MemorySnapshot.Read(true) ?? before;
                Dialog.Show(owner, "RAM liberada",
                    Localization.T("Em uso antes: {0}\nEm uso agora: {1}\n\nLivre antes: {2}\nLivre agora: {3}",
                        Format.Memory(before.InUse), Format.Memory(after.InUse),
                        Format.Memory(before.Free), Format.Memory(after.Free)));
                // Only the success path refreshes here; the null and error paths return earlier
                // and leave the list to the timer.
                RefreshList();
            };
            wait.Start();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }
}
