/*
 * Modal dialog that asks for a delay in seconds. It takes its colours from the main window's
 * accent and its labels from the current language. Save parses and range-checks the entry, stores
 * it in Seconds and closes with DialogResult true; Close returns false and leaves Seconds alone.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    public partial class DelaySecondsWindow : Window
    {
        /// <summary>
        /// Keeps its default of 1 unless Save accepts a value, so callers should read it only after
        /// the dialog returns true.
        /// </summary>
        public double Seconds { get; private set; } = 1;

        public DelaySecondsWindow()
        {
            InitializeComponent();
            ApplyTheme();
            TitleText.Text = LanguageManager.T("ATRASO", "DELAY");
            HelpText.Text = LanguageManager.T("Tempo de espera em segundos", "Wait time in seconds");
            SecondsLabel.Text = LanguageManager.T(" segundos", " seconds");
            SaveButton.Content = LanguageManager.T("ADICIONAR ATRASO", "ADD DELAY");
        }

        private void ApplyTheme()
        {
            try
            {
                // A blank theme falls back to the default accent; a malformed colour string
                // throws, and the empty catch leaves the XAML's own brushes in place.
                var accent = (Color)ColorConverter.ConvertFromString(
                    string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
                var dark = Shade(accent, 0.15, 3);
                var button = Shade(accent, 0.24, 8);
                var field = Shade(accent, 0.075, 4);
                var muted = Tint(accent, 0.72);
                Resources["Accent"] = new SolidColorBrush(accent);
                Resources["Dark"] = new SolidColorBrush(dark);
                Resources["ButtonBg"] = new SolidColorBrush(button);
                Resources["TextBoxBg"] = new SolidColorBrush(field);
                Resources["MutedText"] = new SolidColorBrush(muted);
            }
            catch { }
        }

        /// <summary>
        /// Scales each channel, rounds it and clamps it to [minimum, 255]; e.g. accent #00AFFF with
        /// factor 0.15 and minimum 3 gives R 0→3, G 26.25→26, B 38.25→38.
        /// </summary>
        private static Color Shade(Color accent, double factor, byte minimum)
        {
            return Color.FromRgb(
                (byte)Math.Clamp(Math.Round(accent.R * factor), minimum, 255),
                (byte)Math.Clamp(Math.Round(accent.G * factor), minimum, 255),
                (byte)Math.Clamp(Math.Round(accent.B * factor), minimum, 255));
        }

        /// <summary>
        /// Blends each channel linearly toward white; with whiteAmount 0.72 a green of 175 becomes
        /// 175*0.28 + 255*0.72 = 232.6, rounded to 233.
        /// </summary>
        private static Color Tint(Color accent, double whiteAmount)
        {
            double mix = Math.Clamp(whiteAmount, 0, 1);
            return Color.FromRgb(
                (byte)Math.Clamp(Math.Round(accent.R * (1 - mix) + 255 * mix), 0, 255),
                (byte)Math.Clamp(Math.Round(accent.G * (1 - mix) + 255 * mix), 0, 255),
                (byte)Math.Clamp(Math.Round(accent.B * (1 - mix) + 255 * mix), 0, 255));
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Replacing the comma lets "1,5" parse as 1.5 under the invariant culture. Values are
            // accepted in (0, 3600], and any parse failure falls into the same message.
            if (!double.TryParse(SecondsBox.Text.Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
                || seconds <= 0 || seconds > 3600)
            {
                MessageBox.Show(
                    LanguageManager.T("Introduz um valor entre 0,1 e 3600 segundos.", "Enter a value between 0.1 and 3600 seconds."),
                    "IXVIVIA-TECH MACROPAD",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            Seconds = seconds;
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
