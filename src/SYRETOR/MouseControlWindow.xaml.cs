/*
 * Shows a themed, bilingual panel of mouse-command buttons. Pressing one stores a MOUSE_CONTROL
 * IntegrationAction in Action and closes the dialog with DialogResult true. Close sets false and
 * leaves Action null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SYRETOR
{
    /// <summary>
    /// Picks one of the mouse commands that MainWindow.ExecutarMouseControl carries out.
    /// </summary>
    public partial class MouseControlWindow : Window
    {
        /// <summary>
        /// Null unless a command button was pressed, so the caller should read it only after a true
        /// DialogResult.
        /// </summary>
        public IntegrationAction? Action { get; private set; }

        public MouseControlWindow()
        {
            InitializeComponent();
            LayerActionWindow.ApplyTheme(Resources);
            TitleText.Text = LanguageManager.T("CONTROLO DO RATO", "MOUSE CONTROL");
            LeftClickButton.Content = LanguageManager.T("CLIQUE ESQUERDO", "LEFT CLICK");
            RightClickButton.Content = LanguageManager.T("CLIQUE DIREITO", "RIGHT CLICK");
            DoubleClickButton.Content = LanguageManager.T("DUPLO CLIQUE", "DOUBLE CLICK");
            MiddleClickButton.Content = LanguageManager.T("CLIQUE DO MEIO", "MIDDLE CLICK");
            ScrollUpButton.Content = LanguageManager.T("RODA PARA CIMA", "SCROLL UP");
            ScrollDownButton.Content = LanguageManager.T("RODA PARA BAIXO", "SCROLL DOWN");
            BackButton.Content = LanguageManager.T("RETROCEDER", "BACK");
            ForwardButton.Content = LanguageManager.T("AVANÇAR", "FORWARD");
            LeftDownButton.Content = LanguageManager.T("PREMIR ESQUERDO", "LEFT DOWN");
            LeftUpButton.Content = LanguageManager.T("SOLTAR ESQUERDO", "LEFT UP");
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // A click from a button without a string Tag is ignored, and the window stays open.
            if (sender is not Button b || b.Tag is not string command) return;
            // Command is the button Tag, the name ExecutarMouseControl switches on.
            Action = new IntegrationAction { Type = "MOUSE_CONTROL", Command = command, Parameters = new Dictionary<string, string>() };
            // Setting DialogResult closes the modal window. Parameters is an empty dictionary, not
            // null.
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
