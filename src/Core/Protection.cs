using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCLimpo.Core
{
    /// <summary>
    /// Decide o que pode ser removido, tanto no disco quanto no registro.
    /// Caminhos da máquina em que o app roda. Calculados aqui, uma vez, por segurança.
    /// </summary>
    public static class Protection
    {
        private static string Env(Environment.SpecialFolder f) =>
            Environment.GetFolderPath(f).TrimEnd('\\');

        public static readonly string Windows = Env(Environment.SpecialFolder.Windows);
        public static readonly string ProgramFiles = Env(Environment.SpecialFolder.ProgramFiles);
        public static readonly string ProgramFilesX86 = Env(Environment.SpecialFolder.ProgramFilesX86);
        public static readonly string ProgramData = Env(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string AppData = Env(Environment.SpecialFolder.ApplicationData);
        public static readonly string LocalAppData = Env(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string UserProfile = Env(Environment.SpecialFolder.UserProfile);
        public static readonly string LocalLow = Path.Combine(UserProfile, "AppData\\LocalLow");
        public static readonly string SystemDrive =
            Path.GetPathRoot(Windows).TrimEnd('\\');

        private static readonly string OwnDir =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        // Tudo que começa com um destes caminhos é do Windows.
        private static readonly string[] ForbiddenPrefixes = new[]
        {
            Windows + "\\",
            SystemDrive + "\\Recovery",
            SystemDrive + "\\System Volume Information",
            SystemDrive + "\\$Recycle.Bin",
            SystemDrive + "\\Boot",
            SystemDrive + "\\EFI",
            ProgramFiles + "\\WindowsApps",
            ProgramFiles + "\\Windows Defender",
            ProgramFiles + "\\Windows Security",
            ProgramFiles + "\\Common Files\\microsoft shared",
            ProgramData + "\\Microsoft\\Windows\\",
            ProgramData + "\\Microsoft\\Windows Defender",
            LocalAppData + "\\Microsoft\\Windows\\",
            AppData + "\\Microsoft\\Windows\\",
            LocalAppData + "\\Packages\\Microsoft.",
        };

        // Pastas-raiz que não podem ser esvaziadas nem removidas.
        // Removível = só o que está DENTRO.
        private static readonly HashSet<string> ForbiddenExact = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SystemDrive, SystemDrive + "\\",
            Windows, ProgramFiles, ProgramFilesX86, ProgramData,
            UserProfile, AppData, LocalAppData, LocalLow,
            Path.Combine(LocalAppData, "Programs"),      // instalações por usuário dos programas
            Path.Combine(LocalAppData, "Temp"),
            Path.Combine(ProgramFiles, "Common Files"),
            Path.Combine(ProgramFilesX86, "Common Files"),
            Path.Combine(UserProfile, "Desktop"),
            Path.Combine(UserProfile, "Documents"),
            Path.Combine(UserProfile, "Downloads"),
            Path.Combine(UserProfile, "AppData"),
            Path.Combine(AppData, "Microsoft"),
            Path.Combine(LocalAppData, "Microsoft"),
            Path.Combine(ProgramData, "Microsoft"),
            Path.Combine(LocalAppData, "Packages"),
            Path.Combine(AppData, "Microsoft\\Windows\\Start Menu\\Programs"),
            Path.Combine(ProgramData, "Microsoft\\Windows\\Start Menu\\Programs"),
        };

        // O que estiver diretamente num destes lugares pode ser removido.
        private static readonly HashSet<string> AllowedParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(Windows, "Temp"),
            Path.Combine(Windows, "Prefetch"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent\\AutomaticDestinations"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent\\CustomDestinations"),
            Path.Combine(LocalAppData, "Microsoft\\Windows\\WER\\ReportArchive"),
            Path.Combine(LocalAppData, "Microsoft\\Windows\\WER\\ReportQueue"),
        };

        // Destes, só se removem arquivos, nunca as pastas que estão dentro.
        private static readonly HashSet<string> FilesOnlyParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.Combine(Windows, "Prefetch"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent\\AutomaticDestinations"),
            Path.Combine(AppData, "Microsoft\\Windows\\Recent\\CustomDestinations"),
        };

        /// <summary>Diz se o caminho pode ser removido e, se não, por quê.</summary>
        public static (bool Ok, string? Reason) CanRemove(string rawPath)
        {
            // Empty or blank input is refused before any path work, so every later check sees real
            // text.
            if (string.IsNullOrWhiteSpace(rawPath))
                return (false, "Caminho inválido");

            // Caracteres proibidos em Windows: recusa sem discutir.
            if (rawPath.Any(c => char.IsControl(c) || c == '"' || c == '|' || c == '<' || c == '>'))
                return (false, "Nome com caracteres inválidos");

            // UNC paths start with two backslashes (or forward slashes, which GetFullPath turns into
            // backslashes) and are refused here, before GetFullPath could turn them into something
            // that passes the drive checks.
            if (rawPath.Replace('/', '\\').StartsWith(@"\\"))
                return (false, "Caminhos de rede não são removidos");

            string path;
            // GetFullPath resolves "..", relative parts and forward slashes, so every list below
            // compares against one canonical form without a trailing backslash.
            try { path = Path.GetFullPath(rawPath).TrimEnd('\\'); }
            catch { return (false, "Caminho inválido"); }

            // Needs at least a drive and two levels, e.g. "C:\a\b"; "C:\a" has one backslash and
            // is refused, so top-level folders of a drive are never removed.
            if (path.Length < 4 || path.Count(c => c == '\\') < 2)
                return (false, "Caminho inválido");

            var parent = Path.GetDirectoryName(path) ?? "";

            // Allowed parents are checked before the forbidden prefixes on purpose: Windows\Temp
            // and Recent sit under forbidden prefixes and would otherwise always be refused.
            if (AllowedParents.Contains(parent) && !ForbiddenExact.Contains(path))
            {
                // No Prefetch e nos itens recentes, pastas não são removidas.
                if (FilesOnlyParents.Contains(parent) && Directory.Exists(path))
                    return (false, "Pasta do sistema");
                // Only direct children qualify, because parent is the immediate directory; deeper
                // items fall through to the normal checks.
                return (true, null);
            }

            // Exact roots are refused but their contents are not, so "…\Downloads\x" still passes
            // this line.
            if (ForbiddenExact.Contains(path))
                return (false, "Pasta do sistema");

            // Prefixes ending in a backslash match that folder and what is inside it; the others
            // also match sibling names that share the start, e.g. "Boot" also covers
            // "C:\BootStuff".
            if (ForbiddenPrefixes.Any(p => (path + "\\").StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return (false, "Área protegida do Windows");

            // Refuses the app folder, any folder that contains it, and any path containing the
            // product name anywhere, even in an unrelated folder.
            if (path.Equals(OwnDir, StringComparison.OrdinalIgnoreCase) ||
                OwnDir.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase) ||
                path.IndexOf("PCLimpo", StringComparison.OrdinalIgnoreCase) >= 0)
                return (false, "O próprio PCLimpo");

            // Arquivo de sistema e ponto de junção não são removidos.
            try
            {
                // Runs last because it touches the disk; a missing path throws and is still
                // returned as removable.
                var attr = File.GetAttributes(path);
                // System attribute blocks files only; folders with System set continue to the
                // reparse check.
                if ((attr & FileAttributes.System) != 0 && (attr & FileAttributes.Directory) == 0)
                    return (false, "Arquivo de sistema");
                // A reparse point (junction or symlink) is refused so removal never follows it
                // into its target.
                if ((attr & FileAttributes.ReparsePoint) != 0)
                    return (false, "Link simbólico (ignorado)");
            }
            catch { /* se não dá para ler, a própria remoção dirá */ }

            // Anything not caught above is allowed; this is a deny-list, not an allow-list.
            return (true, null);
        }

        // Chaves do Windows que nunca são removidas.
        private static readonly string[] ForbiddenRegistryPrefixes = new[]
        {
            @"HKLM\SOFTWARE\Microsoft",
            @"HKLM\SOFTWARE\WOW6432Node\Microsoft",
            @"HKLM\SOFTWARE\Classes",
            @"HKLM\SOFTWARE\Policies",
            @"HKLM\SYSTEM",
            @"HKCU\Software\Microsoft",
            @"HKCU\Software\Classes",
            @"HKCU\Software\Policies",
            @"HKLM\SOFTWARE\WOW6432Node\Classes",
            @"HKLM\SOFTWARE\WOW6432Node\Policies",
        };

        // As únicas três raízes permitidas. E ainda exigimos um nome de
        // produto depois delas, não o item em si.
        private static readonly string[] AllowedUninstallRoots = new[]
        {
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
            @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\",
        };

        public static (bool Ok, string? Reason) CanRemoveRegistry(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Any(c => char.IsControl(c) || c == '"'))
                return (false, "Chave inválida");

            // Checked before the forbidden prefixes, because the Uninstall roots lie under
            // HKLM\SOFTWARE\Microsoft; the length test demands a name after the root, so the root
            // itself is not allowed.
            if (AllowedUninstallRoots.Any(r => key.StartsWith(r, StringComparison.OrdinalIgnoreCase) && key.Length > r.Length))
                return (true, null);

            // Only the hives that Registries.Split opens (HKLM, HKLM32, HKCU) are handled, so
            // HKCR, HKU and the long HKEY_ names are refused instead of missing the list below.
            if (!Registries.Split(key, out _, out _, out _))
                return (false, "Chave inválida");

            // Keys like "HKCU\Software" have one backslash and are refused as roots.
            if (key.Count(c => c == '\\') < 2)
                return (false, "Chave raiz do registro");

            // Prefix match without a trailing separator, so "HKLM\SOFTWARE\MicrosoftX" is also
            // refused. HKLM32 is compared in its HKLM form.
            var regExeForm = Registries.RegExePath(key);
            if (ForbiddenRegistryPrefixes.Any(p => regExeForm.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return (false, "Chave protegida do Windows");

            if (key.IndexOf("PCLimpo", StringComparison.OrdinalIgnoreCase) >= 0)
                return (false, "O próprio PCLimpo");

            return (true, null);
        }
    }
}
