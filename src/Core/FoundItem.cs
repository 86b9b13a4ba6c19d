using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace PCLimpo.Core
{
    /// <summary>
    /// Um item achado pela limpeza. Implementa o mínimo
    /// de INotifyPropertyChanged para a tela atualizar o tamanho conforme
    /// cada um termina de ser medido.
    /// </summary>
    public class FoundItem : INotifyPropertyChanged
    {
        public string Path { get; set; }           // "HKLM\..." para item de registro
        public string? Location { get; set; }      // ex.: "Registro do Windows › HKCU"
        public string? Reason { get; set; }        // por que o item foi achado
        public Confidence Confidence { get; set; }
        public ItemKind Kind { get; set; }

        private bool _selected;
        public bool Selected { get => _selected; set { _selected = value; Raise(); } }

        private long? _size;
        /// <summary>
        /// SizeText depends on Size, so both notifications are raised for the screen to refresh the
        /// text.
        /// </summary>
        public long? Size { get => _size; set { _size = value; Raise(); Raise(nameof(SizeText)); } }

        public string Name
        {
            get
            {
                // Registry paths use the last backslash segment as the name; a path with none
                // gives the whole string.
                if (Kind == ItemKind.Registry) return Path.Substring(Path.LastIndexOf('\\') + 1);
                return System.IO.Path.GetFileName(Path.TrimEnd('\\'));
            }
        }

        public string Title => Kind == ItemKind.InstallFolder ? Name + "  " + Localization.T("(pasta do aplicativo)") : Name;
        public string SizeText => Size is null ? "…" : Format.Bytes(Size.Value);
        public string ConfidenceText => Confidence switch
        {
            Confidence.High => "Alta",
            Confidence.Medium => "Média",
            _ => "Baixa",
        };
        /// <summary>
        /// Each " › " part is translated on its own and joined back, so Location must use that
        /// exact separator.
        /// </summary>
        public string LocationText => string.Join(" › ", (Location ?? "").Split(new[] { " › " }, StringSplitOptions.None).Select(Localization.T));
        public string ReasonText => Localization.T(ConfidenceText) + " · " + Localization.T(Reason ?? "");
        public bool NeedsAdmin => Remover.NeedsAdmin(this);

        // -- preview de ícone ---------------------------------------------

        // Carregado só quando a tela pede, e guardado.
        private ImageSource? _icon;
        /// <summary>
        /// Lazily loaded once; a null result is not cached and will be asked for again.
        /// </summary>
        public ImageSource? Icon => _icon ?? (_icon = Icons.ForPath(Path, Kind));

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>Pedido de remoção: arquivos, chaves e pasta de cópia de segurança.</summary>
    [DataContract]
    public class RemovalRequest
    {
        [DataMember] public List<string> Files = new();
        [DataMember] public List<string> Registry = new();
        [DataMember] public string? BackupDir;
    }
}
