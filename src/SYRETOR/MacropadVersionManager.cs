using System;
using System.IO;
using System.Linq;

namespace SYRETOR
{
    public enum MacropadHardware
    {
        Unknown,
        Rp2040Zero,
        XiaoEsp32S3
    }

    public enum MacropadVersion
    {
        BASIC,
        PRO,
        PLUS
    }

    /// <summary>
    /// The edition: the first --version= argument, else the first non-blank line of version.txt
    /// beside the program, else BASIC. PLUS is the Bluetooth-only model.
    /// </summary>
    public static class MacropadVersionManager
    {
        public static MacropadVersion Version { get; private set; } = MacropadVersion.BASIC;
        public static bool IsBasic => Version == MacropadVersion.BASIC;
        public static bool IsPro => Version == MacropadVersion.PRO;
        public static bool IsPlus => Version == MacropadVersion.PLUS;
        public static int ButtonCount => IsBasic ? 6 : 9;

        public static void Load(string[]? args = null)
        {
            string? value = args?.FirstOrDefault(a => a.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
                ?.Substring("--version=".Length);
            if (value == null)
            {
                try
                {
                    string file = Path.Combine(AppContext.BaseDirectory, "version.txt");
                    if (File.Exists(file))
                        value = File.ReadLines(file).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            Version = Enum.TryParse(value?.Trim(), true, out MacropadVersion parsed) && Enum.IsDefined(parsed)
                ? parsed
                : MacropadVersion.BASIC;
        }
    }
}
