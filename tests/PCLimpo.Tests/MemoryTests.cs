/*
 * Starts two Python children holding about 200 MB each and checks ProcessMemory.Consumers. Grouped
 * per process, each child has its own row of at least 200 MiB; grouped per app, both fall into one
 * row of at least 400 MiB. In both modes the rows must come sorted by Bytes, largest first.
 */
using System.Linq;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class MemoryTests
    {
        [Fact]
        public void Consumers_give_a_row_a_process_or_one_row_an_app_largest_first()
        {
            using (var children = new TestProcesses(2, mb: 200))
            {
                var pids = children.All.Select(p => p.Id).ToArray();

                var byProcess = ProcessMemory.Consumers(false, 16UL << 30);
                var rows = byProcess.Where(r => r.Pids.Intersect(pids).Any()).ToList();
                Assert.Equal(2, rows.Count);
                Assert.All(rows, r => Assert.Single(r.Pids));
                Assert.All(rows, r => Assert.True(r.Bytes >= 200UL << 20));
                // Compares the returned key order with a stable descending sort by Bytes, so rows
                // of equal size must also keep their relative order.
                Assert.Equal(byProcess.OrderByDescending(r => r.Bytes).Select(r => r.Key), byProcess.Select(r => r.Key));

                var byApp = ProcessMemory.Consumers(true, 16UL << 30);
                var app = Assert.Single(byApp, r => r.Pids.Intersect(pids).Any());
                // Assert.Subset takes the superset first: every child pid must be in the app row,
                // which may also hold other processes of the same app.
                Assert.Subset(app.Pids.ToHashSet(), pids.ToHashSet());
                Assert.True(app.Bytes >= 400UL << 20);
                Assert.Equal(byApp.OrderByDescending(r => r.Bytes).Select(r => r.Key), byApp.Select(r => r.Key));
            }
        }
    }
}
