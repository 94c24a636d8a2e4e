using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace SYRETOR
{
    // Shared state of MainWindow and the actions that a key runs.
    public partial class MainWindow : Window
    {
        // ═══════════════ VALORES PARTILHADOS ═══════════════
        public static string CorTema = "#00AFFF";
        // Order of ExecutarLayer's layer1 to layer4.
        internal static readonly string[] NomesPerfis = { "WORK", "GAMING", "OFFICE", "MUSIC" };
        internal static readonly string[] PerfisBasic = { "WORK" };
        internal const string NomeArranqueWindows = "IXVIVIA-TECH MACROPAD";
        internal const int IXVIVIA_PID = 0x0056;
        // Blank placeholder pictures (1x1 transparent PNG).
        internal const string MUTE_MIC_PNG_BASE64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";
        internal const string MUTE_AUDIO_PNG_BASE64 = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";

        // ═══════════════ ESTADO DAS LIGAÇÕES ═══════════════
        private volatile bool usbLigado;
        private volatile bool bleLigado;
        private MacropadHardware usbHardware = MacropadHardware.Unknown;
        private HidSharp.HidStream? usbStream;
        private Thread? usbThread;
        private volatile bool usbThreadAtiva;
        private volatile bool bleMonitorAtivo;
        private Thread? bleMonitorThread;
        private long ultimoRelatorioBleTicks;
        private int bateria;
        private bool bateriaPresente;
        private bool bateriaCarregando;
        private bool estadoAlimentacaoConhecido;
        private bool alimentacaoExternaLigada;
        private bool bloquearBlePorAlimentacaoExterna;
        private bool bleConfirmadoSemAlimentacaoExterna;
        private bool permitirEncerramento;
        private System.Windows.Forms.NotifyIcon? systemTray;
        private System.Windows.Forms.ContextMenuStrip? trayMenu;

        private static readonly object altTabSync = new();
        private static bool altTabAltPremido;
        private static System.Threading.Timer? altTabReleaseTimer;

        private static readonly HttpClient httpFavicon = new() { Timeout = TimeSpan.FromSeconds(8) };

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        // ═══════════════ AÇÕES SIMPLES ═══════════════
        /// <summary>
        /// Runs one plain action string, in the forms that ButtonConfigWindow stores and
        /// AtualizarBotao draws. Runs on the UI thread and on worker threads; a failure is shown
        /// in a message box and never ends the program.
        /// </summary>
        private void ExecutarAcao(string acao)
        {
            try
            {
                acao = (acao ?? string.Empty).Trim();
                if (acao.Length == 0) return;

                int barra = acao.IndexOf('|');
                string prefixo = barra > 0 ? acao[..barra].ToUpperInvariant() : string.Empty;
                string valor = barra > 0 ? acao[(barra + 1)..] : string.Empty;

                switch (prefixo)
                {
                    case "KEY": ExecutarCombinacao(valor); return;
                    case "CMD":
                        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + valor) { UseShellExecute = false, CreateNoWindow = true })?.Dispose();
                        return;
                    case "PS":
                        var ps = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
                        foreach (string argumento in new[] { "-NoProfile", "-WindowStyle", "Hidden", "-Command", valor }) ps.ArgumentList.Add(argumento);
                        Process.Start(ps)?.Dispose();
                        return;
                    case "OPEN":
                    case "FOLDER": AbrirNoShell(valor.Trim()); return;
                    case "LINK": AbrirNoShell(NormalizarUrl(valor)); return;
                    case "TEXT": EscreverTexto(valor); return;
                    case "SCREEN": ExecutarEcra(valor.Trim().ToUpperInvariant()); return;
                }

                string nome = acao.ToUpperInvariant();
                if (nome == "MUTE MIC")
                {
                    using var enumerador = new MMDeviceEnumerator();
                    using MMDevice microfone = enumerador.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                    microfone.AudioEndpointVolume.Mute = !microfone.AudioEndpointVolume.Mute;
                    return;
                }

                string? multimedia = nome switch
                {
                    "MUTE AUDIO" => "volume_mute",
                    "PLAY / PAUSE" => "play_pause",
                    "NEXT TRACK" => "next",
                    "PREVIOUS TRACK" => "previous",
                    "STOP MEDIA" => "stop",
                    "VOLUME UP" => "volume_up",
                    "VOLUME DOWN" => "volume_down",
                    _ => null
                };
                if (multimedia != null)
                {
                    ExecutarComandoMultimedia(multimedia);
                    return;
                }

                // Programs and shortcuts are stored as the bare path.
                if (nome.EndsWith(".EXE", StringComparison.Ordinal) || nome.EndsWith(".LNK", StringComparison.Ordinal))
                {
                    Process.Start(new ProcessStartInfo(acao) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(acao) ?? string.Empty })?.Dispose();
                    return;
                }

                // "WIN + D", "CTRL + C", "ALT + F4", "CTRL + SHIFT + ESC", ...
                if (acao.Contains('+'))
                {
                    ExecutarCombinacao(acao);
                    return;
                }

                throw new InvalidOperationException(LanguageManager.T("Ação desconhecida: ", "Unknown action: ") + acao);
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(
                    LanguageManager.T("Erro ao executar a ação:\n\n", "Error running the action:\n\n") + ex.Message,
                    NomeArranqueWindows,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error)));
            }
        }

        /// <summary>
        /// ALT + TAB keeps Alt held through TentarExecutarAltTabInteligente, CTRL + ALT + DEL goes
        /// through SendSAS, and every other combination is pressed as keys.
        /// </summary>
        private static void ExecutarCombinacao(string combinacao)
        {
            if (TentarExecutarAltTabInteligente(combinacao)) return;

            string normalizado = Regex.Replace(combinacao, @"\s+", string.Empty).ToUpperInvariant();
            if (normalizado is "CTRL+ALT+DEL" or "CTRL+ALT+DELETE")
            {
                ButtonConfigWindow.SendSAS(false);
                return;
            }

            EnviarCombinacao(combinacao);
        }

        /// <summary>
        /// Presses the keys of "CTRL+SHIFT+M" or "WIN + D" in order and releases them in reverse.
        /// An unknown key name throws before any key is pressed.
        /// </summary>
        private static void EnviarCombinacao(string combinacao)
        {
            var teclas = new List<byte>();
            foreach (string parte in combinacao.ToUpperInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                byte tecla = ButtonConfigWindow.ObterTeclaComandoPersonalizado(parte);
                if (tecla == 0)
                    throw new InvalidOperationException(LanguageManager.T("Tecla não reconhecida: ", "Unrecognized key: ") + parte);
                teclas.Add(tecla);
            }

            if (teclas.Count == 0)
                throw new InvalidOperationException(LanguageManager.T("Atalho vazio.", "Empty shortcut."));

            foreach (byte tecla in teclas) keybd_event(tecla, 0, 0, UIntPtr.Zero);
            Thread.Sleep(30);
            for (int i = teclas.Count - 1; i >= 0; i--) keybd_event(teclas[i], 0, 2, UIntPtr.Zero);
        }

        /// <summary>
        /// Types the text into the focused window. SendKeys' special characters are escaped, and
        /// line breaks become Enter.
        /// </summary>
        private static void EscreverTexto(string texto)
        {
            string teclas = Regex.Replace(texto.Replace("\r\n", "\n"), @"[+^%~(){}\[\]]", "{$0}").Replace("\n", "{ENTER}");
            if (teclas.Length > 0) System.Windows.Forms.SendKeys.SendWait(teclas);
        }

        private static void AbrirNoShell(string alvo)
        {
            if (string.IsNullOrWhiteSpace(alvo))
                throw new InvalidOperationException(LanguageManager.T("Nada para abrir.", "Nothing to open."));

            Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true })?.Dispose();
        }

        // A link typed without a scheme, such as "example.com", is opened as https.
        private static string NormalizarUrl(string url)
        {
            url = url.Trim();
            return url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
        }

        // ═══════════════ ECRÃ / GRAVAR ═══════════════
        private static string PastaGravacoes => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), NomeArranqueWindows);

        /// <summary>
        /// The SCREEN modes of ButtonConfigWindow's SCREEN panel. Pictures are saved in the user's
        /// Pictures\Screenshots folder.
        /// </summary>
        private void ExecutarEcra(string modo)
        {
            switch (modo)
            {
                case "FULL_SAVE":
                    GuardarCaptura(System.Windows.Forms.SystemInformation.VirtualScreen);
                    break;
                case "FULL_CLIPBOARD":
                    using (var imagem = CapturarEcra(System.Windows.Forms.SystemInformation.VirtualScreen))
                    {
                        // The clipboard needs the UI (STA) thread.
                        Dispatcher.Invoke(() => System.Windows.Forms.Clipboard.SetImage(imagem));
                    }
                    break;
                case "ACTIVE_WINDOW":
                    IntPtr janela = GetForegroundWindow();
                    if (janela == IntPtr.Zero || !GetWindowRect(janela, out RECT r) || r.Right <= r.Left || r.Bottom <= r.Top)
                        throw new InvalidOperationException(LanguageManager.T("Não há nenhuma janela ativa.", "There is no active window."));
                    GuardarCaptura(System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
                    break;
                case "SELECT_AREA":
                    AbrirNoShell("ms-screenclip:");
                    break;
                case "RECORD_TOGGLE":
                    if (FullScreenRecorder.IsRecording) FullScreenRecorder.Stop();
                    else FullScreenRecorder.Start(PastaGravacoes);
                    break;
                case "OPEN_RECORDINGS":
                    Directory.CreateDirectory(PastaGravacoes);
                    AbrirNoShell(PastaGravacoes);
                    break;
                default:
                    throw new InvalidOperationException(LanguageManager.T("Modo de ecrã desconhecido: ", "Unknown screen mode: ") + modo);
            }
        }

        private static System.Drawing.Bitmap CapturarEcra(System.Drawing.Rectangle area)
        {
            var imagem = new System.Drawing.Bitmap(area.Width, area.Height);
            using (var grafico = System.Drawing.Graphics.FromImage(imagem))
            {
                grafico.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size);
            }
            return imagem;
        }

        private static void GuardarCaptura(System.Drawing.Rectangle area)
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
            Directory.CreateDirectory(pasta);
            using var imagem = CapturarEcra(area);
            imagem.Save(Path.Combine(pasta, "Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }

        // ═══════════════ INTEGRAÇÕES DE DESKTOP ═══════════════
        /// <summary>
        /// Spotify's commands as media keys. Any other command throws.
        /// </summary>
        private static void ExecutarComandoMultimedia(string comando)
        {
            byte tecla = comando switch
            {
                "play_pause" => 0xB3,
                "next" => 0xB0,
                "previous" => 0xB1,
                "stop" => 0xB2,
                "volume_up" => 0xAF,
                "volume_down" => 0xAE,
                "volume_mute" => 0xAD,
                _ => throw new InvalidOperationException(LanguageManager.T("Ação Spotify desconhecida.", "Unknown Spotify action."))
            };

            keybd_event(tecla, 0, 0, UIntPtr.Zero);
            keybd_event(tecla, 0, 2, UIntPtr.Zero);
        }

        /// <summary>
        /// Brings the first window of the named processes to the front, sends the shortcut there
        /// and gives the focus back to the window that had it.
        /// </summary>
        private static void ExecutarAtalhoNaAplicacao(string[] processNames, string shortcut, string notRunningMessage)
        {
            IntPtr alvo = IntPtr.Zero;
            foreach (string nome in processNames)
            {
                foreach (Process processo in Process.GetProcessesByName(nome))
                {
                    using (processo)
                    {
                        try
                        {
                            if (alvo == IntPtr.Zero && processo.MainWindowHandle != IntPtr.Zero) alvo = processo.MainWindowHandle;
                        }
                        catch { }
                    }
                }
                if (alvo != IntPtr.Zero) break;
            }

            if (alvo == IntPtr.Zero) throw new InvalidOperationException(notRunningMessage);

            IntPtr anterior = GetForegroundWindow();
            if (IsIconic(alvo)) ShowWindow(alvo, SW_RESTORE);
            SetForegroundWindow(alvo);
            // Gives the window time to take the focus before the keys arrive.
            Thread.Sleep(150);
            try
            {
                EnviarCombinacao(shortcut);
                Thread.Sleep(50);
            }
            finally
            {
                if (anterior != IntPtr.Zero && anterior != alvo) SetForegroundWindow(anterior);
            }
        }

        private static void AbrirUriOuAplicacao(string uri, string name)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(LanguageManager.T("Não foi possível abrir o ", "Could not open ") + name + ": " + ex.Message, ex);
            }
        }

        // ═══════════════ AVISOS, ARRANQUE, ÍCONES ═══════════════
        private void MostrarFuncaoPro()
        {
            // A window can own a dialog only once it has been shown.
            var aviso = new SaveConfirmationWindow("Esta funcionalidade está disponível apenas na versão PRO.\nPara mais informações: support@vendor.example",
                "This feature is available only in the PRO version.\nFor more information: support@vendor.example", true)
            {
                WindowStartupLocation = IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            if (IsVisible) aviso.Owner = this;
            aviso.ShowDialog();
        }

        /// <summary>
        /// Registers this program, with --tray, to start with Windows for the current user.
        /// </summary>
        private static void ConfigurarArranqueWindows()
        {
            try
            {
                string? programa = Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(programa)) return;

                using RegistryKey chave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                chave.SetValue(NomeArranqueWindows, "\"" + programa + "\" --tray");
            }
            catch
            {
                // Sem arranque automático se o registo não puder ser escrito.
            }
        }

        /// <summary>
        /// Fetches the site's favicon and shows it in place of the link glyph, but only while
        /// icone.Tag still holds the same URL (the key may have been redrawn meanwhile). Any
        /// failure keeps the glyph.
        /// </summary>
        private static async Task AplicarFaviconLinkAsync(string url, Image icone, TextBlock texto)
        {
            try
            {
                if (!Uri.TryCreate(NormalizarUrl(url), UriKind.Absolute, out Uri? endereco)) return;

                byte[] dados = await httpFavicon.GetByteArrayAsync(new Uri(endereco, "/favicon.ico"));
                var imagem = new BitmapImage();
                using (var fluxo = new MemoryStream(dados))
                {
                    imagem.BeginInit();
                    imagem.CacheOption = BitmapCacheOption.OnLoad;
                    imagem.StreamSource = fluxo;
                    imagem.EndInit();
                }
                imagem.Freeze();

                if (!string.Equals(icone.Tag as string, url, StringComparison.Ordinal)) return;

                icone.Source = imagem;
                icone.Width = 56;
                icone.Height = 56;
                icone.Stretch = Stretch.Uniform;
                icone.Visibility = Visibility.Visible;
                texto.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Mantém o ícone 🔗.
            }
        }
    }
}
