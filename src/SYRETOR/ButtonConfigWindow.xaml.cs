/*
 * Lets the user pick what a button will do and hands the choice back to the caller through
 * SelectedAction and, for richer choices, SelectedIntegrationAction, after the window closes with
 * DialogResult true. The left column holds categories: hovering or clicking some of them reveals
 * one submenu panel, and others open their own modal editors or file, folder and link pickers. The
 * editors all end in FinishIntegration, and plain picks set only the action string. In the free
 * version, PRO-only entries are dimmed and show a notice instead of opening.
 * ExistingIntegrationAction carries an action being edited; it seeds the app-audio selection and
 * is passed only to the sub-editor whose type matches.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using CALVEVIA_MACROPAD;

namespace SYRETOR
{
    public partial class ButtonConfigWindow : Window
    {
        /// <summary>
        /// When false, the multi-action category is collapsed and OpenMultiAction refuses to open,
        /// so a caller can offer this window where a multi-action cannot be nested.
        /// </summary>
        private readonly bool allowMultiAction;
        [DllImport("sas.dll", EntryPoint = "SendSAS")]
        internal static extern void SendSAS(bool asUser);

        /// <summary>
        /// Maps an upper-case key name, including several Portuguese aliases, to a one-byte key
        /// code, with zero meaning "not recognised". Both the live key capture and the save check
        /// in the custom-command dialog treat zero as a rejection. Matching is exact and
        /// case-sensitive, so callers upper-case first: "F5" gives 0x75, but "f5" gives 0. The
        /// argument must not be null, because the default branch reads its Length.
        /// </summary>
        internal static byte ObterTeclaComandoPersonalizado(string tecla)
        {
            switch (tecla)
            {
                case "CTRL": case "CONTROL": return 0x11;
                case "SHIFT": return 0x10;
                case "ALT": return 0x12;
                case "WINDOWS": case "WIN": return 0x5B;
                case "ENTER": return 0x0D;
                case "ESC": case "ESCAPE": return 0x1B;
                case "TAB": return 0x09;
                case "SPACE": case "ESPAÇO": return 0x20;
                case "BACKSPACE": return 0x08;
                case "DEL": case "DELETE": return 0x2E;
                case "INS": case "INSERT": return 0x2D;
                case "HOME": return 0x24;
                case "END": return 0x23;
                case "PGUP": case "PAGEUP": return 0x21;
                case "PGDN": case "PAGEDOWN": return 0x22;
                case "CIMA": case "ARROWUP": case "UP": return 0x26;
                case "DOWN": case "BAIXO": case "ARROWDOWN": return 0x28;
                case "LEFT": case "ARROWLEFT": case "ESQUERDA": return 0x25;
                case "DIREITA": case "RIGHT": case "ARROWRIGHT": return 0x27;
                case "F1": return 0x70;
                case "F2": return 0x71;
                case "F3": return 0x72;
                case "F4": return 0x73;
                case "F5": return 0x74;
                case "F6": return 0x75;
                case "F7": return 0x76;
                case "F8": return 0x77;
                case "F9": return 0x78;
                case "F10": return 0x79;
                case "F11": return 0x7A;
                case "F12": return 0x7B;
                default:
                    // Only single characters reach this path. Letters A–Z and digits 0–9 return
                    // their own character code, so "A" gives 65 and "7" gives 55. A lower-case
                    // letter, any symbol and any unknown multi-character name all fall through to
                    // zero.
                    if (tecla.Length == 1)
                    {
                        char c = tecla[0];
                        if (c >= 'A' && c <= 'Z') return (byte)c;
                        if (c >= '0' && c <= '9') return (byte)c;
                    }
                    return 0;
            }
        }

        /// <summary>
        /// This is the result string the caller reads once the window closes with DialogResult
        /// true. Depending on the path, it is a button Tag, a bare file path, "FOLDER|path",
        /// "LINK|url", "TYPE|value" from the custom command, or a readable description for an
        /// integration action.
        /// </summary>
        public string SelectedAction { get; private set; } = string.Empty;
        /// <summary>
        /// This is set only by FinishIntegration and cleared by Action_Click. Because each path
        /// closes the window after the first choice, it stays null for the file, folder, link and
        /// custom-command results.
        /// </summary>
        public IntegrationAction? SelectedIntegrationAction { get; private set; }
        /// <summary>
        /// Holds the action being edited. The Open* methods compare its Type case-insensitively to
        /// decide whether to hand it to their editor.
        /// </summary>
        private IntegrationAction? existingIntegrationAction;
        /// <summary>
        /// Callers set this after the constructor has run, so its preselection runs here.
        /// </summary>
        public IntegrationAction? ExistingIntegrationAction
        {
            get => existingIntegrationAction;
            // Besides storing the value, an APP_AUDIO action that has a "process" parameter
            // preloads the audio-app fields, so the app-audio buttons act on the same application
            // without asking again. An action of any other type, or one without "process", only
            // stores the value and leaves the current audio selection unchanged.
            set
            {
                existingIntegrationAction = value;
                if (value?.Type.Equals("APP_AUDIO", StringComparison.OrdinalIgnoreCase) == true
                    && value.Parameters.TryGetValue("process", out string? process))
                {
                    selectedAudioProcess = process;
                    // TryGetValue writes null into the field when the key is absent, and the two
                    // ??= lines repair that. For example, { process = "player.exe" } alone gives
                    // display "player.exe" and path "".
                    value.Parameters.TryGetValue("display", out selectedAudioDisplay);
                    value.Parameters.TryGetValue("path", out selectedAudioPath);
                    selectedAudioDisplay ??= process;
                    selectedAudioPath ??= string.Empty;
                    UpdateSelectedAudioAppText();
                }
            }
        }

        /// <summary>
        /// These three fields are the target application for the app-audio actions. They are shared
        /// by the property setter, AudioSelectApp_Click, AudioAppAction_Click and the label text,
        /// and an empty process means nothing is selected yet.
        /// </summary>
        private string selectedAudioProcess = string.Empty;
        private string selectedAudioDisplay = string.Empty;
        private string selectedAudioPath = string.Empty;

        /// <summary>
        /// Uses the default of allowing multi-action.
        /// </summary>
        public ButtonConfigWindow() : this(true)
        {
        }

        /// <summary>
        /// InitializeComponent must run before any named element is touched, since every following
        /// line writes to controls created from the markup. Labels are assigned in code in both
        /// languages through LanguageManager.T after the window-wide language pass.
        /// </summary>
        public ButtonConfigWindow(bool allowMultiAction)
        {
            this.allowMultiAction = allowMultiAction;
            InitializeComponent();
            LanguageManager.ApplyToWindow(this);
            TitleText.Text = LanguageManager.T("CONFIGURAR BOTÃO", "CONFIGURE BUTTON");
            ActionsText.Text = LanguageManager.T("AÇÕES", "ACTIONS");
            AudioTitleText.Text = LanguageManager.T("MIC / ÁUDIO", "MIC / AUDIO");
            AltCategoryButton.Content = "ALT +  ▶";
            CtrlCategoryButton.Content = "CTRL +  ▶";
            WinCategoryButton.Content = "⊞  WIN +  ▶";
            LinkButton.Content = LanguageManager.T("LINK...", "LINK...");
            FolderButton.Content = LanguageManager.T("PASTAS...", "FOLDERS...");
            AudioCategoryButton.Content = LanguageManager.T("MIC / ÁUDIO  ▶", "MIC / AUDIO  ▶");
            ProgramButton.Content = LanguageManager.T("APLICAÇÕES...", "APPLICATIONS...");
            AppControlCategoryButton.Content = LanguageManager.T("CONTROLO DE APP", "APP CONTROL");
            ObsCategoryButton.Content = "OBS";
            LayersCategoryButton.Content = "PROFILE SWITCH";
            MacrosCategoryButton.Content = "MACROS  ▶";
            MultiActionCategoryButton.Content = "MULTI ACTION";
            MouseControlCategoryButton.Content = "MOUSE CONTROL";
            CustomCommandButton.Content = LanguageManager.T("COMANDO PERSONALIZADO", "CUSTOM COMMAND");
            ScreenCategoryButton.Content = LanguageManager.T("ECRÃ / GRAVAR  ▶", "SCREEN / RECORD  ▶");
            ScreenTitleText.Text = LanguageManager.T("ECRÃ / GRAVAR", "SCREEN CAPTURE / RECORD");
            ScreenFullSaveButton.Content = LanguageManager.T("ECRÃ INTEIRO · GUARDAR", "FULL SCREEN · SAVE");
            ScreenFullClipboardButton.Content = LanguageManager.T("ECRÃ INTEIRO · ÁREA DE TRANSFERÊNCIA", "FULL SCREEN · CLIPBOARD");
            ScreenActiveWindowButton.Content = LanguageManager.T("JANELA ATIVA", "ACTIVE WINDOW");
            ScreenSelectAreaButton.Content = LanguageManager.T("SELECIONAR ÁREA", "SELECT AREA");
            ScreenRecordToggleButton.Content = LanguageManager.T("GRAVAR ECRÃ · INICIAR / PARAR", "SCREEN RECORD · START / STOP");
            ScreenOpenRecordingsButton.Content = LanguageManager.T("ABRIR PASTA DE GRAVAÇÕES", "OPEN RECORDINGS FOLDER");
            AudioMuteMicButton.Content = LanguageManager.T("SILENCIAR / REATIVAR MICROFONE", "MUTE / UNMUTE MICROPHONE");
            AudioMuteButton.Content = LanguageManager.T("SILENCIAR / REATIVAR ÁUDIO", "MUTE / UNMUTE AUDIO");
            // Runs after the two mute labels are assigned, because it reads that text back from
            // Content. If a matching icon exists, the button's content turns from plain text into
            // icon plus label.
            AplicarIconeAcao("MUTE MIC", (string)AudioMuteMicButton.Content);
            AplicarIconeAcao("MUTE AUDIO", (string)AudioMuteButton.Content);
            AudioPlayPauseButton.Content = "PLAY / PAUSE";
            AudioNextButton.Content = LanguageManager.T("FAIXA SEGUINTE", "NEXT TRACK");
            AudioPreviousButton.Content = LanguageManager.T("FAIXA ANTERIOR", "PREVIOUS TRACK");
            AudioStopButton.Content = LanguageManager.T("PARAR MEDIA", "STOP MEDIA");
            AudioVolumeUpButton.Content = LanguageManager.T("AUMENTAR VOLUME", "VOLUME UP");
            AudioVolumeDownButton.Content = LanguageManager.T("DIMINUIR VOLUME", "VOLUME DOWN");
            AudioSelectAppButton.Content = LanguageManager.T("SELECIONAR APLICAÇÃO...", "SELECT APPLICATION...");
            AudioAppVolumeUpButton.Content = LanguageManager.T("AUMENTAR VOLUME DA APLICAÇÃO", "APPLICATION VOLUME UP");
            AudioAppVolumeDownButton.Content = LanguageManager.T("DIMINUIR VOLUME DA APLICAÇÃO", "APPLICATION VOLUME DOWN");
            AudioAppMuteButton.Content = LanguageManager.T("SILENCIAR / REATIVAR APLICAÇÃO", "MUTE / UNMUTE APPLICATION");
            AudioApp25Button.Content = LanguageManager.T("VOLUME DA APLICAÇÃO 25%", "APPLICATION VOLUME 25%");
            AudioApp50Button.Content = LanguageManager.T("VOLUME DA APLICAÇÃO 50%", "APPLICATION VOLUME 50%");
            AudioApp75Button.Content = LanguageManager.T("VOLUME DA APLICAÇÃO 75%", "APPLICATION VOLUME 75%");
            AudioApp100Button.Content = LanguageManager.T("VOLUME DA APLICAÇÃO 100%", "APPLICATION VOLUME 100%");
            // Shows the "not selected" label at startup; the ExistingIntegrationAction setter
            // calls it again if a caller later supplies an app-audio action.
            UpdateSelectedAudioAppText();
            SubmenuHint.Text = LanguageManager.T("Passe o rato por uma categoria", "Hover over a category");
            // The theme resources must exist before the custom-command dialog and its button
            // template read them.
            AplicarTemaLocal(MainWindow.CorTema);

            // Each submenu category reacts to both hover and click, and both call MostrarCategoria
            // with the same name.
            WinCategoryButton.MouseEnter += (s, e) => MostrarCategoria("WIN");
            WinCategoryButton.Click += (s, e) => MostrarCategoria("WIN");
            CtrlCategoryButton.MouseEnter += (s, e) => MostrarCategoria("CTRL");
            CtrlCategoryButton.Click += (s, e) => MostrarCategoria("CTRL");
            AltCategoryButton.MouseEnter += (s, e) => MostrarCategoria("ALT");
            AltCategoryButton.Click += (s, e) => MostrarCategoria("ALT");
            AudioCategoryButton.MouseEnter += (s, e) => MostrarCategoria("AUDIO");
            AudioCategoryButton.Click += (s, e) => MostrarCategoria("AUDIO");
            ProgramButton.Click += ProgramButton_Click;
            FolderButton.Click += FolderButton_Click;
            LinkButton.Click += LinkButton_Click;
            // The collapsed multi-action button still gets the PRO handler below in the free
            // version, but it cannot be clicked while hidden.
            if (!allowMultiAction)
            {
                MultiActionCategoryButton.Visibility = Visibility.Collapsed;
            }

            // Free version: PRO-only buttons stay visible but dimmed and show the PRO notice.
            if (!MacropadVersionManager.IsPro)
            {
                // Only ProFeature_Click is attached to these buttons. Their real handlers, and the
                // hover handlers for the Macros and Screen submenus, are never wired in the free
                // version, so those panels cannot be opened from here.
                var proOnlyButtons = new[]
                {
                    CustomCommandButton, AppControlCategoryButton, LayersCategoryButton,
                    MacrosCategoryButton, MultiActionCategoryButton, MouseControlCategoryButton,
                    ObsCategoryButton, ScreenCategoryButton
                };
                foreach (var proButton in proOnlyButtons)
                {
                    proButton.Opacity = 0.55;
                    proButton.Click += ProFeature_Click;
                }
            }
            else
            {
                // In the PRO version each category gets its real handler. The multi-action one is
                // attached only when multi-action is allowed, so a disallowed button would do
                // nothing even if it were shown.
                CustomCommandButton.Click += CustomCommandButton_Click;
                AppControlCategoryButton.Click += (s, e) => OpenAppControl();
                LayersCategoryButton.Click += (s, e) => OpenLayers();
                ObsCategoryButton.Click += (s, e) => OpenObsIntegration();
                MacrosCategoryButton.MouseEnter += (s, e) => MostrarCategoria("MACROS");
                MacrosCategoryButton.Click += (s, e) => MostrarCategoria("MACROS");
                ScreenCategoryButton.MouseEnter += (s, e) => MostrarCategoria("SCREEN");
                ScreenCategoryButton.Click += (s, e) => MostrarCategoria("SCREEN");
                if (allowMultiAction)
                {
                    MultiActionCategoryButton.Click += (s, e) => OpenMultiAction();
                }
                MouseControlCategoryButton.Click += (s, e) => OpenMouseControl();
            }

            if (!MacropadVersionManager.IsPro)
            {
                // The -= lines detach the app-audio handlers that were attached before this point,
                // since this constructor never adds them. Removing a handler that was never
                // attached has no effect. The handlers also re-check IsPro themselves, so the
                // dimmed buttons show the notice either way.
                Button[] proOnlyAudioButtons = new[]
                {
                    AudioSelectAppButton, AudioAppVolumeUpButton, AudioAppVolumeDownButton, AudioAppMuteButton,
                    AudioApp25Button, AudioApp50Button, AudioApp75Button, AudioApp100Button
                };
                foreach (var proButton in proOnlyAudioButtons)
                {
                    proButton.Opacity = 0.55;
                    proButton.Click -= AudioSelectApp_Click;
                    proButton.Click -= AudioAppAction_Click;
                    proButton.Click += ProFeature_Click;
                }
            }
        }


        /// <summary>
        /// Shows a modal notice in both languages, centred on this window. The selection is left as
        /// it was and the window stays open.
        /// </summary>
        private void ProFeature_Click(object sender, RoutedEventArgs e)
        {
            new SaveConfirmationWindow("Esta funcionalidade está disponível apenas na versão PRO.\nPara mais informações: support@vendor.example",
                "This feature is available only in the PRO version.\nFor more information: support@vendor.example", true)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }

        /// <summary>
        /// Finds the first button in the audio submenu whose Tag matches acao, ignoring case. If
        /// there is no such button, or MainWindow has no icon for that action, the button keeps its
        /// text. Otherwise the content becomes a horizontal row of a 70×70 icon followed by the
        /// bold label.
        /// </summary>
        private void AplicarIconeAcao(string acao, string texto)
        {
            Button? botao = null;
            foreach (UIElement elemento in AudioPanel.Children)
            {
                if (elemento is Button candidato && string.Equals(candidato.Tag?.ToString(), acao, StringComparison.OrdinalIgnoreCase))
                {
                    botao = candidato;
                    break;
                }
            }

            if (botao == null) return;

            ImageSource? icone = MainWindow.ObterIconeMute(acao);
            if (icone == null) return;

            StackPanel conteudo = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            Image imagem = new Image
            {
                Source = icone,
                Width = 70,
                Height = 70,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            TextBlock label = new TextBlock
            {
                Text = texto,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            conteudo.Children.Add(imagem);
            conteudo.Children.Add(label);
            botao.Content = conteudo;
        }

        /// <summary>
        /// Derives a small palette from one colour string and stores it in this window's own
        /// resources, where the template code below looks it up. A blank string falls back to a
        /// default colour. A string ColorConverter cannot parse throws, and the catch then keeps
        /// whatever resources were already loaded. ThemeColor is stored as a Color rather than a
        /// Brush, which is why the readers below try "as Brush" first and then "is Color".
        /// </summary>
        private void AplicarTemaLocal(string cor)
        {
            if (string.IsNullOrWhiteSpace(cor))
                cor = "#00AFFF";
            try
            {
                System.Windows.Media.Color color =
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(cor);

                Resources["ThemeColor"] = color;
                Resources["ElectricBlue"] = new SolidColorBrush(color);

                // Each channel is scaled and clamped, and the cast to byte truncates. For the
                // default #00AFFF (0,175,255), dark becomes (3,28,40) because 0×0.16 is raised to
                // the floor of 3 and 255×0.16=40.8 truncates to 40. The button colour becomes
                // (8,43,63) from 0→8, 43.75→43 and 63.75→63.
                System.Windows.Media.Color darkColor = System.Windows.Media.Color.FromRgb(
                    (byte)Math.Max(3, Math.Min(45, color.R * 0.16)),
                    (byte)Math.Max(4, Math.Min(45, color.G * 0.16)),
                    (byte)Math.Max(7, Math.Min(50, color.B * 0.16)));

                // The same approach with a larger factor and higher caps gives the button
                // background a little lighter than the dark background, while very bright or very
                // dark inputs stay within a narrow band.
                System.Windows.Media.Color buttonColor = System.Windows.Media.Color.FromRgb(
                    (byte)Math.Max(8, Math.Min(65, color.R * 0.25)),
                    (byte)Math.Max(9, Math.Min(65, color.G * 0.25)),
                    (byte)Math.Max(12, Math.Min(70, color.B * 0.25)));

                Resources["ThemeDarkColor"] = darkColor;
                Resources["ThemeButtonColor"] = buttonColor;
                Resources["ThemeDarkBackground"] = new SolidColorBrush(darkColor);
                Resources["ThemeButtonBackground"] = new SolidColorBrush(buttonColor);
            }
            catch
            {
                // Mantém o tema já carregado do MainWindow.
            }
        }
        /// <summary>
        /// Collapses every submenu and then shows the one named. The hint is hidden on the first
        /// call and never shown again. An unknown name leaves all panels hidden.
        /// </summary>
        private void MostrarCategoria(string categoria)
        {
            WinScroll.Visibility = Visibility.Collapsed;
            CtrlScroll.Visibility = Visibility.Collapsed;
            AltPanel.Visibility = Visibility.Collapsed;
            MacrosPanel.Visibility = Visibility.Collapsed;
            AudioPanel.Visibility = Visibility.Collapsed;
            ScreenScroll.Visibility = Visibility.Collapsed;
            SubmenuHint.Visibility = Visibility.Collapsed;

            switch (categoria)
            {
                case "WIN":
                    WinScroll.Visibility = Visibility.Visible;
                    break;
                case "CTRL":
                    CtrlScroll.Visibility = Visibility.Visible;
                    break;
                case "ALT":
                    AltPanel.Visibility = Visibility.Visible;
                    break;
                case "MACROS":
                    MacrosPanel.Visibility = Visibility.Visible;
                    break;
                case "AUDIO":
                    AudioPanel.Visibility = Visibility.Visible;
                    break;
                case "SCREEN":
                    ScreenScroll.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// A button whose Tag holds the action name finishes the dialog with that name. An empty or
        /// missing Tag is ignored, and the window stays open. Clearing SelectedIntegrationAction
        /// marks the result as a plain action even when an integration action was being edited.
        /// </summary>
        private void Action_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button))
                return;

            string action = button.Tag?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(action))
                return;

            SelectedIntegrationAction = null;
            SelectedAction = action;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The IsPro check repeats the button gating so the method stays guarded if it is reached
        /// some other way. The existing action is passed only when its type is "OBS", so the editor
        /// starts empty for any other type. A confirmed result becomes "OBS: " plus its command.
        /// </summary>
        private void OpenObsIntegration()
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }

            ObsActionWindow window = new ObsActionWindow(
                ExistingIntegrationAction?.Type.Equals("OBS", StringComparison.OrdinalIgnoreCase) == true
                    ? ExistingIntegrationAction
                    : null)
            {
                Owner = this
            };

            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                FinishIntegration("OBS: " + window.Action.Command, window.Action);
            }
        }


        /// <summary>
        /// Works like the OBS editor but for any provider name. The existing action is reused only
        /// when its type equals the provider, and the description is "provider: command", e.g.
        /// provider "P" with command "C" gives "P: C".
        /// </summary>
        private void OpenDesktopIntegration(string provider)
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }

            IntegrationAction? existing = ExistingIntegrationAction?.Type.Equals(provider, StringComparison.OrdinalIgnoreCase) == true
                ? ExistingIntegrationAction
                : null;

            DesktopIntegrationActionWindow window = new DesktopIntegrationActionWindow(provider, existing)
            {
                Owner = this
            };

            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                FinishIntegration(provider + ": " + window.Action.Command, window.Action);
            }
        }

        /// <summary>
        /// Both of its checks route to the PRO notice, including the case where multi-action is
        /// simply disallowed. An existing action of type SMART_BUTTON or MULTI_ACTION is handed to
        /// the editor, so either kind can be edited here.
        /// </summary>
        private void OpenMultiAction()
        {
            if (!allowMultiAction || !MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }

            MultiActionWindow window = new MultiActionWindow(
                ExistingIntegrationAction?.Type.Equals("SMART_BUTTON", StringComparison.OrdinalIgnoreCase) == true
                || ExistingIntegrationAction?.Type.Equals("MULTI_ACTION", StringComparison.OrdinalIgnoreCase) == true
                    ? ExistingIntegrationAction
                    : null)
            {
                Owner = this
            };
            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                FinishIntegration("MULTI ACTION", window.Action);
            }
        }


        /// <summary>
        /// No existing action is passed, so this editor always starts fresh. The label is built
        /// from the command: "left_click" becomes "MOUSE CONTROL: LEFT CLICK", and a null command
        /// leaves just "MOUSE CONTROL: ".
        /// </summary>
        private void OpenMouseControl()
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }

            MouseControlWindow window = new MouseControlWindow
            {
                Owner = this
            };
            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                string actionName = (window.Action.Command ?? string.Empty)
                    .Replace('_', ' ')
                    .ToUpperInvariant();
                FinishIntegration("MOUSE CONTROL: " + actionName, window.Action);
            }
        }

        /// <summary>
        /// The description is the fixed category name without the command, so callers that need
        /// details must read SelectedIntegrationAction.
        /// </summary>
        private void OpenAppControl()
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }

            AppControlWindow window = new AppControlWindow(
                ExistingIntegrationAction?.Type.Equals("APP_CONTROL", StringComparison.OrdinalIgnoreCase) == true
                    ? ExistingIntegrationAction
                    : null)
            {
                Owner = this
            };

            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                FinishIntegration(LanguageManager.T("CONTROLO DE APP", "APP CONTROL"), window.Action);
            }
        }

        /// <summary>
        /// The layer editor also starts without an existing action. A confirmed result is labelled
        /// with the fixed text "PROFILE SWITCH".
        /// </summary>
        private void OpenLayers()
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(this, new RoutedEventArgs());
                return;
            }
            LayerActionWindow window = new LayerActionWindow
            {
                Owner = this
            };
            bool? result = window.ShowDialog();
            if (result == true && window.Action != null)
            {
                FinishIntegration("PROFILE SWITCH", window.Action);
            }
        }

        /// <summary>
        /// Opens the picker on the currently chosen process and, when confirmed, replaces all three
        /// audio fields together. Cancelling keeps the previous choice. This window stays open
        /// either way, since picking an app is not itself an action.
        /// </summary>
        private void AudioSelectApp_Click(object sender, RoutedEventArgs e)
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(sender, e);
                return;
            }

            AppAudioSelectWindow window = new AppAudioSelectWindow(selectedAudioProcess)
            {
                Owner = this
            };

            bool? result = window.ShowDialog();
            if (result == true)
            {
                selectedAudioProcess = window.SelectedProcessName;
                selectedAudioDisplay = window.SelectedDisplayName;
                selectedAudioPath = window.SelectedExecutablePath;
                UpdateSelectedAudioAppText();
            }
        }

        /// <summary>
        /// When no application has been picked yet, the picker opens first. If it is cancelled, the
        /// second check stops here and nothing is returned. The command comes from the button's
        /// Tag, and a Tag that is not a string ends the click silently.
        /// </summary>
        private void AudioAppAction_Click(object sender, RoutedEventArgs e)
        {
            if (!MacropadVersionManager.IsPro)
            {
                ProFeature_Click(sender, e);
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedAudioProcess))
            {
                AudioSelectApp_Click(sender, e);

                if (string.IsNullOrWhiteSpace(selectedAudioProcess))
                    return;
            }

            if (!(sender is Button button) || !(button.Tag is string action))
                return;

            // The parameter keys match the ones the ExistingIntegrationAction setter reads back,
            // so a saved app-audio action can be reopened with the same application. The display
            // name falls back to the process name when blank.
            IntegrationAction integrationAction = new IntegrationAction
            {
                Type = "APP_AUDIO",
                Command = action,
                Parameters = new Dictionary<string, string>
                {
                    ["process"] = selectedAudioProcess,
                    ["display"] = string.IsNullOrWhiteSpace(selectedAudioDisplay) ? selectedAudioProcess : selectedAudioDisplay,
                    ["path"] = selectedAudioPath ?? string.Empty
                }
            };

            FinishIntegration(
                LanguageManager.T("ÁUDIO DE APP", "APP AUDIO") + ": " +
                (string.IsNullOrWhiteSpace(selectedAudioDisplay) ? selectedAudioProcess : selectedAudioDisplay),
                integrationAction);
        }

        /// <summary>
        /// Does nothing while the named text block is null, since the property setter can be called
        /// whenever the caller likes.
        /// </summary>
        private void UpdateSelectedAudioAppText()
        {
            if (SelectedAudioAppText == null)
                return;

            SelectedAudioAppText.Text = string.IsNullOrWhiteSpace(selectedAudioProcess)
                ? LanguageManager.T("Aplicação: não selecionada", "Application: not selected")
                : LanguageManager.T("Aplicação: ", "Application: ") +
                  (string.IsNullOrWhiteSpace(selectedAudioDisplay) ? selectedAudioProcess : selectedAudioDisplay);
        }

        /// <summary>
        /// This is the common exit for every integration editor. It stores the readable description
        /// and the action object together, then closes with DialogResult true.
        /// </summary>
        private void FinishIntegration(string description, IntegrationAction action)
        {
            SelectedAction = description;
            SelectedIntegrationAction = action;
            DialogResult = true;
            Close();
        }


        /// <summary>
        /// The chosen .exe or .lnk path becomes the action string itself, with no prefix.
        /// Cancelling the file dialog leaves this window open.
        /// </summary>
        private void ProgramButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = LanguageManager.T("Escolher aplicação", "Choose application"),
                Filter = LanguageManager.T(
                    "Aplicações e atalhos (*.exe;*.lnk)|*.exe;*.lnk|Programas (*.exe)|*.exe|Atalhos (*.lnk)|*.lnk",
                    "Applications and shortcuts (*.exe;*.lnk)|*.exe;*.lnk|Programs (*.exe)|*.exe|Shortcuts (*.lnk)|*.lnk")
            };

            if (dialog.ShowDialog() == true)
            {
                SelectedAction = dialog.FileName;
                DialogResult = true;
                Close();
            }
        }

        private void FolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog is disposable, and the using declaration releases it when
            // the method returns.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = LanguageManager.T("Escolha a pasta que pretende abrir:", "Choose the folder you want to open:"),
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK &&
                !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                // The "FOLDER|" prefix separates a folder choice from a bare program path, which
                // has no prefix.
                SelectedAction = "FOLDER|" + dialog.SelectedPath;
                DialogResult = true;
                Close();
            }
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            // The link window is owned by and centred on the application's main window rather than
            // this one.
            LinkWindow linkWindow = new LinkWindow
            {
                Owner = System.Windows.Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            bool? result = linkWindow.ShowDialog();

            // A blank link is treated like a cancel, and the window stays open.
            if (result == true && !string.IsNullOrWhiteSpace(linkWindow.SelectedLink))
            {
                SelectedAction = "LINK|" + linkWindow.SelectedLink;
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Builds a flat, square-cornered button template from the current theme resources. Because
        /// ThemeColor holds a Color, the "is Color" branch normally wraps it in a new brush; white
        /// and transparent are used only when neither form is present. The brushes are fixed into
        /// the template when it is created, and each call returns a new template.
        /// </summary>
        private ControlTemplate CriarTemplateBotaoComando()
        {
            Brush corOutline = Resources["ThemeColor"] as Brush ??
                               (Resources["ThemeColor"] is Color corOriginal ? new SolidColorBrush(corOriginal) : Brushes.White);

            Brush fundoBotaoTema = Resources["ThemeButtonBackground"] as Brush ??
                                   (Resources["ThemeButtonColor"] is Color corFundo ? new SolidColorBrush(corFundo) : Brushes.Transparent);

            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, fundoBotaoTema);
            border.SetValue(Border.BorderBrushProperty, corOutline);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);

            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Builds the custom-command dialog entirely in code. It has a type selector, a text box,
        /// an optional key-capture checkbox and Cancel/Save buttons. Save validates the input,
        /// writes "TYPE|value" into SelectedAction and closes both the dialog and this window.
        /// Cancel and Escape close only the dialog, returning the user to the category list.
        /// </summary>
        private void CustomCommandButton_Click(object sender, RoutedEventArgs e)
        {
            // Falls back to fixed colours when the theme resources are missing, so the dialog can
            // still be drawn.
            Brush fundoTema = Resources["ThemeDarkBackground"] as Brush ?? new SolidColorBrush(Color.FromRgb(20, 5, 15));
            Brush corTema = Resources["ThemeColor"] as Brush ??
                            (Resources["ThemeColor"] is Color corOriginal ? new SolidColorBrush(corOriginal) : new SolidColorBrush(Color.FromRgb(0, 175, 255)));

            Window janela = new Window
            {
                Owner = this,
                Width = 420,
                Height = 340,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false
            };

            Border fundoJanela = new Border
            {
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(14),
                Background = fundoTema,
                BorderBrush = corTema,
                BorderThickness = new Thickness(1)
            };

            // Four automatic rows and one star row are defined here. The later Insert at index 4
            // pushes the star row to index 5, which is where the buttons go, so the buttons sit in
            // the row that takes up the leftover height.
            Grid grid = new Grid { Margin = new Thickness(22) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock titulo = new TextBlock
            {
                Text = LanguageManager.T("COMANDO PERSONALIZADO", "CUSTOM COMMAND"),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 21,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(titulo, 0);
            grid.Children.Add(titulo);

            TextBlock texto = new TextBlock
            {
                Text = LanguageManager.T("Escolha o tipo e introduza o comando:", "Choose the type and enter the command:"),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(texto, 1);
            grid.Children.Add(texto);

            Brush fundoButtonsTema = Resources["ThemeButtonBackground"] as Brush ?? fundoTema;
            Brush fundoDropDownTema = Resources["ThemeDarkBackground"] as Brush ?? fundoTema;
            Brush corTemaCombo = corTema;

            ComboBox tipo = new ComboBox
            {
                Height = 36,
                Width = 300,
                FontSize = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = System.Windows.Media.Brushes.White,
                Background = fundoButtonsTema,
                BorderBrush = corTemaCombo,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };

            // The replacement ComboBox template has to recreate the behaviour it needs. The toggle
            // and the popup are both bound two-way to IsDropDownOpen, so clicking opens the list
            // and choosing an item closes it. The popup carries the PART_Popup name the ComboBox
            // looks for.
            ControlTemplate comboTemplate = new ControlTemplate(typeof(ComboBox));
            FrameworkElementFactory comboBorder = new FrameworkElementFactory(typeof(Border));
            comboBorder.SetValue(Border.BackgroundProperty, fundoButtonsTema);
            comboBorder.SetValue(Border.BorderBrushProperty, corTemaCombo);
            comboBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            FrameworkElementFactory comboGrid = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory comboContent = new FrameworkElementFactory(typeof(ContentPresenter));
            // SelectionBoxItem is what a ComboBox exposes for the current selection. The right
            // margin of 45 keeps the selected text from running under the arrow.
            comboContent.SetValue(ContentPresenter.ContentSourceProperty, "SelectionBoxItem");
            comboContent.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            comboContent.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            comboContent.SetValue(ContentPresenter.MarginProperty, new Thickness(8, 0, 45, 0));

            FrameworkElementFactory comboToggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            comboToggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            comboToggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
            comboToggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.BorderThicknessProperty, new Thickness(0));
            comboToggle.SetValue(System.Windows.Controls.Primitives.ToggleButton.CursorProperty, System.Windows.Input.Cursors.Hand);
            comboToggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });

            ControlTemplate comboToggleTemplate = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
            FrameworkElementFactory comboToggleBorder = new FrameworkElementFactory(typeof(Border));
            comboToggleBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            comboToggleBorder.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
            comboToggleBorder.SetValue(Border.BorderThicknessProperty, new Thickness(0));

            FrameworkElementFactory comboArrow = new FrameworkElementFactory(typeof(TextBlock));
            comboArrow.SetValue(TextBlock.TextProperty, "▼");
            comboArrow.SetValue(TextBlock.ForegroundProperty, corTemaCombo);
            comboArrow.SetValue(TextBlock.FontSizeProperty, 10.0);
            comboArrow.SetValue(TextBlock.FontWeightProperty, System.Windows.FontWeights.Bold);
            comboArrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            comboArrow.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            comboArrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));

            comboToggleBorder.AppendChild(comboArrow);
            comboToggleTemplate.VisualTree = comboToggleBorder;
            comboToggle.SetValue(Control.TemplateProperty, comboToggleTemplate);
            comboGrid.AppendChild(comboToggle);
            comboGrid.AppendChild(comboContent);

            FrameworkElementFactory comboPopup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            comboPopup.Name = "PART_Popup";
            comboPopup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            comboPopup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            comboPopup.SetValue(System.Windows.Controls.Primitives.Popup.StaysOpenProperty, false);
            comboPopup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
                Mode = System.Windows.Data.BindingMode.TwoWay
            });

            FrameworkElementFactory comboPopupBorder = new FrameworkElementFactory(typeof(Border));
            comboPopupBorder.SetValue(Border.BackgroundProperty, fundoDropDownTema);
            comboPopupBorder.SetValue(Border.BorderBrushProperty, corTemaCombo);
            comboPopupBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            comboPopupBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(0));

            FrameworkElementFactory comboItemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            comboItemsPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2));
            comboPopupBorder.AppendChild(comboItemsPresenter);
            comboPopup.AppendChild(comboPopupBorder);
            comboGrid.AppendChild(comboPopup);

            comboBorder.AppendChild(comboGrid);
            comboTemplate.VisualTree = comboBorder;
            tipo.Template = comboTemplate;

            // Registered under the ComboBoxItem type key in the combo's own resources, so it
            // styles every item without touching other combo boxes.
            Style comboItemStyle = new Style(typeof(ComboBoxItem));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.ForegroundProperty, System.Windows.Media.Brushes.White));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.BackgroundProperty, fundoDropDownTema));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.BorderBrushProperty, corTemaCombo));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.BorderThicknessProperty, new Thickness(0)));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.PaddingProperty, new Thickness(10, 8, 10, 8)));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.FontSizeProperty, 14.0));
            comboItemStyle.Setters.Add(new Setter(ComboBoxItem.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left));
            tipo.Resources[typeof(ComboBoxItem)] = comboItemStyle;

            // Each Tag becomes the prefix of the saved result, e.g. "CMD|…" or "TEXT|…".
            // SelectedIndex is set before the SelectionChanged handler is attached, so that
            // handler does not run for this initial KEY choice. The default 48-pixel, single-line
            // text box and the visible checkbox already match KEY.
            tipo.Items.Add(new ComboBoxItem { Content = LanguageManager.T("⌨  TECLAS", "⌨  KEYS"), Tag = "KEY" });
            tipo.Items.Add(new ComboBoxItem { Content = LanguageManager.T("🖥  CMD", "🖥  CMD"), Tag = "CMD" });
            tipo.Items.Add(new ComboBoxItem { Content = LanguageManager.T("🔵  POWERSHELL", "🔵  POWERSHELL"), Tag = "PS" });
            tipo.Items.Add(new ComboBoxItem { Content = LanguageManager.T("🌐  ABRIR / WINDOWS", "🌐  OPEN / WINDOWS"), Tag = "OPEN" });
            tipo.Items.Add(new ComboBoxItem { Content = LanguageManager.T("✎  TEXTO / FRASES", "✎  TEXT / SNIPPETS"), Tag = "TEXT" });
            tipo.SelectedIndex = 0;

            Grid.SetRow(tipo, 2);
            grid.Children.Add(tipo);

            TextBox entrada = new TextBox
            {
                Height = 48,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = Resources["ThemeButtonBackground"] as Brush ?? fundoTema,
                BorderBrush = corTema,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                CaretBrush = System.Windows.Media.Brushes.White
            };
            Grid.SetRow(entrada, 3);
            grid.Children.Add(entrada);

            CheckBox capturarTeclas = new CheckBox
            {
                Content = LanguageManager.T("Capturar combinação pelo teclado", "Capture keyboard shortcut"),
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = LanguageManager.T("Ou escreva CTRL+O, WIN+R, CTRL+SHIFT+S, CTRL+ALT+DEL, ALT+F4, ALT+TAB, F1-F12.", "Or type CTRL+O, WIN+R, CTRL+SHIFT+S, CTRL+ALT+DEL, ALT+F4, ALT+TAB, F1-F12.")
            };

            // The custom CheckBox template draws a themed square with a tick named VistoCaptura
            // that is collapsed by default. The trigger on IsChecked makes the tick visible, since
            // the template contains no other way to show the checked state.
            ControlTemplate capturarTemplate = new ControlTemplate(typeof(CheckBox));
            FrameworkElementFactory stackFactory = new FrameworkElementFactory(typeof(StackPanel));
            stackFactory.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            stackFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            FrameworkElementFactory checkFactory = new FrameworkElementFactory(typeof(Border));
            checkFactory.SetValue(FrameworkElement.WidthProperty, 20.0);
            checkFactory.SetValue(FrameworkElement.HeightProperty, 20.0);
            checkFactory.SetValue(Border.BackgroundProperty, fundoTema);
            checkFactory.SetValue(Border.BorderBrushProperty, corTema);
            checkFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            checkFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            checkFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));

            FrameworkElementFactory vistoFactory = new FrameworkElementFactory(typeof(TextBlock));
            vistoFactory.Name = "VistoCaptura";
            vistoFactory.SetValue(TextBlock.TextProperty, "✓");
            vistoFactory.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            vistoFactory.SetValue(TextBlock.FontWeightProperty, System.Windows.FontWeights.Bold);
            vistoFactory.SetValue(TextBlock.FontSizeProperty, 15.0);
            vistoFactory.SetValue(TextBlock.TextAlignmentProperty, System.Windows.TextAlignment.Center);
            vistoFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            vistoFactory.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            checkFactory.AppendChild(vistoFactory);

            FrameworkElementFactory labelFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            labelFactory.SetValue(ContentPresenter.ContentSourceProperty, "Content");
            labelFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);

            stackFactory.AppendChild(checkFactory);
            stackFactory.AppendChild(labelFactory);
            capturarTemplate.VisualTree = stackFactory;

            Trigger checkedTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
            checkedTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "VistoCaptura"));
            capturarTemplate.Triggers.Add(checkedTrigger);

            capturarTeclas.Template = capturarTemplate;
            grid.RowDefinitions.Insert(4, new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(capturarTeclas, 4);
            grid.Children.Add(capturarTeclas);

            // Moves focus to the text box on checking, so the next key pressed is captured.
            capturarTeclas.Checked += (s, args) => entrada.Focus();
            // A missing selection counts as KEY. Leaving KEY hides and unchecks capture, so
            // capture can never stay on for another type. TEXT turns the box into a taller,
            // wrapping, multi-line field that accepts Enter.
            tipo.SelectionChanged += (s, args) =>
            {
                ComboBoxItem? item = tipo.SelectedItem as ComboBoxItem;
                string itemTag = item?.Tag?.ToString() ?? "KEY";
                bool isKey = itemTag == "KEY";
                capturarTeclas.Visibility = isKey ? Visibility.Visible : Visibility.Collapsed;

                if (!isKey)
                    capturarTeclas.IsChecked = false;

                bool isText = itemTag == "TEXT";
                entrada.AcceptsReturn = isText;
                entrada.TextWrapping = isText ? TextWrapping.Wrap : TextWrapping.NoWrap;
                entrada.Height = isText ? 82 : 48;
            };

            // In capture mode, a key pressed while the box has focus replaces the text with a
            // combination string instead of typing. It works only when the box is checked and the
            // type is KEY.
            entrada.PreviewKeyDown += (s, args) =>
            {
                if (capturarTeclas.IsChecked != true)
                    return;

                ComboBoxItem? item = tipo.SelectedItem as ComboBoxItem;
                if (item?.Tag?.ToString() != "KEY")
                    return;

                // While Alt is held, WPF reports the key as System and puts the real key in
                // SystemKey, so Alt+F4 arrives as F4 with the Alt modifier.
                Key key = args.Key == Key.System ? args.SystemKey : args.Key;
                // The key is marked handled before any filtering, so in capture mode nothing is
                // typed into the box, not even unsupported keys or modifiers pressed alone.
                args.Handled = true;

                // Pressing a modifier alone does nothing; the combination is written only when a
                // non-modifier key arrives while the modifiers are held.
                if (key == Key.LeftCtrl || key == Key.RightCtrl ||
                    key == Key.LeftAlt || key == Key.RightAlt ||
                    key == Key.LeftShift || key == Key.RightShift ||
                    key == Key.LWin || key == Key.RWin)
                {
                    return;
                }

                // The enum name is converted to the names the lookup table knows. Key.D5 and
                // Key.NumPad5 both become "5". Enter, Back and Escape are mapped to ENTER,
                // BACKSPACE and ESC explicitly because their enum names are not the names in the
                // table.
                string keyText = key.ToString().ToUpperInvariant();
                if (key >= Key.D0 && key <= Key.D9) keyText = (key - Key.D0).ToString();
                else if (key >= Key.NumPad0 && key <= Key.NumPad9) keyText = (key - Key.NumPad0).ToString();
                else if (key == Key.Enter) keyText = "ENTER";
                else if (key == Key.Back) keyText = "BACKSPACE";
                else if (key == Key.Escape) keyText = "ESC";

                // A key the table does not recognise, such as a punctuation key, leaves the
                // previous text unchanged.
                if (ObterTeclaComandoPersonalizado(keyText) == 0)
                    return;

                // Modifiers are read at the time of the key press and always written in the order
                // CTRL, ALT, SHIFT, WIN. Holding Shift and Ctrl while pressing S gives
                // "CTRL+SHIFT+S", which is the same text the save check later splits on '+'.
                ModifierKeys modifiers = System.Windows.Input.Keyboard.Modifiers;
                string combo = "";
                if (modifiers.HasFlag(ModifierKeys.Control)) combo += "CTRL+";
                if (modifiers.HasFlag(ModifierKeys.Alt)) combo += "ALT+";
                if (modifiers.HasFlag(ModifierKeys.Shift)) combo += "SHIFT+";
                if (modifiers.HasFlag(ModifierKeys.Windows)) combo += "WIN+";
                combo += keyText;

                entrada.Text = combo;
                entrada.CaretIndex = entrada.Text.Length;
            };

            // All dialog buttons share the same size, colours and flat template from
            // CriarTemplateBotaoComando.
            Button CriarBotaoJanela(string texto)
            {
                Button b = new Button
                {
                    Content = texto,
                    Width = 120,
                    Height = 38,
                    Margin = new Thickness(5),
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = Resources["ThemeButtonBackground"] as Brush ?? fundoTema,
                    BorderBrush = corTema,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                b.Template = CriarTemplateBotaoComando();
                return b;
            }

            StackPanel botoes = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0)
            };

            Button cancelar = CriarBotaoJanela(LanguageManager.T("CANCELAR", "CANCEL"));
            Button guardar = CriarBotaoJanela(LanguageManager.T("GUARDAR", "SAVE"));

            guardar.Click += (s, args) =>
            {
                // The input is trimmed before both the empty check and storage. An empty or
                // whitespace-only entry shows a warning and keeps the dialog open with the focus
                // back in the box.
                string valor = entrada.Text.Trim();
                if (string.IsNullOrWhiteSpace(valor))
                {
                    System.Windows.MessageBox.Show(
                        LanguageManager.T("Introduza um comando.", "Enter a command."),
                        "IXVIVIA-TECH MACROPAD",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    entrada.Focus();
                    return;
                }

                ComboBoxItem? item = tipo.SelectedItem as ComboBoxItem;
                string itemTag = item?.Tag?.ToString() ?? "KEY";

                if (itemTag == "KEY")
                {
                    // For KEY, every '+'-separated part must be a known key, and the first unknown
                    // one is reported and stops the save. For example, "ctrl + alt+del" becomes
                    // "CTRL ", " ALT" and "DEL", which pass once trimmed. Empty parts from
                    // "CTRL++" are dropped. The other types are saved without any check.
                    string[] partes = valor.ToUpperInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries);
                    foreach (string parte in partes)
                    {
                        if (ObterTeclaComandoPersonalizado(parte.Trim()) == 0)
                        {
                            System.Windows.MessageBox.Show(
                                LanguageManager.T("Tecla não reconhecida: ", "Unrecognized key: ") + parte.Trim(),
                                "IXVIVIA-TECH MACROPAD",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            entrada.Focus();
                            return;
                        }
                    }
                }

                // The stored value keeps the user's casing and inner spacing, so "ctrl + c" is
                // saved as "KEY|ctrl + c". The dialog is closed first and then this window, which
                // ends with DialogResult true.
                SelectedAction = itemTag + "|" + valor;
                janela.DialogResult = true;
                janela.Close();
                DialogResult = true;
                Close();
            };

            // Closes only the inner dialog, so this window stays open and no selection is made.
            cancelar.Click += (s, args) =>
            {
                janela.DialogResult = false;
                janela.Close();
            };

            // In KEY, CMD, PS and OPEN mode, Enter acts like Save; in TEXT mode it is left alone
            // so the box can take new lines. In capture mode the preview handler has already
            // handled Enter and Escape, so this handler does not run and those keys are recorded
            // as ENTER or ESC instead.
            entrada.KeyDown += (s, args) =>
            {
                if (args.Key == Key.Enter)
                {
                    ComboBoxItem? item = tipo.SelectedItem as ComboBoxItem;
                    if (item?.Tag?.ToString() != "TEXT")
                    {
                        args.Handled = true;
                        // Raising Click on the Save button runs the same validation and closing
                        // code as a mouse click.
                        guardar.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    }
                }
                else if (args.Key == Key.Escape)
                {
                    args.Handled = true;
                    janela.DialogResult = false;
                    janela.Close();
                }
            };

            // When the dialog opens, the text box gets focus with all its text selected, so typing
            // replaces it straight away.
            janela.Loaded += (s, args) =>
            {
                entrada.Focus();
                entrada.SelectAll();
            };

            botoes.Children.Add(cancelar);
            botoes.Children.Add(guardar);
            // Row 5 is the star row after the earlier insertion.
            Grid.SetRow(botoes, 5);
            grid.Children.Add(botoes);

            fundoJanela.Child = grid;
            janela.Content = fundoJanela;
            // This call blocks until the dialog closes. A successful save closes this window from
            // inside the Save handler, so nothing after this line needs to check the result.
            janela.ShowDialog();
        }

        /// <summary>
        /// Closes without setting DialogResult, so a modal caller sees a non-true result and
        /// SelectedAction keeps whatever value it had.
        /// </summary>
        private void Fechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
