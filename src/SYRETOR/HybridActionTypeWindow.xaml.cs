/*
 * Modal picker that lets one button of a hybrid profile choose its action type among MACROPAD,
 * OBS, DISCORD and SPOTIFY, and reports the choice through SelectedType and DialogResult. The
 * constructor normalises both incoming types, derives brushes from the accent colour, fills in the
 * texts and marks the current type. The window is pinned at 420 by 390. Its own lifecycle, move
 * and size events all call the same placement routine, as do the owner's move, size and state
 * events once the window has loaded. The owner handlers are removed on close.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR
{
    public partial class HybridActionTypeWindow : Window
    {
        /// <summary>
        /// Re-entrancy guard: setting Left and Top in LockToOwnerCenter raises LocationChanged,
        /// which calls LockToOwnerCenter again.
        /// </summary>
        private bool lockingOwnerPosition;
        private bool ownerEventsAttached;
        private readonly string activeProfile;
        private readonly string currentType;

        public string SelectedType { get; private set; } = string.Empty;

        public HybridActionTypeWindow(string activeProfile, string currentType)
        {
            // Both values always end up as one of the four known names, because the profile falls
            // back to OBS and the button's type falls back to that profile; e.g. ("discord", " foo
            // ") gives DISCORD twice.
            this.activeProfile = NormalizeType(activeProfile, "OBS");
            this.currentType = NormalizeType(currentType, this.activeProfile);

            InitializeComponent();
            ForceFixedSize();
            WindowStartupLocation = WindowStartupLocation.Manual;
            SourceInitialized += (_, _) => LockToOwnerCenter();
            // Owner events are attached on Loaded because Owner can be set after construction. The
            // move and size handlers wait for IsLoaded, and a drag by the user is undone at once.
            Loaded += (_, _) => { AttachOwnerEvents(); LockToOwnerCenter(); };
            ContentRendered += (_, _) => LockToOwnerCenter();
            LocationChanged += (_, _) => { if (IsLoaded) LockToOwnerCenter(); };
            SizeChanged += (_, _) => { if (IsLoaded) { ForceFixedSize(); LockToOwnerCenter(); } };
            Closed += (_, _) => DetachOwnerEvents();

            // ApplyTheme must come before HighlightCurrentType, which reads the hover brush that
            // ApplyTheme stores.
            ApplyTheme();
            ApplyLanguage();
            HighlightCurrentType();
        }

        private static string NormalizeType(string? value, string fallback)
        {
            var type = (value ?? string.Empty).Trim().ToUpperInvariant();

            return type is "MACROPAD" or "OBS" or "DISCORD" or "SPOTIFY"
                ? type
                : fallback;
        }

        private void ApplyLanguage()
        {
            var english = LanguageManager.IsEnglish;

            TitleText.Text = english ? "BUTTON ACTION" : "AÇÃO DO BOTÃO";
            ProfileSubtitle.Text = english
                ? activeProfile + " PROFILE · HYBRID MODE"
                : "PERFIL " + activeProfile + " · MODO HÍBRIDO";
            ActionTypeText.Text = english ? "ACTION TYPE" : "TIPO DE AÇÃO";
            InstructionText.Text = english
                ? "Choose what this individual button should do. The remaining buttons in the profile can use different action types."
                : "Escolha o que este botão individual deve fazer. Os restantes botões do perfil podem usar tipos de ação diferentes.";
            CurrentTypeText.Text = english
                ? "Current/default action type for this button: " + currentType
                : "Tipo de ação atual/predefinido deste botão: " + currentType;
            CancelButton.Content = english ? "CANCEL" : "CANCELAR";
        }

        private void HighlightCurrentType()
        {
            var selected = currentType switch
            {
                "MACROPAD" => MacropadButton,
                "OBS" => ObsButton,
                "DISCORD" => DiscordButton,
                "SPOTIFY" => SpotifyButton,
                _ => null
            };

            if (selected == null)
            {
                return;
            }

            selected.BorderThickness = new Thickness(2);
            selected.Background = (Brush)Resources["HybridButtonHoverBackground"];
        }

        private void ApplyTheme()
        {
            // A blank CorTema uses #00AFFF, and an unparseable one throws inside the try and lands
            // on the same colour.
            var accentText = string.IsNullOrWhiteSpace(MainWindow.CorTema)
                ? "#00AFFF"
                : MainWindow.CorTema;

            try
            {
                var accent = (Color)ColorConverter.ConvertFromString(accentText);
                SetThemeResources(accent);
            }
            catch
            {
                var fallback = (Color)ColorConverter.ConvertFromString("#00AFFF");
                SetThemeResources(fallback);
            }
        }

        private void SetThemeResources(Color accent)
        {
            // Each brush is the accent scaled per channel and clamped into a dark band; for
            // #00AFFF (0,175,255) the dark colour is (3,28,40), since 0 rises to the minimum 3 and
            // 255*0.16=40.8 truncates to 40.
            var dark = Color.FromRgb(
                ClampChannel(accent.R * 0.16, 3, 45),
                ClampChannel(accent.G * 0.16, 4, 45),
                ClampChannel(accent.B * 0.16, 7, 50));
            // The same accent gives button (8,43,63) and hover (12,66,96); hover's larger factor
            // and bounds keep it never darker than the button.
            var button = Color.FromRgb(
                ClampChannel(accent.R * 0.25, 8, 65),
                ClampChannel(accent.G * 0.25, 9, 65),
                ClampChannel(accent.B * 0.25, 12, 70));
            var hover = Color.FromRgb(
                ClampChannel(accent.R * 0.38, 12, 95),
                ClampChannel(accent.G * 0.38, 14, 95),
                ClampChannel(accent.B * 0.38, 18, 105));

            Resources["HybridAccent"] = new SolidColorBrush(accent);
            Resources["HybridDarkBackground"] = new SolidColorBrush(dark);
            Resources["HybridButtonBackground"] = new SolidColorBrush(button);
            Resources["HybridButtonHoverBackground"] = new SolidColorBrush(hover);
            Resources["HybridAccentTint"] = new SolidColorBrush(Color.FromArgb(24, accent.R, accent.G, accent.B));
        }

        private static byte ClampChannel(double value, byte minimum, byte maximum)
        {
            // Clamping before the cast keeps the byte from wrapping, and the fraction is
            // truncated, not rounded.
            var clamped = Math.Clamp(value, minimum, maximum);
            return (byte)clamped;
        }

        private void ActionType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // A missing or unknown Tag falls back to the active profile's type; setting
            // DialogResult closes the modal dialog.
            SelectedType = NormalizeType(button.Tag?.ToString(), activeProfile);
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ForceFixedSize()
        {
            // Setting min and max equal to the size pins it; this is re-applied on size changes
            // and on every placement.
            Width = 420;
            MinWidth = 420;
            MaxWidth = 420;

            Height = 390;
            MinHeight = 390;
            MaxHeight = 390;

            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Manual;
        }

        private void AttachOwnerEvents()
        {
            if (ownerEventsAttached || Owner == null)
            {
                return;
            }

            Owner.LocationChanged += Owner_LayoutChanged;
            Owner.SizeChanged += Owner_LayoutChanged;
            Owner.StateChanged += Owner_StateChanged;
            ownerEventsAttached = true;
        }

        private void DetachOwnerEvents()
        {
            if (!ownerEventsAttached || Owner == null)
            {
                return;
            }

            Owner.LocationChanged -= Owner_LayoutChanged;
            Owner.SizeChanged -= Owner_LayoutChanged;
            Owner.StateChanged -= Owner_StateChanged;
            ownerEventsAttached = false;
        }

        private void Owner_LayoutChanged(object? sender, EventArgs e)
        {
            LockToOwnerCenter();
        }

        private void Owner_LayoutChanged(object sender, SizeChangedEventArgs e)
        {
            LockToOwnerCenter();
        }

        private void Owner_StateChanged(object? sender, EventArgs e)
        {
            LockToOwnerCenter();
        }

        private void LockToOwnerCenter()
        {
            if (lockingOwnerPosition || Owner == null || !Owner.IsVisible)
            {
                return;
            }

            ForceFixedSize();

            // ActualHeight is 0 before the owner has been laid out, so its requested Height is
            // used instead.
            var ownerHeight = Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height;
            // Left edges align and only the vertical is centred: owner Top 100 with height 790
            // gives 100 + (790 - 390) / 2 = 300. An owner shorter than 390 puts the dialog above
            // the owner's top.
            var targetLeft = Owner.Left;
            var targetTop = Owner.Top + ((ownerHeight - Height) / 2);

            lockingOwnerPosition = true;
            try
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = targetLeft;
                Top = targetTop;
            }
            finally
            {
                lockingOwnerPosition = false;
            }
        }
    }
}
