/*
 * Finds what an installed program leaves behind on disk and in the registry. TermsFor turns an
 * app's name, publisher, install folder and main executable into normalized name keys. Find
 * matches those keys against the top-level entries of each folder in Locations and against subkeys
 * of three registry roots. It collects candidates through one shared dictionary that drops
 * duplicates, protected paths and items nested under something already found. Orphans works the
 * other way: it gathers keys from every installed app and running process and reports old folders
 * and HKCU subkeys that match none of them, unselected. Search runs Find with a free term.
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
    public static class LeftoverFinder
    {
        /// <summary>
        /// Folders scanned by Find and, where orphan is true, also by Orphans. The Start Menu and
        /// desktop entries have orphan false, so Find accepts only folders and .lnk files there and
        /// Orphans never looks at them.
        /// </summary>
        public static readonly Location[] Locations =
        {
            new Location(Protection.AppData, "AppData › Roaming", orphan: true),
            new Location(Protection.LocalAppData, "AppData › Local", orphan: true),
            new Location(Protection.LocalLow, "AppData › LocalLow", orphan: true),
            new Location(Path.Combine(Protection.LocalAppData, "Programs"), "Programas do usuário", orphan: true),
            new Location(Protection.ProgramData, "ProgramData", orphan: true),
            new Location(Protection.ProgramFiles, "Arquivos de Programas", orphan: true),
            new Location(Protection.ProgramFilesX86, "Arquivos de Programas (x86)", orphan: true),
            new Location(Path.Combine(Protection.AppData, @"Microsoft\Windows\Start Menu\Programs"), "Menu Iniciar (usuário)", orphan: false),
            new Location(Path.Combine(Protection.ProgramData, @"Microsoft\Windows\Start Menu\Programs"), "Menu Iniciar (todos)", orphan: false),
            new Location(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Área de Trabalho", orphan: false),
            new Location(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "Área de Trabalho pública", orphan: false),
        };

        /// <summary>
        /// Normalized names too common to identify one program. A key in this set is never kept as
        /// an app name, never matched by name in a folder scan and never reported as an orphan.
        /// Lookups ignore case.
        /// </summary>
        static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "microsoft","windows","microsoftcorporation","google","googlellc","apple","appleinc","intel","intelcorporation","nvidia","nvidiacorporation","amd","advancedmicrodevicesinc","realtek","adobe","adobeinc","adobesystemsincorporated","mozilla","oracle","oraclecorporation","commonfiles","packages","temp","programs","app","application","software","setup","installer","update","updater","tools","data","cache","logs","system","user","users","default","the","inc","llc","ltd","corporation","company","free","pro","desktop","client","launcher","helper","crashdumps","connecteddevicesplatform","d3dscache","comms","history","packagecache","peerdistrepub","publishers","virtualstore","windowsapps","windowspowershell","internetexplorer","windowsdefender","windowsmail","windowsmediaplayer","windowsnt","windowsphotoviewer","windowsportabledevices","windowssidebar","modifiablewindowsapps","msbuild","referenceassemblies","dotnet","packagemanagement","ssh","regid19910880com.microsoft","usoshared","ssoshared","uninstallinformation","softwaredistribution","usoprivate","windowsnt","packagecache","regid19910880commicrosoft","microsoftnet","microsoftsdks","microsoftanalysisservices","desktopini","applicationdata","startmenu","templates","documentsandsettings","msocache","intelgraphicsprofiles","comms","elevateddiagnostics","identitycrl","microsoftonedrive"
        };

        /// <summary>
        /// Extra names skipped only by RegistryOrphans when it walks HKCU\Software. It is checked
        /// against both the normalized key and the raw subkey name, so an entry containing a space,
        /// such as "control panel", can still match.
        /// </summary>
        static readonly HashSet<string> RegistryGeneric = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "classes","clients","policies","registeredapplications","wow6432node","odbc","khronos","intel","realtek","nvidia","nvidiacorporation","amd","ati","atitechnologies","dell","hp","hewlettpackard","lenovo","asus","asustek","acer","msi","samsung","synaptics","elantech","alps","conexant","idt","dts","waves","dolby","qualcomm","broadcom","killer","rivet","vmware","oracle","javasoft","java","python","wow64","partner","chromium","appdatalow","sysinternals","netscape","gnu","cygwin","mingw","wixsharp","defaultuserenvironment","microsoftcorporation","apple","appleinc","applecomputerinc","google","mozilla","mozillaplugins","adobe","macromedia","citrix","cisco","logitech","razer","corsair","steelseries","setup","installer","system","hardware","sam","security","description","keyboardlayout","printers","environment","console","control panel","controlpanel","eudc","network","appevents","identities","volatileenvironment","uninstall","inteladdtwin","wacom","tobii","valve","epicgames","oem","openssh","opendtrace","dtrace","snia","wbem","dotnet","cvsm","nicomakcomputing","winrar","7zip","sysinternals","gitforwindows","git","nodejs","npm","docker","vbox","virtualbox","hyperv","wsl","lxss"
        };

        /// <summary>
        /// One scan root. Path is the folder, Label is the text shown as the item's location, and
        /// OrphanScan decides both whether Orphans looks there and whether Find accepts any file or
        /// only shortcuts.
        /// </summary>
        public class Location
        {
            public string Path;
            public string Label;
            public bool OrphanScan;

            public Location(string path, string label, bool orphan)
            {
                Path = path;
                Label = label;
                OrphanScan = orphan;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, in lower case, so "Foo-Bar 2.0" becomes "foobar20"; null
        /// gives an empty string. Every name comparison in this class uses this key.
        /// </summary>
        public static string Normalize(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Strips architecture tags and version suffixes from a display name. Example: "Foo Editor
        /// (x64) 3.2.1" loses "(x64)" in the first step, then the second step removes " 3.2.1" and
        /// everything after it, leaving "Foo Editor" after trimming.
        /// </summary>
        public static string BaseName(string displayName)
        {
            var s = Regex.Replace(displayName ?? "", @"\((x64|x86|64-bit|32-bit|64 bits|32 bits|arm64)[^)]*\)", "", RegexOptions.IgnoreCase);
            // The version needs at least one dot, so a lone number as in "Foo 7" is kept.
            s = Regex.Replace(s, @"\s+v?\d+(\.\d+)+.*$", "");
            // Catches a bare architecture word at the very end that had no parentheses.
            s = Regex.Replace(s, @"\s+(x64|x86|64-bit|32-bit)$", "", RegexOptions.IgnoreCase);
            return s.Trim(' ', '-', '–');
        }

        /// <summary>
        /// Drops one trailing company suffix, with an optional comma or dot before it, so "Foo
        /// Corp." or "Foo, Inc" becomes "Foo". Only the last suffix is removed.
        /// </summary>
        public static string CleanPublisher(string publisher) =>
            Regex.Replace(publisher ?? "", @"[,.]?\s+(Inc|LLC|Ltd|Limited|Corp|Corporation|GmbH|S\.?A|Co|Company|B\.V|AG|SRL|LTDA)\.?$", "", RegexOptions.IgnoreCase)
                 .Trim(' ', ',', '.');

        /// <summary>
        /// Search keys built by TermsFor for one app and read by Find and Orphans. Names holds
        /// normalized keys without duplicates, in the order they were added.
        /// </summary>
        public class Terms
        {
            public List<string> Names = new List<string>();
            /// <summary>Nomes de sub-produto derivados do título do app quando ele começa com o nome do
            /// fabricante. Usados para achar a pasta do app dentro da pasta do fabricante
            /// (ver <see cref="Find"/>).</summary>
            public List<string> VendorChildNames = new List<string>();
            /// <summary>
            /// Already passed through CleanPublisher but not normalized, so it still has spaces and
            /// case.
            /// </summary>
            public string Publisher;
            public string InstallLocation;
            public string UninstallKey;
        }

        /// <summary>
        /// Adds keys from the base name, the full name, the install folder's last segment and the
        /// main executable's name, in that order. A key is kept only if it has three or more
        /// characters, is not in Generic and is not already present. Names[0] is therefore the base
        /// name's key whenever that key survives, and Orphans relies on this.
        /// </summary>
        public static Terms TermsFor(InstalledApp app)
        {
            var t = new Terms
            {
                Publisher = CleanPublisher(app.Publisher),
                InstallLocation = app.InstallLocation,
                UninstallKey = app.RegistryKey,
            };
            void AddName(string s)
            {
                var n = Normalize(s);
                if (n.Length >= 3 && !Generic.Contains(n) && !t.Names.Contains(n)) t.Names.Add(n);
            }
            AddName(BaseName(app.Name));
            AddName(app.Name);
            var firstWord = (t.Publisher ?? "").Split(' ')[0];
            var baseName = BaseName(app.Name);
            // Example: publisher "Foo Software" and name "Foo Studio 2.1" give firstWord "Foo" and
            // base "Foo Studio", so "studio" goes to VendorChildNames. Find uses it to spot a
            // "Studio" entry inside a "Foo" folder. The child key needs four or more characters
            // and is not filtered by Generic.
            if (firstWord.Length >= 3 && baseName.StartsWith(firstWord + " ", StringComparison.OrdinalIgnoreCase))
            {
                var child = Normalize(baseName.Substring(firstWord.Length + 1));
                if (child.Length >= 4) t.VendorChildNames.Add(child);
            }
            if (!string.IsNullOrEmpty(app.InstallLocation)) AddName(Path.GetFileName(app.InstallLocation));
            var exe = app.MainExecutable();
            if (exe != null) AddName(Path.GetFileNameWithoutExtension(exe));
            return t;
        }

        /// <summary>
        /// Returns the deduplicated leftovers of one app: its install folder, same-name or
        /// prefix-matched entries in each Location, app entries inside a publisher folder, matching
        /// registry subkeys and the uninstall entry. An item is preselected unless its confidence
        /// equals the enum's default value. The result lists the install folder first, then files
        /// and folders, then registry keys, each group by descending confidence and then by path.
        /// </summary>
        public static List<FoundItem> Find(InstalledApp app)
        {
            var terms = TermsFor(app);
            var found = new Dictionary<string, FoundItem>(StringComparer.OrdinalIgnoreCase);

            // The only way into found. It drops exact duplicates and paths that Protection
            // refuses, and skips a path lying under one already found. It also removes found paths
            // lying under the new one, so the dictionary never holds both a parent and its child.
            // Matching ignores case and requires a backslash boundary, so "C:\Foo" does not
            // swallow "C:\FooBar".
            void Add(string path, ItemKind kind, string location, string reason, Confidence c)
            {
                if (found.ContainsKey(path)) return;
                if (kind == ItemKind.Registry)
                {
                    if (!Protection.CanRemoveRegistry(path).Ok) return;
                }
                else if (!Protection.CanRemove(path).Ok) return;
                // Não repetir um filho debaixo de algo já achado (o pai sozinho resolve e é mais seguro).
                if (found.Keys.Any(k => path.StartsWith(k + @"\", StringComparison.OrdinalIgnoreCase))) return;
                // Snapshot with ToList because entries are removed from found inside the loop.
                foreach (var narrower in found.Keys.Where(k => k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)).ToList())
                    found.Remove(narrower);
                found[path] = new FoundItem { Path = path, Kind = kind, Location = location, Reason = reason, Confidence = c, Selected = c != default(Confidence) };
            }

            // Added first, so any later match inside the install folder is dropped as its child.
            if (!string.IsNullOrEmpty(app.InstallLocation) && Directory.Exists(app.InstallLocation))
                Add(app.InstallLocation, ItemKind.InstallFolder, "Pasta de instalação", "Pasta do app", Confidence.High);

            // Both publisher keys come from the cleaned publisher. With an empty publisher,
            // publisherKey is empty and the length check below turns the publisher-folder branch
            // off.
            var publisherKey = Normalize(terms.Publisher);
            var firstWord = Normalize((terms.Publisher ?? "").Split(' ')[0]);
            // Inside a publisher folder both Names and VendorChildNames are accepted, while
            // top-level matching uses Names only.
            var childNames = terms.Names.Concat(terms.VendorChildNames).ToList();

            foreach (var loc in Locations)
            {
                // Missing folders and folders that can't be listed are skipped, so one
                // inaccessible location does not stop the scan.
                if (!Directory.Exists(loc.Path)) continue;
                bool shortcutsOnly = !loc.OrphanScan;
                List<string> entries;
                try { entries = Directory.EnumerateFileSystemEntries(loc.Path).ToList(); } catch { continue; }
                foreach (var entry in entries)
                {
                    var n = Path.GetFileName(entry);
                    bool isDir = Directory.Exists(entry);
                    // Files are compared without their extension, so "Foo.lnk" and a "Foo" folder
                    // share the key "foo".
                    var key = Normalize(isDir ? n : Path.GetFileNameWithoutExtension(n));
                    if (key.Length >= 3 && !Generic.Contains(key))
                    {
                        // In shortcut-only locations, a plain file that is not a .lnk is skipped
                        // entirely.
                        if (shortcutsOnly && !isDir && !n.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) continue;
                        // An exact key match is High. Otherwise, for a name "fooeditor", an entry
                        // "fooeditor2024beta" (8 extra characters) matches as Medium. Names
                        // shorter than five letters only ever match exactly.
                        if (terms.Names.Contains(key)) { Add(entry, isDir ? ItemKind.Folder : ItemKind.File, loc.Label, "Mesmo nome do app", Confidence.High); continue; }
                        // Bate por prefixo de ao menos 5 letras, e a sobra depois do nome reconhecido não
                        // pode passar de 12 caracteres (versão colada, etc.).
                        if (terms.Names.Any(name => name.Length >= 5 && key.StartsWith(name) && key.Length - name.Length <= 12))
                        { Add(entry, isDir ? ItemKind.Folder : ItemKind.File, loc.Label, "Nome parecido com o do app", Confidence.Medium); continue; }
                    }
                    // This check also runs when the entry's own key failed the checks above, for
                    // example when a publisher's key is in Generic. The folder must equal the full
                    // publisher key or its first word.
                    if (isDir && publisherKey.Length >= 3 && (Normalize(n) == publisherKey || Normalize(n) == firstWord))
                    {
                        List<string> subs;
                        // An unreadable publisher folder skips only this entry.
                        try { subs = Directory.EnumerateFileSystemEntries(entry).ToList(); } catch { continue; }
                        // isDir is always true at this point, so subfolders are compared by their
                        // full name and files without their extension. Where only shortcuts count
                        // (Start Menu, desktops), a file must be a .lnk.
                        var matching = subs.Where(ch => (!shortcutsOnly || Directory.Exists(ch) || ch.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) && childNames.Contains(Normalize(isDir && Directory.Exists(ch) ? Path.GetFileName(ch) : Path.GetFileNameWithoutExtension(ch)))).ToList();
                        // Each matching child is added at High with a location showing the
                        // publisher folder. Add still drops children of anything already found.
                        foreach (var sub in matching)
                            Add(sub, Directory.Exists(sub) ? ItemKind.Folder : ItemKind.File, loc.Label + " › " + n, "Pasta do app dentro do fabricante", Confidence.High);
                        // The publisher folder itself is proposed, at Medium, only when every
                        // entry in it matched, so nothing of another product goes with it. It is
                        // never proposed when its name is in Generic. An empty folder has zero
                        // matches and is not proposed.
                        if (matching.Count > 0 && matching.Count == subs.Count && !Generic.Contains(Normalize(n)))
                            Add(entry, ItemKind.Folder, loc.Label, "Pasta do fabricante ficaria vazia", Confidence.Medium);
                    }
                }
            }

            // Top-level subkeys under these roots match by exact key only; the prefix rule used
            // for folders does not apply here.
            string[] regRoots = { @"HKCU\Software", @"HKLM\SOFTWARE", @"HKLM\SOFTWARE\WOW6432Node" };
            foreach (var root in regRoots)
            {
                foreach (var sub in SubKeys(root))
                {
                    var key = Normalize(sub);
                    var full = root + @"\" + sub;
                    if (terms.Names.Contains(key))
                        Add(full, ItemKind.Registry, "Registro", "Configurações do app", Confidence.High);
                    else if (publisherKey.Length >= 3 && key == publisherKey && !Generic.Contains(key))
                    {
                        var apps = SubKeys(full).ToList();
                        var matching = apps.Where(c => terms.Names.Contains(Normalize(c))).ToList();
                        foreach (var m in matching)
                            Add(full + @"\" + m, ItemKind.Registry, "Registro", "Configurações do app", Confidence.High);
                        // Same all-children rule as for publisher folders, so the publisher key is
                        // proposed only when nothing else remains under it.
                        if (matching.Count > 0 && matching.Count == apps.Count)
                            Add(full, ItemKind.Registry, "Registro", "Chave do fabricante ficaria vazia", Confidence.Medium);
                    }
                }
            }
            // The uninstall entry is added last, whether or not other keys were found; Add still
            // skips it if it lies under one of them.
            if (!string.IsNullOrEmpty(terms.UninstallKey) && Registries.KeyExists(terms.UninstallKey))
                Add(terms.UninstallKey, ItemKind.Registry, "Registro", "Entrada em Programas e Recursos", Confidence.High);

            // Sort rank: 0 for the install folder, 1 for files and folders, 2 for registry keys.
            return found.Values.OrderBy(i => i.Kind == ItemKind.InstallFolder ? 0 : (i.Kind == ItemKind.Registry ? 2 : 1)).ThenByDescending(i => i.Confidence).ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Lists the direct subkey names of a path written as a hive prefix plus a path, opening
        /// the hive in the view that Registries.Split returns. A hive other than LocalMachine is
        /// opened as CurrentUser. The names are copied into a list before the keys are disposed. A
        /// missing key or any failure gives an empty sequence instead of an exception.
        /// </summary>
        public static IEnumerable<string> SubKeys(string key)
        {
            if (!Registries.Split(key, out var baseKey, out var sub, out var view)) return Enumerable.Empty<string>();
            try
            {
                using (var root = RegistryKey.OpenBaseKey(ReferenceEquals(baseKey, Registry.LocalMachine) ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
                using (var k = root.OpenSubKey(sub))
                    return k?.GetSubKeyNames().ToList() ?? new List<string>();
            }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>Pastas sem alteração há ≥14 dias que não batem com NENHUM app instalado: rastros de
        /// programas já desinstalados. Sempre desmarcadas — o usuário decide caso a caso.</summary>
        public static List<FoundItem> Orphans(List<InstalledApp> installed)
        {
            // Keys that mark a name as in use: each installed app's Names and normalized
            // publisher, plus, below, each running process name and the name of the folder holding
            // its executable.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only each app's first key is kept as a prefix. The match below works both ways: a
            // folder key that starts with it, or that it starts with, counts as known.
            var knownPrefixes = new List<string>(); // nomes de app com ≥5 letras
            foreach (var app in installed)
            {
                var ts = TermsFor(app);
                foreach (var t in ts.Names) known.Add(t);
                var p = Normalize(ts.Publisher);
                if (p.Length >= 3) known.Add(p);
                if (ts.Names.Count > 0 && ts.Names[0].Length >= 5) knownPrefixes.Add(ts.Names[0]);
            }
            // Running programs count as installed even without an uninstall entry. When
            // Native.ProcessPath returns null, only the process name is added.
            foreach (var p in System.Diagnostics.Process.GetProcesses())
            {
                known.Add(Normalize(p.ProcessName));
                var path = Native.ProcessPath(p.Id);
                if (path != null) known.Add(Normalize(Path.GetFileName(Path.GetDirectoryName(path))));
            }

            var orphans = new List<FoundItem>();
            // Only locations with OrphanScan are walked, and only their direct subfolders; files
            // are ignored.
            foreach (var loc in Locations.Where(l => l.OrphanScan))
            {
                if (!Directory.Exists(loc.Path)) continue;
                List<string> dirs;
                try { dirs = Directory.EnumerateDirectories(loc.Path).ToList(); } catch { continue; }
                foreach (var dir in dirs)
                {
                    var name = Path.GetFileName(dir);
                    var key = Normalize(name);
                    // Exclusions run from cheapest to costliest: short, generic or known keys;
                    // names prefix-related to a known app; names starting with a dot or brace;
                    // hidden, system or reparse-point folders; paths Protection refuses; and
                    // recently written folders. Any exception while checking drops the folder
                    // instead of reporting it.
                    if (key.Length < 3 || Generic.Contains(key) || known.Contains(key)) continue;
                    if (knownPrefixes.Any(k => key.StartsWith(k) || k.StartsWith(key))) continue;
                    if (name.StartsWith(".") || name.StartsWith("{")) continue;
                    try { var a = File.GetAttributes(dir); if ((a & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue; } catch { continue; }
                    if (!Protection.CanRemove(dir).Ok) continue;
                    // Uses the folder's own last write time, not that of the newest file inside
                    // it.
                    try { if ((DateTime.Now - Directory.GetLastWriteTime(dir)).TotalDays < 14) continue; } catch { continue; }
                    orphans.Add(new FoundItem { Path = dir, Kind = ItemKind.Folder, Location = loc.Label, Selected = false, Reason = "Nenhum programa instalado com esse nome", Confidence = Confidence.Low });
                }
            }
            // Registry orphans are tested against the same known set and prefixes.
            orphans.AddRange(RegistryOrphans(known, knownPrefixes));
            // Folders come before registry keys, then items are sorted by location label and by
            // name in the current culture.
            return orphans.OrderBy(i => i.Kind == ItemKind.Registry ? 1 : 0).ThenBy(i => i.Location).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Scans only the direct subkeys of HKCU\Software. A subkey is reported when its key is not
        /// generic, known or prefix-related, its name neither starts with a brace or dot nor
        /// contains "microsoft" or "windows", and Protection allows removing it. None of its own
        /// subkeys may be a known app, and RegistryPeek must report a change 30 or more days ago.
        /// Results are unselected with Low confidence.
        /// </summary>
        public static List<FoundItem> RegistryOrphans(HashSet<string> known, List<string> knownPrefixes)
        {
            var result = new List<FoundItem>();
            var roots = new[] {
                (@"HKCU\Software", "Registro (usuário)"),
            };
            foreach (var (root, label) in roots)
            {
                foreach (var sub in SubKeys(root))
                {
                    var key = Normalize(sub);
                    if (key.Length < 3 || Generic.Contains(key) || RegistryGeneric.Contains(key) || RegistryGeneric.Contains(sub)) continue;
                    if (known.Contains(key) || knownPrefixes.Any(k => key.StartsWith(k) || k.StartsWith(key))) continue;
                    if (sub.StartsWith("{") || sub.StartsWith(".")) continue;
                    if (sub.IndexOf("microsoft", StringComparison.OrdinalIgnoreCase) >= 0 || sub.IndexOf("windows", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    var full = root + @"\" + sub;
                    if (!Protection.CanRemoveRegistry(full).Ok) continue;
                    // Se algum filho dela já é de um app conhecido, a chave é do fabricante — nunca
                    // remover por inteiro.
                    if (SubKeys(full).Any(c => known.Contains(Normalize(c)))) continue;
                    // A null change time excludes the key instead of treating it as old.
                    var changed = RegistryPeek.ChangedAt(full);
                    if (changed == null || (DateTime.Now - changed.Value).TotalDays < 30) continue;
                    result.Add(new FoundItem { Path = full, Kind = ItemKind.Registry, Location = label, Selected = false, Reason = "Nenhum programa instalado com esse nome", Confidence = Confidence.Low });
                }
            }
            return result;
        }

        /// <summary>Busca manual: tudo que contenha o termo, SEM pré-marcar nada — vira achado comum,
        /// o humano escolhe.</summary>
        public static List<FoundItem> Search(string term)
        {
            // The term serves as both name and publisher, so it matches same-name or prefixed
            // entries and also folders and keys named after a publisher with that name. There is
            // no install folder or uninstall key to add.
            var items = Find(new InstalledApp { Name = term, Publisher = term });
            foreach (var i in items) i.Selected = false;
            return items;
        }
    }
}
