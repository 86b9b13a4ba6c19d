using System;

namespace PCLimpo.Core
{
    /// <summary>Tamanhos para mostrar na tela, em KB, MB, GB e TB (base 1024).</summary>
    public static class Format
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };

        public static string Bytes(long bytes)
        {
            double v = Math.Max(0, bytes) / 1024.0;
            int u = 0;
            while (v >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
            // As in Explorer, a file of a few bytes shows as 1 KB; only 0 shows as 0 KB.
            return (u == 0 ? Math.Ceiling(v).ToString("0") : v.ToString("0.#")) + " " + Units[u];
        }

        /// <summary>RAM sizes, e.g. "7,8 GB".</summary>
        public static string Memory(ulong bytes) => Bytes((long)Math.Min(bytes, long.MaxValue));
    }
}
