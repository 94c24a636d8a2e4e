/*
 * Checks how MacropadVersionManager.Load picks BASIC, PRO or PLUS from --version arguments or a
 * version.txt file in the base folder, and the button count each one gives.
 */
using System;
using System.IO;
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class MacropadVersionManagerTests : IDisposable
    {
        private readonly string versionFile = Path.Combine(AppContext.BaseDirectory, "version.txt");

        public void Dispose()
        {
            File.Delete(versionFile);
            // Loading with no arguments after deleting the file restores the BASIC default for
            // later tests.
            MacropadVersionManager.Load([]);
        }

        [Fact]
        public void Load_ArgumentWinsInAnyCase()
        {
            File.WriteAllText(versionFile, "PLUS");
            // The first --version argument wins regardless of case, over both the file and the
            // later BASIC, and PRO has 9 buttons.
            MacropadVersionManager.Load(["--version=pro", "--version=BASIC"]);

            Assert.True(MacropadVersionManager.IsPro);
            Assert.False(MacropadVersionManager.IsBasic);
            Assert.Equal(9, MacropadVersionManager.ButtonCount);
        }

        [Fact]
        public void Load_ReadsFirstNonBlankLineOfVersionFile()
        {
            // Blank lines are skipped and the first remaining line is trimmed and matched
            // regardless of case, so Plus is used and the later PRO is ignored.
            File.WriteAllText(versionFile, "\n  \n Plus \nPRO\n");
            MacropadVersionManager.Load([]);

            Assert.True(MacropadVersionManager.IsPlus);
            Assert.Equal(9, MacropadVersionManager.ButtonCount);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("GOLD")]
        public void Load_FallsBackToBasicWithSixKeys(string? fileContent)
        {
            if (fileContent != null) File.WriteAllText(versionFile, fileContent);
            MacropadVersionManager.Load([]);

            Assert.True(MacropadVersionManager.IsBasic);
            Assert.False(MacropadVersionManager.IsPro || MacropadVersionManager.IsPlus);
            Assert.Equal(6, MacropadVersionManager.ButtonCount);
        }
    }
}
