using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PCLimpo.Core
{
    /// <summary>
    /// Proteção contra superaquecimento: quando um processo de USUÁRIO esquenta o processador, o PCLimpo o "guarda" —
    /// baixa a prioridade dele para Idle. O programa continua funcionando (fecha, abre, salva), só fica sem competir
    /// com o usuário nem com o resto do sistema. Quando temperatura e uso caem, devolve TUDO do jeito que estava.
    ///
    /// A regra mais importante: VOLTAR. Nada aqui fica destrutivo. Prioridade de processo é só um pedido ao agendador
    /// e some quando o processo reinicia — o PCLimpo ainda restaura manualmente no fim.
    /// </summary>
    public static class HeatGuard
    {
        /// <summary>
        /// Held is the only source of truth. Releasing means clearing it, which also turns
        /// IsHolding off.
        /// </summary>
        public static bool IsHolding { get { return Held.Count > 0; } }
        public static string HeldNames
        {
            get
            {
                return string.Join(", ", HeldName.Values.Distinct().OrderBy(n => n));
            }
        }
        /// <summary>
        /// Release happens only after the machine has stayed continuously cool for this long; any
        /// reheat restarts the wait.
        /// </summary>
        public static readonly TimeSpan ReleaseDuration = TimeSpan.FromMinutes(1);
        private static DateTime? _coolSince;
        /// <summary>
        /// Degrees Celsius, used when a temperature reading exists. Otherwise CPU usage below
        /// ReleaseUsage percent counts as cool.
        /// </summary>
        public const double ReleaseThreshold = 75;
        public const double ReleaseUsage = 35;
        /// <summary>
        /// Apps under this total CPU percent are left out of Top, even though they were measured.
        /// </summary>
        public const double MinimumCpu = 8;

        /// <summary>
        /// Matched against Process.ProcessName, which has no ".exe", and compared
        /// case-insensitively. Both Scan and Hold skip these names.
        /// </summary>
        public static readonly HashSet<string> NeverHold = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // sistema: nunca mexer — derrubaria o próprio Windows
            "Idle", "System", "Registry", "Memory Compression", "smss", "csrss", "wininit", "winlogon",
            "services", "lsass", "dwm", "explorer", "fontdrvhost", "sihost", "ctfmon", "audiodg",
            "svchost", "MsMpEng", "SecurityHealthService",
            // o próprio PCLimpo
            "PCLimpo"
        };

        private static readonly Dictionary<string, string> Apelidos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SearchIndexer", "Pesquisa do Windows" }, { "SearchProtocolHost", "Pesquisa do Windows" },
            { "TiWorker", "Atualização do Windows" }, { "TrustedInstaller", "Atualização do Windows" },
            { "WmiPrvSE", "Serviços do Windows" }, { "OneDrive", "OneDrive" },
            { "backgroundTaskHost", "Tarefas em segundo plano" }, { "RuntimeBroker", "Aplicativos da Microsoft Store" }
        };

        // pid → prioridade original, para devolver do jeito que estava
        private static readonly Dictionary<int, ProcessPriorityClass> Held = new Dictionary<int, ProcessPriorityClass>();
        // pid → nome amigável de quem está guardado (pode segurar mais de um processo, ex.: Edge)
        private static readonly Dictionary<int, string> HeldName = new Dictionary<int, string>();
        // pid → início do processo guardado, para não mexer num outro que herde o mesmo pid
        private static readonly Dictionary<int, DateTime> HeldStart = new Dictionary<int, DateTime>();

        // ----- processos que estão esquentando a máquina (lista para mostrar) -----
        public static List<HotApp> Top { get; private set; } = new List<HotApp>();

        public class HotApp
        {
            public string Name;       // nome amigável
            public int[] Pids;        // todos os processos desse app (ex.: várias abas do navegador)
            public double Cpu;        // CPU em % somada
        }

        /// <summary>Recebe a telemetria do monitor e decide se precisa agir.</summary>
        public static void TemperatureUpdated(double? cpuCelsius, double cpuUsage = 0)
        {
            // Scanning on every update keeps _lastCpu fresh, so the next call has a baseline even
            // when nothing is held.
            Top = Scan();
            if (!IsHolding)
            {
                _coolSince = null;
                return;
            }

            bool coolEnough = cpuCelsius.HasValue ? cpuCelsius.Value < ReleaseThreshold : cpuUsage < ReleaseUsage;
            if (coolEnough)
            {
                // Keeps the first cool timestamp; later cool updates only measure the elapsed time
                // from it.
                _coolSince = _coolSince ?? DateTime.Now;
                if (DateTime.Now - _coolSince.Value >= ReleaseDuration) ReleaseAll();
            }
            else
            {
                _coolSince = null;  // reaqueceu: reinicia a contagem
            }
        }

        private static Dictionary<int, TimeSpan> _lastCpu = new Dictionary<int, TimeSpan>();
        private static DateTime _lastSample = DateTime.MinValue;

        /// <summary>CPU % de um processo entre uma amostra e outra — mesma conta do Gerenciador de Tarefas.</summary>
        public static List<HotApp> Scan()
        {
            DateTime now = DateTime.UtcNow;
            // The first call has no baseline, so seconds is 0 and the loop only records totals
            // without reporting any app.
            double seconds = _lastSample == DateTime.MinValue ? 0 : (now - _lastSample).TotalSeconds;

            var snapshot = new Dictionary<int, TimeSpan>();
            var apps = new Dictionary<string, HotApp>(StringComparer.OrdinalIgnoreCase);
            int self = Process.GetCurrentProcess().Id;

            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Ids 0 and 4 are the idle and System pseudo-processes on Windows, and reading
                    // their times fails or means nothing.
                    if (p.Id == self || p.Id <= 4) continue;
                    if (NeverHold.Contains(p.ProcessName)) continue;

                    TimeSpan total = p.TotalProcessorTime;
                    snapshot[p.Id] = total;

                    // Skips intervals under half a second, which would inflate the percentage. It
                    // also skips processes that are new since the last sample.
                    if (seconds < 0.5 || !_lastCpu.TryGetValue(p.Id, out TimeSpan before)) continue;
                    // Normalised by logical core count, as Task Manager does. Example: 2 s of CPU
                    // over a 1 s interval on 8 cores gives 2/(1·8)·100 = 25%.
                    double cpu = (total - before).TotalSeconds / (seconds * Math.Max(1, Environment.ProcessorCount)) * 100.0;
                    if (cpu < 0.5) continue;

                    string name = FriendlyName(p);
                    if (apps.TryGetValue(name, out HotApp existing))
                    {
                        existing.Cpu += cpu;
                        existing.Pids = existing.Pids.Concat(new[] { p.Id }).ToArray();
                    }
                    else
                    {
                        apps[name] = new HotApp { Name = name, Pids = new[] { p.Id }, Cpu = cpu };
                    }
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }

            // Replacing the whole snapshot drops exited pids, so a reused pid never compares
            // against an old process's total.
            _lastCpu = snapshot;
            _lastSample = now;

            // Per-process values are summed by friendly name before this filter, so many small
            // browser processes can cross MinimumCpu together.
            return apps.Values.Where(a => a.Cpu >= MinimumCpu).OrderByDescending(a => a.Cpu).Take(3).ToList();
        }

        /// <summary>
        /// Nome amigável do programa: a descrição gravada no próprio executável; sem ela, o nome do processo.
        /// </summary>
        public static string FriendlyName(Process p)
        {
            try
            {
                string d = p.MainModule?.FileVersionInfo?.FileDescription;
                if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
            }
            catch { }
            return FriendlyName(p.ProcessName);
        }

        /// <summary>Para processos do sistema, o nome do processo não diz nada ao usuário.</summary>
        public static string FriendlyName(string processName)
        {
            return Apelidos.TryGetValue(processName, out string apelido) ? Localization.T(apelido) : processName;
        }

        /// <summary>Guarda os processos de um app: prioridade baixa. Devolve falso se não deu para mexer.</summary>
        public static bool Hold(HotApp app)
        {
            if (app == null || app.Pids == null) return false;
            bool held = false;
            foreach (int pid in app.Pids)
            {
                try
                {
                    using (Process p = Process.GetProcessById(pid))
                    {
                        if (NeverHold.Contains(p.ProcessName)) continue;
                        // Saves the priority only on the first hold of this process. A second Hold
                        // must not overwrite the original with Idle; a new process under a reused pid
                        // is a first hold.
                        if (!Held.ContainsKey(pid) || HeldStart[pid] != p.StartTime) { HeldStart[pid] = p.StartTime; Held[pid] = p.PriorityClass; }
                        p.PriorityClass = ProcessPriorityClass.Idle;
                        HeldName[pid] = app.Name;
                        held = true;
                    }
                }
                catch { /* sem acesso a esse processo: segue para os outros */ }
            }
            if (!held) return false;
            // A fresh hold restarts the cool-down countdown.
            _coolSince = null;
            return true;
        }

        /// <summary>Devolve a prioridade de todos os processos guardados. Pode ser chamado a qualquer hora.</summary>
        public static void ReleaseAll()
        {
            // Iterates a copy so the dictionaries can be cleared afterwards. Entries that fail to
            // restore are still dropped.
            foreach (KeyValuePair<int, ProcessPriorityClass> kv in Held.ToArray())
            {
                try
                {
                    using (Process p = Process.GetProcessById(kv.Key))
                    {
                        if (p.StartTime == HeldStart[kv.Key]) p.PriorityClass = kv.Value;
                    }
                }
                catch { /* o processo fechou enquanto estava guardado: nada a restaurar */ }
            }
            Held.Clear();
            HeldName.Clear();
            HeldStart.Clear();
            _coolSince = null;
        }
    }
}
