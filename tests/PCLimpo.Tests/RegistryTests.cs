/*
 * Tests the registry helpers against throwaway keys with random names under HKCU, and in one test
 * HKLM, deleted afterwards. RegistryPeek.Of lists and sizes a key, Registries.Split and KeyExists
 * parse hive-prefixed paths with their 32- or 64-bit view, and AppCatalog.SplitCommand cuts an
 * uninstall command into program and arguments.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using PCLimpo.Core;
using Xunit;

namespace PCLimpo.Tests
{
    public class RegistryTests : IDisposable
    {
        readonly string _sub = @"Software\PeekTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The path form the helpers parse: a hive short name, a backslash, then the subkey.
        /// </summary>
        string Key => @"HKCU\" + _sub;

        public void Dispose() => Registry.CurrentUser.DeleteSubKeyTree(_sub, false);

        [Fact]
        public void Peek_lists_values_then_subkeys_and_measures_the_whole_tree()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(_sub))
            {
                k.SetValue("", "x");               // name 0 + ("x" + terminator) 4
                k.SetValue("ab", "abc");           // name 4 + 8
                k.SetValue("n", 5);                // name 2 + 4
                using (var s = k.CreateSubKey("sub"))   // name 6 + 80
                    s.SetValue("m", new[] { "a", "bc" }, RegistryValueKind.MultiString); // name 2 + 4 + 6 + 2
                k.CreateSubKey("sec").Dispose();   // name 6 + 80
            }

            // With a limit of 4 lines, Of lists the 3 values, then the first subkey, then one line
            // for the entry left out.
            var peek = RegistryPeek.Of(Key, 4);

            Assert.True(peek.Exists);
            Assert.Equal(3, peek.Values);
            Assert.Equal(2, peek.SubKeys);
            // Totals cover the whole tree, so sub's MultiString value makes 4 values although the
            // top has 3.
            Assert.Equal(4, peek.TotalValues);
            Assert.Equal(2, peek.TotalKeys);
            Assert.Equal(4 + 4 + 8 + 2 + 4 + 6 + 80 + 2 + 4 + 6 + 2 + 6 + 80, peek.Bytes);
            // The unnamed default value is shown under the localized (Padrão) label.
            Assert.Contains(Localization.T("(Padrão)") + " = x", peek.Lines);
            Assert.Equal(5, peek.Lines.Count);
            Assert.All(peek.Lines.Take(3), l => Assert.DoesNotContain("📁", l));
            // Values come first without the folder mark; the fourth line is a subkey with it, and
            // the fifth tells how many entries were left out.
            Assert.StartsWith("📁 ", peek.Lines[3]);
            Assert.Equal(Localization.T("… e mais {0}", 1), peek.Lines[4]);

            Assert.False(RegistryPeek.Of(Key + @"\missing").Exists);
        }

        [Fact]
        public void Registries_split_the_known_hives_and_views()
        {
            // HKLM without a suffix maps to the 64-bit view and HKLM32 to the 32-bit one;
            // RegExePath turns HKLM32 back into the plain HKLM form.
            Assert.True(Registries.Split(@"HKLM\SOFTWARE\X", out var root, out var sub, out var view));
            Assert.Same(Registry.LocalMachine, root);
            Assert.Equal(@"SOFTWARE\X", sub);
            Assert.Equal(RegistryView.Registry64, view);

            Assert.True(Registries.Split(@"HKLM32\SOFTWARE\X", out root, out _, out view));
            Assert.Same(Registry.LocalMachine, root);
            Assert.Equal(RegistryView.Registry32, view);
            Assert.Equal(@"HKLM\SOFTWARE\X", Registries.RegExePath(@"HKLM32\SOFTWARE\X"));

            // Hive names match without regard to case.
            Assert.True(Registries.Split(@"hkcu\Software\X", out root, out _, out _));
            Assert.Same(Registry.CurrentUser, root);

            // An empty subkey, the HKU hive and a path with no backslash are all refused.
            Assert.False(Registries.Split(@"HKCU\", out _, out _, out _));
            Assert.False(Registries.Split(@"HKU\S-1-5\X", out _, out _, out _));
            Assert.False(Registries.Split("HKCU", out _, out _, out _));
        }

        [Fact]
        public void KeyExists_finds_only_existing_keys_of_known_hives()
        {
            Registry.CurrentUser.CreateSubKey(_sub).Dispose();
            Assert.True(Registries.KeyExists(Key));
            Assert.False(Registries.KeyExists(Key + @"\missing"));
            var machine = @"SOFTWARE\PeekTest" + Guid.NewGuid().ToString("N");
            Registry.LocalMachine.CreateSubKey(machine).Dispose();
            try
            {
                Assert.True(Registries.KeyExists(@"HKLM\" + machine));
                Assert.True(Registries.KeyExists(@"HKLM32\" + machine));
                Assert.False(Registries.KeyExists(@"HKCU\" + machine));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(machine, false); }
            // Paths with an empty subkey or an unknown hive prefix count as missing.
            Assert.False(Registries.KeyExists(@"HKCU\"));
            Assert.False(Registries.KeyExists(@"HKXX\" + _sub));
        }

        /// <summary>
        /// Cases: a quoted program path, an unquoted path with spaces cut after .exe, a bare
        /// command with arguments, one without, and an environment variable expanded in the program
        /// part.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", "C:\\Program Files\\App\\unins000.exe", "/SILENT")]
        [InlineData("C:\\Program Files\\App\\uninstall.exe /S /norestart", "C:\\Program Files\\App\\uninstall.exe", "/S /norestart")]
        [InlineData("rundll32 shell32.dll,Control_RunDLL", "rundll32", "shell32.dll,Control_RunDLL")]
        [InlineData("cleanup", "cleanup", "")]
        [InlineData("%PCLIMPO_TEST_APPS%\\Tool\\remove.exe --all", "C:\\Apps\\Tool\\remove.exe", "--all")]
        public void SplitCommand_separates_the_program_from_its_arguments(string command, string exe, string args)
        {
            // Sets the variable the last case expands; it stays set after the test.
            Environment.SetEnvironmentVariable("PCLIMPO_TEST_APPS", "C:\\Apps");
            AppCatalog.SplitCommand(command, out var e, out var a);
            Assert.Equal(exe, e);
            Assert.Equal(args, a);
        }
    }
}
