using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Windows;
using CalveVia.Licensing;
using SYRETOR;

namespace CALVEVIA_MACROPAD
{
    /// <summary>
    /// Takes the licence ID for this computer. The licence is saved only after the online check
    /// (the server's signed status) allows it.
    /// </summary>
    public partial class LicenseActivationWindow : Window
    {
        private readonly string computerCode = "";
        private bool busy;

        public LicenseActivationWindow()
        {
            InitializeComponent();
            LayerActionWindow.ApplyTheme(Resources);
            TitleText.Text = LanguageManager.T("ATIVAR LICENÇA PRO", "ACTIVATE PRO LICENSE");
            HelpText.Text = LanguageManager.T(
                "Envia o código deste computador à CALVEVIA e introduz o ID de licença que recebeste. A ativação precisa de Internet.",
                "Send this computer's code to CALVEVIA and enter the license ID you received. Activation needs the Internet.");
            ComputerCodeLabel.Text = LanguageManager.T("Código deste computador", "This computer's code");
            CopyButton.Content = LanguageManager.T("COPIAR", "COPY");
            LicenseIdLabel.Text = LanguageManager.T("ID da licença", "License ID");
            ActivateButton.Content = LanguageManager.T("ATIVAR", "ACTIVATE");
            CancelButton.Content = LanguageManager.T("CANCELAR", "CANCEL");

            try
            {
                computerCode = LicenseStore.CurrentComputerCode();
                ComputerCodeBox.Text = computerCode;
            }
            catch (Exception ex) when (ex is ArgumentException or SecurityException or
                                           UnauthorizedAccessException or IOException)
            {
                // Without this computer's code no licence can be bound to it, so activation stays off.
                StatusText.Text = LanguageManager.T("Não foi possível ler o código deste computador: ",
                    "Could not read this computer's code: ") + ex.Message;
                CopyButton.IsEnabled = false;
                ActivateButton.IsEnabled = false;
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(computerCode);
            StatusText.Text = LanguageManager.T("Código copiado.", "Code copied.");
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            if (!Guid.TryParse(LicenseIdBox.Text.Trim(), out var licenseId) || licenseId == Guid.Empty)
            {
                StatusText.Text = LanguageManager.T(
                    "Introduz um ID de licença válido, no formato xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.",
                    "Enter a valid license ID, in the format xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.");
                return;
            }

            var license = new LicenseInfo { LicenseId = licenseId, ComputerCode = computerCode };
            SetBusy(true);
            StatusText.Text = LanguageManager.T("A validar a licença online...", "Validating the license online...");
            try
            {
                var result = await OnlineLicenseValidation.ValidateIfDueAsync(license);
                if (!result.Allowed)
                {
                    StatusText.Text = LanguageManager.T(result.MessagePt, result.MessageEn);
                    return;
                }

                LicenseStore.Default.Save(license);
                busy = false;
                DialogResult = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                StatusText.Text = LanguageManager.T("Não foi possível guardar a licença: ",
                    "Could not save the license: ") + ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void SetBusy(bool value)
        {
            busy = value;
            ActivateButton.IsEnabled = !value;
            CancelButton.IsEnabled = !value;
            CloseButton.IsEnabled = !value;
            LicenseIdBox.IsEnabled = !value;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The window stays open while a check runs, so its answer always has a window to close.
            e.Cancel = busy;
            base.OnClosing(e);
        }
    }
}
