/*
 * Shows orphaned registry keys as cards with checkboxes in a modal window and lets the user choose
 * which ones to delete. The static Review builds the window, shows it modally and copies each
 * checkbox state into its item's Selected flag only if the confirm button closed it; any other way
 * of closing leaves the items untouched. Each card reads its key in a background task as the card
 * is built, then fills in counts, size and value lines when the read finishes. _rows pairs each
 * item with its checkbox; SetAll, the counter and Review all work from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PCLimpo.Core;
using Loc = PCLimpo.Core.Localization;

namespace PCLimpo.Views
{
    // Antes de apagar chaves do registro órfãs, o PCLimpo entra e mostra o
    // que tem dentro de cada uma. Quem decide é a pessoa, não um palpite:
    // cada chave traz os valores que guarda, já em texto legível.
    public class RegistryReviewWindow : Window
    {
        private readonly Button _ok;
        private readonly TextBlock _count = Ui.Label("", 12, FontWeights.SemiBold);
        /// <summary>
        /// Filled by BuildRow in the order the keys were passed in; Review walks it to write the
        /// choices back.
        /// </summary>
        private readonly List<(FoundItem Item, CheckBox Box)> _rows = new List<(FoundItem, CheckBox)>();
        /// <summary>
        /// Set only by the confirm button, so Cancel, Escape (through IsCancel) and the title-bar
        /// close all count as giving up.
        /// </summary>
        private bool _confirmed;

        public RegistryReviewWindow(List<FoundItem> keys, string confirmText)
        {
            Title = "PCLimpo";
            Width = 780;
            Height = 600;
            MinWidth = 600;
            MinHeight = 420;
            SetResourceReference(BackgroundProperty, "BgBrush");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Applied on SourceInitialized because the native window handle exists from that
            // point.
            SourceInitialized += (_, _) => Ui.DarkTitleBar(this);

            var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
            var header = new StackPanel
            {
                Children =
                {
                    Ui.Label("Limpeza do registro", 17, FontWeights.SemiBold),
                    Ui.M(Ui.Label("Estas são as chaves do registro encontradas. Veja o que tem dentro de cada uma e marque só o que quer apagar.", 12, brush: "TextSecondaryBrush", wrap: true),
                        0, 6, 0, 0),
                    Ui.M(Ui.Label("Antes de apagar, o PCLimpo salva um backup (.reg) de cada chave. Para desfazer, basta abrir o arquivo do backup.", 12, brush: "TextSecondaryBrush", wrap: true),
                        0, 4, 0, 0)
                }
            };
            header.Margin = new Thickness(0, 0, 0, 12);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // The confirm text comes from the caller: the orphan view passes its own text for
            // saving the choice, and removal uses the default.
            _ok = Ui.Button(confirmText, (_, _) => { _confirmed = true; Close(); }, "DangerButton");
            _ok.Margin = new Thickness(8, 0, 0, 0);
            var cancel = Ui.Button("Cancelar", (_, _) => Close());
            cancel.IsCancel = true;
            cancel.Margin = new Thickness(8, 0, 0, 0);
            var footer = Ui.Row(
                new UIElement[]
                {
                    Ui.Button("Marcar todas", (_, _) => SetAll(true)),
                    Ui.Button("Nenhuma", (_, _) => SetAll(false))
                },
                new UIElement[] { _count, cancel, _ok });
            footer.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var list = new StackPanel();
            // One card per key, built before the window is shown; each card starts its own
            // registry read.
            foreach (var item in keys)
                list.Children.Add(BuildRow(item));
            root.Children.Add(new ScrollViewer
            {
                Content = list,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 6, 0)
            });
            Content = root;
            // Sets the counter for the initial checkbox states, e.g. "2 de 5 chaves marcadas".
            Update();
        }

        /// <summary>
        /// The checkbox starts from item.Selected but stays detached from it, so ticking here
        /// changes nothing until Review copies the state back.
        /// </summary>
        private FrameworkElement BuildRow(FoundItem item)
        {
            var box = new CheckBox
            {
                IsChecked = item.Selected,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 10, 0)
            };
            // Handles Click rather than Checked, so SetAll's programmatic changes do not call
            // Update once per box; SetAll calls Update once itself.
            box.Click += (_, _) => Update();
            _rows.Add((item, box));

            var name = Ui.Label(item.Name, 13, FontWeights.SemiBold);
            var path = Ui.Label(item.Path, 11, brush: "TextSecondaryBrush");
            path.ToolTip = item.Path;
            var info = Ui.Label(
                Loc.T(item.Location) + " · " + Loc.T("Confiança") + " " + Loc.T(item.ConfidenceText).ToLowerInvariant()
              + " · " + Loc.T(item.Reason), 11, brush: "TextTertiaryBrush");

            // Placeholder text until the background read below replaces it.
            var facts = Ui.Label(Loc.T("Lendo a chave…"), 11, brush: "TextSecondaryBrush");
            var content = new TextBlock
            {
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            content.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            // Hidden until the toggle opens it; NoWrap on the inner text keeps each value on one
            // line.
            var contentBox = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 2, 10, 8),
                Margin = new Thickness(0, 6, 0, 0),
                Child = content,
                Visibility = Visibility.Collapsed
            };
            contentBox.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            var toggle = Ui.Button("Ver o que tem dentro", null);
            toggle.Padding = new Thickness(8, 2, 8, 2);
            toggle.FontSize = 11;
            toggle.Margin = new Thickness(0, 6, 0, 0);
            toggle.HorizontalAlignment = HorizontalAlignment.Left;
            // Flips the content box and renames the button to match the new state.
            toggle.Click += (_, _) =>
            {
                bool open = contentBox.Visibility != Visibility.Visible;
                contentBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = Loc.T(open ? "Esconder" : "Ver o que tem dentro");
            };

            // A leitura de cada chave acontece só quando esta tela abre, fora
            // da UI. Se a chave ainda não tinha tamanho, o lido vai para
            // item.Size.
            _ = Task.Run(() => RegistryPeek.Of(item.Path, 12))
                .ContinueWith(t =>
                {
                    // A faulted read is treated the same as a missing key, so the error itself is
                    // never shown.
                    var peek = t.IsFaulted ? null : t.Result;
                    if (peek == null || !peek.Exists)
                    {
                        facts.Text = Loc.T("Esta chave já não existe.");
                        toggle.Visibility = Visibility.Collapsed;
                        return;
                    }
                    if (item.Size == null)
                        item.Size = peek.Bytes;

                    // Singular or plural is picked for each count: 3 values and 1 subkey read as
                    // "3 valores · 1 subchave", followed by the size.
                    var factList = new List<string>
                    {
                        peek.TotalValues == 1 ? Loc.T("1 valor") : Loc.T("{0} valores", peek.TotalValues),
                        peek.TotalKeys == 1 ? Loc.T("1 subchave") : Loc.T("{0} subchaves", peek.TotalKeys),
                        Format.Bytes(peek.Bytes)
                    };
                    // The last-write date uses the current culture's short date pattern ("d").
                    if (peek.LastWrite != null)
                        factList.Add(Loc.T("alterada em {0}", peek.LastWrite.Value.ToString("d")));
                    facts.Text = string.Join(" · ", factList);
                    // An empty Lines list shows an empty-key note instead of a blank box.
                    content.Text = peek.Lines.Count == 0 ? Loc.T("(chave vazia)") : string.Join("\n", peek.Lines);

                    // The admin note is appended after the joined facts, so it always ends the
                    // line.
                    if (Remover.NeedsAdmin(item))
                        facts.Text += " · 🔒 " + Loc.T("pede administrador");
                }, TaskScheduler.FromCurrentSynchronizationContext());

            var texts = Ui.V(name, path, Ui.M(info, 0, 2, 0, 0), Ui.M(facts, 0, 2, 0, 0), toggle, contentBox);

            var layout = new DockPanel();
            DockPanel.SetDock(box, Dock.Left);
            layout.Children.Add(box);
            layout.Children.Add(texts);
            var card = Ui.Card(layout, new Thickness(12, 10, 12, 10));
            card.Margin = new Thickness(0, 0, 0, 8);
            return card;
        }

        /// <summary>
        /// Changes only the checkboxes; the items are updated later, in Review, after confirmation.
        /// </summary>
        private void SetAll(bool on)
        {
            foreach (var row in _rows)
                row.Box.IsChecked = on;
            Update();
        }

        private void Update()
        {
            // IsChecked is a nullable bool, so only a definite true counts as marked.
            int marked = _rows.Count(r => r.Box.IsChecked == true);
            _count.Text = Loc.T("{0} de {1} chaves marcadas", marked, _rows.Count) + "   ";
        }

        // Abre a revisão para as chaves dadas e aplica a escolha de volta em
        // FoundItem.Selected. False = a pessoa desistiu.
        public static bool Review(Window owner, List<FoundItem> keys, string confirmText = "Continuar")
        {
            // With no keys there is nothing to decide, so it returns true without opening a
            // window.
            if (keys.Count == 0) return true;
            var win = new RegistryReviewWindow(keys, confirmText);
            // The owner is set only when it is loaded; otherwise the dialog centers on the screen
            // instead.
            if (owner != null && owner.IsLoaded) win.Owner = owner;
            else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.ShowDialog();
            // Closing without the confirm button returns false and leaves every item's Selected
            // flag unchanged.
            if (!win._confirmed) return false;
            foreach (var row in win._rows)
                row.Item.Selected = row.Box.IsChecked == true;
            return true;
        }
    }
}
