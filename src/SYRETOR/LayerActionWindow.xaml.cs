/*
 * Dialog offering profile-switch actions, where each button's string Tag becomes the Command of a
 * LAYER IntegrationAction returned through Action and DialogResult. Its static ApplyTheme builds
 * accent brushes into any resource dictionary it is given.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    public partial class LayerActionWindow : Window
    {
        public IntegrationAction? Action { get; private set; }

        public LayerActionWindow()
        {
            InitializeComponent();
            ApplyTheme(Resources);
            ApplyLanguage();
        }

        private void ApplyLanguage()
        {
            // The title stays in English in both languages.
            TitleText.Text = "PROFILE SWITCH";
            HelpText.Text = LanguageManager.T("Mude rapidamente o perfil ativo.", "Quickly switch the active profile.");
            Layer1Button.Content = LanguageManager.T("PERFIL 1 · TRABALHO", "PROFILE 1 · WORK");
            Layer2Button.Content = LanguageManager.T("PERFIL 2 · JOGOS", "PROFILE 2 · GAMES");
            Layer3Button.Content = LanguageManager.T("PERFIL 3 · ESCRITÓRIO", "PROFILE 3 · OFFICE");
            Layer4Button.Content = LanguageManager.T("PERFIL 4 · MÚSICA", "PROFILE 4 · MUSIC");
            NextButton.Content = LanguageManager.T("PRÓXIMO PERFIL", "NEXT PROFILE");
            PreviousButton.Content = LanguageManager.T("PERFIL ANTERIOR", "PREVIOUS PROFILE");
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag are ignored, and the dialog stays open.
            if (sender is not Button b || b.Tag is not string tag) return;
            // Command is the button Tag: "layer1" to "layer4", "NEXT" or "PREVIOUS".
            Action = new IntegrationAction { Type = "LAYER", Command = tag, Parameters = new Dictionary<string, string>() };
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        // The dialogs that share this look set their resources through it too.
        internal static void ApplyTheme(ResourceDictionary resources)
        {
            try
            {
                // Any failure, including an unparseable CorTema, is swallowed and leaves the
                // dictionary untouched.
                var accent = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
                resources["Accent"] = new SolidColorBrush(accent);
                resources["Dark"] = new SolidColorBrush(Shade(accent, .11, 4));
                resources["ButtonBg"] = new SolidColorBrush(Shade(accent, .25, 10));
            }
            catch { }
        }

        /// <summary>
        /// Unlike the hybrid window's helper, this one rounds. For (0,175,255), Dark (.11, min 4)
        /// is (4,19,28) and ButtonBg (.25, min 10) is (10,44,64). The upper bound 255 never binds
        /// because both factors are below 1.
        /// </summary>
        private static Color Shade(Color c, double f, byte min) =>
            Color.FromRgb((byte)Math.Clamp(Math.Round(c.R * f), min, 255), (byte)Math.Clamp(Math.Round(c.G * f), min, 255), (byte)Math.Clamp(Math.Round(c.B * f), min, 255));
    }
}
