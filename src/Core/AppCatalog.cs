/*
 * Builds the list of installed programs from the registry uninstall entries and launches their
 * uninstallers. Scan reads the machine-wide 64-bit and 32-bit locations and the current user's
 * location through Read. Read drops system components, updates, hotfixes and entries with neither
 * an uninstaller nor a folder, then fills one InstalledApp per remaining entry. When an entry has
 * no usable folder, GuessLocation derives one from the icon or the uninstaller path. SplitCommand
 * separates an executable from its arguments and is shared by GuessLocation and StartUninstaller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PCLimpo.Core
{
    // Lê o Windows Apps & features (Programas e Recursos).
    public static class AppCatalog
    {
        public const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// On 64-bit Windows, 32-bit installers register under WOW6432Node; Read opens the 64-bit
        /// view, so this path has to be read explicitly.
        /// </summary>
        public const string UninstallPath32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        public static List<InstalledApp> Scan()
        {
            var list = new List<InstalledApp>();
            Read(RegistryHive.LocalMachine, UninstallPath, "HKLM", false, list);
            if (Environment.Is64BitOperatingSystem)
                Read(RegistryHive.LocalMachine, UninstallPath32, "HKLM", false, list);
            // HKCU entries are read last and marked per-user, so they come after machine entries
            // within any duplicate group.
            Read(RegistryHive.CurrentUser, UninstallPath, "HKCU", true, list);

            // Duplicates are keyed by lowercased "name|version", and a null version counts as
            // empty. Within a group, an entry that has an UninstallString is ranked first. Among
            // equals, the stable sort keeps read order, so the first HKLM entry wins.
            return list.GroupBy(a => (a.Name + "|" + a.Version).ToLowerInvariant())
                       .Select(g => g.OrderByDescending(a => !string.IsNullOrEmpty(a.UninstallString)).First())
                       .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
        }

        /// <summary>
        /// Appends to apps in registry order. A failure to open the hive or path is swallowed, and
        /// apps is left as it was.
        /// </summary>
        private static void Read(RegistryHive hive, string path, string hiveName, bool perUser, List<InstalledApp> apps)
        {
            try
            {
                // The 64-bit view stops a 32-bit process from being redirected to WOW6432Node when
                // it reads UninstallPath.
                using (var baseKey = RegistryKey.OpenBaseKey(hive,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var key = baseKey.OpenSubKey(path))
                {
                    if (key == null) return;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        try
                        {
                            using (var k = key.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                var name = (k.GetValue("DisplayName") as string)?.Trim();
                                if (string.IsNullOrEmpty(name)) continue;

                                // Pula atualizações, hotfixes e componentes de sistema
                                if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;
                                // Entries that name a parent key belong to another product and are
                                // skipped.
                                if (k.GetValue("ParentKeyName") != null) continue;
                                var rt = k.GetValue("ReleaseType") as string ?? "";
                                // Substring test, so a ReleaseType such as "Security Update" or
                                // "Hotfix" is excluded.
                                if (rt.IndexOf("update", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    rt.IndexOf("hotfix", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if (Regex.IsMatch(name, @"^(Security Update|Update for|Hotfix for)\b", RegexOptions.IgnoreCase)) continue;

                                var uninstall = k.GetValue("UninstallString") as string;
                                // entradas sem nada para desinstalar e sem local são ruído
                                if (string.IsNullOrEmpty(uninstall) && string.IsNullOrEmpty(k.GetValue("InstallLocation") as string))
                                    continue;

                                var app = new InstalledApp
                                {
                                    Name = name,
                                    Version = (k.GetValue("DisplayVersion") as string)?.Trim(),
                                    Publisher = (k.GetValue("Publisher") as string)?.Trim(),
                                    InstallLocation = CleanPath(k.GetValue("InstallLocation") as string),
                                    UninstallString = uninstall,
                                    QuietUninstallString = k.GetValue("QuietUninstallString") as string,
                                    DisplayIcon = k.GetValue("DisplayIcon") as string,
                                    RegistryKey = hiveName + "\\" + path + "\\" + sub,
                                    IsMsi = k.GetValue("WindowsInstaller") is int wi && wi == 1,
                                    PerUser = perUser
                                };
                                // EstimatedSize is stored in kilobytes; multiplying by 1024L
                                // widens to long. For example, 2048 gives 2,097,152 bytes, and no
                                // int overflow occurs for large values.
                                if (k.GetValue("EstimatedSize") is int kb && kb > 0)
                                    app.Size = kb * 1024L;
                                // Only exact yyyyMMdd text parses, for example "20230115". A
                                // missing value or any other format leaves InstallDate unset.
                                if (DateTime.TryParseExact(k.GetValue("InstallDate") as string, "yyyyMMdd", null,
                                        System.Globalization.DateTimeStyles.None, out var d))
                                    app.InstallDate = d;

                                // Runs only when CleanPath rejected or found no InstallLocation.
                                if (string.IsNullOrEmpty(app.InstallLocation))
                                    app.InstallLocation = GuessLocation(app);
                                apps.Add(app);
                            }
                        }
                        // uma entrada que não dá para abrir ou ler fica de fora; as outras do hive continuam
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static string CleanPath(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            // Quotes, surrounding spaces and a trailing backslash are removed after environment
            // variables are expanded.
            p = Environment.ExpandEnvironmentVariables(p.Trim().Trim('"')).TrimEnd('\\');
            // Very short results are treated as no folder: "C:\" becomes "C:", which has length 2
            // and returns null.
            if (p.Length <= 3) return null;
            return p;
        }

        // Deduz a pasta do programa a partir do ícone ou do desinstalador
        private static string GuessLocation(InstalledApp app)
        {
            // The icon path is tried before the uninstaller's executable. The first one that
            // yields an acceptable folder is returned.
            foreach (var raw in new[] { app.DisplayIcon, ExecutableOf(app.UninstallString) })
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var candidate = raw.Trim().Trim('"');
                // Icon values often carry a resource index, as in "C:\App\app.exe,0". The check
                // comma > 2 keeps a comma inside the first few characters from cutting the path.
                int comma = candidate.LastIndexOf(',');
                if (comma > 2) candidate = candidate.Substring(0, comma).Trim('"');
                candidate = Environment.ExpandEnvironmentVariables(candidate);
                // An msiexec path points at the system installer, not the program, so that source
                // is skipped.
                if (candidate.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                var dir = Path.GetDirectoryName(candidate);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                if (!Protection.CanRemove(dir).Ok) continue;
                var leaf = Path.GetFileName(dir).ToLowerInvariant();
                if (leaf == "bin" || leaf == "uninstall" || leaf == "uninst")
                    dir = Path.GetDirectoryName(dir);
                // Installer caches under Package Cache or \Installer are not the program's own
                // folder, so the next source is tried instead; so is a parent that
                // Protection.CanRemove rejects.
                if (!string.IsNullOrEmpty(dir) && Protection.CanRemove(dir).Ok &&
                    dir.IndexOf("Package Cache", StringComparison.OrdinalIgnoreCase) < 0 &&
                    dir.IndexOf(@"\Installer", StringComparison.OrdinalIgnoreCase) < 0)
                    return dir;
            }
            // Null means neither source gave a folder that passed every check.
            return null;
        }

        public static string ExecutableOf(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            SplitCommand(command, out var exe, out _);
            return exe;
        }

        public static void SplitCommand(string command, out string exe, out string args)
        {
            command = Environment.ExpandEnvironmentVariables(command.Trim());
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                // An opening quote with no closing quote makes the whole command, without quotes,
                // the executable, with empty args.
                exe = end > 0 ? command.Substring(1, end - 1) : command.Trim('"');
                args = end > 0 ? command.Substring(end + 1).Trim() : "";
            }
            else
            {
                int m = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (m > 0)
                {
                    exe = command.Substring(0, m + 4);
                    args = command.Substring(m + 4).Trim();
                }
                else
                {
                    int sp = command.IndexOf(' ');
                    exe = sp > 0 ? command.Substring(0, sp) : command;
                    args = sp > 0 ? command.Substring(sp + 1) : "";
                }
            }
        }

        // Abre o desinstalador do próprio programa (Windows Installer ou nativo)
        public static Process StartUninstaller(InstalledApp app)
        {
            var cmd = app.UninstallString;
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            SplitCommand(cmd, out var exe, out var args);
            // Covers a full msiexec.exe path and the bare "MsiExec" form.
            if (exe.EndsWith("msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
                exe.Equals("MsiExec", StringComparison.OrdinalIgnoreCase))
            {
                // Rewrites the install switch to the remove switch, so "/I{ABC}" becomes
                // "/X{ABC}". Other switches are left untouched.
                args = Regex.Replace(args, @"/I\s*\{", "/X{", RegexOptions.IgnoreCase);
                exe = "msiexec.exe";
            }
            // With shell execute, a bare "msiexec.exe" is resolved by the system rather than by
            // the working directory.
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true };
            // GetDirectoryName can throw on malformed paths; in that case the working directory
            // keeps its default.
            try { psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? ""; } catch { }
            return Process.Start(psi);
        }
    }
}
