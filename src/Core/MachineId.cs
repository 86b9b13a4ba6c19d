using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace PCLimpo.Core
{
    /// <summary>
    /// Código deste computador. Só as licenças antigas, feitas para um computador só, dependem dele.
    /// </summary>
    public static class MachineId
    {
        private static readonly Lazy<string> _code = new Lazy<string>(Compute);

        /// <summary>
        /// Derived from the hardware's SMBIOS UUID, so it stays the same across runs, reinstalls of the
        /// program and of Windows; falls back to the computer's name where that can't be read.
        /// </summary>
        public static string Code => _code.Value;

        private static string Compute()
        {
            string identity = null;
            try
            {
                using (var search = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                    foreach (var o in search.Get())
                        using (o) identity = o["UUID"] as string;
            }
            catch { }
            // Boards that leave it unset give all zeros or all F's.
            if (identity != null && (identity.All(c => c == '0' || c == '-') || identity.All(c => c == 'F' || c == 'f' || c == '-'))) identity = null;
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
