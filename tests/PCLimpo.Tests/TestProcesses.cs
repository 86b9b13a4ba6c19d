using System;
using System.Diagnostics;

namespace PCLimpo.Tests
{
    /// <summary>Child processes the tests start and always end.</summary>
    public sealed class TestProcesses : IDisposable
    {
        public readonly Process[] All;

        /// <summary>Starts count copies of a Python process that holds about mb megabytes and then sleeps.</summary>
        public TestProcesses(int count, int mb = 1)
        {
            All = new Process[count];
            for (int i = 0; i < count; i++)
                All[i] = Process.Start(new ProcessStartInfo("python3", $"-c \"import time; x = b'a' * ({mb} << 20); print(1, flush=True); time.sleep(120)\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
            // Each child prints once its memory is filled.
            foreach (var p in All) p.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            foreach (var p in All)
            {
                try { p.Kill(); p.WaitForExit(); } catch { }
                p.Dispose();
            }
        }
    }
}
