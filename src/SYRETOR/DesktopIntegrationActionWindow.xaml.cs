/*
 * Modal dialog that picks one command for a desktop integration provider, with DISCORD and SPOTIFY
 * given command lists. It fills a combo box with localized labels whose Tags hold the command ids
 * and preselects the command of an existing action of the same provider. Save turns the selection
 * into a new IntegrationAction. The window is held at a fixed 420×320, with its left edge on the
 * owner's and its height centred on the owner. The position is re-applied on its own lifecycle
 * events and on owner move, resize and state events, and the owner handlers are removed when the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SYRETOR
{
    public partial class DesktopIntegrationActionWindow : Window
    {
        /// <summary>
        /// Guards against re-entry: setting Left/Top in LockToOwnerCenter raises LocationChanged,
        /// which would call LockToOwnerCenter again.
        /// </summary>
        private bool lockingOwnerPosition;
        /// <summary>
        /// Makes attaching idempotent and tells DetachOwnerEvents whether there is anything to
        /// remove.
        /// </summary>
        private bool ownerEventsAttached;
        private readonly string provider;
        /// <summary>
        /// Stays null unless Save succeeds.
        /// </summary>
        public IntegrationAction Action { get; private set; } = null;

        public DesktopIntegrationActionWindow(string provider, IntegrationAction existing = null)
        {
            // Null becomes empty and case is normalised, so " spotify " becomes "SPOTIFY" and
            // matches the switch cases. An unknown provider gets no commands, so Save can only
            // show the validation text.
            this.provider = (provider ?? string.Empty).Trim().ToUpperInvariant();

            InitializeComponent();
            ForceFixedSize();
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Positioning is tried at each stage; until the owner exists and is visible,
            // LockToOwnerCenter returns without moving.
            SourceInitialized += (_, _) => LockToOwnerCenter();
            Loaded += (_, _) =>
            {
                // Owner events are attached on Loaded, when Owner has already been assigned.
                AttachOwnerEvents();
                LockToOwnerCenter();
            };
            ContentRendered += (_, _) => LockToOwnerCenter();
            // Moves before loading are ignored; after it, any move made by the user is undone at
            // once.
            LocationChanged += (_, _) => { if (IsLoaded) LockToOwnerCenter(); };
            // Resizes after loading are reverted to the fixed size and the window is re-centred.
            SizeChanged += (_, _) =>
            {
                if (!IsLoaded) return;
                ForceFixedSize();
                LockToOwnerCenter();
            };
            // The owner's event handlers reference this dialog, so they are removed once it
            // closes.
            Closed += (_, _) => DetachOwnerEvents();
            ApplyTheme();
            ApplyLanguage();
            PopulateCommands();

            // The first command is the default selection; an existing action may replace it below.
            if (CommandBox.Items.Count > 0)
                CommandBox.SelectedIndex = 0;

            // An existing action is used only when its Type names this provider, ignoring case;
            // otherwise the default stays.
            if (existing != null && existing.Type.Equals(this.provider, StringComparison.OrdinalIgnoreCase))
            {
                foreach (ComboBoxItem item in CommandBox.Items)
                {
                    // Matches the stored command id against each Tag, ignoring case; with no match
                    // the first item stays selected.
                    if (string.Equals(item.Tag?.ToString(), existing.Command, StringComparison.OrdinalIgnoreCase))
                    {
                        CommandBox.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        private void ApplyTheme()
        {
            // Tries the theme colour, then on a parse exception retries with the built-in default.
            string accentText = string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema;
            try
            {
                Color accent = (Color)ColorConverter.ConvertFromString(accentText);
                SetThemeResources(accent);
            }
            catch
            {
                Color accent = (Color)ColorConverter.ConvertFromString("#00AFFF");
                SetThemeResources(accent);
            }
        }

        private void SetThemeResources(Color accent)
        {
            // Each derived colour scales the accent, then clamps each channel into its own small
            // range, keeping these shades dark for any accent. For #00AFFF the background is R
            // 0→3, G 28, B 40.8→40.
            Color darkBackground = Color.FromRgb(
                ClampChannel(accent.R * 0.16, 3, 45), ClampChannel(accent.G * 0.16, 4, 45), ClampChannel(accent.B * 0.16, 7, 50));
            Color button = Color.FromRgb(
                ClampChannel(accent.R * 0.25, 8, 65), ClampChannel(accent.G * 0.25, 9, 65), ClampChannel(accent.B * 0.25, 12, 70));
            Color hover = Color.FromRgb(
                ClampChannel(accent.R * 0.38, 12, 95), ClampChannel(accent.G * 0.38, 14, 95), ClampChannel(accent.B * 0.38, 18, 105));
            Color field = Color.FromRgb(
                ClampChannel(accent.R * 0.085, 4, 27), ClampChannel(accent.G * 0.085, 5, 27), ClampChannel(accent.B * 0.085, 7, 30));
            // Blends a neutral grey-blue (45, 58, 68) with the accent at 42%. For #00AFFF: R
            // 26.1→26, G 33.64+73.5→107, B 39.44+107.1→147.
            Color fieldBorder = Color.FromRgb(
                MixChannel(45, accent.R, 0.42), MixChannel(58, accent.G, 0.42), MixChannel(68, accent.B, 0.42));

            Resources["IntegrationAccent"] = new SolidColorBrush(accent);
            Resources["IntegrationDarkBackground"] = new SolidColorBrush(darkBackground);
            Resources["IntegrationButtonBackground"] = new SolidColorBrush(button);
            Resources["IntegrationButtonHoverBackground"] = new SolidColorBrush(hover);
            Resources["IntegrationFieldBackground"] = new SolidColorBrush(field);
            Resources["IntegrationFieldBorder"] = new SolidColorBrush(fieldBorder);
            // Alpha 24 of 255 makes this a faint translucent wash of the accent.
            Resources["IntegrationAccentTint"] = new SolidColorBrush(
                Color.FromArgb(24, accent.R, accent.G, accent.B));
        }

        private static byte ClampChannel(double value, byte minimum, byte maximum)
        {
            // The cast drops any fraction after clamping, so 40.8 becomes 40, unlike MixChannel,
            // which rounds.
            return (byte)Math.Clamp(value, minimum, maximum);
        }

        private static byte MixChannel(byte neutral, byte accent, double accentWeight)
        {
            return (byte)Math.Clamp(
                Math.Round(neutral * (1 - accentWeight) + accent * accentWeight), 0, 255);
        }

        private void ApplyLanguage()
        {
            bool en = LanguageManager.IsEnglish;
            // Provider text appears raw in the title and save button, so an unknown provider still
            // shows what was passed in.
            TitleText.Text = "IXVIVIA-TECH  " + provider;
            IntegrationSubtitle.Text = en ? "PRO INTEGRATION" : "INTEGRAÇÃO PRO";
            ActionLabel.Text = en ? "Action" : "Ação";
            SaveButton.Content = en ? "SAVE " + provider + " ACTION" : "GUARDAR AÇÃO " + provider;
            ValidationText.Text = en ? "Select a valid action." : "Seleciona uma ação válida.";
            // Help text is chosen by provider, with a generic line for any other value.
            HelpText.Text = provider switch
            {
                "DISCORD" => en
                    ? "Discord shortcuts are sent to the Discord desktop window and the previous foreground window is restored afterwards. Discord must be installed and running for shortcut actions."
                    : "Os atalhos do Discord são enviados para a janela do Discord e a janela anterior volta a ficar ativa. O Discord deve estar instalado e em execução para as ações de atalho.",
                "SPOTIFY" => en
                    ? "Playback uses Windows media keys, so Spotify normally responds without API keys. If another media app owns the current media session, Windows may control that app instead."
                    : "A reprodução usa as teclas multimédia do Windows, por isso o Spotify funciona sem chaves de API. Se outra aplicação tiver a sessão multimédia ativa, o Windows pode controlar essa aplicação.",
                _ => en ? "Configure a PRO integration action." : "Configura uma ação de integração PRO."
            };
        }

        private void PopulateCommands()
        {
            // Clearing first keeps a repeat call from duplicating items.
            CommandBox.Items.Clear();
            switch (provider)
            {
                case "DISCORD":
                    // "open" is used by both providers; the action's Type tells them apart.
                    AddCommand(LanguageManager.T("Abrir Discord", "Open Discord"), "open");
                    AddCommand(LanguageManager.T("Mute / unmute microfone", "Mute / unmute microphone"), "mute");
                    AddCommand(LanguageManager.T("Deafen / undeafen", "Deafen / undeafen"), "deafen");
                    AddCommand(LanguageManager.T("Pesquisa rápida", "Quick switcher"), "quick_switcher");
                    AddCommand(LanguageManager.T("Mostrar/ocultar membros", "Toggle member list"), "members");
                    AddCommand(LanguageManager.T("Mostrar/ocultar pins", "Toggle pins"), "pins");
                    break;
                case "SPOTIFY":
                    AddCommand(LanguageManager.T("Abrir Spotify", "Open Spotify"), "open");
                    AddCommand(LanguageManager.T("Reproduzir / pausar", "Play / pause"), "play_pause");
                    AddCommand(LanguageManager.T("Faixa seguinte", "Next track"), "next");
                    AddCommand(LanguageManager.T("Faixa anterior", "Previous track"), "previous");
                    AddCommand(LanguageManager.T("Parar reprodução", "Stop playback"), "stop");
                    AddCommand(LanguageManager.T("Volume do Windows +", "Windows volume +"), "volume_up");
                    AddCommand(LanguageManager.T("Volume do Windows -", "Windows volume -"), "volume_down");
                    AddCommand(LanguageManager.T("Mute do Windows", "Windows mute"), "volume_mute");
                    break;
            }
        }

        private void AddCommand(string name, string value)
        {
            // Content is the translated label shown to the user; Tag is the language-independent
            // id that Save stores as Command.
            CommandBox.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            // Hides any previous validation message before each attempt.
            ValidationText.Visibility = Visibility.Collapsed;
            string command = (CommandBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
            // With no selection, or an item without a Tag, the message shows and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(command))
            {
                ValidationText.Visibility = Visibility.Visible;
                return;
            }

            // These commands take no parameters, so an empty dictionary is stored rather than
            // null.
            Action = new IntegrationAction
            {
                Type = provider,
                Command = command,
                Parameters = new Dictionary<string, string>()
            };
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Setting min and max equal to the size blocks resizing even if something else changes
        /// Width or Height; it is re-applied before each reposition.
        /// </summary>
        private void ForceFixedSize()
        {
            Width = 420;
            MinWidth = 420;
            MaxWidth = 420;
            Height = 320;
            MinHeight = 320;
            MaxHeight = 320;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Manual;
        }

        private void AttachOwnerEvents()
        {
            // Owner being null at this point means no tracking is attached for the dialog's life.
            if (ownerEventsAttached || Owner == null) return;
            Owner.LocationChanged += Owner_LayoutChanged;
            Owner.SizeChanged += Owner_LayoutChanged;
            Owner.StateChanged += Owner_StateChanged;
            ownerEventsAttached = true;
        }

        private void DetachOwnerEvents()
        {
            if (!ownerEventsAttached || Owner == null) return;
            Owner.LocationChanged -= Owner_LayoutChanged;
            Owner.SizeChanged -= Owner_LayoutChanged;
            Owner.StateChanged -= Owner_StateChanged;
            ownerEventsAttached = false;
        }

        /// <summary>
        /// Two overloads exist because LocationChanged expects an EventHandler and SizeChanged a
        /// SizeChangedEventHandler; each subscription binds to the matching one.
        /// </summary>
        private void Owner_LayoutChanged(object sender, EventArgs e) => LockToOwnerCenter();
        private void Owner_LayoutChanged(object sender, SizeChangedEventArgs e) => LockToOwnerCenter();
        private void Owner_StateChanged(object sender, EventArgs e) => LockToOwnerCenter();

        private void LockToOwnerCenter()
        {
            // Skipped while already positioning, with no owner, or with a hidden owner.
            if (lockingOwnerPosition || Owner == null || !Owner.IsVisible) return;
            ForceFixedSize();
            // ActualHeight is 0 before the owner's layout runs, so its requested Height stands in.
            double ownerHeight = Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height;
            double left = Owner.Left;
            // Aligns the left edges and centres vertically: owner Top 100 and height 720 give Top
            // = 100 + (720 − 320) / 2 = 300. An owner shorter than 320 puts the dialog above its
            // top.
            double top = Owner.Top + (ownerHeight - Height) / 2;
            lockingOwnerPosition = true;
            try
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            finally
            {
                // Reset in finally so one failed assignment cannot leave positioning switched off.
                lockingOwnerPosition = false;
            }
        }
    }
}
