/*
 * Maps disk usage and labels what it finds. Scan walks a folder into a DiskNode tree. Each folder
 * first totals its own files, then scans its subfolders, adds their totals and calls Finish, which
 * prunes small folders and keeps only the largest children. Drives lists ready fixed and removable
 * drives to pick a root from. DiskAdvice turns a path into a Verdict using a lazily built rule
 * list sorted so the longest path is tried first, plus name checks for caches, node_modules and
 * archives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PCLimpo.Core
{
    /// <summary>
    /// Análise de espaço em disco: mapeia onde o espaço foi para. Nada é apagado nem movido
    /// por aqui — a interface só leva o usuário até a pasta no Explorador.
    ///
    /// A leitura do disco é feita em várias threads, mas cada nó cresce numa única thread
    /// por vez: a paralelização ocorre entre subpastas diferentes.
    /// </summary>
    public static class DiskScanner
    {
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

        /// <summary>
        /// A file with either bit set is skipped by ScanDir and adds nothing to any size or count.
        /// </summary>
        private const FileAttributes CloudOnly =
            FileAttributes.Offline | RecallOnDataAccess;

        /// <summary>Abaixo disto uma pasta com conteúdo não guarda filhos na árvore e fica
        /// marcada como Pruned.</summary>
        public const long PruneBelow = 5L * 1024 * 1024;

        /// <summary>Maiores filhos guardados por pasta; o resto é somado em OtherBytes e OtherCount.</summary>
        public const int MaxChildren = 300;

        /// <summary>
        /// Returns null when root does not exist or the scan is cancelled. Files of bigFile bytes
        /// or more become their own child nodes. With the default of 52,428,800 bytes, a 60 MB file
        /// gets a node, while a 10 MB file is only added to LooseBytes.
        /// </summary>
        public static DiskNode Scan(string root, long bigFile = 50L * 1024 * 1024,
            Action<long, string> progress = null, CancellationToken cancel = default)
        {
            // Shared by every worker thread; ScanDir only increments it through Interlocked.
            long count = 0;
            // MinValue makes the first Report pass the 250 ms throttle.
            var lastReport = DateTime.MinValue;
            var reportLock = new object();

            // Relata no máximo a cada 250 ms; o contador é lido com Interlocked porque
            // várias threads o incrementam.
            void Report(string dir)
            {
                if (progress == null) return;
                // The lock makes the check and the update of lastReport one step, so two threads
                // cannot both report in the same window. The callback runs outside the lock and
                // may be called from a worker thread.
                lock (reportLock) { if ((DateTime.Now - lastReport).TotalMilliseconds < 250) return; lastReport = DateTime.Now; }
                progress(Interlocked.Read(ref count), dir);
            }

            var top = new DiskNode { Name = root, IsDirectory = true, RootPath = root };
            // Only the root node carries RootPath; children get Parent instead.
            if (!Directory.Exists(root)) return null;

            // Varre uma pasta: o primeiro nível é dividido entre várias threads; os níveis
            // abaixo são sequenciais. Erros de acesso são anotados (Unreadable) e não
            // interrompem o mapa.
            void ScanDir(DiskNode node, DirectoryInfo dir, bool parallel)
            {
                // Checked once per folder, so cancellation takes effect at the next folder
                // entered.
                cancel.ThrowIfCancellationRequested();
                FileSystemInfo[] entries;
                // A folder that cannot be listed keeps size zero, gets one Unreadable and returns
                // before Finish, so it is never pruned or sorted.
                try { entries = dir.GetFileSystemInfos(); }
                catch { node.Unreadable++; return; }

                // Subfolders are collected here and scanned only after this folder's files are
                // totaled.
                var subdirs = new List<(DiskNode Node, DirectoryInfo Dir)>();
                foreach (var e in entries)
                {
                    if (e is DirectoryInfo di)
                    {
                        // Reparse points are not even added as children, so junctions and symlinks
                        // cannot loop the walk or count the same data twice.
                        if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue; // link: não segue
                        // Only the thread scanning node adds to node.Children, so the list is
                        // never written by two threads.
                        var child = new DiskNode { Name = di.Name, IsDirectory = true, Parent = node };
                        node.Children.Add(child);
                        subdirs.Add((child, di));
                    }
                    else if (e is FileInfo fi)
                    {
                        // Cloud-only files also stay out of FileCount and the progress count.
                        if ((fi.Attributes & CloudOnly) != 0) continue; // espaço em nuvem, não ocupa disco
                        long len;
                        // A file whose length cannot be read is skipped without raising
                        // Unreadable.
                        try { len = fi.Length; } catch { continue; }
                        Interlocked.Increment(ref count);
                        // At this point Size holds only the direct files; subfolder totals are
                        // added after recursion.
                        node.Size += len;
                        node.FileCount++;
                        // A big file becomes a leaf child with IsDirectory left false; smaller
                        // files are only summed into LooseBytes and LooseCount.
                        if (len >= bigFile)
                            node.Children.Add(new DiskNode { Name = fi.Name, Parent = node, Size = len, FileCount = 1 });
                        else { node.LooseBytes += len; node.LooseCount++; }
                    }
                }
                Report(dir.FullName);

                // The root is called with parallel true, and with more than one subfolder each one
                // is scanned on up to 4 threads with parallel false, so everything below runs
                // sequentially. If the root has a single subfolder, the loop passes parallel &&
                // node == top, which is true. For example, C:\ holding only Data lets Data split
                // its own subfolders across threads.
                if (parallel && subdirs.Count > 1)
                    Parallel.ForEach(subdirs, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancel },
                        s => ScanDir(s.Node, s.Dir, false));
                else foreach (var s in subdirs) ScanDir(s.Node, s.Dir, parallel && node == top);

                // Parallel.ForEach returns only after all bodies finish, so every child's Size and
                // FileCount are final here. Pruned children still contribute their Size.
                foreach (var s in subdirs) { node.Size += s.Node.Size; node.FileCount += s.Node.FileCount; }
                // Finish runs after all children have run Finish, so their unreadable totals are
                // already settled when this node is closed.
                Finish(node);
            }

            // A cancelled Parallel.ForEach can surface as OperationCanceledException or wrapped in
            // AggregateException. Only an aggregate made entirely of cancellations becomes null;
            // any other error propagates to the caller.
            try { ScanDir(top, new DirectoryInfo(root), true); }
            catch (OperationCanceledException) { return null; }
            catch (AggregateException ex) when (ex.InnerExceptions.All(x => x is OperationCanceledException)) { return null; }
            return top;
        }

        /// <summary>Fecha um nó já lido: poda as pastas pequenas, ordena os filhos do maior
        /// para o menor e soma os que passam de MaxChildren em OtherBytes e OtherCount. As pastas
        /// ilegíveis dos filhos que saem da árvore passam para o Unreadable do nó.</summary>
        private static void Finish(DiskNode n)
        {
            // The root is never pruned. A non-root folder under 5,242,880 bytes that has children
            // or loose files loses its subtree; for example, a folder with 3 MB of small files is
            // pruned. An empty folder has no children and no loose files, so it is kept with size
            // 0.
            if (n.Parent != null && n.Size < PruneBelow && (n.Children.Count > 0 || n.LooseCount > 0))
            {
                // Unreadable is taken from UnreadableTotal while the old Children list is still
                // attached, and only then is Children replaced with a new empty list.
                n.Unreadable = n.UnreadableTotal; n.Children = new List<DiskNode>(); n.Pruned = true; return;
            }
            // Ties in size fall back to the name, ignoring case in the current culture, so the
            // order is stable for display.
            n.Children = n.Children.OrderByDescending(c => c.Size).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            // With 350 children, the 50 smallest are folded into OtherBytes and OtherCount and the
            // first 300 remain. The root is trimmed too.
            if (n.Children.Count > MaxChildren)
            {
                // These are added with += on top of any existing values rather than assigned.
                foreach (var c in n.Children.Skip(MaxChildren)) { n.OtherBytes += c.Size; n.OtherCount++; n.Unreadable += c.UnreadableTotal; }
                n.Children.RemoveRange(MaxChildren, n.Children.Count - MaxChildren);
            }
        }

        /// <summary>Discos fixos ou removíveis prontos para ler.</summary>
        public static List<Drive> Drives()
        {
            var list = new List<Drive>();
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Reading IsReady, DriveType or the sizes can throw, so each drive has its own
                    // try block and a failure skips only that drive.
                    if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable)) continue;
                    var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? Localization.T("Disco local") : d.VolumeLabel;
                    // d.Name like "D:\" is trimmed to "D:", giving a label such as "Data (D:)".
                    list.Add(new Drive { Root = d.RootDirectory.FullName, Label = label + " (" + d.Name.TrimEnd('\\') + ")",
                                         Total = d.TotalSize, Free = d.TotalFreeSpace });
                }
                catch { }
            }
            return list;
        }

        public class Drive
        {
            public string Root, Label;
            public long Total, Free;
            /// <summary>
            /// Clamped so Used never goes below zero.
            /// </summary>
            public long Used => Math.Max(0, Total - Free);
            public string Title => Localization.T("{0} — {1} livres de {2}", Label, Format.Bytes(Free), Format.Bytes(Total));
            public override string ToString() => Title;
        }
    }

    /// <summary>O que cada pasta grande costuma ser. Orienta o usuário antes de um delete:
    /// espaço em disco não diz se um caminho é cache, dado do usuário ou do sistema.</summary>
    public static class DiskAdvice
    {
        // Textos dos veredictos (traduzidos na exibição).
        private const string CanClean = "Pode limpar";
        /// <summary>
        /// The verdict texts stay as untranslated keys; V passes them through Localization.T when a
        /// Verdict is built.
        /// </summary>
        private const string Check = "Confira antes";
        private const string Dont = "Não apague";
        private const string AppsText = "Programas";
        /// <summary>
        /// Stays null until the first Rules call, which builds the list and keeps it for every
        /// later lookup.
        /// </summary>
        private static List<(string Path, AdviceLevel Level, string Text, string Detail, bool Exact)> _rules;

        /// <summary>
        /// Rules with Exact set match only that path and not anything under it, so the Users folder
        /// and the profile get Neutral while their subfolders fall through to other rules.
        /// </summary>
        private static List<(string Path, AdviceLevel Level, string Text, string Detail, bool Exact)> Rules()
        {
            if (_rules != null) return _rules;
            var win = Protection.Windows; var user = Protection.UserProfile;
            string Up(string p) => Path.Combine(user, p);
            // The root of the drive holding Windows, such as "C:\" for "C:\Windows", anchors the
            // rules for pagefile, Recycle Bin and similar items.
            var drive = Path.GetPathRoot(win);
            var prog = "Programas instalados. Para remover um programa e os resíduos dele, use a aba Desinstalar apps.";
            _rules = new List<(string Path, AdviceLevel Level, string Text, string Detail, bool Exact)>
            {
                (win, AdviceLevel.Keep, Dont, "Arquivos do Windows. Apagar qualquer coisa aqui pode impedir o PC de ligar.", false),
                (Path.Combine(win, "Temp"), AdviceLevel.Safe, CanClean, "Temporários do Windows. O PCLimpo limpa o que é seguro na aba Limpar caches.", false),
                (Path.Combine(win, "Prefetch"), AdviceLevel.Safe, CanClean, "Arquivos de inicialização rápida. O Windows recria sozinho (aba Limpar caches).", false),
                (Path.Combine(win, @"SoftwareDistribution\Download"), AdviceLevel.Safe, CanClean, "Atualizações já instaladas. Limpe pela Limpeza de Disco do Windows.", false),
                (Path.Combine(win, "WinSxS"), AdviceLevel.Keep, Dont, "Componentes do Windows. O tamanho mostrado conta arquivos repetidos; reduza só pela Limpeza de Disco do Windows.", false),
                (Path.Combine(win, "Installer"), AdviceLevel.Keep, Dont, "Cópias dos instaladores. Sem elas, os programas não atualizam nem desinstalam.", false),
                (Protection.ProgramFiles, AdviceLevel.Apps, AppsText, prog, false),
                (Protection.ProgramFilesX86, AdviceLevel.Apps, AppsText, prog, false),
                (Protection.ProgramData, AdviceLevel.Review, Check, "Dados dos programas para todos os usuários. Restos de programas desinstalados aparecem na aba Resíduos órfãos.", false),
                (Path.Combine(drive, "System Volume Information"), AdviceLevel.Keep, Dont, "Pontos de restauração do Windows. Ajuste o espaço em Proteção do Sistema.", false),
                (Path.Combine(drive, "Recovery"), AdviceLevel.Keep, Dont, "Recuperação do Windows. Usada para consertar o PC quando ele não liga.", false),
                (Path.Combine(drive, "$Recycle.Bin"), AdviceLevel.Safe, CanClean, "Lixeira. Esvazie a Lixeira para liberar este espaço.", false),
                (Path.Combine(drive, "Windows.old"), AdviceLevel.Safe, CanClean, "Instalação anterior do Windows. Apague pela Limpeza de Disco (\"Instalações anteriores do Windows\").", false),
                (Path.Combine(drive, "$WINDOWS.~BT"), AdviceLevel.Safe, CanClean, "Sobras de uma atualização do Windows. Apague pela Limpeza de Disco.", false),
                (Path.Combine(drive, "pagefile.sys"), AdviceLevel.Keep, Dont, "Memória virtual do Windows. Ele cria e ajusta este arquivo sozinho.", false),
                (Path.Combine(drive, "swapfile.sys"), AdviceLevel.Keep, Dont, "Memória virtual dos apps da Microsoft Store.", false),
                (Path.Combine(drive, "hiberfil.sys"), AdviceLevel.Keep, Dont, "Arquivo da hibernação e da inicialização rápida. Só some se você desligar a hibernação.", false),
                (Path.GetDirectoryName(user), AdviceLevel.Neutral, "Usuários", "Pastas de cada usuário do PC. Abra para ver.", true),
                (user, AdviceLevel.Neutral, "Sua pasta", "Seus arquivos e as configurações dos seus programas. Abra para ver.", true),
                (Up("AppData"), AdviceLevel.Review, Check, "Configurações, dados e caches dos seus programas. Abra para ver o que pode sair; restos de programas desinstalados aparecem na aba Resíduos órfãos.", false),
                (Up(@".nuget\packages"), AdviceLevel.Safe, CanClean, "Cache de pacotes do NuGet. É baixado de novo quando preciso.", false),
                (Protection.AppData, AdviceLevel.Keep, Dont, "Configurações dos seus programas. Apagar tudo aqui faz os programas perderem as configurações.", false),
                (Protection.LocalAppData, AdviceLevel.Review, Check, "Dados e caches dos seus programas. Restos de programas desinstalados aparecem na aba Resíduos órfãos.", false),
                (Path.Combine(Protection.LocalAppData, "Temp"), AdviceLevel.Safe, CanClean, "Temporários dos programas. O PCLimpo limpa o que é seguro na aba Limpar caches.", false),
                (Path.Combine(Protection.LocalAppData, "Programs"), AdviceLevel.Apps, AppsText, prog, false),
                (Path.Combine(Protection.LocalAppData, "Packages"), AdviceLevel.Keep, Dont, "Dados dos apps da Microsoft Store. Remova o app em Configurações › Aplicativos.", false),
                (Protection.LocalLow, AdviceLevel.Review, Check, "Dados de programas em modo protegido (jogos e navegadores).", false),
                (Up("Downloads"), AdviceLevel.Review, Check, "Downloads costumam guardar instaladores (.exe, .zip) esquecidos. Confira e apague o que não usa.", false),
                (Up("Documents"), AdviceLevel.Review, Check, "Seus documentos. Confira antes de apagar.", false),
                (Up("Desktop"), AdviceLevel.Review, Check, "Arquivos da sua Área de Trabalho. Confira antes de apagar.", false),
                (Up("Pictures"), AdviceLevel.Review, Check, "Suas fotos e imagens. Tenha uma cópia antes de apagar.", false),
                (Up("Videos"), AdviceLevel.Review, Check, "Seus vídeos. Tenha uma cópia antes de apagar.", false),
                (Up("Music"), AdviceLevel.Review, Check, "Suas músicas. Tenha uma cópia antes de apagar.", false),
                (Up("OneDrive"), AdviceLevel.Review, Check, "Arquivos do OneDrive. Apagar aqui apaga também na nuvem.", false),
                (Up(".cache"), AdviceLevel.Safe, CanClean, "Caches de ferramentas de programação. São recriados quando preciso.", false),
            };
            // o caminho mais longo (mais específico) vence
            _rules = _rules.OrderByDescending(r => r.Path.Length).ToList();
            // After sorting, a path under C:\Windows\Temp meets the Temp rule (Safe) before the
            // shorter Windows rule (Keep).
            return _rules;
        }

        public class Verdict { public AdviceLevel Level; public string Text, Detail; }

        /// <summary>Veredicto para os arquivos soltos direto na pasta: as regras de Não apague,
        /// Programas e Pode limpar continuam valendo; o resto vira Confira antes.</summary>
        public static Verdict ForLoose(string folder)
        {
            // isDirectory is passed as true, so a folder whose name ends in cache gets Safe from
            // the name check and keeps it.
            var v = For(folder, true);
            if (v.Level == AdviceLevel.Keep || v.Level == AdviceLevel.Apps || v.Level == AdviceLevel.Safe) return v;
            return V(AdviceLevel.Review, Check, "Arquivos direto nesta pasta. Confira um por um antes de apagar.");
        }

        private static Verdict V(AdviceLevel l, string text, string detail) => new Verdict { Level = l, Text = Localization.T(text), Detail = Localization.T(detail) };

        public static Verdict For(string path, bool isDirectory)
        {
            // "C:\" trims to "C:", and the next line adds the backslash back so the drive root is
            // not read as a relative path.
            path = path.TrimEnd('\\');
            if (path.Length == 2 && path[1] == ':') path += @"\"; // raiz do disco, não a pasta atual
            // For a drive root, GetFileName returns an empty name, so none of the name checks
            // below match.
            var name = Path.GetFileName(path).ToLowerInvariant();
            // A prefix match requires a backslash after the rule path, so "C:\Windows2" does not
            // match the Windows rule.
            var hit = Rules().FirstOrDefault(r =>
                string.Equals(path, r.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
                (!r.Exact && path.StartsWith(r.Path.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase)));
            // A Keep rule inside the Windows folder wins over the cache and temp name checks.
            // C:\Windows\INF\cache stays Keep, but LocalAppData\Packages\X\LocalCache matches
            // Packages outside Windows and falls through to Safe.
            if (hit.Path != null && hit.Level == AdviceLevel.Keep && (hit.Path + @"\").StartsWith(Protection.Windows + @"\", StringComparison.OrdinalIgnoreCase))
                return V(hit.Level, hit.Text, hit.Detail); // um cache dentro do Windows (ou do WinSxS, do Installer) continua arquivo do Windows

            // Only directories are matched by name. EndsWith("cache") already covers names such as
            // "gpucache".
            if (isDirectory && (name == "cache" || name == "caches" || name.EndsWith("cache")
                             || name == "temp" || name == "tmp" || name == "code cache" || name == "gpucache"))
                return V(AdviceLevel.Safe, CanClean, "Cache: os programas recriam estes arquivos quando precisam.");

            // Checked before rule hits and for files as well, so node_modules inside Documents
            // gets this text instead of the Documents one.
            if (name == "node_modules")
                return V(AdviceLevel.Review, Check, "Pacotes de um projeto de programação. Podem ser baixados de novo com npm install.");

            if (hit.Path != null) return V(hit.Level, hit.Text, hit.Detail);

            // The archive and installer check runs only for files that matched no rule.
            if (!isDirectory && new[] { ".iso", ".zip", ".rar", ".7z", ".msi" }.Any(e => name.EndsWith(e)))
                return V(AdviceLevel.Review, Check, "Instalador ou arquivo compactado. Depois de instalar, costuma poder ir para a Lixeira.");

            // A bare drive root such as "D:\" matches no rule and gets the neutral "Disco"
            // verdict.
            if (path.Length == 3 && path.EndsWith(@":\")) return V(AdviceLevel.Neutral, "Disco", "Abra para ver as pastas mais pesadas.");
            // Anything left over is Neutral, but still shown with the Confira antes text.
            return V(AdviceLevel.Neutral, Check, "O PCLimpo não reconhece esta pasta. Abra e confira antes de apagar.");
        }
    }
}
