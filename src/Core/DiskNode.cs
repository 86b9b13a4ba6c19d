using System.Collections.Generic;

namespace PCLimpo.Core
{
    /// <summary>Um arquivo ou pasta do mapa de espaço em disco montado pelo DiskScanner.</summary>
    public class DiskNode
    {
        public string Name;
        public bool IsDirectory;
        /// <summary>Set on the top node only: the folder or disk that was scanned.</summary>
        public string RootPath;
        public DiskNode Parent;
        public List<DiskNode> Children = new List<DiskNode>();
        public long Size, FileCount;
        /// <summary>Files under the big-file threshold, counted in this folder but not kept as nodes.</summary>
        public long LooseBytes, LooseCount;
        /// <summary>Children past DiskScanner.MaxChildren, summed into one figure.</summary>
        public long OtherBytes, OtherCount;
        /// <summary>Folders that could not be listed, here and under the children dropped from the map.</summary>
        public int Unreadable;
        /// <summary>A small folder whose children were dropped from the map.</summary>
        public bool Pruned;

        public string Path => Parent == null ? RootPath : System.IO.Path.Combine(Parent.Path, Name);

        public int UnreadableTotal
        {
            get
            {
                int total = Unreadable;
                foreach (var c in Children) total += c.UnreadableTotal;
                return total;
            }
        }
    }
}
