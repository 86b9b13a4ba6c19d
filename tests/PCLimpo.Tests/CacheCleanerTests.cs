using System;
using System.IO;
using System.Linq;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class CacheCleanerTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "glob-" + Guid.NewGuid().ToString("N"));

        public CacheCleanerTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Profiles", "p1", "cache2"));
            Directory.CreateDirectory(Path.Combine(_root, "Profiles", "p2"));
            File.WriteAllText(Path.Combine(_root, "Profiles", "notes.txt"), "x");
        }

        public void Dispose() => Directory.Delete(_root, true);

        // Glob joins with backslashes, as on Windows; compare by the names after the root.
        string[] Glob(string pattern) => CacheCleaner.Glob(_root + pattern)
            .Select(p => p.Substring(_root.Length).Replace('/', '\\').Replace(@"\\", @"\")).OrderBy(p => p).ToArray();

        [Fact]
        public void Glob_expands_wildcards_segment_by_segment()
        {
            Assert.Equal(new[] { @"\Profiles\p1\cache2" }, Glob(@"\Profiles\*\cache2"));
            // A last wildcard takes files and folders; a middle one (here before a trailing
            // backslash, which is skipped) takes folders only.
            Assert.Equal(new[] { @"\Profiles\notes.txt", @"\Profiles\p1", @"\Profiles\p2" }, Glob(@"\Profiles\*"));
            Assert.Equal(new[] { @"\Profiles\p1", @"\Profiles\p2" }, Glob(@"\Profiles\*\"));
            Assert.Equal(new[] { @"\Profiles\p1" }, Glob(@"\Profiles\p1\\"));
            Assert.Empty(Glob(@"\Missing\*"));
            Assert.Empty(CacheCleaner.Glob("nobackslash*"));
        }
    }
}
