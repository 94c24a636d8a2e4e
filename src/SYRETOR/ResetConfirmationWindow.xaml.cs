/*
 * Shows a themed, bilingual confirmation that states how many keys will be cleared. It closes with
 * DialogResult true on Clear and false on Cancel, and clears nothing itself.
 */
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
        /// <summary>
        /// buttonCount only fills in the message. For example, 12 gives "Clear the 12 keys of every
        /// profile?".
        /// </summary>
        public ResetConfirmationWindow(int buttonCount)
        {
            InitializeComponent();
            LayerActionWindow.ApplyTheme(Resources);
            TitleText.Text = LanguageManager.T("REPOR CONFIGURAÇÃO", "RESET CONFIGURATION");
            MessageText.Text = LanguageManager.T(
                $"Apagar as {buttonCount} teclas de todos os perfis? Esta ação não pode ser anulada.",
                $"Clear the {buttonCount} keys of every profile? This cannot be undone.");
            CancelButton.Content = LanguageManager.T("CANCELAR", "CANCEL");
            ConfirmButton.Content = LanguageManager.T("APAGAR", "CLEAR");
        }

        private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
