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
            LayerActionWindow.ApplyTheme(Resources);
            TitleText.Text = heading;
            MessageText.Text = LanguageManager.T(messagePt, messageEn);
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
