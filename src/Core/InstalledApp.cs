/*
 * Holds one uninstall entry as bindable data for a WPF list. It keeps the registry fields, a
 * lazily measured Size that notifies both Size and SizeText, and derived text such as Subtitle,
 * Warning and the protection flag. It also locates the program on disk: SizeFolder picks a folder
 * to measure, MainExecutable guesses the main .exe, and RunningProcesses matches live processes
 * under the install folder. The icon comes from DisplayIcon, else the main executable, else the
 * generic icon.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PCLimpo.Core
{
    /// <summary>Um programa listado no Adicionar/Remover Programas do Windows.</summary>
    public class InstalledApp : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string InstallLocation { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string DisplayIcon { get; set; }
        public string RegistryKey { get; set; }
        public bool IsMsi { get; set; }
        public bool PerUser { get; set; }       // instalado para este usuário (HKCU) — não precisa de admin
        public DateTime? InstallDate { get; set; }
        private long? _size;                    // null = ainda calculando (evita varrer pasta gigante na UI)
        /// <summary>
        /// Setting Size also notifies SizeText, because that text is computed from Size and has no
        /// setter of its own.
        /// </summary>
        public long? Size { get { return _size; } set { _size = value; Raise("Size"); Raise("SizeText"); } }
        /// <summary>
        /// Three states: null shows "…" while measuring, 0 shows "—", and a positive count goes
        /// through Format.Bytes.
        /// </summary>
        public string SizeText { get { return Size.HasValue ? (Size.Value > 0 ? Format.Bytes(Size.Value) : "—") : "…"; } }

        /// <summary>
        /// Pasta usada para medir o tamanho: a de instalação ou, sem ela, a do ícone do programa. Nunca uma raiz
        /// do sistema (Windows, Arquivos de Programas, AppData, ProgramData), que somaria outros programas.
        /// </summary>
        public string SizeFolder()
        {
            // An existing install folder wins outright, even if it is one of the system roots
            // checked below.
            if (!string.IsNullOrEmpty(InstallLocation) && Directory.Exists(InstallLocation)) return InstallLocation;
            try
            {
                // Strips an icon index and quotes, e.g. "C:\App\app.exe",0 becomes C:\App\app.exe;
                // with no file behind it, there is no folder.
                string icon = (DisplayIcon ?? "").Split(',')[0].Trim('"', ' ');
                if (icon.Length == 0 || !File.Exists(icon)) return null;
                string dir = Path.GetDirectoryName(icon);
                foreach (string raiz in new[] { Protection.ProgramFiles, Protection.ProgramFilesX86, Protection.Windows,
                                                 Protection.LocalAppData, Path.Combine(Protection.LocalAppData, "Programs"), Protection.AppData, Protection.ProgramData })
                {
                    // An exact match on a root, ignoring a trailing backslash, means the icon sits
                    // directly in it, and measuring that would sum unrelated programs.
                    if (string.Equals(dir.TrimEnd('\\'), raiz.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return null;
                }
                // Anything below Windows is refused as well, whereas the other roots still allow
                // subfolders such as Program Files\App.
                if (dir.StartsWith(Protection.Windows + "\\", StringComparison.OrdinalIgnoreCase)) return null;
                return dir;
            }
            catch { return null; }
        }

        public string Subtitle
        {
            get
            {
                var parts = new List<string>();
                // Version 1.2 from publisher X, when protected, gives "v1.2 · X · Sistema", with
                // the last part translated; empty parts are skipped.
                if (!string.IsNullOrEmpty(Version)) parts.Add("v" + Version);
                if (!string.IsNullOrEmpty(Publisher)) parts.Add(Publisher);
                if (IsProtected) parts.Add(Localization.T("Sistema"));
                return string.Join(" · ", parts);
            }
        }

        /// <summary>Alerta curto (mas honesto) sobre o que pode acontecer se remover — sem censurar a escolha do usuário.</summary>
        public string Warning
        {
            get
            {
                string n = (Name ?? "").ToLowerInvariant();
                // Checks run in order and the first match wins, so a name containing both
                // "runtime" and "driver" gets the shared-component text.
                if (n.Contains("visual c++") || n.Contains("redistributable") || n.Contains(".net") || n.Contains("directx") || n.Contains("runtime") || n.Contains("webview2"))
                    return "Componente usado por outros programas. Remover pode fazer outros apps pararem de abrir.";
                if (n.Contains("driver") || n.Contains("chipset") || n.Contains("graphics") || n.Contains("realtek") || n.Contains("nvidia") || n.Contains("amd software") || n.Contains("intel®") || n.Contains("intel(r)"))
                    return "Parece ser um driver. Remover pode desativar vídeo, som ou rede.";
                if (n.Contains("antivirus") || n.Contains("antivírus") || n.Contains("security") || n.Contains("defender"))
                    return "Software de segurança: use o desinstalador oficial e reinicie depois.";
                return null;
            }
        }

        /// <summary>Programas críticos do PRÓPRIO Windows (e o próprio PCLimpo) — remover pode deixar o computador instável.</summary>
        public bool IsProtected
        {
            get
            {
                if ((Name ?? "").IndexOf("PCLimpo", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // Only Microsoft Corporation entries whose names start with Edge, Update Health or
                // Windows count; other Microsoft programs stay unprotected.
                if ((Publisher ?? "").Equals("Microsoft Corporation", StringComparison.OrdinalIgnoreCase))
                {
                    string n = Name ?? "";
                    return n.StartsWith("Microsoft Edge", StringComparison.OrdinalIgnoreCase) ||
                           n.StartsWith("Microsoft Update Health", StringComparison.OrdinalIgnoreCase) ||
                           n.StartsWith("Windows", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }
        }

        private ImageSource _icon;
        /// <summary>Ícone real do programa; cache por linha para não reextrair a cada rolagem.</summary>
        public ImageSource Icon
        {
            // Loaded on first read and kept. A null result is not kept, so LoadIcon runs again on
            // the next read.
            get { return _icon ?? (_icon = LoadIcon()); }
        }

        private ImageSource LoadIcon()
        {
            // A non-empty DisplayIcon is used even if its file is missing; FromExe then falls back
            // to the generic icon.
            if (!string.IsNullOrWhiteSpace(DisplayIcon)) return Icons.FromExe(DisplayIcon);
            string exe = MainExecutable();
            return exe != null ? Icons.FromExe(exe) : Icons.Generic();
        }

        /// <summary>Maior .exe de 1º nível da pasta de instalação (evita unins/update).</summary>
        public string MainExecutable()
        {
            try
            {
                if (string.IsNullOrEmpty(InstallLocation) || !Directory.Exists(InstallLocation)) return null;
                // Only top-level files count. Names starting with "unins" or containing "uninst"
                // or "update" are skipped, and the largest remaining file is taken, or null if
                // none remain.
                return Directory.GetFiles(InstallLocation, "*.exe", SearchOption.TopDirectoryOnly)
                    .Where(f => !Path.GetFileName(f).StartsWith("unins", StringComparison.OrdinalIgnoreCase) &&
                                Path.GetFileName(f).IndexOf("uninst", StringComparison.OrdinalIgnoreCase) < 0 &&
                                Path.GetFileName(f).IndexOf("update", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderByDescending(f => new FileInfo(f).Length)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Processos cujo executável está dentro da pasta de instalação deste programa.</summary>
        public List<System.Diagnostics.Process> RunningProcesses()
        {
            var hits = new List<System.Diagnostics.Process>();
            if (string.IsNullOrEmpty(InstallLocation) || !Directory.Exists(InstallLocation)) return hits;
            // The trailing backslash keeps C:\App from matching C:\AppData\x.exe.
            string prefix = InstallLocation.TrimEnd('\\') + "\\";
            // Very short prefixes, such as "C:\" at 3 characters, are refused so that not every
            // process on a drive matches.
            if (prefix.Length < 8) return hits;
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                // Processes whose path comes back null are skipped.
                string path = Native.ProcessPath(p.Id);
                if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) hits.Add(p);
            }
            return hits;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
