using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PCLimpo.Core
{
    /// <summary>Um alvo de limpeza de cache — um navegador (perfis juntos) ou um programa.</summary>
    public class CacheGroup : INotifyPropertyChanged
    {
        public string Name { get; set; }
        /// <summary>Categoria (chave de tradução): Navegadores, Comunicação, Mídia…</summary>
        public string Category { get; set; }
        /// <summary>Caminho de um .exe dentro da pasta do programa, pra pegar o ícone real.</summary>
        public string IconSource { get; set; }
        /// <summary>Detail fixo exibido no lugar do subtitle auto-gerado (ex.: Lixeira).</summary>
        public string Detail { get; set; }
        /// <summary>Tem itens que só o admin consegue apagar; com tamanho 0 a coluna mostra "—".</summary>
        public bool AdminOnly { get; set; }
        public string DisplayName { get { return Localization.T(Name); } }
        public string CategoryText { get { return Localization.T(Category); } }

        /// <summary>
        /// New groups start selected for cleaning.
        /// </summary>
        private bool _selected = true;
        public bool Selected { get { return _selected; } set { _selected = value; Raise(); } }

        private bool _includeCookies;
        /// <summary>Também limpa os cookies do perfil, junto do cache.</summary>
        public bool IncludeCookies { get { return _includeCookies; } set { _includeCookies = value; Raise(); Raise("Subtitle"); } }

        /// <summary>Processos conferidos por nome pra saber se o programa está aberto.</summary>
        public string[] ProcessNames { get; set; } = new string[0];

        private long? _size;
        /// <summary>null = ainda calculando.</summary>
        public long? Size { get { return _size; } set { _size = value; Raise(); Raise("SizeText"); } }
        /// <summary>Cookies do grupo, em bytes.</summary>
        public long? CookieSize { get; set; }

        /// <summary>Coluna Tamanho — "—" pra item só de admin com tamanho 0; "…" enquanto
        /// ainda calcula.</summary>
        public string SizeText {
            get {
                // The admin-only check comes before the null check, so a size of 0 shows "—" but a
                // null size still falls through to "…" while the calculation is pending.
                if (AdminOnly && Size == 0) return "—";
                if (Size == null) return "…";
                return Format.Bytes(Size.Value);
            }
        }
        /// <summary>
        /// Items and CookieItems are plain lists, so adding to them raises no change for
        /// HasCookies, Subtitle or Icon.
        /// </summary>
        public bool HasCookies { get { return CookieItems.Count > 0; } }

        /// <summary>Linha secundária — o detalhe fixo, a pasta única ou quantas pastas de
        /// cache tem.</summary>
        public string Subtitle {
            get {
                // A fixed Detail wins over the folder-based text; with exactly one folder the
                // profile path is shortened to %USERPROFILE%.
                string cache = Detail != null ? Localization.T(Detail)
                    : (Items.Count == 0 ? Localization.T("Sem cache")
                        : Items.Count == 1 ? Items[0].Path.Replace(Protection.UserProfile, "%USERPROFILE%")
                        : Localization.T("{0} pastas de cache", Items.Count));
                if (!IncludeCookies) return cache;
                return cache + " · " + Localization.T("+ cookies autorizados");
            }
        }

        private bool _running;
        /// <summary>Processo do grupo rodando agora.</summary>
        public bool IsRunning { get { return _running; } set { _running = value; Raise(); Raise("StatusText"); } }
        /// <summary>
        /// StatusText depends only on IsRunning, which is why the IsRunning setter raises it.
        /// </summary>
        public string StatusText { get { return Localization.T(IsRunning ? "● Aberto" : "Pronto para limpar"); } }

        public void RefreshRunning()
        {
            // One lookup per process name, stopping at the first that has any running instance; an
            // empty ProcessNames always gives false.
            IsRunning = ProcessNames.Any(n => System.Diagnostics.Process.GetProcessesByName(n).Length > 0);
        }

        /// <summary>Ícone do grupo: o próprio .exe do programa quando há (IconSource), senão o
        /// da primeira pasta de cache.</summary>
        private ImageSource _icon;
        /// <summary>
        /// Computed once on first read and cached; with no IconSource and no Items, the lookup runs
        /// on an empty path.
        /// </summary>
        public ImageSource Icon { get { return _icon ?? (_icon = IconSource != null ? Icons.FromExe(IconSource) : Icons.ForPath(Items.FirstOrDefault()?.Path ?? "", ItemKind.Folder)); } }

        public List<FoundItem> Items { get; set; } = new List<FoundItem>();
        public List<FoundItem> CookieItems { get; set; } = new List<FoundItem>();

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string name = null)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
