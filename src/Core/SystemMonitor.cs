using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace PCLimpo.Core
{
    /// <summary>
    /// Lê a memória a cada poucos segundos, depois que a janela principal o liga, e
    /// entrega a leitura na thread da tela.
    /// </summary>
    public sealed class SystemMonitor
    {
        public static readonly SystemMonitor Shared = new SystemMonitor();

        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);
        private const int HistoryLength = 60;

        private Timer _timer;
        private Dispatcher _ui;

        /// <summary>Null before the first sample.</summary>
        public MemorySnapshot LastMemory { get; private set; }
        /// <summary>Recent memory use, in percent, oldest first.</summary>
        public List<double> MemoryHistory { get; } = new List<double>();
        /// <summary>Raised on the UI thread after each sample.</summary>
        public event Action<MemorySnapshot> Memory;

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
            _ui.BeginInvoke(new Action(() =>
            {
                try
                {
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
    }
}
