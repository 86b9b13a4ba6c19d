using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace PCLimpo.Core
{
    /// <summary>Uma leitura da memória do PC, com as mesmas contas do Gerenciador de Tarefas.</summary>
    public class MemorySnapshot
    {
        public ulong Total, InUse, Modified, Standby, Compressed, Free, CommitUsed, CommitLimit, PageFileUsed;

        public double UsedFraction => Total == 0 ? 0 : (double)InUse / Total;

        private double CommitFraction => CommitLimit == 0 ? 0 : (double)CommitUsed / CommitLimit;

        /// <summary>1 normal, 2 alert, 3 critical: RAM nearly full, or commit close to its limit.</summary>
        public int PressureLevel =>
            UsedFraction >= 0.9 || CommitFraction >= 0.95 ? 3 :
            UsedFraction >= 0.8 || CommitFraction >= 0.85 ? 2 : 1;

        public string PressureText => PressureLevel == 3 ? "Pressão crítica" : PressureLevel == 2 ? "Pressão em alerta" : "Pressão normal";

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

        // Modified, the three standby priorities, then free and zeroed pages. Made once: the
        // first creation of a counter is slow.
        private static readonly Lazy<PerformanceCounter[]> PageLists = new Lazy<PerformanceCounter[]>(() =>
        {
            try
            {
                return new[] { "Modified Page List Bytes", "Standby Cache Core Bytes", "Standby Cache Normal Priority Bytes",
                               "Standby Cache Reserve Bytes", "Free & Zero Page List Bytes" }
                    .Select(n => new PerformanceCounter("Memory", n, true)).ToArray();
            }
            catch { return null; }
        });

        /// <summary>
        /// Reads the memory figures; null when Windows doesn't answer. With <paramref name="lists"/>,
        /// also reads the page lists, compressed memory and page file, which are slower to ask;
        /// without it, those stay 0 and In use is total less available.
        /// </summary>
        public static MemorySnapshot Read(bool lists)
        {
            try
            {
                var st = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                if (!GlobalMemoryStatusEx(ref st)) return null;
                var m = new MemorySnapshot
                {
                    Total = st.ullTotalPhys,
                    CommitLimit = st.ullTotalPageFile,
                    CommitUsed = st.ullTotalPageFile - st.ullAvailPageFile,
                };
                if (lists) ReadLists(m);
                // Task Manager's In use: what is not available, less the modified pages that are
                // waiting to be written to disk.
                ulong notAvailable = st.ullTotalPhys - st.ullAvailPhys;
                m.InUse = notAvailable > m.Modified ? notAvailable - m.Modified : 0;
                return m;
            }
            catch { return null; }
        }

        private static void ReadLists(MemorySnapshot m)
        {
            var counters = PageLists.Value;
            if (counters != null)
            {
                try
                {
                    m.Modified = (ulong)counters[0].RawValue;
                    m.Standby = (ulong)(counters[1].RawValue + counters[2].RawValue + counters[3].RawValue);
                    m.Free = (ulong)counters[4].RawValue;
                }
                catch { }
            }
            foreach (var p in Process.GetProcessesByName("Memory Compression"))
            {
                try { m.Compressed += (ulong)p.WorkingSet64; } catch { }
                finally { p.Dispose(); }
            }
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT CurrentUsage FROM Win32_PageFileUsage"))
                    foreach (var o in search.Get())
                        using (o) m.PageFileUsed += Convert.ToUInt64(o["CurrentUsage"]) * 1024 * 1024; // MB
            }
            catch { }
        }
    }

    /// <summary>Um programa (ou processo) e a memória que ele ocupa.</summary>
    public class MemoryConsumer
    {
        /// <summary>Stays the same across refreshes, so the list keeps the selection.</summary>
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>Null when the executable's path can't be read.</summary>
        public string Path { get; set; }
        public List<int> Pids { get; set; } = new List<int>();
        public ulong Bytes { get; set; }
        public bool HasWindow { get; set; }
        /// <summary>Share of the PC's RAM, 0 to 1.</summary>
        public double Share { get; set; }

        // No field of a WPF type: Icons caches each icon by path.
        public ImageSource Icon => Path != null ? Icons.FromExe(Path) : Icons.Generic();
        public string SizeText => Format.Memory(Bytes);
        public string ShareText => (Share * 100).ToString("0.0") + " %";
        public string Subtitle => Pids.Count == 1 ? Localization.T("1 processo") : Localization.T("{0} processos", Pids.Count);
    }

    /// <summary>Quem está ocupando a memória agora.</summary>
    public static class ProcessMemory
    {
        private const int MaxRows = 60;
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The biggest memory users, largest first: one row a process or, with <paramref name="byApp"/>,
        /// one row an app (processes with the same friendly name together, e.g. all of a browser's).
        /// Memory is the working set, as Task Manager shows it.
        /// </summary>
        public static List<MemoryConsumer> Consumers(bool byApp, ulong total)
        {
            var rows = new Dictionary<string, MemoryConsumer>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == 0) continue; // o processo ocioso do sistema
                    var path = Native.ProcessPath(p.Id);
                    var name = byApp ? AppName(path, p.ProcessName) : p.ProcessName + ".exe";
                    var key = byApp ? "app:" + name : p.Id.ToString();
                    if (!rows.TryGetValue(key, out var row))
                        rows[key] = row = new MemoryConsumer { Key = key, Name = name, Path = path };
                    row.Path = row.Path ?? path;
                    row.Pids.Add(p.Id);
                    row.Bytes += (ulong)Math.Max(0, p.WorkingSet64);
                    try { row.HasWindow |= p.MainWindowHandle != IntPtr.Zero; } catch { }
                }
                catch { /* o processo terminou durante a leitura */ }
                finally { p.Dispose(); }
            }
            var list = rows.Values.OrderByDescending(r => r.Bytes).Take(MaxRows).ToList();
            foreach (var r in list) r.Share = total == 0 ? 0 : (double)r.Bytes / total;
            return list;
        }

        /// <summary>
        /// The description written in the executable, e.g. "Google Chrome"; without one, the
        /// process name as HeatGuard shows it.
        /// </summary>
        private static string AppName(string path, string processName)
        {
            if (path == null) return HeatGuard.FriendlyName(processName);
            lock (Descriptions)
            {
                if (!Descriptions.TryGetValue(path, out var d))
                {
                    try { d = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim(); } catch { }
                    Descriptions[path] = d = string.IsNullOrEmpty(d) ? HeatGuard.FriendlyName(System.IO.Path.GetFileNameWithoutExtension(path)) : d;
                }
                return d;
            }
        }
    }
}
