/*
 * Lists the programs HeatGuard reports as heaviest on the processor, each with a button that holds
 * it, plus a banner while anything is held and a bottom strip for installing the reading driver.
 * Refresh rebuilds the banner and the list from HeatGuard's shared state; it runs at construction,
 * after each hold or release, and on every SystemMonitor.Shared.Memory event. InstallClicked
 * checks for administrator rights, asks for confirmation, runs DriverSetup.Instalar on a worker
 * thread, then branches on the result, handing off to ReopenElevated when elevation is needed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>
    /// Temperatura: os programas que mais pesam no processador agora e a opção de segurá-los
    /// (prioridade baixa) até o PC esfriar.
    /// </summary>
    public class TemperatureView : DockPanel
    {
        /// <summary>
        /// Holds one card per program; emptied and refilled on every Refresh.
        /// </summary>
        private readonly StackPanel _apps = new StackPanel();
        private readonly TextBlock _held = Ui.Label("", 12, FontWeights.SemiBold, "OrangeBrush");
        /// <summary>
        /// The banner with the held names and the release button; shown only while
        /// HeatGuard.IsHolding is true.
        /// </summary>
        private readonly DockPanel _holding;
        private readonly TextBlock _status = Ui.Label("", 12, null, "TextSecondaryBrush");
        /// <summary>
        /// Hidden from the start when CoreDireto.DriverInstalado() is true, and hidden again after
        /// a successful install.
        /// </summary>
        private readonly DockPanel _driver;
        private readonly Button _install;

        public TemperatureView()
        {
            // Refreshing right after ReleaseAll hides the banner at once instead of waiting for
            // the next sample.
            var release = Ui.Button("Liberar", (_, _) => { HeatGuard.ReleaseAll(); Refresh(); }, "AccentButton");
            release.Margin = new Thickness(8, 0, 0, 0);
            _holding = Ui.TextAndButton(_held, release);
            var header = Ui.V(
                Ui.Label("O que está esquentando o PC", 17, FontWeights.SemiBold),
                Ui.M(Ui.Label("Segurar programas que esquentam o PC", 12, null, "TextSecondaryBrush"), 0, 4, 0, 0),
                Ui.M(_holding, 0, 10, 0, 0));
            header.Margin = new Thickness(0, 0, 0, 12);
            // Header on top and driver strip at the bottom; the ScrollViewer added last fills the
            // space between them.
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);

            _install = Ui.Button("Instalar o driver de leitura", (_, _) => InstallClicked());
            _install.Margin = new Thickness(8, 0, 0, 0);
            _driver = Ui.TextAndButton(_status, _install);
            // The driver check runs only here, once, when the view is built.
            _driver.Visibility = CoreDireto.DriverInstalado() ? Visibility.Collapsed : Visibility.Visible;
            DockPanel.SetDock(_driver, Dock.Bottom);
            Children.Add(_driver);

            Children.Add(new ScrollViewer { Content = _apps, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            // The monitor feeds HeatGuard and then raises Memory, once a sample, on the UI thread.
            SystemMonitor.Shared.Memory += _ => Refresh();
            // Fills the view before the monitor's first sample arrives.
            Refresh();
        }

        private void Refresh()
        {
            _holding.Visibility = HeatGuard.IsHolding ? Visibility.Visible : Visibility.Collapsed;
            // The text is updated even while the banner is hidden, so it is already current when
            // the banner shows.
            _held.Text = Localization.T("Segurando {0}. Volta ao normal sozinho quando o PC esfriar.", HeatGuard.HeldNames);
            // Every refresh builds new cards and buttons, each of whose handlers captures the
            // program current at that moment.
            _apps.Children.Clear();
            // With no heavy programs a single placeholder line replaces the list and nothing more
            // is built.
            if (HeatGuard.Top.Count == 0)
            {
                _apps.Children.Add(Ui.Label("Nenhum programa está pesando no processador agora.", 13, null, "TextSecondaryBrush"));
                return;
            }
            foreach (var app in HeatGuard.Top)
            {
                var hold = Ui.Button(Localization.T("Esfriar: segurar {0}", app.Name), (_, _) => Hold(app));
                // The hold button is the only item on the right, so the spacing margin from
                // Ui.Button is removed.
                hold.Margin = new Thickness(0);
                var text = Ui.V(Ui.Label(app.Name, 14, FontWeights.SemiBold),
                                Ui.Label(Localization.T("Uso da CPU: {0:0} %", app.Cpu), 12, null, "TextSecondaryBrush"));
                var card = Ui.Card(Ui.Row(new UIElement[] { text }, new UIElement[] { hold }), new Thickness(14, 10, 14, 10));
                card.Margin = new Thickness(0, 0, 0, 8);
                _apps.Children.Add(card);
            }
        }

        private void Hold(HeatGuard.HotApp app)
        {
            // Hold returns false when the priority cannot be changed; the list is refreshed
            // whether or not it succeeds.
            if (!HeatGuard.Hold(app))
                Dialog.Show(Window.GetWindow(this), Localization.T("Não foi possível segurar {0}", app.Name),
                    "O Windows não deixou mudar a prioridade desse programa. Feche o programa pela janela dele.");
            Refresh();
        }

        /// <summary>Offers to reopen PCLimpo as administrator; on yes, the elevated copy starts and this one closes.</summary>
        private static void ReopenElevated(Window owner)
        {
            // Dialog.Show returns the chosen option's index; only 0, the first option, goes on to
            // relaunch.
            if (Dialog.Show(owner, "Precisa de administrador",
                    "Para instalar o driver de leitura, o PCLimpo precisa estar aberto como administrador. Posso reabrir agora?",
                    new[] { "Reabrir agora", "Cancelar" }, 0, 1) != 0)
                return;
            try
            {
                // The runas verb through the shell starts the same executable elevated, which
                // brings up the Windows elevation prompt.
                Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName) { UseShellExecute = true, Verb = "runas" });
            }
            catch (Win32Exception) { return; } // a permissão foi negada: segue aberto como está
            // Reached only when Process.Start did not throw, so a refused prompt leaves this
            // instance running.
            Application.Current.Shutdown();
        }

        private async void InstallClicked()
        {
            var owner = Window.GetWindow(this);
            // Without administrator rights it goes straight to the reopen offer and skips the
            // install confirmation.
            if (!SystemInfo.IsAdmin) { ReopenElevated(owner); return; }
            if (Dialog.Show(owner, "Instalar o driver de leitura",
                    "O sensor de temperatura fica dentro do processador e só é lido por um driver que trabalha no núcleo do Windows.\n\nO PCLimpo vai instalar o PawnIO, gratuito e assinado, feito só para isso. A instalação acontece uma única vez e pode levar um minuto. Se aparecer a tela do instalador, é só seguir com Avançar.",
                    new[] { "Instalar agora", "Cancelar" }, 0, 1) != 0)
                return;

            // Disabled during the await so a second click cannot start another install at the same
            // time.
            _install.IsEnabled = false;
            _status.Text = Localization.T("Instalando o driver de leitura. Isso pode levar um minuto.");
            // Must be assigned here: the compiler cannot tell whether the lambda ran, so the later
            // read of detail needs a value.
            string detail = "";
            // The installer runs on a thread-pool thread so the window stays responsive; the await
            // resumes on the UI thread, where the controls can be touched.
            var result = await Task.Run(() => DriverSetup.Instalar(out detail));
            // The button and status are reset before branching, so every result leaves the strip
            // usable again.
            _install.IsEnabled = true;
            _status.Text = "";
            switch (result)
            {
                case DriverSetup.Resultado.Instalado:
                    _driver.Visibility = Visibility.Collapsed;
                    Dialog.Show(owner, "Driver instalado", "Concluído.");
                    break;
                case DriverSetup.Resultado.SemAdministrador:
                    // The installer can report missing rights even after the IsAdmin check passed;
                    // the same reopen offer is used.
                    ReopenElevated(owner);
                    break;
                case DriverSetup.Resultado.NaoTerminou:
                    Dialog.Show(owner, "A instalação não terminou", "O instalador foi aberto, mas o driver não apareceu no computador. Se você cancelou, é só clicar em Instalar o driver de novo.");
                    break;
                // Any other result shows the detail text Instalar wrote through its out parameter.
                default:
                    if (Dialog.Show(owner, "Não consegui instalar daqui",
                            Localization.T("O passo a passo no site mostra como instalar à mão, em dois cliques. Detalhe técnico: {0}.", detail),
                            new[] { "Abrir o passo a passo", "Fechar" }, 0, 1) == 0)
                        try { Process.Start(DriverSetup.PaginaOficial); } catch { }
                    break;
            }
        }
    }
}
