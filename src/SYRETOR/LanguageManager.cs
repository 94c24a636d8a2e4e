/*
 * Holds the process-wide UI language, either en-US or pt-PT, and translates Portuguese interface
 * text into English. Load takes the language from a --language= argument or, failing that, from
 * the first of six language files that yields a value; SetLanguage can override it later. Both T
 * overloads and ApplyToWindow read IsEnglish on each call, so text translated before a language
 * change keeps the old language. ApplyToWindow walks a window's visual tree and replaces TextBlock
 * texts and string Button contents through the dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SYRETOR
{
    public static class LanguageManager
    {
        private static readonly string LocalLanguageFile = Path.Combine(AppContext.BaseDirectory, "language.json");
        private static readonly string LocalLanguageTextFile = Path.Combine(AppContext.BaseDirectory, "language.txt");
        /// <summary>
        /// The shared machine-wide folder and then the per-user folder are searched after the
        /// executable's own folder, in the order set in Load.
        /// </summary>
        private static readonly string CommonAppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IXVIVIA-TECH MACROPAD");
        private static readonly string CommonLanguageFile = Path.Combine(CommonAppDataFolder, "language.json");
        private static readonly string CommonLanguageTextFile = Path.Combine(CommonAppDataFolder, "language.txt");
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "IXVIVIA-TECH MACROPAD");
        private static readonly string AppDataLanguageFile = Path.Combine(AppDataFolder, "language.json");
        private static readonly string AppDataLanguageTextFile = Path.Combine(AppDataFolder, "language.txt");

        /// <summary>
        /// Stays pt-PT until Load or SetLanguage finds an English value; every other value,
        /// including unknown codes, maps to pt-PT.
        /// </summary>
        public static string Language { get; private set; } = "pt-PT";
        public static bool IsEnglish => Language.Equals("en-US", StringComparison.OrdinalIgnoreCase) ||
                                        Language.Equals("en", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// One-way Portuguese-to-English lookup keyed by the visible text and ignoring only case;
        /// strings not listed here stay in Portuguese even in English mode.
        /// </summary>
        private static readonly Dictionary<string, string> English = new(StringComparer.OrdinalIgnoreCase)
        {
            ["GUARDAR CONFIG"] = "SAVE CONFIG",
            ["GUARDAR"] = "SAVE",
            ["ESCOLHER TEMA"] = "CHOOSE THEME",
            ["TEMA"] = "THEME",
            ["AZUL"] = "BLUE",
            ["AZUL ELÉTRICO"] = "ELECTRIC BLUE",
            ["VERMELHO"] = "RED",
            ["VERDE"] = "GREEN",
            ["VERDE LIMA"] = "LIME",
            ["ROXO"] = "PURPLE",
            ["LARANJA"] = "ORANGE",
            ["CIANO"] = "CYAN",
            ["ROSA"] = "PINK",
            ["AMARELO"] = "YELLOW",
            ["TURQUESA"] = "TURQUOISE",
            ["FECHAR"] = "CLOSE",
            ["CANCELAR"] = "CANCEL",
            ["CONFIGURAR BOTÃO"] = "CONFIGURE BUTTON",
            ["AÇÕES"] = "ACTIONS",
            ["Passe o rato por uma categoria"] = "Hover over a category",
            ["MIC / ÁUDIO"] = "MIC / AUDIO",
            ["APLICAÇÕES..."] = "APPLICATIONS...",
            ["PASTAS..."] = "FOLDERS...",
            ["LINK..."] = "LINK...",
            ["MUTE MIC"] = "MUTE MICROPHONE",
            ["MUTE AUDIO"] = "MUTE AUDIO",
            ["Escolher aplicação"] = "Choose application",
            ["Programas (*.exe)|*.exe"] = "Programs (*.exe)|*.exe",
            ["LINK"] = "LINK",
            ["Introduza o link:"] = "Enter the link:",
            ["Introduza um link."] = "Enter a link.",
            ["Introduza um link válido."] = "Enter a valid link.",
            ["🔵 AZUL"] = "🔵 BLUE",
            ["🔴 VERMELHO"] = "🔴 RED",
            ["🟢 VERDE"] = "🟢 GREEN",
            ["🟣 ROXO"] = "🟣 PURPLE",
            ["🟠 LARANJA"] = "🟠 ORANGE",
            ["Abrir IXVIVIA-TECH MACROPAD"] = "Open IXVIVIA-TECH MACROPAD",
            ["Sair"] = "Exit",
            ["Configuração guardada com sucesso."] = "Configuration saved successfully.",
            ["Não foi possível guardar a configuração."] = "The configuration could not be saved.",
            ["IXVIVIA-TECH MACROPAD - TEMA"] = "IXVIVIA-TECH MACROPAD - THEME"
        };

        public static void Load(string[] args = null)
        {
            string value = null;

            if (args != null)
            {
                foreach (var arg in args)
                {
                    // The first --language= argument wins; e.g. "--language= en " yields "en",
                    // which becomes en-US.
                    if (arg.StartsWith("--language=", StringComparison.OrdinalIgnoreCase))
                    {
                        value = arg.Substring("--language=".Length).Trim();
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                // In each folder the text file comes before the JSON file. The first non-blank
                // value stops the search even if it is not English, so "fr" in the local text file
                // yields pt-PT without looking further.
                string[] files =
                {
                    LocalLanguageTextFile,
                    LocalLanguageFile,
                    CommonLanguageTextFile,
                    CommonLanguageFile,
                    AppDataLanguageTextFile,
                    AppDataLanguageFile
                };

                foreach (var file in files)
                {
                    value = ReadLanguage(file);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        break;
                    }
                }
            }

            // A null value, when no argument or file gave one, also ends in pt-PT.
            Language = IsEnglishValue(value) ? "en-US" : "pt-PT";
        }

        public static void SetLanguage(string language)
        {
            Language = IsEnglishValue(language) ? "en-US" : "pt-PT";
        }

        private static bool IsEnglishValue(string value)
        {
            // Only "en" and "en-US", trimmed and compared ignoring case, count as English.
            return value != null &&
                   (value.Trim().Equals("en-US", StringComparison.OrdinalIgnoreCase) ||
                    value.Trim().Equals("en", StringComparison.OrdinalIgnoreCase));
        }

        private static string ReadLanguage(string file)
        {
            try
            {
                if (!File.Exists(file)) return null;
                var content = File.ReadAllText(file).Trim();
                if (string.IsNullOrWhiteSpace(content)) return null;
                // A text file's whole trimmed content is the value; only .json files are parsed.
                if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return content;

                try
                {
                    using var doc = JsonDocument.Parse(content);
                    // "Language" is tried before "language". A non-object root or a non-string
                    // value throws into the empty catch, so malformed JSON reads as no value and
                    // the search moves on.
                    if (doc.RootElement.TryGetProperty("Language", out var value)) return value.GetString();
                    if (doc.RootElement.TryGetProperty("language", out value)) return value.GetString();
                }
                catch
                {
                }

                return null;
            }
            catch
            {
                // Any I/O failure, such as a missing permission, is treated as no value.
                return null;
            }
        }

        /// <summary>
        /// Picks one of two given texts, for strings not covered by the dictionary.
        /// </summary>
        public static string T(string portuguese, string english)
        {
            return IsEnglish ? english : portuguese;
        }

        public static string T(string text)
        {
            if (!IsEnglish || string.IsNullOrWhiteSpace(text)) return text;
            // The lookup uses the trimmed text, but an unmatched string comes back as given,
            // surrounding spaces included.
            return English.TryGetValue(text.Trim(), out var value) ? value : text;
        }

        public static void ApplyToWindow(Window window)
        {
            if (window == null) return;
            // Only the title and the visual tree are translated, so elements not yet in the visual
            // tree are not reached.
            window.Title = T(window.Title);
            ApplyToElement(window);
        }

        private static void ApplyToElement(DependencyObject element)
        {
            if (element is TextBlock t) t.Text = T(t.Text);
            // Button content is replaced only when it is a plain string; other content is left for
            // the recursion to reach through its children.
            if (element is Button b && b.Content is string content) b.Content = T(content);

            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                ApplyToElement(child);
            }
        }
    }
}
