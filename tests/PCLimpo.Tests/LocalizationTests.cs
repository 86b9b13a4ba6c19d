/*
 * Checks Localization.T and the Format helpers under a chosen culture, using In to switch the
 * thread's cultures for the length of one test and restore them even if an assert throws. T
 * translates table keys outside Portuguese, fills {0} placeholders, leaves unknown text as it is
 * and turns null into an empty string.
 */
using System.Globalization;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class LocalizationTests
    {
        /// <summary>Runs the test with this thread's UI and format culture set, then puts them back.</summary>
        internal static void In(string culture, System.Action test)
        {
            var (ui, format) = (CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture);
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo(culture);
            try { test(); }
            finally { (CultureInfo.CurrentUICulture, CultureInfo.CurrentCulture) = (ui, format); }
        }

        [Fact]
        public void T_translates_table_keys_outside_Portuguese_only()
        {
            In("en-US", () =>
            {
                Assert.Equal("Uninstall apps", Localization.T("Desinstalar apps"));
                Assert.Equal("Version 2.1", Localization.T("Versão {0}", "2.1"));
                Assert.Equal("texto sem chave", Localization.T("texto sem chave"));
                Assert.Equal("", Localization.T(null));
            });
            In("pt-BR", () => Assert.Equal("Desinstalar apps", Localization.T("Desinstalar apps")));
        }

        [Fact]
        public void Bytes_and_Memory_use_1024_steps_and_the_culture_separator()
        {
            In("en-US", () =>
            {
                Assert.Equal("0 KB", Format.Bytes(0));
                // 10 bytes show as 1 KB, while 0 stays 0 KB.
                Assert.Equal("1 KB", Format.Bytes(10));
                // 1536 × 1024 bytes is 1.5 steps of 1024 × 1024, shown with one decimal and the
                // en-US point.
                Assert.Equal("1.5 MB", Format.Bytes(1536L * 1024));
                Assert.Equal("2 TB", Format.Bytes(2L << 40));
            });
            // 7.8 × 2^30 bytes reads as 7,8 GB with the pt-BR decimal comma.
            In("pt-BR", () => Assert.Equal("7,8 GB", Format.Memory((ulong)(7.8 * (1L << 30)))));
        }
    }
}
