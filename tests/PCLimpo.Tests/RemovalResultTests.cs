/*
 * Checks that RemovalResult.FailureLines gives one bullet line per failed path, with the file or
 * folder name and its reason translated to English, and stops at the count it is given.
 */
using System.Linq;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class RemovalResultTests
    {
        [Fact]
        public void FailureLines_pair_each_file_with_its_own_translated_reason()
        {
            LocalizationTests.In("en-US", () =>
            {
                var r = new RemovalResult();
                r.Fail(@"C:\data\one.txt", "Sem permissão");
                // The trailing backslash is dropped, so the folder shows as two.
                r.Fail(@"C:\data\two\", "Unidade sem Lixeira");
                r.Fail(@"C:\data\three.log", "Em uso ou sem permissão");

                Assert.Equal(new[] { "• one.txt — No permission", "• two — Drive without a Recycle Bin" }, r.FailureLines(2).ToArray());
                Assert.Equal(3, r.FailureLines(10).Count());
            });
        }
    }
}
