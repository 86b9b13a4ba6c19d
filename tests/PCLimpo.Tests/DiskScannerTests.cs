/*
 * Builds throwaway folder trees under a fresh temporary root and checks what DiskScanner.Scan
 * reports for them: summed sizes and file counts, which children are kept, folded or pruned, how
 * folders that vanish mid-scan are counted, and when the scan yields null. Each test gets its own
 * root from the constructor, and Dispose deletes it recursively, so tests never see each other's
 * files. Two tests delete a folder from inside the progress callback, which makes a listing fail
 * at a chosen moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class DiskScannerTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "disk-" + Guid.NewGuid().ToString("N"));

        public DiskScannerTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Writes a file of the given number of zero bytes at a path relative to the root, creating
        /// any missing parent folders first, and returns the full path.
        /// </summary>
        string File(string relative, int bytes)
        {
            var path = Path.Combine(_root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        [Fact]
        public void Scan_sums_the_tree_keeps_big_files_and_prunes_small_folders()
        {
            File("big.bin", 100_000);
            File("small.txt", 1_000);
            // 6 << 20 is 6,291,456 bytes; with it the large folder stays open, unlike tiny with
            // its 500 bytes.
            File(@"large/data.bin", 6 << 20);
            File(@"large/note.txt", 10);
            File(@"tiny/a.txt", 300);
            File(@"tiny/deep/b.txt", 200);

            // With a 50,000-byte threshold, the 100,000-byte big.bin appears as a child of its
            // own, while the 1,000-byte small.txt only adds to LooseBytes and LooseCount.
            var top = DiskScanner.Scan(_root, bigFile: 50_000);

            Assert.NotNull(top);
            // The total counts every byte in the tree, pruned folders included: 100,000 + 1,000 +
            // 6,291,456 + 10 + 300 + 200 = 6,392,966.
            Assert.Equal(100_000 + 1_000 + (6 << 20) + 10 + 300 + 200, top.Size);
            Assert.Equal(6, top.FileCount);
            // Children come largest first: large (6,291,466) before big.bin (100,000) before tiny
            // (500).
            Assert.Equal(new[] { "large", "big.bin", "tiny" }, top.Children.Select(c => c.Name));
            Assert.Equal(1_000, top.LooseBytes);
            Assert.Equal(1, top.LooseCount);
            Assert.False(top.Children[1].IsDirectory);

            var large = top.Children[0];
            Assert.False(large.Pruned);
            Assert.Equal("data.bin", Assert.Single(large.Children).Name);
            Assert.Equal(2, large.FileCount);

            // tiny keeps its size and file count but loses its children, so a pruned folder still
            // adds to its parent's totals.
            var tiny = top.Children[2];
            Assert.True(tiny.Pruned);
            Assert.Empty(tiny.Children);
            Assert.Equal(500, tiny.Size);
            Assert.Equal(2, tiny.FileCount);
        }

        [Fact]
        public void Scan_never_prunes_the_top_and_folds_children_past_the_maximum()
        {
            // Of the MaxChildren + 3 top entries, MaxChildren are kept and the rest go to
            // OtherCount and OtherBytes, which the asserts show as 3 entries and 1 + 2 bytes: the
            // two smallest folders and the emptied gone folder.
            for (int i = 0; i < DiskScanner.MaxChildren + 2; i++) File($"d{i:000}/f", i + 1);
            var gone = Directory.CreateDirectory(Path.Combine(_root, "gone")).FullName;

            // The first report comes once the top is listed: the folder then vanishes before it is read.
            var top = DiskScanner.Scan(_root, progress: (_, _) => { if (Directory.Exists(gone)) Directory.Delete(gone); });

            Assert.False(top.Pruned);
            Assert.Equal(DiskScanner.MaxChildren, top.Children.Count);
            Assert.Equal(3, top.OtherCount);
            Assert.Equal(1 + 2, top.OtherBytes);
            Assert.Equal(1, top.UnreadableTotal);
            // Children[0] is the largest folder, the last one made, holding MaxChildren + 2 bytes.
            Assert.Equal(DiskScanner.MaxChildren + 2, top.Children[0].Size);
        }

        [Fact]
        public void Scan_counts_unreadable_folders_under_a_pruned_folder()
        {
            File(@"small/a.txt", 10);
            var gone = Path.Combine(_root, "small", "gone");
            Directory.CreateDirectory(gone);

            // The folder vanishes after its parent is listed, so it can't be listed in turn. The first
            // report waits out the 250 ms between reports, so the parent's listing is reported too.
            var top = DiskScanner.Scan(_root, progress: (_, dir) =>
            {
                // The callback receives the folder just listed; once that is small, its subfolder
                // gone is removed before the scanner descends into it.
                if (Path.GetFileName(dir) == "small") Directory.Delete(gone);
                else Thread.Sleep(300);
            });

            // small holds only 10 bytes and is pruned, yet the failed listing inside it still
            // reaches the top's UnreadableTotal.
            Assert.True(Assert.Single(top.Children).Pruned);
            Assert.Equal(1, top.UnreadableTotal);
        }

        [Fact]
        public void Scan_gives_null_when_cancelled_or_missing()
        {
            File("a.txt", 10);
            // A token that is already cancelled makes Scan return null even for a readable root,
            // as does a root that doesn't exist.
            Assert.Null(DiskScanner.Scan(_root, cancel: new CancellationToken(true)));
            Assert.Null(DiskScanner.Scan(Path.Combine(_root, "missing")));
        }

        [Fact]
        public void Scan_does_not_follow_a_linked_folder()
        {
            var target = Path.Combine(Path.GetTempPath(), "disk-target-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(target);
            try
            {
                System.IO.File.WriteAllBytes(Path.Combine(target, "inside.bin"), new byte[5000]);
                // Creates a symbolic link with the ln tool; only own.txt's 10 bytes may be
                // counted, not the 5,000 bytes behind the link.
                using (var ln = Process.Start("ln", $"-s \"{target}\" \"{Path.Combine(_root, "link")}\"")) ln.WaitForExit();
                File("own.txt", 10);

                var top = DiskScanner.Scan(_root);

                Assert.Equal(10, top.Size);
                Assert.DoesNotContain(top.Children, c => c.Name == "link");
            }
            finally { Directory.Delete(target, true); }
        }
    }
}
