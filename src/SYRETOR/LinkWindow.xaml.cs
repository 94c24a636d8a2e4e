using System;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    /// <summary>
    /// Asks for an absolute http or https link; SelectedLink is set only when one is accepted.
    /// </summary>
    public partial class LinkWindow : Window
    {
        public string? SelectedLink { get; private set; }

        public LinkWindow()
        {
            InitializeComponent();
            LayerActionWindow.ApplyTheme(Resources);
            PromptText.Text = LanguageManager.T("Introduza o link:");
            SaveButton.Content = LanguageManager.T("GUARDAR");
            Loaded += (_, _) => LinkBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string link = LinkBox.Text.Trim();
            string? error = null;
            if (link.Length == 0)
                error = LanguageManager.T("Introduza um link.");
            else if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                error = LanguageManager.T("Introduza um link válido.");

            if (error != null)
            {
                ValidationText.Text = error;
                ValidationText.Visibility = Visibility.Visible;
                return;
            }

            SelectedLink = link;
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
