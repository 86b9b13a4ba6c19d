using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace PCLimpo.Core
{
    /// <summary>O que tem dentro de uma chave, para exibir.</summary>
    public class RegistryPeek
    {
        public bool Exists;
        public List<string> Lines = new();
        public int Values, SubKeys;

        // Tamanho de tudo que vai sumir junto com a chave — valores e, ao
        // contrário do que essas duas contagens de acima fazem parecer, também
        // tudo que estiver abaixo seguindo até o fim. Contar é só ler: com
        // o limite de entradas pode sair a menos, nunca apaga nada.
        public int TotalKeys, TotalValues;
        public long Bytes;

        // Quando a chave foi gravada por último.
        public DateTime? LastWrite;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(
            SafeRegistryHandle hKey, IntPtr lpClass, IntPtr lpcchClass, IntPtr lpReserved,
            IntPtr lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen,
            IntPtr lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen,
            IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);

        /// <summary>
        /// Último momento em que a chave foi gravada — o que o Windows guarda por
        /// chave, nativamente, sem depender do que cada programa se lembra de
        /// registrar.
        /// </summary>
        public static DateTime? LastWriteOf(RegistryKey k)
        {
            try
            {
                // The last-write time comes back as a FILETIME and is converted to local time; any
                // failure gives null.
                if (RegQueryInfoKey(k.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, IntPtr.Zero, out long ft) == 0)
                    return DateTime.FromFileTime(ft);
            }
            catch { }
            return null;
        }

        private static RegistryKey? Open(string key)
        {
            // The key text is split into hive, subkey and view, so a 32-bit or 64-bit view is
            // opened explicitly instead of the process default.
            if (!Registries.Split(key, out var hive, out var sub, out var view)) return null;
            try { return RegistryKey.OpenBaseKey(ReferenceEquals(hive, Registry.LocalMachine)
                    ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view).OpenSubKey(sub); }
            catch { return null; }
        }

        /// <summary>Quando aquela chave foi tocada por último. Null se não existe.</summary>
        public static DateTime? ChangedAt(string key)
        {
            using var k = Open(key);
            return k is null ? null : LastWriteOf(k);
        }

        public static RegistryPeek Of(string key, int maxLines = 10)
        {
            var r = new RegistryPeek();
            using var k = Open(key);
            if (k is null) return r;
            r.Exists = true;
            r.LastWrite = LastWriteOf(k);
            try
            {
                var vals = k.GetValueNames();
                var subs = k.GetSubKeyNames();
                r.Values = vals.Length; r.SubKeys = subs.Length;
                foreach (var n in vals.Take(maxLines))
                    r.Lines.Add((n.Length == 0 ? Localization.T("(Padrão)") : n) + " = " + Show(k, n));
                // Subkeys only fill what is left of maxLines after values, e.g. 7 values and
                // maxLines 10 leave room for 3 subkeys.
                foreach (var n in subs.Take(Math.Max(0, maxLines - r.Lines.Count)))
                    r.Lines.Add("📁 " + n);
                // Counts what was not listed, e.g. 12 values and 5 subkeys with 10 lines shown
                // give "… e mais 7".
                int more = vals.Length + subs.Length - r.Lines.Count;
                if (more > 0) r.Lines.Add(Localization.T("… e mais {0}", more));
            }
            catch { }

            // Tudo que viria junto, como sub-chaves e valores por toda a árvore,
            // com um limite para árvores muito grandes.
            int budget = 20000;
            // The budget is shared by reference across the whole recursion, so the 20000 limit
            // covers the tree, not each level.
            Measure(k, r, ref budget);
            return r;
        }

        private static void Measure(RegistryKey k, RegistryPeek p, ref int budget)
        {
            if (budget <= 0) return;
            try
            {
                foreach (var name in k.GetValueNames())
                {
                    // Every value and subkey spends one unit; once it hits zero, counting stops
                    // everywhere and the totals come out low.
                    if (--budget <= 0) return;
                    p.TotalValues++;
                    p.Bytes += name.Length * 2 + DataSize(k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                }
                foreach (var sub in k.GetSubKeyNames())
                {
                    if (--budget <= 0) return;
                    p.TotalKeys++;
                    // 80 bytes per key is a fixed estimate added on top of the name.
                    p.Bytes += sub.Length * 2 + 80;
                    using var child = k.OpenSubKey(sub);
                    if (child != null) Measure(child, p, ref budget);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sizes in bytes as stored: strings are UTF-16 plus terminator, e.g. "abc" = 8;
        /// multi-strings add a final empty terminator of 2.
        /// </summary>
        private static long DataSize(object? v) => v switch
        {
            null => 0,
            string s => (s.Length + 1) * 2,
            string[] ss => ss.Sum(x => (x.Length + 1) * 2) + 2,
            byte[] b => b.Length,
            int => 4,
            long => 8,
            _ => 8,
        };

        private static string Show(RegistryKey k, string name)
        {
            try
            {
                var v = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string s = v switch
                {
                    null => "",
                    byte[] b => BitConverter.ToString(b.Take(16).ToArray()).Replace("-", " ") + (b.Length > 16 ? " …" : ""),
                    string[] ss => string.Join(" | ", ss),
                    _ => v.ToString() ?? "",
                };
                // Line breaks are flattened so each value stays on one display line, then cut at
                // 90 characters.
                s = s.Replace("\r", " ").Replace("\n", " ");
                return s.Length > 90 ? s.Substring(0, 90) + "…" : s;
            }
            catch { return "?"; }
        }
    }
}
