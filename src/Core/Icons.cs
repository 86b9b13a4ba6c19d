using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PCLimpo.Core
{
    /// <summary>Ícones de verdade do Windows: pega o mesmo ícone que o Explorador mostra para cada arquivo.</summary>
    public static class Icons
    {
        // cache por tipo/caminho — ícone de uma pasta vale para todas, etc.
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Lock = new object();

        /// <summary>Ícone de um caminho no disco (arquivo ou pasta) — exatamente o do Windows.</summary>
        public static ImageSource ForPath(string path, ItemKind kind)
        {
            if (kind == ItemKind.Registry)
            {
                // Every registry item shares the regedit icon, which is cached under its path key.
                return FromExe(Path.Combine(Protection.Windows, "regedit.exe"));  // ícone do Editor do Registro
            }
            bool folder = kind == ItemKind.Folder || kind == ItemKind.InstallFolder || Directory.Exists(path);
            string ext = folder ? "<pasta>" : Path.GetExtension(path);
            // Only .exe and .lnk carry icons of their own, so only these are read from the file
            // itself. All other files share one icon per extension.
            if (!folder && (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase)))
            {
                if (File.Exists(path)) return Shell(path, false, path);  // ícone próprio do executável
            }
            // por tipo, como o Explorador faz — sem tocar o arquivo
            return Shell(folder ? "pasta" : "arquivo" + ext, folder, "tipo:" + ext);
        }

        /// <summary>Ícone do programa a partir do caminho do executável (suporta ",indice" de ícone).</summary>
        public static ImageSource FromExe(string exeWithIndex)
        {
            if (string.IsNullOrWhiteSpace(exeWithIndex)) return Generic();
            string p = exeWithIndex.Trim().Trim('"');
            int comma = p.LastIndexOf(',');
            // comma > 2 keeps the drive colon area intact. The suffix is cut only when it parses
            // as an integer icon index, which is then ignored.
            if (comma > 2 && int.TryParse(p.Substring(comma + 1).Trim(), out _)) p = p.Substring(0, comma).Trim('"');
            p = Environment.ExpandEnvironmentVariables(p);
            if (!File.Exists(p)) return Generic();
            return Shell(p, false, p);
        }

        /// <summary>Ícone genérico de programa (fallback).</summary>
        public static ImageSource Generic() { return Shell("programa.exe", false, "tipo:.exe"); }

        // API do shell que devolve o ícone de um arquivo, pasta ou tipo
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);
        private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

        private static ImageSource Shell(string path, bool directory, string cacheKey)
        {
            lock (Lock)
            {
                // The lock is held only around the cache. Two threads may extract the same icon
                // once each; the last write wins.
                if (Cache.TryGetValue(cacheKey, out var cached)) return cached;
            }
            ImageSource result = null;
            try
            {
                var info = new SHFILEINFO();
                bool existing = File.Exists(path) || Directory.Exists(path);
                uint flags = SHGFI_ICON | (existing ? 0u : SHGFI_USEFILEATTRIBUTES);  // por extensão retorna o ícone padrão do tipo (doc, jpg, pdf...)
                uint attrs = directory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
                SHGetFileInfo(path, attrs, ref info, (uint)Marshal.SizeOf(info), flags);
                if (info.hIcon != IntPtr.Zero)
                {
                    var bmp = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    // Freezing makes the bitmap usable from the UI thread even when it was created
                    // on a worker thread.
                    bmp.Freeze();
                    // The HICON is a native handle that would leak if it were not destroyed after
                    // copying it into the bitmap.
                    Native.DestroyIcon(info.hIcon);
                    result = bmp;
                }
            }
            catch { }
            lock (Lock)
            {
                // Failures cache null as well, so a missing icon is never retried during this run.
                Cache[cacheKey] = result;  // null cacheado evita retentar a cada render
            }
            return result;
        }
    }
}
