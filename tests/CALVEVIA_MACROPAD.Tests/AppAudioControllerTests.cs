/*
 * Checks that AppAudioController.Execute refuses a whitespace-only application name with an
 * English message. LanguageManager is switched to English for the test and set back to Portuguese
 * in finally, so later tests start from the default.
 */
using System;
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class AppAudioControllerTests
    {
        [Fact]
        public void Execute_RefusesBlankApplicationName()
        {
            LanguageManager.Load(["--language=en"]);
            try
            {
                var ex = Assert.Throws<InvalidOperationException>(() => AppAudioController.Execute("  ", "mute_toggle"));
                Assert.Equal("Audio application is not defined.", ex.Message);
            }
            finally
            {
                LanguageManager.Load(["--language=pt"]);
            }
        }
    }
}
