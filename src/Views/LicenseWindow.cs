using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PCLimpo.Core;

namespace PCLimpo.Views
{
    /// <summary>
    /// Licença: oferece a versão completa (comprar, colar e ativar) ou, já licenciado, mostra de
    /// quem é a licença e deixa removê-la deste computador.
    /// </summary>
    public class LicenseWindow : Window
    {
        private readonly TextBox _key = new TextBox { Height = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        /// <summary>
        /// The window is only created through Require or Open. A null feature means it was opened
        /// from the main window's button.
        /// </summary>
        private LicenseWindow(string feature)
        {
            Title = Localization.T("Licença do PCLimpo");
            Dialog.Prepare(this, 540);
            var lic = Licensing.Current;
            // Whether a stored licence exists decides which panel is shown. The feature name only
            // changes the heading of the offer.
            Content = Ui.M(lic != null ? Licensed(lic) : Offer(feature), 24, 20, 24, 20);
        }

        /// <summary>
        /// True when a licence is in force: already stored, or activated in the window this opens
        /// for the feature.
        /// </summary>
        public static bool Require(string feature, Window owner)
        {
            if (Licensing.State == LicenseState.Licensed) return true;
            ShowFor(feature, owner);
            // The state is read again after ShowFor returns, so a key activated in the window
            // counts for this call.
            return Licensing.State == LicenseState.Licensed;
        }

        /// <summary>The main window's licence button: the offer, or the licence in force.</summary>
        public static void Open(Window owner) => ShowFor(null, owner);

        private static void ShowFor(string feature, Window owner) => Dialog.ShowOver(new LicenseWindow(feature), owner);

        private StackPanel Offer(string feature)
        {
            var heading = feature == null ? Localization.T("Licença do PCLimpo") : Localization.T("{0} faz parte da versão completa", Localization.T(feature));
            var placeholder = Ui.Label("Cole aqui a licença (começa com PCLIMPO-)", 12, brush: "TextTertiaryBrush");
            // The placeholder lies over the TextBox in the same Grid cell. It must not catch
            // clicks, or the box could not be focused under it.
            placeholder.IsHitTestVisible = false;
            placeholder.VerticalAlignment = VerticalAlignment.Top;
            placeholder.Margin = new Thickness(9, 6, 0, 0);
            // The placeholder shows only while the box is empty. It starts visible because the box
            // starts empty.
            _key.TextChanged += (_, _) => placeholder.Visibility = _key.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var box = new Grid { Margin = new Thickness(0, 12, 0, 8) };
            box.Children.Add(_key);
            box.Children.Add(placeholder);

            var buy = Ui.Button("Comprar agora", (_, _) => Browse(Licensing.BuyUrl), "AccentButton");
            var paste = Ui.Button("Colar", (_, _) =>
            {
                // The clipboard can be held by another program for a moment; then nothing is pasted.
                try { if (Clipboard.ContainsText()) _key.Text = Clipboard.GetText(); } catch { }
            });
            var activate = Ui.Button("Ativar", (_, _) => ActivateClicked(), "AccentButton");
            activate.Margin = new Thickness(0);
            var later = Ui.Button("Agora não", (_, _) => Close());
            later.Margin = new Thickness(0);
            return Ui.V(
                Ui.Label(heading, 17, FontWeights.SemiBold, wrap: true),
                Ui.M(Ui.Label(Localization.T("Memória e Temperatura são grátis. Para desinstalar apps, remover resíduos e limpar caches, ative a licença vitalícia deste computador por {0}.", Licensing.Price), 13, brush: "TextSecondaryBrush", wrap: true), 0, 8, 0, 0),
                Ui.M(Ui.Row(new UIElement[] { Ui.Label(Licensing.Price, 22, FontWeights.SemiBold) }, new UIElement[] { buy }), 0, 14, 0, 14),
                Ui.Label("1. Clique em Comprar agora e pague por Pix, cartão, PicPay, Apple Pay ou Google Pay.\n2. A licença chega no seu e-mail logo depois do pagamento.\n3. Cole abaixo e clique em Ativar. A mesma licença vale nos seus outros computadores.", 12, brush: "TextSecondaryBrush", wrap: true),
                box,
                Ui.Row(new UIElement[] { paste }, new UIElement[] { activate }),
                Ui.M(Ui.Row(new UIElement[] { Ui.Button("Ajuda pelo WhatsApp", (_, _) => Browse(Licensing.WhatsAppUrl)) }, new UIElement[] { later }), 0, 18, 0, 0));
        }

        private StackPanel Licensed(License lic)
        {
            // The window closes after removal because the licensed panel no longer applies.
            var remove = Ui.Button("Remover licença deste computador", (_, _) => { Licensing.Deactivate(); Close(); }, "DangerButton");
            var close = Ui.Button("Fechar", (_, _) => Close());
            close.Margin = new Thickness(0);
            return Ui.V(
                Ui.Label(Localization.T("Licenciado para {0}", lic.Name), 17, FontWeights.SemiBold, wrap: true),
                Ui.M(Ui.Label(Localization.T("{0} · {1} · emitida em {2}", Localization.T(lic.TypeLabel), lic.Email, lic.Date), 12, brush: "TextSecondaryBrush", wrap: true), 0, 6, 0, 0),
                Ui.M(Ui.Row(new UIElement[] { remove }, new UIElement[] { close }), 0, 18, 0, 0));
        }

        private void ActivateClicked()
        {
            // Activate verifies the signature and stores the key only when it is valid.
            var lic = Licensing.Activate(_key.Text);
            if (lic == null)
            {
                // Explain receives the same text, so the message describes the key that failed.
                Dialog.Show(this, "Não foi possível ativar", Licensing.Explain(_key.Text));
                return;
            }
            Dialog.Show(this, "Licença do PCLimpo", Localization.T("Ativada! Obrigado, {0}.", lic.Name));
            Close();
        }

        private static void Browse(string url)
        {
            // If no handler opens the link, the click does nothing and no message is shown.
            try { Process.Start(url); } catch { }
        }
    }
}
