using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PCLimpo.Core
{
    /// <summary>
    /// Código deste computador. Só as licenças antigas, feitas para um computador só, dependem dele.
    /// </summary>
    public static class MachineId
    {
        private static readonly Lazy<string> _code = new Lazy<string>(Compute);

        /// <summary>
        /// Derived from the Windows installation's MachineGuid, so it stays the same across runs and
        /// reinstalls of the program; falls back to the computer's name where that can't be read.
        /// </summary>
        public static string Code => _code.Value;

        private static string Compute()
        {
            string identity = null;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    identity = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(identity)) identity = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity.Trim().ToLowerInvariant()))).Replace("-", "");
                // Four groups of four, e.g. 1A2B-3C4D-5E6F-7A8B.
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        /// <summary>Two codes are the same, ignoring case, spaces and dashes.</summary>
        public static bool Same(string a, string b) =>
            string.Equals(Clean(a), Clean(b), StringComparison.OrdinalIgnoreCase);

        private static string Clean(string s) => new string((s ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());

        public static bool Matches(string code) => Same(code, Code);
    }
}
