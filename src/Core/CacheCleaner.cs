/*
 * Builds a per-program list of cache, temp, recent-file, crash-report and shader-cache paths from
 * a fixed table, expands environment variables and asterisk segments into real paths, and packs
 * them into selectable CacheGroup objects. Scan drives everything: for each Target it runs every
 * path pattern through Glob, applies the 24-hour age rule and the SkipInTemp names to
 * contents-only folders, removes nested duplicates and paths Protection refuses, and gathers
 * cookie files separately. Admin-only folders it cannot list are kept as wildcard patterns, and
 * ExpandPending turns those patterns back into files later. All tables are static and only read
 * after initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCLimpo.Core
{
    /// <summary>
    /// Onde os programas guardam o que baixaram. Cada programa tem suas pastas.
    /// </summary>
    public static class CacheCleaner
    {
        // Chromium guarda o cache em vários pontos do perfil.
        private static readonly string[] ChromiumProfileCaches = {
            "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
            "GPUPersistentCache", "Service Worker\\ScriptCache"
        };
        /// <summary>
        /// These sit directly under the User Data folder rather than inside each profile, so
        /// Chromium joins them without the asterisk segment.
        /// </summary>
        private static readonly string[] ChromiumRootCaches = {
            "GrShaderCache", "ShaderCache", "GraphiteDawnCache", "GPUPersistentCache"
        };
        /// <summary>
        /// Entries are relative to an Electron app's data folder; some are nested, such as the
        /// completed reports under Crashpad.
        /// </summary>
        private static readonly string[] ElectronCaches = {
            "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "CachedData", "Crashpad\\completed"
        };

        /// <summary>
        /// One row of the table. A path ending in a backslash means only the folder's old contents
        /// are taken, not the folder itself. Optional leaves the group unselected. AdminOnly lets
        /// Scan keep unlistable paths as patterns instead of dropping them.
        /// </summary>
        private class Target
        {
            public string Name, Category;
            public string[] Processes = Array.Empty<string>();
            public string[] Paths = Array.Empty<string>();
            public string[] Cookies = Array.Empty<string>();
            public string Icon;
            public string Detail;
            public bool Optional, AdminOnly;
        }

        /// <summary>
        /// Static initializers run in textual order, so this table must stay below
        /// ChromiumProfileCaches, ChromiumRootCaches and ElectronCaches; the helper calls here
        /// would see null arrays otherwise. Table order does not affect output because Scan sorts
        /// the groups.
        /// </summary>
        private static readonly Target[] Targets =
        {
            new Target { Name = "Google Chrome", Category = "Navegador", Processes = new[] { "chrome" },
                Paths = Chromium("%LOCALAPPDATA%\\Google\\Chrome\\User Data"),
                Cookies = ChromiumCookies("%LOCALAPPDATA%\\Google\\Chrome\\User Data"),
                Icon = "%PROGRAMFILES%\\Google\\Chrome\\Application\\chrome.exe" },
            new Target { Name = "Microsoft Edge", Category = "Navegador", Processes = new[] { "msedge" },
                Paths = Chromium("%LOCALAPPDATA%\\Microsoft\\Edge\\User Data"),
                Cookies = ChromiumCookies("%LOCALAPPDATA%\\Microsoft\\Edge\\User Data"),
                Icon = "%PROGRAMFILES(X86)%\\Microsoft\\Edge\\Application\\msedge.exe" },
            new Target { Name = "Brave", Category = "Navegador", Processes = new[] { "brave" },
                Paths = Chromium("%LOCALAPPDATA%\\BraveSoftware\\Brave-Browser\\User Data"),
                Cookies = ChromiumCookies("%LOCALAPPDATA%\\BraveSoftware\\Brave-Browser\\User Data"),
                Icon = "%PROGRAMFILES%\\BraveSoftware\\Brave-Browser\\Application\\brave.exe" },
            new Target { Name = "Vivaldi", Category = "Navegador", Processes = new[] { "vivaldi" },
                Paths = Chromium("%LOCALAPPDATA%\\Vivaldi\\User Data"),
                Cookies = ChromiumCookies("%LOCALAPPDATA%\\Vivaldi\\User Data"),
                Icon = "%LOCALAPPDATA%\\Vivaldi\\Application\\vivaldi.exe" },
            new Target { Name = "Opera", Category = "Navegador", Processes = new[] { "opera" },
                Paths = new[] { "%LOCALAPPDATA%\\Opera Software\\Opera Stable\\Cache", "%APPDATA%\\Opera Software\\Opera Stable\\Code Cache",
                                "%APPDATA%\\Opera Software\\Opera Stable\\GPUCache", "%APPDATA%\\Opera Software\\Opera Stable\\ShaderCache" },
                Cookies = new[] { "%APPDATA%\\Opera Software\\Opera Stable\\Network\\Cookies", "%APPDATA%\\Opera Software\\Opera Stable\\Network\\Cookies-journal" },
                Icon = "%LOCALAPPDATA%\\Programs\\Opera\\opera.exe" },
            new Target { Name = "Opera GX", Category = "Navegador", Processes = new[] { "opera" },
                Paths = new[] { "%LOCALAPPDATA%\\Opera Software\\Opera GX Stable\\Cache", "%APPDATA%\\Opera Software\\Opera GX Stable\\Code Cache",
                                "%APPDATA%\\Opera Software\\Opera GX Stable\\GPUCache", "%APPDATA%\\Opera Software\\Opera GX Stable\\ShaderCache" },
                Cookies = new[] { "%APPDATA%\\Opera Software\\Opera GX Stable\\Network\\Cookies", "%APPDATA%\\Opera Software\\Opera GX Stable\\Network\\Cookies-journal" },
                Icon = "%LOCALAPPDATA%\\Programs\\Opera GX\\opera.exe" },
            new Target { Name = "Firefox", Category = "Navegador", Processes = new[] { "firefox" },
                Paths = new[] { "%LOCALAPPDATA%\\Mozilla\\Firefox\\Profiles\\*\\cache2",
                                "%LOCALAPPDATA%\\Mozilla\\Firefox\\Profiles\\*\\startupCache",
                                "%LOCALAPPDATA%\\Mozilla\\Firefox\\Profiles\\*\\thumbnails",
                                "%LOCALAPPDATA%\\Mozilla\\Firefox\\Profiles\\*\\jumpListCache" },
                Cookies = new[] { "%APPDATA%\\Mozilla\\Firefox\\Profiles\\*\\cookies.sqlite", "%APPDATA%\\Mozilla\\Firefox\\Profiles\\*\\cookies.sqlite-wal" },
                Icon = "%PROGRAMFILES%\\Mozilla Firefox\\firefox.exe" },

            new Target { Name = "Discord", Category = "Comunicação", Processes = new[] { "Discord" },
                Paths = Electron("%APPDATA%\\discord") },
            new Target { Name = "Slack", Category = "Comunicação", Processes = new[] { "slack" },
                Paths = Electron("%APPDATA%\\Slack") },
            new Target { Name = "Microsoft Teams", Category = "Comunicação", Processes = new[] { "ms-teams", "Teams" },
                Paths = Electron("%APPDATA%\\Microsoft\\Teams").Concat(new[] {
                    "%LOCALAPPDATA%\\Packages\\MSTeams_8wekyb3d8bbwe\\LocalCache\\Microsoft\\MSTeams\\EBWebView\\*\\Cache",
                    "%LOCALAPPDATA%\\Packages\\MSTeams_8wekyb3d8bbwe\\LocalCache\\Microsoft\\MSTeams\\EBWebView\\*\\Code Cache",
                    "%LOCALAPPDATA%\\Packages\\MSTeams_8wekyb3d8bbwe\\LocalCache\\Microsoft\\MSTeams\\EBWebView\\*\\GPUCache" }).ToArray() },
            new Target { Name = "WhatsApp", Category = "Comunicação", Processes = new[] { "WhatsApp" },
                Paths = new[] { "%LOCALAPPDATA%\\Packages\\5319275A.WhatsAppDesktop_cv1g1gvanyjgm\\LocalCache\\EBWebView\\*\\Cache",
                                "%LOCALAPPDATA%\\Packages\\5319275A.WhatsAppDesktop_cv1g1gvanyjgm\\LocalCache\\EBWebView\\*\\Code Cache",
                                "%LOCALAPPDATA%\\Packages\\5319275A.WhatsAppDesktop_cv1g1gvanyjgm\\LocalCache\\EBWebView\\*\\GPUCache" } },
            new Target { Name = "Zoom", Category = "Comunicação", Processes = new[] { "Zoom" },
                Paths = new[] { "%APPDATA%\\Zoom\\data\\Cef\\Cache" } },

            new Target { Name = "Spotify", Category = "Mídia", Processes = new[] { "Spotify" },
                Paths = new[] { "%LOCALAPPDATA%\\Spotify\\Data", "%LOCALAPPDATA%\\Spotify\\Browser\\Cache", "%LOCALAPPDATA%\\Spotify\\Browser\\GPUCache" } },

            new Target { Name = "Steam (navegador interno)", Category = "Jogos", Processes = new[] { "steam", "steamwebhelper" },
                Paths = new[] { "%LOCALAPPDATA%\\Steam\\htmlcache" } },
            new Target { Name = "Epic Games Launcher", Category = "Jogos", Processes = new[] { "EpicGamesLauncher" },
                Paths = new[] { "%LOCALAPPDATA%\\EpicGamesLauncher\\Saved\\webcache", "%LOCALAPPDATA%\\EpicGamesLauncher\\Saved\\webcache_4147",
                                "%LOCALAPPDATA%\\EpicGamesLauncher\\Saved\\webcache_4430" } },

            new Target { Name = "Claude", Category = "Produtividade", Processes = new[] { "claude" },
                Paths = Electron("%APPDATA%\\Claude") },
            new Target { Name = "Notion", Category = "Produtividade", Processes = new[] { "Notion" },
                Paths = Electron("%APPDATA%\\Notion") },
            new Target { Name = "Figma", Category = "Produtividade", Processes = new[] { "Figma" },
                Paths = Electron("%APPDATA%\\Figma") },
            new Target { Name = "Obsidian", Category = "Produtividade", Processes = new[] { "Obsidian" },
                Paths = Electron("%APPDATA%\\obsidian") },

            new Target { Name = "Visual Studio Code", Category = "Desenvolvimento", Processes = new[] { "Code" },
                Paths = Electron("%APPDATA%\\Code").Concat(new[] { "%APPDATA%\\Code\\CachedExtensionVSIXs" }).ToArray() },
            new Target { Name = "npm", Category = "Desenvolvimento", Paths = new[] { "%LOCALAPPDATA%\\npm-cache\\_cacache" } },
            new Target { Name = "pip (Python)", Category = "Desenvolvimento", Paths = new[] { "%LOCALAPPDATA%\\pip\\Cache" } },
            new Target { Name = "NuGet", Category = "Desenvolvimento", Paths = new[] { "%LOCALAPPDATA%\\NuGet\\v3-cache", "%LOCALAPPDATA%\\NuGet\\plugins-cache" } },
            new Target { Name = "Yarn", Category = "Desenvolvimento", Paths = new[] { "%LOCALAPPDATA%\\Yarn\\Cache" } },

            new Target { Name = "Arquivos temporários dos programas", Category = "Windows",
                Paths = new[] { "%TEMP%\\" }, Detail = "Sem uso há mais de 24 horas",
                Icon = "%WINDIR%\\System32\\cleanmgr.exe" },
            new Target { Name = "Arquivos temporários do Windows", Category = "Windows",
                Paths = new[] { "%WINDIR%\\Temp\\" }, Detail = "Sem uso há mais de 24 horas", AdminOnly = true,
                Icon = "%WINDIR%\\System32\\cleanmgr.exe" },

            new Target { Name = "Lista de arquivos abertos recentemente", Category = "Windows", Optional = true,
                Paths = new[] { "%APPDATA%\\Microsoft\\Windows\\Recent\\*.lnk", "%APPDATA%\\Microsoft\\Windows\\Recent\\AutomaticDestinations\\*.automaticDestinations-ms",
                                "%APPDATA%\\Microsoft\\Windows\\Recent\\CustomDestinations\\*.customDestinations-ms" },
                Detail = "Só o histórico do Explorador de Arquivos; os arquivos não são tocados",
                Icon = "%WINDIR%\\explorer.exe" },
            new Target { Name = "Dados de abertura rápida de programas", Category = "Windows", Optional = true, AdminOnly = true,
                Paths = new[] { "%WINDIR%\\Prefetch\\*.pf" },
                Detail = "O Windows recria sozinho; pede administrador",
                Icon = "%WINDIR%\\System32\\taskmgr.exe" },

            new Target { Name = "Cache de sombreadores (DirectX)", Category = "Windows",
                Paths = new[] { "%LOCALAPPDATA%\\D3DSCache" } },
            new Target { Name = "Cache de sombreadores NVIDIA", Category = "Windows",
                Paths = new[] { "%LOCALAPPDATA%\\NVIDIA\\DXCache", "%LOCALAPPDATA%\\NVIDIA\\GLCache", "%LOCALAPPDATA%Low\\NVIDIA\\PerDriverVersion\\DXCache" } },
            new Target { Name = "Cache de sombreadores AMD", Category = "Windows",
                Paths = new[] { "%LOCALAPPDATA%\\AMD\\DxCache", "%LOCALAPPDATA%\\AMD\\GLCache", "%LOCALAPPDATA%\\AMD\\DxcCache" } },

            new Target { Name = "Relatórios de erro do Windows", Category = "Windows",
                Paths = new[] { "%LOCALAPPDATA%\\Microsoft\\Windows\\WER\\ReportArchive\\", "%LOCALAPPDATA%\\CrashDumps\\" } },
        };

        /// <summary>
        /// Matched against the bare name of each top-level entry in a temp folder, ignoring case,
        /// both in Scan and ExpandPending.
        /// </summary>
        private static readonly HashSet<string> SkipInTemp = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"PCLimpo" // o próprio instalador é criado na pasta temporária do usuário
        };

        /// <summary>
        /// Example: Chromium("X\\User Data") gives 8 patterns like "X\\User Data\\*\\Cache", where
        /// the asterisk matches every profile folder, plus 4 root patterns like "X\\User
        /// Data\\ShaderCache", for 12 in all.
        /// </summary>
        private static string[] Chromium(string userData)
            => ChromiumProfileCaches.Select(c => userData + "\\*\\" + c).Concat(ChromiumRootCaches.Select(c => userData + "\\" + c)).ToArray();
        /// <summary>
        /// Covers both cookie locations, inside the profile's Network folder and directly in the
        /// profile, each with its journal file.
        /// </summary>
        private static string[] ChromiumCookies(string userData)
            => new[] { userData + "\\*\\Network\\Cookies", userData + "\\*\\Network\\Cookies-journal", userData + "\\*\\Cookies", userData + "\\*\\Cookies-journal" };
        private static string[] Electron(string dir)
            => ElectronCaches.Select(c => dir + "\\" + c).ToArray();

        /// <summary>
        /// Unknown variables stay as written. "%LOCALAPPDATA%Low" works because the expanded Local
        /// folder name gets "Low" appended, giving its LocalLow sibling.
        /// </summary>
        private static string Expand(string p) => Environment.ExpandEnvironmentVariables(p);

        /// <summary>Expande um caminho com asterisco em caminhos reais.</summary>
        public static List<string> Glob(string pattern)
        {
            // Only returned through the early exit, so a bad pattern yields an empty list.
            var results = new List<string>();
            var parts = pattern.Split('\\');
            // A pattern with no backslash, such as a bare drive, has nothing to walk and returns
            // empty.
            if (parts.Length < 2) return results;

            // The first segment is taken as the root, so "C:" becomes "C:\"; patterns are expected
            // to be absolute.
            List<string> current = new List<string> { parts[0] + "\\" };
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                // Empty segments come from doubled or trailing backslashes. With a trailing one
                // the real last segment is not flagged last, so it has to be a directory.
                if (part.Length == 0) continue;
                // Only the final segment may match files; every earlier segment must resolve to
                // directories to carry the walk on.
                bool last = i == parts.Length - 1;
                var next = new List<string>();
                foreach (string dir in current)
                {
                    try
                    {
                        // A segment with an asterisk is handed to the framework as a search
                        // pattern. Example: "...\\Profiles\\*\\cache2" first lists every profile
                        // folder, then keeps those that contain cache2.
                        if (part.Contains("*"))
                        {
                            if (!Directory.Exists(dir)) continue;
                            next.AddRange(last ? Directory.GetFileSystemEntries(dir, part) : Directory.GetDirectories(dir, part));
                        }
                        else
                        {
                            string full = Path.Combine(dir, part);
                            if (last ? (File.Exists(full) || Directory.Exists(full)) : Directory.Exists(full))
                                next.Add(full);
                        }
                    }
                    catch { }
                }
                // Breadth-first walk: once a segment matches nothing, later segments iterate over
                // an empty list and the result is empty.
                current = next;
            }
            return current;
        }

        public static List<CacheGroup> Scan()
        {
            var groups = new List<CacheGroup>();
            foreach (var t in Targets)
            {
                var paths = new List<string>();
                var skipped = new List<string>();
                foreach (string raw in t.Paths)
                {
                    // A trailing backslash selects contents-only mode. It is trimmed before
                    // expansion so Glob resolves the folder itself.
                    bool contentsOnly = raw.EndsWith("\\");
                    string cleaned = Expand(contentsOnly ? raw.TrimEnd('\\') : raw);
                    // Without admin rights, the folder that would be listed is probed first.
                    // Appending "\\x" makes GetDirectoryName return the folder itself, e.g.
                    // "C:\Windows\Temp\x" gives "C:\Windows\Temp". For "...\\Prefetch\\*.pf" it
                    // gives the Prefetch folder.
                    if (t.AdminOnly && !SystemInfo.IsAdmin && !CanList(Path.GetDirectoryName(contentsOnly ? cleaned + "\\x" : cleaned)))
                    {
                        // Only an existing but unreadable folder is kept, as a pattern like
                        // "C:\Windows\Temp\*" or "C:\Windows\Prefetch\*.pf". These are exactly the
                        // two shapes ExpandPending accepts.
                        if (Directory.Exists(Path.GetDirectoryName(contentsOnly ? cleaned + "\\x" : cleaned)))
                            skipped.Add(contentsOnly ? cleaned + "\\*" : cleaned);
                        continue;
                    }
                    foreach (string found in Glob(cleaned))
                    {
                        // Outside contents-only mode, matches are taken whole, with no age check.
                        if (!contentsOnly) { paths.Add(found); continue; }
                        // Contents-only mode needs a folder to enumerate; a file match is ignored.
                        if (!Directory.Exists(found)) continue;
                        try
                        {
                            // Instalador do PCLimpo: fora.
                            foreach (string entry in Directory.EnumerateFileSystemEntries(found))
                                if (!SkipInTemp.Contains(Path.GetFileName(entry))
                                    && (DateTime.Now - (Directory.Exists(entry) ? Directory.GetLastWriteTime(entry) : File.GetLastWriteTime(entry))).TotalHours >= 24)
                                    paths.Add(entry);
                        }
                        catch { }
                    }
                }

                // Nested paths are collapsed before Protection is asked, so a refused parent also
                // hides its children. Skipped patterns are added after this and bypass both
                // filters; they are always marked File because they are patterns, not real paths.
                var items = Unique(paths).Where(p => Protection.CanRemove(p).Ok).Select(p => Item(p, t.Name)).ToList();
                items.AddRange(skipped.Select(p => new FoundItem { Path = p, Kind = ItemKind.File, Location = Path.GetDirectoryName(p), Reason = t.Name, Confidence = Confidence.High, Selected = true }));

                // Cookie patterns go through Glob too, but only real files are kept, without
                // Unique or Protection filtering.
                var cookies = t.Cookies.SelectMany(c => Glob(Expand(c))).Where(File.Exists).Select(p => Item(p, t.Name + " (cookies)")).ToList();

                // A program with no cache items and no cookie files gets no group at all.
                if (items.Count == 0 && cookies.Count == 0) continue;

                // AdminOnly is true only when a pattern was actually skipped. Such groups, and
                // Optional ones, start unselected.
                var group = new CacheGroup
                {
                    Name = t.Name, Category = t.Category, ProcessNames = t.Processes,
                    Items = items, CookieItems = cookies,
                    IconSource = t.Icon != null ? Expand(t.Icon) : null,
                    Detail = t.Detail, AdminOnly = skipped.Count > 0,
                    Selected = !t.Optional && skipped.Count == 0
                };
                group.RefreshRunning();
                groups.Add(group);
            }
            // The list sets display order. A category missing from it gets IndexOf -1 and sorts
            // before all others; within a category, groups sort by name.
            string[] order = { "Navegador", "Comunicação", "Mídia", "Jogos", "Produtividade", "Desenvolvimento", "Windows" };
            return groups.OrderBy(g => Array.IndexOf(order, g.Category)).ThenBy(g => g.Name).ToList();
        }

        private static bool CanList(string dir)
        {
            // Reading one entry is enough to trigger access errors. An empty readable folder
            // counts as listable; a missing folder or null path throws and counts as not listable.
            try { using (var e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator()) e.MoveNext(); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Volta a expandir um padrão que estava na lista para depois de uma reinicialização.
        /// Só aceita os arquivos .pf do Prefetch ou o conteúdo do Temp do Windows.
        /// </summary>
        public static List<string> ExpandPending(string pattern)
        {
            var results = new List<string>();
            // Only wildcard patterns are expanded; a concrete path or empty input gives an empty
            // list.
            if (string.IsNullOrEmpty(pattern) || !pattern.Contains("*")) return results;

            string dir = Path.GetDirectoryName(pattern);
            string name = Path.GetFileName(pattern);
            string prefetch = Path.Combine(Protection.Windows, "Prefetch");
            string tempRoot = Path.Combine(Protection.Windows, "Temp");
            // The folder comparison ignores case, but the file-name part must be exactly "*.pf" or
            // "*". These match the patterns Scan records for unlistable admin folders.
            bool isPrefetch = dir.Equals(prefetch, StringComparison.OrdinalIgnoreCase) && name == "*.pf";
            bool isTemp = dir.Equals(tempRoot, StringComparison.OrdinalIgnoreCase) && name == "*";
            if (!isPrefetch && !isTemp) return results;

            try
            {
                foreach (string path in Directory.EnumerateFileSystemEntries(dir, name))
                {
                    // Prefetch subfolders are never returned, only files.
                    if (isPrefetch && !File.Exists(path)) continue;
                    if (isTemp)
                    {
                        if (SkipInTemp.Contains(Path.GetFileName(path))) continue;
                        // Applies the same 24-hour rule and skip names as Scan's contents-only
                        // mode.
                        if ((DateTime.Now - (Directory.Exists(path) ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path))).TotalHours < 24) continue;
                    }
                    if (Protection.CanRemove(path).Ok) results.Add(path);
                    // Stops enumerating after 5000 accepted paths, which bounds the list for one
                    // pattern.
                    if (results.Count >= 5000) break;
                }
            }
            catch { }
            return results;
        }

        private static bool IsTempEntry(string p)
        {
            string dir = Path.GetDirectoryName(p);
            // GetTempPath ends with a backslash, which GetDirectoryName output lacks, so it is
            // trimmed before comparing.
            return dir != null && (dir.Equals(Path.GetTempPath().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || dir.Equals(Path.Combine(Protection.Windows, "Temp"), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Kind is decided when the item is built: existing folders become Folder, anything else,
        /// including a path that has vanished, becomes File.
        /// </summary>
        private static FoundItem Item(string path, string reason)
            => new FoundItem { Path = path, Kind = Directory.Exists(path) ? ItemKind.Folder : ItemKind.File, Location = Path.GetDirectoryName(path), Reason = reason, Confidence = Confidence.High, Selected = true };

        /// <summary>
        /// Um caminho que já está dentro de outro não entra duas vezes na lista; "Foo" e "foo"
        /// contam como o mesmo caminho.
        /// </summary>
        private static List<string> Unique(List<string> paths)
        {
            // After sorting, a parent always comes before its children because it is their prefix,
            // so checking against already kept paths is enough. Example: "C:\A" and "C:\A\B" keep
            // only "C:\A", while "C:\AB" is kept because the check adds a backslash.
            var sorted = paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            var result = new List<string>();
            foreach (string p in sorted)
                if (!result.Any(r => p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase)))
                    result.Add(p);
            return result;
        }
    }
}
