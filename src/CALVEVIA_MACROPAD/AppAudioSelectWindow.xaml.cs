/*
 * Two theme-aware dialogs that build macro settings. AppAudioSelectWindow lists applications with
 * an active audio session from AppAudioController. On confirmation it exposes the chosen process
 * name, display name and path through its properties and closes with DialogResult true.
 * AppControlWindow lets the user pick an .exe or .lnk and then an action button, resolves
 * shortcuts through MainWindow helpers, and returns an APP_CONTROL IntegrationAction. Both dialogs
 * derive accent and darker brushes from MainWindow.CorTema into their own resources, and keep
 * their existing brushes if that value cannot be parsed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SYRETOR;

namespace CALVEVIA_MACROPAD
{
    public partial class AppAudioSelectWindow : Window
    {
        /// <summary>
        /// These stay empty until ConfirmSelection runs, so callers should read them only after
        /// ShowDialog returns true.
        /// </summary>
        public string SelectedProcessName { get; private set; } = "";
        public string SelectedDisplayName { get; private set; } = "";
        public string SelectedExecutablePath { get; private set; } = "";

        public AppAudioSelectWindow(string? currentProcess = null)
        {
            InitializeComponent();
            ApplyTheme();
            TitleText.Text = LanguageManager.T("SELECIONAR APLICAÇÃO", "SELECT APPLICATION");
            HelpText.Text = LanguageManager.T("Escolha uma aplicação com áudio ativo.", "Choose an application with an active audio session.");
            RefreshButton.Content = LanguageManager.T("ATUALIZAR", "REFRESH");
            SelectButton.Content = LanguageManager.T("SELECIONAR", "SELECT");
            // Preselects the entry whose process name matches currentProcess, if that application
            // still has a session.
            LoadApps(currentProcess);
        }

        private void LoadApps(string? selectProcess = null)
        {
            // Clearing first lets Refresh rebuild the whole list, which drops the current
            // highlight unless a matching name is passed back in.
            AppsList.Items.Clear();
            var apps = AppAudioController.GetActiveAudioApps();
            foreach (var app in apps)
            {
                AppsList.Items.Add(app);
                if (!string.IsNullOrWhiteSpace(selectProcess) &&
                    app.ProcessName.Equals(selectProcess, StringComparison.OrdinalIgnoreCase))
                {
                    AppsList.SelectedItem = app;
                }
            }
            // When nothing is found, a plain string placeholder is added; ConfirmSelection ignores
            // it because it is not an AudioAppInfo.
            if (AppsList.Items.Count == 0)
                AppsList.Items.Add(LanguageManager.T("Nenhuma aplicação com áudio ativo.", "No application with active audio."));
        }

        /// <summary>
        /// Passes SelectedProcessName as the item to reselect; only ConfirmSelection sets that
        /// property.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadApps(SelectedProcessName);
        private void AppsList_DoubleClick(object sender, MouseButtonEventArgs e) => ConfirmSelection();
        private void Select_Click(object sender, RoutedEventArgs e) => ConfirmSelection();

        private void ConfirmSelection()
        {
            // Returns without closing when nothing, or only the placeholder string, is selected.
            if (AppsList.SelectedItem is not AudioAppInfo app) return;
            SelectedProcessName = app.ProcessName;
            SelectedDisplayName = app.DisplayName;
            SelectedExecutablePath = app.ExecutablePath;
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void ApplyTheme()
        {
            try
            {
                // Uses a fixed accent when CorTema is blank. An unparsable value throws inside
                // ConvertFromString and is swallowed, which leaves the earlier resources in place.
                var c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
                Resources["Accent"] = new SolidColorBrush(c);
                Resources["Dark"] = new SolidColorBrush(Shade(c, .11, 4));
                Resources["ButtonBg"] = new SolidColorBrush(Shade(c, .25, 10));
                Resources["ItemBg"] = new SolidColorBrush(Shade(c, .16, 7));
                Resources["ItemSelectedBg"] = new SolidColorBrush(Shade(c, .34, 12));
            }
            catch { }
        }

        /// <summary>
        /// Scales each channel by f, rounds it, and clamps it to the range min to 255. For example,
        /// a channel of 200 with f .25 and min 10 gives 50, while a channel of 20 gives 5, which is
        /// raised to 10.
        /// </summary>
        private static Color Shade(Color c, double f, byte min) => Color.FromRgb(
            (byte)Math.Clamp(Math.Round(c.R * f), min, 255),
            (byte)Math.Clamp(Math.Round(c.G * f), min, 255),
            (byte)Math.Clamp(Math.Round(c.B * f), min, 255));
    }

    public partial class AppControlWindow : Window
    {
        /// <summary>
        /// Stays null until an action button succeeds; it is set together with DialogResult true.
        /// </summary>
        public IntegrationAction? Action { get; private set; }
        private string appPath = "";

        public AppControlWindow(IntegrationAction? existing = null)
        {
            InitializeComponent();
            ApplyTheme();
            ApplyLanguage();
            // Only an existing APP_CONTROL action with a non-blank path is preloaded; any other
            // action type leaves the window empty.
            if (existing?.Type.Equals("APP_CONTROL", StringComparison.OrdinalIgnoreCase) == true &&
                existing.Parameters.TryGetValue("path", out var p) && !string.IsNullOrWhiteSpace(p))
            {
                appPath = p;
                UpdatePathText();
            }
        }

        private void ApplyLanguage()
        {
            TitleText.Text = LanguageManager.T("CONTROLO DE APP", "APP CONTROL");
            HelpText.Text = LanguageManager.T("Escolha uma aplicação e a ação a executar.", "Choose an application and the action to run.");
            BrowseButton.Content = LanguageManager.T("ESCOLHER...", "BROWSE...");
            OpenFocusButton.Content = LanguageManager.T("ABRIR / TRAZER PARA FRENTE", "OPEN / BRING TO FRONT");
            MinimizeButton.Content = LanguageManager.T("MINIMIZAR", "MINIMIZE");
            MaximizeButton.Content = LanguageManager.T("MAXIMIZAR / RESTAURAR", "MAXIMIZE / RESTORE");
            CloseButton.Content = LanguageManager.T("FECHAR APLICAÇÃO", "CLOSE APPLICATION");
            RestartButton.Content = LanguageManager.T("REINICIAR APLICAÇÃO", "RESTART APPLICATION");
            UpdatePathText();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = LanguageManager.T("Escolher aplicação", "Choose application"),
                Filter = LanguageManager.T(
                    "Aplicações e atalhos (*.exe;*.lnk)|*.exe;*.lnk|Executáveis (*.exe)|*.exe|Atalhos (*.lnk)|*.lnk",
                    "Applications and shortcuts (*.exe;*.lnk)|*.exe;*.lnk|Executables (*.exe)|*.exe|Shortcuts (*.lnk)|*.lnk"),
                Multiselect = false
            };
            if (dialog.ShowDialog() == true)
            {
                appPath = dialog.FileName;
                UpdatePathText();
            }
        }

        private void UpdatePathText()
        {
            // Returns while the text element is not yet available, so calling this early is
            // harmless.
            if (AppPathText == null) return;
            AppPathText.Text = string.IsNullOrWhiteSpace(appPath)
                ? LanguageManager.T("Nenhuma aplicação selecionada", "No application selected")
                : Path.GetFileNameWithoutExtension(appPath).ToUpperInvariant() + "  ·  " + appPath;
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // The sub-action comes from the clicked button's string Tag. Without a path, the file
            // picker opens first and a cancelled pick returns. A button with no Tag only browses
            // and never closes the window.
            string? subAction = (sender as Button)?.Tag as string;
            if (subAction == null || string.IsNullOrWhiteSpace(appPath))
            {
                Browse_Click(this, new RoutedEventArgs());
                if (string.IsNullOrWhiteSpace(appPath)) return;
                if (subAction == null) return;
            }
            string target = appPath;
            string expectedWindowProcess = string.Empty;
            string aumid = string.Empty;
            // For a shortcut, target is its destination unless that is blank or is itself a .lnk,
            // in which case it is empty. The AUMID is read from the shortcut first, then parsed
            // from the target.
            if (appPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                aumid = MainWindow.ObterAppUserModelIdLnk(appPath) ?? string.Empty;
                var shortcutTarget = MainWindow.ObterDestinoLnk(appPath);
                target = !string.IsNullOrWhiteSpace(shortcutTarget) &&
                         !shortcutTarget.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? shortcutTarget : string.Empty;
                if (string.IsNullOrWhiteSpace(aumid))
                    aumid = MainWindow.ExtrairAppUserModelIdDeParsingPath(target) ?? string.Empty;
            }
            // A process name is kept only for an .exe target; for example, a target of "tool.exe"
            // gives "tool", and an empty or non-exe target gives an empty string.
            expectedWindowProcess = !string.IsNullOrWhiteSpace(target) && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? Path.GetFileNameWithoutExtension(target)
                : string.Empty;
            // All four keys are always written, even as empty strings, so the stored action always
            // carries path, target, process and aumid.
            Action = new IntegrationAction
            {
                Type = "APP_CONTROL",
                Command = subAction,
                Parameters = new Dictionary<string, string>
                {
                    ["path"] = appPath,
                    ["target"] = target,
                    ["process"] = expectedWindowProcess,
                    ["aumid"] = aumid
                }
            };
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Same color derivation as the audio dialog, but it sets only Accent, Dark and ButtonBg.
        /// </summary>
        private void ApplyTheme()
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
                Resources["Accent"] = new SolidColorBrush(c);
                Resources["Dark"] = new SolidColorBrush(Shade(c, .11, 4));
                Resources["ButtonBg"] = new SolidColorBrush(Shade(c, .25, 10));
            }
            catch { }
        }

        private static Color Shade(Color c, double f, byte min) => Color.FromRgb(
            (byte)Math.Clamp(Math.Round(c.R * f), min, 255),
            (byte)Math.Clamp(Math.Round(c.G * f), min, 255),
            (byte)Math.Clamp(Math.Round(c.B * f), min, 255));
    }
}
