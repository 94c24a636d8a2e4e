using System;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    /// <summary>
    /// A message with an OK button: the saved-configuration confirmation, or a given bilingual
    /// message shown in the current language.
    /// </summary>
    public partial class SaveConfirmationWindow : Window
    {
        public SaveConfirmationWindow()
            : this("Configuração guardada com sucesso.", "Configuration saved successfully.",
                LanguageManager.T("GUARDADO", "SAVED"))
        {
        }

        /// <summary>
        /// isNotice picks the heading: true for an informational notice (the PRO-only notice),
        /// false for a refusal or error (the licence check refusing this computer).
        /// </summary>
        public SaveConfirmationWindow(string messagePt, string messageEn, bool isNotice)
            : this(messagePt, messageEn, isNotice ? LanguageManager.T("AVISO", "NOTICE") : LanguageManager.T("ERRO", "ERROR"))
        {
        }

        private SaveConfirmationWindow(string messagePt, string messageEn, string heading)
        {
            InitializeComponent();
            ApplyTheme();
            TitleText.Text = heading;
            MessageText.Text = LanguageManager.T(messagePt, messageEn);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void ApplyTheme()
        {
            try
            {
                // A bad colour keeps the XAML default brushes.
                var accent = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
                Resources["Accent"] = new SolidColorBrush(accent);
                Resources["Dark"] = new SolidColorBrush(Shade(accent, .11, 4));
                Resources["ButtonBg"] = new SolidColorBrush(Shade(accent, .25, 10));
            }
            catch { }
        }

        private static Color Shade(Color c, double f, byte min) =>
            Color.FromRgb((byte)Math.Clamp(Math.Round(c.R * f), min, 255), (byte)Math.Clamp(Math.Round(c.G * f), min, 255), (byte)Math.Clamp(Math.Round(c.B * f), min, 255));
    }
}
