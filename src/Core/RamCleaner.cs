using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PCLimpo.Core
{
    /// <summary>
    /// Libera a memória que os programas deixaram presa — a mesma coisa que
    /// faz o botão "Liberar memória" nos gerenciadores de RAM.
    /// </summary>
    public static class RamCleaner
    {
        /// <summary>
        /// Information class passed to NtSetSystemInformation; the three commands below are values
        /// for it.
        /// </summary>
        private const int SystemMemoryListInformation = 80;

        private const int MemoryEmptyWorkingSets = 2;    // esvazia a área de trabalho dos programas
        private const int MemoryFlushModifiedList = 3;   // grava no disco o que mudou e não havia sido guardado
        private const int MemoryPurgeStandbyList = 4;    // solta as cópias guardadas por precaução

        /// <summary>
        /// Pack = 4 keeps the 8-byte LUID right after Count, so the size is 16 bytes, as the native
        /// call expects for one entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        // Os comandos de memória precisam de privilégios que só administradores têm.
        [DllImport("ntdll.dll")] private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int length, IntPtr prev, IntPtr ret);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

        [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(IntPtr process);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        private static bool Enable(string privilege)
        {
            // 0x0020 | 0x0008 asks the token for adjust-privileges and query rights, the two
            // AdjustTokenPrivileges needs.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0020 | 0x0008, out var token))
                return false;
            try
            {
                if (!LookupPrivilegeValue(null, privilege, out var luid)) return false;
                // Attributes 0x2 enables the privilege; Count = 1 matches the single LUID carried
                // by this struct.
                var state = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = 0x00000002 };
                // AdjustTokenPrivileges devolve TRUE mesmo quando não liga nada:
                // só o código de erro acusa a negativa.
                return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(token); }
        }

        private static bool Command(int command)
        {
            return NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)) == 0;
        }

        /// <summary>Roda já elevado. 0 = feito, 1 = o Windows recusou, 5 = sem permissão.</summary>
        public static int RunHere()
        {
            // 5 here matches the "no permission" code in the summary, so an unelevated child
            // reports it to its parent.
            if (!SystemInfo.IsAdmin) return 5;

            // Cada chamada precisa do seu privilégio; ligar todos basta.
            Enable("SeProfileSingleProcessPrivilege");
            // Return values are ignored: if a privilege is missing, the command that needs it
            // fails and that shows up in the result.
            Enable("SeIncreaseQuotaPrivilege");

            // Tentamos primeiro esvaziar todos os processos de uma vez e, se o
            // Windows recusar, caímos no método processo a processo.
            bool emptied = Command(MemoryEmptyWorkingSets);
            if (!emptied)
            {
                // Fallback only; each process is opened and trimmed on its own, and processes that
                // cannot be opened are skipped.
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        var h = OpenProcess(0x1100 /*QUERY_LIMITED_INFORMATION|SET_QUOTA*/, false, p.Id);
                        // The handle is closed right after the call so none leak across the whole
                        // process list.
                        if (h != IntPtr.Zero) { EmptyWorkingSet(h); CloseHandle(h); }
                    }
                    catch { /* há processos que recusam mesmo com privilégio */ }
                    finally { p.Dispose(); }
                }
            }

            // Depois o que havia sido mexido e ainda não tinha ido ao disco.
            Command(MemoryFlushModifiedList);

            bool purged = Command(MemoryPurgeStandbyList);

            // Success if either step worked; the flush result does not count.
            return (emptied || purged) ? 0 : 1;
        }

        /// <summary>
        /// Roda. Pede permissão de administrador se for preciso.
        /// Devolve "" se deu certo, a mensagem de erro se não, e null se o usuário recusou a elevação.
        /// </summary>
        public static string? Run()
        {
            if (SystemInfo.IsAdmin)
                return RunHere() == 0 ? "" : Localization.T("O Windows recusou o pedido para liberar a memória.");

            try
            {
                // Restarts this same executable elevated with "--liberar-ram"; the child is
                // expected to run RunHere and exit with its code.
                var info = new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName!, "--liberar-ram")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var proc = Process.Start(info)!;
                // Waits up to 60 s; if the child is still running, HasExited is false and the call
                // reports failure.
                proc.WaitForExit(60000);
                return proc.HasExited && proc.ExitCode == 0 ? "" : Localization.T("O Windows recusou o pedido para liberar a memória.");
            }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }
    }
}
