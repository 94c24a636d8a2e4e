using System;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    /// <summary>
    /// Asks before the keys of every profile are cleared; DialogResult is true only on confirm.
    /// </summary>
    public partial class ResetConfirmationWindow : Window
    {
        public ResetConfirmationWindow(int buttonCount)
        {
            InitializeComponent();
            ApplyTheme();
            TitleText.Text = LanguageManager.T("REPOR CONFIGURAÇÃO", "RESET CONFIGURATION");
            MessageText.Text = LanguageManager.T(
                $"Apagar as {buttonCount} teclas de todos os perfis? Esta ação não pode ser anulada.",
                $"Clear the {buttonCount} keys of every profile? This cannot be undone.");
            CancelButton.Content = LanguageManager.T("CANCELAR", "CANCEL");
            ConfirmButton.Content = LanguageManager.T("APAGAR", "CLEAR");
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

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
