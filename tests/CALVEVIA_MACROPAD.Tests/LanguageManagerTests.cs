/*
 * Checks how LanguageManager.Load picks English or Portuguese from --language arguments and a
 * language.txt file in the base folder, and how T translates text.
 */
using System;
using System.IO;
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class LanguageManagerTests : IDisposable
    {
        private readonly string languageFile = Path.Combine(AppContext.BaseDirectory, "language.txt");

        public void Dispose()
        {
            // The file is deleted before the reset to Portuguese, so a leftover file cannot switch
            // later tests to English.
            File.Delete(languageFile);
            LanguageManager.Load(["--language=pt"]);
        }

        [Fact]
        public void Load_LanguageArgumentWinsOverTheFile()
        {
            File.WriteAllText(languageFile, "en");
            // The file says en, but the first --language argument (pt-PT) wins over both the file
            // and the later --language=en, and the unrelated --other is ignored.
            LanguageManager.Load(["--other", "--language=pt-PT", "--language=en"]);
            Assert.False(LanguageManager.IsEnglish);

            // With no arguments the file is read and en gives en-US.
            LanguageManager.Load([]);
            Assert.True(LanguageManager.IsEnglish);
            Assert.Equal("en-US", LanguageManager.Language);
        }

        [Theory]
        [InlineData("en", true)]
        [InlineData(" EN-us ", true)]
        [InlineData("en-GB", false)]
        public void Load_OnlyEnOrEnUsGivesEnglish(string value, bool english)
        {
            LanguageManager.Load(["--language=" + value]);
            Assert.Equal(english, LanguageManager.IsEnglish);
            Assert.Equal(english ? "en-US" : "pt-PT", LanguageManager.Language);
        }

        [Fact]
        public void T_TranslatesKnownTextOnlyInEnglish()
        {
            LanguageManager.Load(["--language=en"]);
            // Lookup ignores case and surrounding spaces; unknown text comes back unchanged, and a
            // second argument is the English text to use directly.
            Assert.Equal("SAVE CONFIG", LanguageManager.T(" guardar config "));
            Assert.Equal("Texto sem tradução", LanguageManager.T("Texto sem tradução"));
            Assert.Equal("yes", LanguageManager.T("sim", "yes"));

            LanguageManager.Load(["--language=pt"]);
            // In Portuguese, T returns its first argument untouched.
            Assert.Equal("GUARDAR CONFIG", LanguageManager.T("GUARDAR CONFIG"));
            Assert.Equal("sim", LanguageManager.T("sim", "yes"));
        }
    }
}
