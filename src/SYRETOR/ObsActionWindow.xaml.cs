/*
 * Lets the user pick one of eleven OBS commands and enter the connection details and names, then
 * packs them into an IntegrationAction of type OBS for ObsWebSocketClient. Each ComboBox item
 * carries its command string in Tag, and Command reads that string back. The NeedsScene,
 * NeedsSource and NeedsInput flags derived from Command decide which fields are visible and which
 * ones Save_Click checks and stores. An existing OBS action is loaded into the controls when the
 * window is built. Action stays null until a Save passes validation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SYRETOR
{
    /// <summary>
    /// Builds an OBS action with the Parameters that ObsWebSocketClient reads: host, port,
    /// password, and the scene, source or input name that the command needs.
    /// </summary>
    public partial class ObsActionWindow : Window
    {
        public IntegrationAction? Action { get; private set; }

        /// <summary>
        /// Empty when nothing is selected, which matches none of the Needs flags. The constructor's
        /// SelectedIndex 0 normally prevents that.
        /// </summary>
        private string Command => (CommandBox.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        /// <summary>
        /// Show and hide need the scene as well as the source, because the client looks up the item
        /// id within that scene.
        /// </summary>
        private bool NeedsScene => Command is "scene" or "source_show" or "source_hide";
        private bool NeedsSource => Command is "source_show" or "source_hide";
        private bool NeedsInput => Command is "mute";

        public ObsActionWindow(IntegrationAction? existing)
        {
            InitializeComponent();
            LayerActionWindow.ApplyTheme(Resources);
            ActionLabel.Text = LanguageManager.T("Ação", "Action");
            SceneLabel.Text = LanguageManager.T("Nome da cena", "Scene name");
            SourceLabel.Text = LanguageManager.T("Nome da fonte", "Source name");
            InputLabel.Text = LanguageManager.T("Nome da entrada de áudio", "Audio input name");
            HostLabel.Text = LanguageManager.T("Endereço", "Host");
            PortLabel.Text = LanguageManager.T("Porta", "Port");
            PasswordLabel.Text = LanguageManager.T("Palavra-passe (opcional)", "Password (optional)");
            SaveButton.Content = LanguageManager.T("GUARDAR AÇÃO OBS", "SAVE OBS ACTION");

            AddCommand(LanguageManager.T("Mudar de cena", "Switch scene"), "scene");
            AddCommand(LanguageManager.T("Iniciar gravação", "Start recording"), "record_start");
            AddCommand(LanguageManager.T("Parar gravação", "Stop recording"), "record_stop");
            AddCommand(LanguageManager.T("Iniciar stream", "Start stream"), "stream_start");
            AddCommand(LanguageManager.T("Parar stream", "Stop stream"), "stream_stop");
            AddCommand(LanguageManager.T("Mute / unmute de entrada", "Mute / unmute input"), "mute");
            AddCommand(LanguageManager.T("Mostrar fonte", "Show source"), "source_show");
            AddCommand(LanguageManager.T("Ocultar fonte", "Hide source"), "source_hide");
            AddCommand(LanguageManager.T("Iniciar replay buffer", "Start replay buffer"), "replay_start");
            AddCommand(LanguageManager.T("Parar replay buffer", "Stop replay buffer"), "replay_stop");
            AddCommand(LanguageManager.T("Guardar replay", "Save replay"), "replay_save");
            // Selecting index 0 raises CommandBox_SelectionChanged, so the fields start in the
            // Switch scene layout: scene visible, source and input collapsed.
            CommandBox.SelectedIndex = 0;

            // Only an OBS action is loaded; MainWindow passes whatever the key holds.
            if (existing == null || !existing.Type.Equals("OBS", StringComparison.OrdinalIgnoreCase)) return;
            foreach (ComboBoxItem item in CommandBox.Items)
            {
                // The match ignores case, so a stored "SCENE" selects Switch scene. An unknown
                // command leaves index 0 selected, and saving then stores "scene".
                if (string.Equals(item.Tag as string, existing.Command, StringComparison.OrdinalIgnoreCase))
                    CommandBox.SelectedItem = item;
            }
            // Every stored parameter is loaded, even one the chosen command does not use.
            // Save_Click drops the unused ones again.
            Load(existing, "host", HostBox);
            Load(existing, "port", PortBox);
            Load(existing, "scene", SceneBox);
            Load(existing, "source", SourceBox);
            Load(existing, "input", InputBox);
            if (existing.Parameters?.TryGetValue("password", out var password) == true)
                PasswordBox.Password = password;
        }

        /// <summary>
        /// The box keeps its current text when Parameters is null or lacks the key.
        /// </summary>
        private static void Load(IntegrationAction existing, string key, TextBox box)
        {
            if (existing.Parameters?.TryGetValue(key, out var value) == true)
                box.Text = value;
        }

        private void AddCommand(string label, string command) =>
            CommandBox.Items.Add(new ComboBoxItem { Content = label, Tag = command });

        private void CommandBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the names the chosen command uses are shown.
            SceneField.Visibility = NeedsScene ? Visibility.Visible : Visibility.Collapsed;
            SourceField.Visibility = NeedsSource ? Visibility.Visible : Visibility.Collapsed;
            InputField.Visibility = NeedsInput ? Visibility.Visible : Visibility.Collapsed;
            // Hides an earlier validation message, which may refer to a field that is now
            // collapsed.
            ValidationText.Visibility = Visibility.Collapsed;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string port = PortBox.Text.Trim();
            // Checks run in order and only the first failure is shown. For example, Show source
            // with both names blank reports the scene name. A blank port passes and is simply not
            // stored, while "80a" or "70000" fail.
            string? error =
                NeedsScene && string.IsNullOrWhiteSpace(SceneBox.Text) ? LanguageManager.T("Introduza o nome da cena.", "Enter the scene name.")
                : NeedsSource && string.IsNullOrWhiteSpace(SourceBox.Text) ? LanguageManager.T("Introduza o nome da fonte.", "Enter the source name.")
                : NeedsInput && string.IsNullOrWhiteSpace(InputBox.Text) ? LanguageManager.T("Introduza o nome da entrada de áudio.", "Enter the audio input name.")
                : port.Length > 0 && (!int.TryParse(port, out int number) || number < 1 || number > 65535)
                    ? LanguageManager.T("A porta deve ser um número entre 1 e 65535.", "The port must be a number from 1 to 65535.")
                : null;
            if (error != null)
            {
                ValidationText.Text = error;
                ValidationText.Visibility = Visibility.Visible;
                return;
            }

            // Blank values are left out, so ObsWebSocketClient falls back to its defaults.
            var parameters = new Dictionary<string, string>();
            // Adds a trimmed value only when the field is used by this command and is not blank.
            // For example, host " localhost " is stored as "localhost", and a blank host adds no
            // key.
            void Put(string key, string value, bool used = true)
            {
                if (used && !string.IsNullOrWhiteSpace(value)) parameters[key] = value.Trim();
            }
            Put("host", HostBox.Text);
            Put("port", port);
            // Hidden fields may still hold text typed for another command. Passing the Needs flag
            // keeps those stale names out of the action.
            Put("scene", SceneBox.Text, NeedsScene);
            Put("source", SourceBox.Text, NeedsSource);
            Put("input", InputBox.Text, NeedsInput);
            // The password is kept exactly as typed.
            if (PasswordBox.Password.Length > 0) parameters["password"] = PasswordBox.Password;

            // Command is read at save time, so the action gets the command currently selected, not
            // the one that was loaded.
            Action = new IntegrationAction { Type = "OBS", Command = Command, Parameters = parameters };
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
