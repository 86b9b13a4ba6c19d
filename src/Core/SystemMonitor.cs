using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;

namespace PCLimpo.Core
{
    /// <summary>
    /// Lê a memória e o uso da CPU a cada poucos segundos, depois que a janela principal o liga, e
    /// entrega a leitura na thread da tela.
    /// </summary>
    public sealed class SystemMonitor
    {
        public static readonly SystemMonitor Shared = new SystemMonitor();

        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
        private const int HistoryLength = 60;

        private Timer _timer;
        private Dispatcher _ui;
        private long _lastIdle, _lastTotal;

        /// <summary>Null before the first sample.</summary>
        public MemorySnapshot LastMemory { get; private set; }
        /// <summary>Recent memory use, in percent, oldest first.</summary>
        public List<double> MemoryHistory { get; } = new List<double>();
        /// <summary>Raised on the UI thread after each sample.</summary>
        public event Action<MemorySnapshot> Memory;

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        /// <summary>Starts sampling; call from the UI thread, which then receives every sample.</summary>
        public void Start()
        {
            if (_timer != null) return;
            _ui = Dispatcher.CurrentDispatcher;
            _timer = new Timer(_ => Sample(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        private void Sample()
        {
            var memory = MemorySnapshot.Read(true);
            var cpu = CpuUsage();
            _ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    // HeatGuard's state is not thread-safe: it is fed here, on the UI thread,
                    // where the temperature page calls Hold and ReleaseAll too. No temperature
                    // sensor is read, so the CPU usage decides.
                    HeatGuard.TemperatureUpdated(null, cpu);
                    if (memory == null) return;
                    LastMemory = memory;
                    MemoryHistory.Add(memory.UsedFraction * 100);
                    if (MemoryHistory.Count > HistoryLength) MemoryHistory.RemoveAt(0);
                    Memory?.Invoke(memory);
                }
                // The next sample is armed only once this one is handled, so samples never overlap.
                finally { _timer.Change(Interval, Timeout.InfiniteTimeSpan); }
            }));
        }

        /// <summary>Total CPU usage in percent since the previous sample, from Windows' system times.</summary>
        private double CpuUsage()
        {
            try
            {
                if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
                long total = kernel + user; // kernel time includes the idle time
                double usage = _lastTotal > 0 && total > _lastTotal
                    ? 100.0 * (1 - (double)(idle - _lastIdle) / (total - _lastTotal)) : 0;
                _lastIdle = idle;
                _lastTotal = total;
                return Math.Max(0, Math.Min(100, usage));
            }
            catch { return 0; }
        }
    }
}
