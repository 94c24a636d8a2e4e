/*
 * Main window of the macropad companion app: it turns button reports arriving over Bluetooth (Raw
 * Input) or USB HID into button executions, tracks which link is live, and shows per-button
 * configuration. Reports from the BLE path refresh a shared timestamp that a background monitor
 * polls to detect disconnection, while a separate USB reader thread opens the device and forwards
 * each report to the UI thread. Both paths update the connection flags through AtualizarEstadoBle
 * and AtualizarEstadoUsb, which repaint the status panels on the dispatcher. Button labels live in
 * botoes and integration actions in acoes, indexed 0 to 8. The dialogs write both arrays and then
 * refresh the buttons and save the configuration. Closing only hides the window to the system tray
 * unless the tray's Exit item was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Threading;

namespace SYRETOR
{
public partial class MainWindow : Window
{
    /// <summary>
    /// True only if the name is a known profile and, on the Basic edition, also one of the Basic
    /// profiles. Both checks ignore case, so "work" matches "WORK".
    /// </summary>
    private static bool PerfilDisponivel(string nome)
    {
        // The Basic check short-circuits: on other editions only NomesPerfis is consulted.
        return Array.Exists(NomesPerfis, p => p.Equals(nome, StringComparison.OrdinalIgnoreCase))
            && (!MacropadVersionManager.IsBasic
                || Array.Exists(PerfisBasic, p => p.Equals(nome, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Handles the ALT+TAB command so that repeated presses cycle through windows. Alt stays held
    /// while presses keep arriving, and a 300 ms timer releases it once they stop. Returns false
    /// for any other command so the caller can run it normally.
    /// </summary>
    private static bool TentarExecutarAltTabInteligente(string comando)
    {
        if (string.IsNullOrWhiteSpace(comando))
        {
            return false;
        }

        // Strips spaces and tabs and upper-cases, so "alt + tab" and "Tab+Alt" both normalise to a
        // form accepted below.
        string normalizado = comando.Replace(" ", string.Empty).Replace("\t", string.Empty).ToUpperInvariant();

        if (normalizado != "ALT+TAB" && normalizado != "TAB+ALT")
        {
            return false;
        }

        // The lock is needed because the release timer fires on a thread-pool thread while presses
        // arrive from input handlers.
        lock (altTabSync)
        {
            // Stops any pending release first so Alt cannot be let go between this press and the
            // re-armed timer.
            altTabReleaseTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            // Alt is pressed only on the first press of a burst; later presses within the window
            // only tap Tab, moving the selection one step further.
            if (!altTabAltPremido)
            {
                // Alt premido
                keybd_event(0x12, 0, 0, UIntPtr.Zero);
                altTabAltPremido = true;
            }

            // Tab premido e largado
            keybd_event(0x09, 0, 0, UIntPtr.Zero);
            // Flag 2 on keybd_event is the key-up event, so these two calls make one Tab tap while
            // Alt stays down.
            keybd_event(0x09, 0, 2, UIntPtr.Zero);

            // The timer is created lazily once and then reused; each press pushes the release 300
            // ms further out. For example, presses at 0, 200 and 450 ms release Alt at 750 ms.
            if (altTabReleaseTimer is null)
            {
                // Period Timeout.Infinite makes it a one-shot timer; it only fires again when
                // Change re-arms it.
                altTabReleaseTimer = new System.Threading.Timer(_ => LibertarAltTabInteligente(), null, 300, Timeout.Infinite);
            }
            else
            {
                altTabReleaseTimer.Change(300, Timeout.Infinite);
            }
        }

        // True means the command was consumed here.
        return true;
    }

    /// <summary>
    /// Releases the Alt held by the ALT+TAB burst. It is called by the timer and also when BLE
    /// drops, so it must be a no-op when Alt is not held.
    /// </summary>
    private static void LibertarAltTabInteligente()
    {
        lock (altTabSync)
        {
            // Without this guard a second call would send an extra Alt key-up.
            if (!altTabAltPremido)
            {
                return;
            }

            // Alt largado
            keybd_event(0x12, 0, 2, UIntPtr.Zero);
            altTabAltPremido = false;

            // Disarms the timer so it does not fire again after an early release from a BLE
            // disconnect.
            altTabReleaseTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Starts a background thread that marks BLE as disconnected when reports stop arriving. The
    /// flag check makes repeated calls start only one thread.
    /// </summary>
    private void IniciarMonitorBle()
    {
        if (bleMonitorAtivo)
        {
            return;
        }

        bleMonitorAtivo = true;

        bleMonitorThread = new Thread(() =>
        {
            // The loop runs while bleMonitorAtivo stays true, polling every 250 ms, so a
            // disconnect is noticed between 4.5 and about 4.75 s after the last report.
            while (bleMonitorAtivo)
            {
                try
                {
                    // Interlocked.Read pairs with the Interlocked.Exchange in
                    // ProcessarRelatorioBle, so the 64-bit tick value is never read half-written
                    // on this thread.
                    long ultimo = Interlocked.Read(ref ultimoRelatorioBleTicks);

                    // Zero means no report has been seen yet, so nothing is timed out before the
                    // first contact.
                    if (ultimo > 0)
                    {
                        // Example: last report at tick 10 000 and now 14 600 gives 4 600 ms, which
                        // exceeds 4 500 and marks BLE off.
                        long decorrido = Environment.TickCount64 - ultimo;

                        // Passados 4,5s sem qualquer pacote, o macro perdeu a ligação BLE.
                        if (decorrido > 4500)
                        {
                            // The timestamp is not reset here, so while reports stay absent this
                            // call repeats on every cycle; it releases Alt if held and queues a UI
                            // refresh.
                            AtualizarEstadoBle(false);
                        }
                    }
                }
                catch
                {
                }

                // Exceptions are swallowed above so one failed check never ends the monitor
                // thread.
                Thread.Sleep(250);
            }
        })
        {
            // A background thread does not keep the process alive when the window closes.
            IsBackground = true
        };

        bleMonitorThread.Start();
    }

    /// <summary>
    /// Profile data keyed by profile name, compared case-insensitively like the checks in
    /// PerfilDisponivel.
    /// </summary>
    readonly Dictionary<string, DadosPerfil> perfis = new Dictionary<string, DadosPerfil>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Name of the profile whose buttons are shown; also used as the default action type in the PRO
    /// type selector.
    /// </summary>
    string perfilAtivo = "WORK";
    /// <summary>
    /// Integration action per button, index 0 to 8; null means the button has no integration and
    /// runs the text command in botoes.
    /// </summary>
    IntegrationAction[] acoes = new IntegrationAction[9];

    /*
      FICHEIRO DE CONFIGURAÇÃO
      ------------------------
      Windows:
      C:\Users\NomeDoUtilizador\AppData\Roaming\IXVIVIA-TECH MACROPAD\config.json
    */
    readonly string ficheiroConfiguracao = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "IXVIVIA-TECH MACROPAD",
        "config.json"
    );

    /// <summary>
    /// Label or command text per button, index 0 to 8; an empty string means the button is not
    /// configured.
    /// </summary>
    string[] botoes = new string[]
    {
        "",
        "",
        "",
        "",
        "",
        "",
        "",
        "",
        ""
    };

    /// <summary>
    /// Order matters here. The layout is sized for the edition before texts and theme are applied,
    /// both links start as disconnected, and the configuration is loaded before the profile menu
    /// and buttons are built from it. Hardware input starts later, in MainWindow_Loaded, once the
    /// window exists.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        batteryValueChangedHandler =
            BatteryCharacteristic_ValueChanged;

        batteryLevelStatusValueChangedHandler =
            BatteryLevelStatusCharacteristic_ValueChanged;

        // Sets the window height and shows or hides buttons 7 to 9 before any other UI is touched.
        AplicarInterfaceDaVersao();

        if (MacropadVersionManager.IsBasic)
        {
            perfilAtivo = "WORK";
        }

        ConfigurarArranqueWindows();
        LanguageManager.ApplyToWindow(this);
        SaveConfigText.Text = LanguageManager.T("GUARDAR", "SAVE");
        ProfilesText.Text = LanguageManager.T("PERFIS", "PROFILES");
        ResetText.Text = LanguageManager.T("RESET", "RESET");
        ThemeButton.Content = LanguageManager.T("TEMA", "THEME");
        AplicarTema(CorTema);
        // Paints both status dots red and shows the "not detected" panel until a link reports in.
        AtualizarEstadoBle(false);

        AtualizarEstadoUsb(false);

        // Fills botoes, acoes and the profile data; AtualizarBotoes below reads these arrays.
        CarregarConfiguracao();
        CriarMenuPerfis();
        AtualizarBotoes();

        // Inicializar o System Tray para correr em background
        InicializarSystemTray();

        // Raw Input needs a window handle, so hardware start-up is deferred to the Loaded event.
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Creates the tray icon with Open and Exit items. Exit is the only path that sets
    /// permitirEncerramento, so the other close paths shown here only hide the window.
    /// </summary>
    private void InicializarSystemTray()
    {
        try
        {
            trayMenu = new System.Windows.Forms.ContextMenuStrip();
            var abrirItem = new System.Windows.Forms.ToolStripMenuItem(LanguageManager.T("Abrir IXVIVIA-TECH MACROPAD", "Open IXVIVIA-TECH MACROPAD"));
            abrirItem.Click += (s, e) => MostrarJanela();
            var sairItem = new System.Windows.Forms.ToolStripMenuItem(LanguageManager.T("Sair", "Exit"));
            sairItem.Click += (s, e) => EncerrarAplicacao();

            trayMenu.Items.Add(abrirItem);
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            trayMenu.Items.Add(sairItem);

            // The icon is taken from the running executable, so no separate icon resource is
            // needed.
            systemTray = new System.Windows.Forms.NotifyIcon
            {
                Text = NomeArranqueWindows,
                Visible = true,
                ContextMenuStrip = trayMenu,
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)
            };

            systemTray.DoubleClick += (s, e) => MostrarJanela();
        }
        catch (Exception)
        {
            // Silenciosamente falhar se não suportado
        }
    }

    /// <summary>
    /// Brings the window back from the tray. The work is queued on the WPF dispatcher because it is
    /// triggered from WinForms tray events.
    /// </summary>
    private void MostrarJanela()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Switching Topmost on and off pushes the window to the front without leaving it
            // always-on-top.
            Topmost = true; // Truque para forçar foco
            Topmost = false;
        }));
    }

    /// <summary>
    /// Sets the flag first so that OnClosing lets the close go through instead of hiding.
    /// </summary>
    private void EncerrarAplicacao()
    {
        permitirEncerramento = true;
        Close();
    }

    /// <summary>
    /// Any ordinary close (title bar, Alt+F4) is cancelled and turned into Hide, so the app keeps
    /// reading the macropad in the background. On a real exit the tray icon is hidden and disposed
    /// so it does not stay in the notification area.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!permitirEncerramento)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        if (systemTray is not null)
        {
            systemTray.Visible = false;
            systemTray.Dispose();
            systemTray = null;
        }

        if (trayMenu is not null)
        {
            trayMenu.Dispose();
            trayMenu = null;
        }

        base.OnClosing(e);
    }

    private void FecharTray_Click(object sender, RoutedEventArgs e)
    {
        Hide(); // Minimiza para tray
    }

    /// <summary>
    /// Lets the window be moved by dragging with the left button wherever this handler receives the
    /// press.
    /// </summary>
    private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Applies a theme colour by writing shared brushes and colours into the window resources.
    /// Basic always uses the default, a null or blank argument reuses CorTema, and an unparseable
    /// string falls back to the default.
    /// </summary>
    public void AplicarTema(string? cor = null)
    {
        if (MacropadVersionManager.IsBasic)
        {
            // A versão Basic usa apenas a cor padrão.
            cor = "#00AFFF";
        }

        if (string.IsNullOrWhiteSpace(cor))
        {
            cor = CorTema;
        }

        if (string.IsNullOrWhiteSpace(cor))
        {
            cor = "#00AFFF";
        }

        try
        {
            // Throws for a string that is not a colour, which lands in the catch. CorTema is only
            // updated after a successful parse.
            Color corBase = (Color)ColorConverter.ConvertFromString(cor);
            CorTema = cor;

            Resources["ThemeColor"] = corBase;
            Resources["ElectricBlue"] = new SolidColorBrush(corBase);

            // The dark background is 16% of each channel, clamped per channel. For #00AFFF (0,
            // 175, 255): R 0 becomes the minimum 3, G 175×0.16 gives 28, and B 255×0.16 = 40.8
            // gives 40.
            Color escuro = Color.FromRgb(
                (byte)Math.Clamp(corBase.R * 0.16, 3, 45),
                (byte)Math.Clamp(corBase.G * 0.16, 4, 45),
                (byte)Math.Clamp(corBase.B * 0.16, 7, 50)
            );

            // The button shade is 25% of each channel with its own clamps. For #00AFFF: R 0
            // becomes 8, G 43.75 gives 43, and B 63.75 gives 63.
            Color botao = Color.FromRgb(
                (byte)Math.Clamp(corBase.R * 0.25, 8, 65),
                (byte)Math.Clamp(corBase.G * 0.25, 9, 65),
                (byte)Math.Clamp(corBase.B * 0.25, 12, 70)
            );

            Resources["ThemeDarkColor"] = escuro;
            Resources["ThemeButtonColor"] = botao;
            Resources["ThemeDarkBackground"] = new SolidColorBrush(escuro);
            Resources["ThemeButtonBackground"] = new SolidColorBrush(botao);
        }
        catch
        {
            // Retries with the default colour. The guard stops the fallback from calling itself
            // again once the default is already the current theme.
            if (CorTema != "#00AFFF")
            {
                AplicarTema("#00AFFF");
            }
        }
    }

    /// <summary>
    /// Opens a colour menu above the theme button. Basic gets the PRO prompt instead. Picking a
    /// colour applies it and saves the configuration at once.
    /// </summary>
    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        if (MacropadVersionManager.IsBasic)
        {
            MostrarFuncaoPro();
            return;
        }

        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = ThemeButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top
        };
        // Resource references, unlike copied values, keep the menu following later theme changes.
        menu.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ThemeDarkBackground");
        menu.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ElectricBlue");

        // The labels are LanguageManager's emoji colour names.
        foreach (var (rotulo, cor) in new[] { ("🔵 AZUL", "#00AFFF"), ("🔴 VERMELHO", "#FF3B3B"), ("🟢 VERDE", "#00E676"), ("🟣 ROXO", "#A855F7"), ("🟠 LARANJA", "#FF8C1A") })
        {
            // The item matching the current theme, compared case-insensitively, is shown as
            // checked.
            var item = new System.Windows.Controls.MenuItem
            {
                Header = LanguageManager.T(rotulo),
                IsCheckable = true,
                IsChecked = cor.Equals(CorTema, StringComparison.OrdinalIgnoreCase),
                Style = (Style)FindResource("ProfileMenuItem")
            };
            item.Click += (_, _) =>
            {
                AplicarTema(cor);
                GuardarConfiguracaoInterna(false);
            };
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    /// <summary>
    /// Sizes the window for the edition's button count. With 9 buttons the third grid row is 113 px
    /// high and buttons 7 to 9 are visible; otherwise the row has zero height and they are
    /// collapsed. Min and Max heights are set equal to Height, so the user cannot resize
    /// vertically.
    /// </summary>
    private void AplicarInterfaceDaVersao()
    {
        if (MacropadVersionManager.ButtonCount == 9)
        {
            Height = 520;
            MaxHeight = 520;
            MinHeight = 520;
            ButtonsGrid.RowDefinitions[2].Height = new GridLength(113);
            Button7.Visibility = Visibility.Visible;
            Button8.Visibility = Visibility.Visible;
            Button9.Visibility = Visibility.Visible;
        }
        else
        {
            Height = 420;
            MaxHeight = 420;
            MinHeight = 420;
            ButtonsGrid.RowDefinitions[2].Height = new GridLength(0);
            Button7.Visibility = Visibility.Collapsed;
            Button8.Visibility = Visibility.Collapsed;
            Button9.Visibility = Visibility.Collapsed;
        }

        AtualizarVisibilidadeLigacoes();

        if (MacropadVersionManager.IsBasic)
        {
            // On Basic the theme button is dimmed to show it is locked, while profiles stay fully
            // visible.
            ThemeButton.Opacity = 0.55;
            ProfilesButton.Opacity = 1;
        }
    }

    /// <summary>
    /// Runs once the window handle exists. It registers Raw Input, starts the BLE timeout monitor,
    /// starts the USB reader on every edition except Plus, and starts the battery reader.
    /// </summary>
    private void MainWindow_Loaded(
        object sender,
        RoutedEventArgs e
    )
    {
        // Launching with --tray, in any letter case, starts the app hidden in the tray.
        if (Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase)))
        {
            Hide();
        }

        IniciarRawInput();
        IniciarMonitorBle();
        if (!MacropadVersionManager.IsPlus)
        {
            IniciarLeitorUsb();
        }
        LerBateriaXiaoContinuamenteAsync();
        AtualizarEstadoBle(false);
    }

    /// <summary>
    /// Hooks WndProc into the window's message loop so WM_INPUT messages reach ProcessarRawInput.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            source.AddHook(WndProc);
        }
    }

    /// <summary>
    /// Chooses which status panels are shown from usbLigado, bleLigado and the battery flags. The
    /// "not detected" panel shows only when neither link is up.
    /// </summary>
    private void AtualizarVisibilidadeLigacoes()
    {
        bool algumLigado = usbLigado || bleLigado;

        if (MacropadNotDetectedText is not null)
        {
            MacropadNotDetectedText.Text = LanguageManager.T("MACROPAD NÃO DETETADO", "MACROPAD NOT DETECTED");
        }

        if (MacropadNotDetectedPanel is not null)
            MacropadNotDetectedPanel.Visibility = algumLigado ? Visibility.Collapsed : Visibility.Visible;

        // Plus never shows the USB panel; the battery and charging icon require BLE plus a
        // detected battery.
        if (MacropadVersionManager.IsPlus)
        {
            UsbStatusPanel.Visibility = Visibility.Collapsed;
            BleStatusPanel.Visibility = bleLigado ? Visibility.Visible : Visibility.Collapsed;
            BatteryPanel.Visibility = bleLigado && bateriaPresente ? Visibility.Visible : Visibility.Collapsed;
            if (ChargingIcon is not null) ChargingIcon.Visibility = bleLigado && bateriaPresente && bateriaCarregando ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // BLE tem prioridade quando ambos estão ligados.
        if (bleLigado)
        {
            BleStatusPanel.Visibility = Visibility.Visible;
            UsbStatusPanel.Visibility = Visibility.Collapsed;
            BatteryPanel.Visibility = bateriaPresente ? Visibility.Visible : Visibility.Collapsed;
            // With BLE up, a live USB link also lights the charging icon, as long as a battery is
            // present.
            if (ChargingIcon is not null) ChargingIcon.Visibility = bateriaPresente && (usbLigado || bateriaCarregando) ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        if (usbLigado)
        {
            BleStatusPanel.Visibility = Visibility.Collapsed;
            UsbStatusPanel.Visibility = Visibility.Visible;
            // USB-only mode hides the battery entirely, because the battery flags are cleared when
            // BLE goes down.
            BatteryPanel.Visibility = Visibility.Collapsed;
            if (ChargingIcon is not null) ChargingIcon.Visibility = Visibility.Collapsed;
            return;
        }

        BleStatusPanel.Visibility = Visibility.Collapsed;
        UsbStatusPanel.Visibility = Visibility.Collapsed;
        BatteryPanel.Visibility = Visibility.Collapsed;
        if (ChargingIcon is not null) ChargingIcon.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Classifies a HID device from its IDs, product name and serial. Name and serial reads can
    /// throw on some devices, so each falls back to an empty string.
    /// </summary>
    private static MacropadHardware IdentificarHardwareUsb(HidSharp.HidDevice dispositivo)
    {
        string produto = string.Empty;
        string serial = string.Empty;

        try { produto = dispositivo.GetProductName() ?? string.Empty; } catch { }
        try { serial = dispositivo.GetSerialNumber() ?? string.Empty; } catch { }

        return ConnectionPresentation.IdentifyUsb(dispositivo.VendorID, dispositivo.ProductID, produto, serial);
    }

    /// <summary>
    /// Records the BLE link state and repaints the UI. It may be called from the monitor thread or
    /// the message loop, so the visual update is queued on the dispatcher.
    /// </summary>
    private void AtualizarEstadoBle(bool ligado)
    {
        // Se o Bluetooth deixar de existir, o Alt segurado pelo comando
        // ALT+TAB não pode ficar preso no Windows.
        if (!ligado)
        {
            LibertarAltTabInteligente();
        }

        if (!ligado)
        {
            // Losing BLE clears the confirmation and both battery flags, so stale battery data is
            // not shown on the next connection.
            bleConfirmadoSemAlimentacaoExterna = false;
        }

        bleLigado = ligado;

        // A bateria BLE deixa de ser mostrada quando o BLE desliga.
        if (!ligado)
        {
            bateriaPresente = false;
            bateriaCarregando = false;
        }

        // Both dots are repainted together so they always match the current pair of flags.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            BleStatusDot.Fill = bleLigado ? Brushes.LimeGreen : Brushes.Red;
            UsbStatusDot.Fill = usbLigado ? Brushes.LimeGreen : Brushes.Red;

            AtualizarVisibilidadeLigacoes();
        }));
    }

    /// <summary>
    /// Records the USB link state; on Plus the state is forced to false, so USB never appears
    /// connected there. A disconnect resets the detected hardware to Unknown.
    /// </summary>
    private void AtualizarEstadoUsb(bool ligado)
    {
        if (MacropadVersionManager.IsPlus)
        {
            ligado = false;
        }

        if (!ligado)
        {
            usbHardware = MacropadHardware.Unknown;
        }

        usbLigado = ligado;

        Dispatcher.BeginInvoke(new Action(() =>
        {
            UsbStatusDot.Fill = usbLigado ? Brushes.LimeGreen : Brushes.Red;
            BleStatusDot.Fill = bleLigado ? Brushes.LimeGreen : Brushes.Red;

            AtualizarVisibilidadeLigacoes();
        }));
    }

    

    // ===================== RAW INPUT HID ====================

    private void IniciarRawInput()
    {
        // Registers this window for reports from HID usage page 0xFF00, which the HID standard
        // reserves for vendor-defined use, with usage 1.
        try
        {
            nint hwnd = new WindowInteropHelper(this).Handle;

            // No handle yet means registration is skipped silently; this is why it runs from
            // Loaded.
            if (hwnd == nint.Zero)
            {
                return;
            }

            RAWINPUTDEVICE[] devices = new RAWINPUTDEVICE[1];

            // RIDEV_INPUTSINK makes the window receive the input even when it is not in the
            // foreground, including while hidden in the tray.
            devices[0] = new RAWINPUTDEVICE
            {
                usUsagePage = 0xFF00,
                usUsage = 1,
                dwFlags = RIDEV_INPUTSINK,
                hwndTarget = hwnd
            };

            RegisterRawInputDevices(
                devices,
                (uint)devices.Length,
                (uint)Marshal.SizeOf<RAWINPUTDEVICE>()
            );
        }
        catch (Exception)
        {
            // Sem ruído visual
        }
    }

    /// <summary>
    /// Only WM_INPUT is marked handled; every other message passes on to WPF unchanged.
    /// </summary>
    private nint WndProc(
        nint hwnd,
        int msg,
        nint wParam,
        nint lParam,
        ref bool handled)
    {
        if (msg == WM_INPUT)
        {
            ProcessarRawInput(lParam);
            handled = true;
        }

        return nint.Zero;
    }

    /// <summary>
    /// Reads one WM_INPUT payload with the usual two-step GetRawInputData pattern: first query the
    /// size, then fetch into a buffer of that size. It then walks every HID report in it.
    /// </summary>
    private void ProcessarRawInput(nint lParam)
    {
        // Se o RP2040 Zero estiver ligado por USB, ignora o Raw Input
        // e deixa o leitor USB fazer o trabalho.
        if (usbLigado && usbHardware == MacropadHardware.Rp2040Zero) return;

        uint tamanho = 0;

        // A null buffer makes the call only write the needed size into tamanho.
        uint resultado = GetRawInputData(
            lParam,
            RID_INPUT,
            nint.Zero,
            ref tamanho,
            RID_INPUT_HEADER_SIZE
        );

        // uint.MaxValue is the API's error return; a zero size means there is nothing to read.
        if (resultado == uint.MaxValue || tamanho == 0)
        {
            return;
        }

        // The unmanaged buffer is freed in finally, including on every early return below.
        nint buffer = Marshal.AllocHGlobal((int)tamanho);

        try
        {
            uint copiado = tamanho;

            resultado = GetRawInputData(
                lParam,
                RID_INPUT,
                buffer,
                ref copiado,
                RID_INPUT_HEADER_SIZE
            );

            if (resultado == uint.MaxValue)
            {
                return;
            }

            // Only HID input is handled; mouse and keyboard Raw Input carry other types.
            RAWINPUTHEADER header =
                Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);

            // RIM_TYPEHID === 2
            if (header.dwType != 2)
            {
                return;
            }

            // RAWHID follows the header, and the report bytes follow RAWHID.
            int offsetHid =
                Marshal.SizeOf<RAWINPUTHEADER>();

            RAWHID raw =
                Marshal.PtrToStructure<RAWHID>(
                    buffer + offsetHid
                );

            if (raw.dwSizeHid == 0 || raw.dwCount == 0)
            {
                return;
            }

            int offsetDados =
                offsetHid + Marshal.SizeOf<RAWHID>();

            // Total bytes equal report size times report count; for example, 3-byte reports with a
            // count of 2 give 6 bytes. checked turns an overflow into an exception that the catch
            // below absorbs.
            int tamanhoDados =
                checked((int)(raw.dwSizeHid * raw.dwCount));

            byte[] dados = new byte[tamanhoDados];

            Marshal.Copy(
                buffer + offsetDados,
                dados,
                0,
                tamanhoDados
            );

            /*
              Pode chegar mais de um relatório HID no mesmo RAWINPUT.
              Por isso processamos bloco a bloco.
            */
            for (uint i = 0; i < raw.dwCount; i++)
            {
                // Report i starts at i × dwSizeHid; with 3-byte reports, the second one starts at
                // offset 3.
                ProcessarRelatorioBle(
                    dados,
                    checked((int)(i * raw.dwSizeHid)),
                    checked((int)raw.dwSizeHid)
                );
            }
        }
        catch (Exception)
        {
            // Sem ruído visual
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Handles one BLE report: byte 0 must be 2 and byte 1 is the button number. Anything shorter
    /// than 2 bytes or with another first byte is ignored.
    /// </summary>
    private void ProcessarRelatorioBle(
        byte[] dados,
        int inicio,
        int tamanho)
    {
        if (tamanho < 2)
        {
            return;
        }

        // Formato do relatório:
        // 0 = 0x02
        // 1 = botão 1..9
        if (dados[inicio] != 2)
        {
            return;
        }

        // The timestamp is refreshed for every valid report, even while BLE is not marked
        // connected, so the monitor always sees recent activity.
        Interlocked.Exchange(ref ultimoRelatorioBleTicks, Environment.TickCount64);

        // A report marks BLE connected only when no link is up yet, the power state is known, no
        // external power is connected, and BLE is not blocked because of external power.
        if (!bleLigado && !usbLigado && estadoAlimentacaoConhecido && !alimentacaoExternaLigada && !bloquearBlePorAlimentacaoExterna)
        {
            AtualizarEstadoBle(true);
        }

        int botao = -1;

        if (tamanho >= 2)
        {
            botao = dados[inicio + 1];
        }

        // Values outside 1 to 9, such as 0 on key release, are ignored. Runs on the UI thread,
        // because WM_INPUT arrives through the window's message loop.
        if (botao >= 1 && botao <= 9)
        {
            ExecutarBotao(botao);
        }
    }

    /// <summary>
    /// Starts the USB reader thread once; usbThreadAtiva both guards against a second start and
    /// keeps the loop running.
    /// </summary>
    private void IniciarLeitorUsb()
    {
        if (usbThreadAtiva)
        {
            return;
        }

        usbThreadAtiva = true;

        usbThread = new Thread(LeitorUsbLoop);

        usbThread.IsBackground = true;
        usbThread.Start();
    }

    /// <summary>
    /// Keeps retrying: it finds the device, opens it, and reads reports until an error occurs, then
    /// scans again. If no device is found or it cannot be opened, it waits 1 s before the next
    /// attempt.
    /// </summary>
    private void LeitorUsbLoop()
    {
        try
        {
            while (usbThreadAtiva)
            {
                HidSharp.HidDevice? dispositivo =
                    EncontrarUsb();

                if (dispositivo is null)
                {
                    AtualizarEstadoUsb(false);

                    Thread.Sleep(1000);
                    continue;
                }

                try
                {
                    if (!dispositivo.TryOpen(out usbStream))
                    {
                        AtualizarEstadoUsb(false);

                        Thread.Sleep(1000);
                        continue;
                    }

                    // The hardware type is set before the link is marked up, because both the
                    // raw-input and USB report handlers check it.
                    usbHardware = IdentificarHardwareUsb(dispositivo);
                    AtualizarEstadoUsb(true);

                    // A 500 ms read timeout lets the loop notice usbThreadAtiva turning false
                    // without blocking forever.
                    usbStream.ReadTimeout = 500;

                    // One 64-byte buffer is reused for every read of this connection.
                    byte[] buffer =
                        new byte[64];

                    while (
                        usbThreadAtiva &&
                        usbStream is not null
                    )
                    {
                        try
                        {
                            int lidos =
                                usbStream.Read(
                                    buffer,
                                    0,
                                    buffer.Length
                                );

                            if (lidos > 0)
                            {
                                ProcessarRelatorioUsb(
                                    buffer,
                                    lidos
                                );
                            }
                        }
                        catch (TimeoutException)
                        {
                            // Normal quando não há botões premidos
                        }
                        catch (Exception)
                        {
                            // Any other read error is treated as an unplugged device and breaks
                            // back to the device scan.
                            AtualizarEstadoUsb(false);
                            break;
                        }
                    }
                }
                finally
                {
                    // The stream is always disposed and cleared, so the next pass opens the device
                    // fresh.
                    try
                    {
                        usbStream?.Dispose();
                    }
                    catch
                    {
                    }

                    usbStream = null;
                }
            }
        }
        catch (Exception)
        {
            AtualizarEstadoUsb(false);
        }
    }

    /// <summary>
    /// Returns the first local HID device that matches the vendor and product ID pair or is
    /// identified as a XIAO ESP32-S3; returns null if none match or enumeration fails.
    /// </summary>
    private HidSharp.HidDevice? EncontrarUsb()
    {
        try
        {
            foreach (
                HidSharp.HidDevice dispositivo
                in HidSharp.DeviceList.Local.GetHidDevices()
            )
            {
                if (
                    (dispositivo.VendorID == 0x2886 && dispositivo.ProductID == IXVIVIA_PID) ||
                    IdentificarHardwareUsb(dispositivo) == MacropadHardware.XiaoEsp32S3
                )
                {
                    return dispositivo;
                }
            }
        }
        catch (Exception)
        {
            // Nunca expõe erro técnico na interface
        }

        return null;
    }

    /// <summary>
    /// Runs on the USB reader thread. It picks the button number from a report and queues
    /// ExecutarBotao on the UI thread.
    /// </summary>
    private void ProcessarRelatorioUsb(
        byte[] dados,
        int tamanho)
    {
        if (!usbLigado)
        {
            return;
        }

        // Se BLE e USB estiverem ligados ao mesmo tempo, mantém o BLE.
        if (bleLigado && usbHardware == MacropadHardware.XiaoEsp32S3) return;

        if (tamanho < 1)
        {
            return;
        }

        // Each report reconfirms the link and repaints the status dots.
        AtualizarEstadoUsb(true);

        int valor = -1;

        /*
          O botão vem no segundo byte do relatório;
          se só chegar um byte, é esse o botão.
        */

        if (tamanho >= 2)
        {
            // Example: bytes [2, 5] give button 5, while a single byte [3] gives button 3.
            valor = dados[1];
        }
        else if (tamanho >= 1)
        {
            valor = dados[0];
        }

        // Aceita apenas botões 1 a 9
        if (valor == 0)
        {
            return;
        }

        // Values above 9 are dropped as well, so only buttons 1 to 9 reach ExecutarBotao.
        if (valor < 1 || valor > 9)
        {
            return;
        }

        Dispatcher.BeginInvoke(
        new Action(() =>
        {
            // Checked again when the queued action runs, so a press is dropped if USB went down
            // after it was queued.
            if (!usbLigado) return;
            ExecutarBotao(valor);
        })
    );
    }

    /// <summary>
    /// Each on-screen button handler passes its zero-based slot, so Button1 maps to index 0 and
    /// Button9 to index 8.
    /// </summary>
    private void Button1_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(0);
    }

    private void Button2_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(1);
    }

    private void Button3_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(2);
    }

    private void Button4_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(3);
    }

    private void Button5_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(4);
    }

    private void Button6_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(5);
    }

    private void Button7_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(6);
    }

    private void Button8_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(7);
    }

    private void Button9_Click(object sender, RoutedEventArgs e)
    {
        ConfigurarBotao(8);
    }

    /// <summary>
    /// Opens the right editor for one slot. Any exception from the dialogs is shown as a message
    /// box instead of crashing the window.
    /// </summary>
    private void ConfigurarBotao(int numeroBotao)
    {
        try
        {
            // PRO chooses the action type per key (macropad, OBS, Discord, Spotify) first.
            if (MacropadVersionManager.IsPro)
            {
                ConfigurarBotaoPerfilHibrido(numeroBotao);
            }
            else
            {
                ConfigurarBotaoMacropad(numeroBotao);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                LanguageManager.T("Erro ao configurar o botão:\n\n", "Error configuring the button:\n\n") + ex.Message,
                NomeArranqueWindows,
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    /// <summary>
    /// PRO flow: a type selector opens preselected on the button's current kind, then the matching
    /// editor is shown. Cancelling or returning no type leaves the button unchanged.
    /// </summary>
    private void ConfigurarBotaoPerfilHibrido(int numeroBotao) {
        IntegrationAction atual = acoes[numeroBotao];
        string preferido;
        // Preselection order: an existing OBS, Discord or Spotify action wins, then an existing
        // text command (MACROPAD), then the active profile name. For example, an empty button in
        // profile "WORK" opens on "WORK".
        if (atual != null && (
            atual.Type.Equals("OBS", StringComparison.OrdinalIgnoreCase) ||
            atual.Type.Equals("DISCORD", StringComparison.OrdinalIgnoreCase) ||
            atual.Type.Equals("SPOTIFY", StringComparison.OrdinalIgnoreCase))) {
            preferido = atual.Type.ToUpperInvariant();
        } else if (!string.IsNullOrWhiteSpace(botoes[numeroBotao])) {
            preferido = "MACROPAD";
        } else {
            preferido = perfilAtivo;
        }

        HybridActionTypeWindow seletor = new HybridActionTypeWindow(perfilAtivo, preferido) { Owner = this };
        if (seletor.ShowDialog() != true || string.IsNullOrWhiteSpace(seletor.SelectedType)) return;

        // A selected type that matches none of these cases does nothing.
        switch (seletor.SelectedType.ToUpperInvariant()) {
            case "MACROPAD":
                ConfigurarBotaoMacropad(numeroBotao);
                break;
            case "OBS":
                ConfigurarBotaoObs(numeroBotao);
                break;
            case "DISCORD":
            case "SPOTIFY":
                ConfigurarBotaoIntegracaoDesktop(numeroBotao, seletor.SelectedType.ToUpperInvariant());
                break;
        }
    }

    /// <summary>
    /// The label stored for the button is "OBS: " followed by the action's command.
    /// </summary>
    private void ConfigurarBotaoObs(int numeroBotao) {
        ObsActionWindow janela = new ObsActionWindow(acoes[numeroBotao]) { Owner = this };
        if (janela.ShowDialog() != true || janela.Action == null) return;
        AplicarConfiguracaoBotao(numeroBotao, "OBS: " + janela.Action.Command, janela.Action);
    }

    /// <summary>
    /// Shared editor for Discord and Spotify; the provider name prefixes the label, for example
    /// "SPOTIFY: " followed by the command.
    /// </summary>
    private void ConfigurarBotaoIntegracaoDesktop(int numeroBotao, string provider) {
        DesktopIntegrationActionWindow janela = new DesktopIntegrationActionWindow(provider, acoes[numeroBotao]) { Owner = this };
        if (janela.ShowDialog() != true || janela.Action == null) return;
        AplicarConfiguracaoBotao(numeroBotao, provider + ": " + janela.Action.Command, janela.Action);
    }

    /// <summary>
    /// Opens the standard editor, seeded with any existing integration. The result is either an
    /// integration action, with a text label, or a plain command; a blank command is discarded.
    /// </summary>
    private void ConfigurarBotaoMacropad(int numeroBotao)
    {
        ButtonConfigWindow configuracao = new ButtonConfigWindow
        {
            Owner = this,
            ExistingIntegrationAction = acoes[numeroBotao],
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        if (configuracao.ShowDialog() != true)
        {
            return;
        }

        if (configuracao.SelectedIntegrationAction != null)
        {
            // If the dialog returns no text for an integration, the integration's type becomes the
            // label.
            string descricao = string.IsNullOrWhiteSpace(configuracao.SelectedAction)
                ? configuracao.SelectedIntegrationAction.Type
                : configuracao.SelectedAction.Trim();

            AplicarConfiguracaoBotao(numeroBotao, descricao, configuracao.SelectedIntegrationAction);
            return;
        }

        string comando = configuracao.SelectedAction?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(comando))
        {
            return;
        }

        AplicarConfiguracaoBotao(numeroBotao, comando, null);
    }

    /// <summary>
    /// Replaces the slot's label and integration together, so a plain command clears any old
    /// integration (null). It then repaints the buttons and saves.
    /// </summary>
    private void AplicarConfiguracaoBotao(int numeroBotao, string descricao, IntegrationAction? integration)
    {
        botoes[numeroBotao] = descricao;
        acoes[numeroBotao] = integration;

        AtualizarBotoes();
        GuardarConfiguracaoInterna(false);
    }

    /// <summary>
    /// Clamps the level to 0..100 before storing and displaying it; for example, 130 shows as 100%
    /// and -5 as 0%.
    /// </summary>
    private void AtualizarBateria(int valor)
    {
        if (valor < 0)
        {
            valor = 0;
        }

        if (valor > 100)
        {
            valor = 100;
        }

        bateria = valor;

        // Queued on the dispatcher so callers on background threads can report battery levels.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            BatteryText.Text = bateria + "%";
        }));
    }

    /// <summary>
    /// Repaints all nine slots; array index i drives the controls numbered i + 1.
    /// </summary>
    private void AtualizarBotoes()
    {
        AtualizarBotao(botoes[0], acoes[0], Empty1, App1, Button1Icon, Button1ActionText, Button1WinLogo);
        AtualizarBotao(botoes[1], acoes[1], Empty2, App2, Button2Icon, Button2ActionText, Button2WinLogo);
        AtualizarBotao(botoes[2], acoes[2], Empty3, App3, Button3Icon, Button3ActionText, Button3WinLogo);
        AtualizarBotao(botoes[3], acoes[3], Empty4, App4, Button4Icon, Button4ActionText, Button4WinLogo);
        AtualizarBotao(botoes[4], acoes[4], Empty5, App5, Button5Icon, Button5ActionText, Button5WinLogo);
        AtualizarBotao(botoes[5], acoes[5], Empty6, App6, Button6Icon, Button6ActionText, Button6WinLogo);
        AtualizarBotao(botoes[6], acoes[6], Empty7, App7, Button7Icon, Button7ActionText, Button7WinLogo);
        AtualizarBotao(botoes[7], acoes[7], Empty8, App8, Button8Icon, Button8ActionText, Button8WinLogo);
        AtualizarBotao(botoes[8], acoes[8], Empty9, App9, Button9Icon, Button9ActionText, Button9WinLogo);
    }
}

}
