using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SYRETOR
{
    public partial class MainWindow
    {
        // ---- Mouse control ----
        // Injects synthetic input via Win32 mouse_event. Unknown commands throw.
        private static void ExecutarMouseControl(string command)
        {
            // Down and up are sent 35 ms apart, which gives the target application time to see a
            // separate press and release.
            void Click(uint down, uint up)
            {
                mouse_event(down, 0, 0, 0, UIntPtr.Zero);
                Thread.Sleep(35);
                mouse_event(up, 0, 0, 0, UIntPtr.Zero);
            }

            switch (command)
            {
                case "left_click":   Click(MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP); break;
                case "right_click":  Click(MOUSEEVENTF_RIGHTDOWN, MOUSEEVENTF_RIGHTUP); break;
                case "double_click": Click(MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP);
                                     // The 80 ms gap between the two clicks keeps them separate
                                     // while still inside the double-click interval.
                                     Thread.Sleep(80);
                                     Click(MOUSEEVENTF_LEFTDOWN, MOUSEEVENTF_LEFTUP); break;
                case "middle_click": Click(MOUSEEVENTF_MIDDLEDOWN, MOUSEEVENTF_MIDDLEUP); break;
                // One WHEEL_DELTA equals one wheel notch. A negative value scrolls down, toward
                // the user.
                case "scroll_up":    mouse_event(MOUSEEVENTF_WHEEL, 0, 0, WHEEL_DELTA, UIntPtr.Zero); break;
                case "scroll_down":  mouse_event(MOUSEEVENTF_WHEEL, 0, 0, -WHEEL_DELTA, UIntPtr.Zero); break;
                case "back":
                    mouse_event(MOUSEEVENTF_XDOWN, 0, 0, XBUTTON1, UIntPtr.Zero);
                    Thread.Sleep(35);
                    mouse_event(MOUSEEVENTF_XUP, 0, 0, XBUTTON1, UIntPtr.Zero);
                    break;
                case "forward":
                    mouse_event(MOUSEEVENTF_XDOWN, 0, 0, XBUTTON2, UIntPtr.Zero);
                    Thread.Sleep(35);
                    mouse_event(MOUSEEVENTF_XUP, 0, 0, XBUTTON2, UIntPtr.Zero);
                    break;
                // Hold/release variants: only press or only release the left button.
                case "left_down": mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, UIntPtr.Zero); break;
                case "left_up":   mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, UIntPtr.Zero); break;
                default: throw new InvalidOperationException(LanguageManager.T("Ação de rato desconhecida.", "Unknown mouse action."));
            }
        }


        private static void ExecutarAppControl(IntegrationAction integration, string command)
        {
            string actionPath = ObterParametroIntegracao(integration, "path");
            string targetPath = ObterParametroIntegracao(integration, "target");
            string appUserModelId = ObterParametroIntegracao(integration, "aumid");

            // A .lnk shortcut can carry its own AUMID and target. When the shortcut resolves
            // either one, that value replaces the one from the parameters. When the shortcut
            // yields no AUMID, the code tries to parse one from the resolved target.
            if (!string.IsNullOrWhiteSpace(actionPath) &&
                actionPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                string? resolvedAppUserModelId = ObterAppUserModelIdLnk(actionPath);
                if (!string.IsNullOrWhiteSpace(resolvedAppUserModelId))
                    appUserModelId = resolvedAppUserModelId;

                string? resolvedTarget = ObterDestinoLnk(actionPath);
                if (!string.IsNullOrWhiteSpace(resolvedTarget))
                    targetPath = resolvedTarget;

                if (string.IsNullOrWhiteSpace(appUserModelId))
                    appUserModelId = ExtrairAppUserModelIdDeParsingPath(targetPath) ?? string.Empty;
            }

            // A plain .exe action path counts as its own target only when no target came from the
            // parameters or the shortcut.
            if (string.IsNullOrWhiteSpace(targetPath) &&
                !string.IsNullOrWhiteSpace(actionPath) &&
                actionPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                targetPath = actionPath;
            }

            // Windows are collected once, before the switch, and every command works on that same
            // snapshot.
            var windows = EncontrarJanelasAppControl(integration, targetPath, appUserModelId);
            switch (command)
            {
                case "open_focus":
                {
                    // Open/focus reuses an existing window when it can. It launches only when none
                    // matches, so it never launches while a match exists.
                    var window = EscolherJanelaAppControlParaAbrir(windows, integration, targetPath, appUserModelId);
                    if (window != null)
                    {
                        // SW_RESTORE comes first because SetForegroundWindow alone does not
                        // un-minimize a window.
                        ShowWindow(window.Hwnd, SW_RESTORE);
                        SetForegroundWindow(window.Hwnd);
                    }
                    else
                        IniciarAppControl(actionPath, targetPath);

                    break;
                }
                case "minimize":
                    // Minimize, maximize, close and restart need a running window and throw when
                    // the list is empty. Open/focus does not, since it can launch instead.
                    ExigirJanelasAppControl(windows);
                    foreach (var window in windows)
                        ShowWindow(window.Hwnd, SW_MINIMIZE);
                    break;
                case "maximize_toggle":
                    ExigirJanelasAppControl(windows);
                    foreach (var window in windows)
                        ShowWindow(window.Hwnd, IsZoomed(window.Hwnd) ? SW_RESTORE : SW_MAXIMIZE);
                    // After the toggle, the current foreground window is preferred if it belongs
                    // to the app; otherwise the first titled window is used.
                    var foreground = EscolherJanelaAppControl(windows);
                    if (foreground != null) SetForegroundWindow(foreground.Hwnd);
                    break;
                case "close":
                    ExigirJanelasAppControl(windows);
                    FecharJanelasAppControl(windows);
                    break;
                case "restart":
                    ExigirJanelasAppControl(windows);
                    FecharJanelasAppControl(windows);
                    // Restart only relaunches once every closed handle has stopped being a window.
                    // If a window is still alive after 3.5 s the restart is aborted, so there is
                    // no second instance running beside an old one that ignored WM_CLOSE.
                    if (!EsperarFechoJanelasAppControl(windows, 3500))
                        throw new InvalidOperationException(LanguageManager.T(
                            "Não foi possível fechar a aplicação para reiniciar. O reinício foi cancelado para evitar abrir outra instância.",
                            "The application could not be closed for restart. Restart was cancelled to avoid opening another instance."));

                    // Short pause after the windows are gone, before the relaunch.
                    Thread.Sleep(200);
                    IniciarAppControl(actionPath, targetPath);
                    break;
                default:
                    throw new InvalidOperationException(LanguageManager.T("Ação de controlo de aplicação desconhecida.", "Unknown application control action."));
            }
        }

        /// <summary>
        /// Returns the trimmed value, or an empty string when Parameters is null, the key is
        /// absent, or the value is whitespace. Callers therefore never see null.
        /// </summary>
        private static string ObterParametroIntegracao(IntegrationAction integration, string key)
        {
            if (integration.Parameters is not null && integration.Parameters.TryGetValue(key, out var value) &&
                !string.IsNullOrWhiteSpace(value))
                return value.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty stage, tried in this order: AUMID, exact executable path,
        /// process name, directory plus product, visible name, and finally a process scan. Earlier
        /// stages are stricter, so a loose stage runs only when every stricter one found nothing.
        /// </summary>
        private static List<AppControlWindowTarget> EncontrarJanelasAppControl(IntegrationAction integration, string targetPath, string? appUserModelId)
        {
            var windows = EnumerarJanelasAppControl();

            if (string.IsNullOrWhiteSpace(appUserModelId))
                appUserModelId = ExtrairAppUserModelIdDeParsingPath(targetPath) ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(appUserModelId))
            {
                var byAumid = windows
                    .Where(w => !string.IsNullOrWhiteSpace(w.AppUserModelId) &&
                                string.Equals(w.AppUserModelId, appUserModelId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (byAumid.Count > 0)
                    return byAumid;
            }

            string normalizedTarget = string.Empty;
            string targetDirectory = string.Empty;
            string targetProduct = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(targetPath) &&
                    targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // Path normalization or version lookup failures leave these fields empty. The
                    // stages that depend on them are then skipped rather than the whole lookup
                    // failing.
                    normalizedTarget = Path.GetFullPath(targetPath);
                    targetDirectory = Path.GetDirectoryName(normalizedTarget) ?? string.Empty;
                    if (File.Exists(normalizedTarget))
                    {
                        try
                        {
                            targetProduct = FileVersionInfo.GetVersionInfo(normalizedTarget).ProductName ?? string.Empty;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(normalizedTarget))
            {
                var exactExecutable = windows.Where(w =>
                {
                    if (string.IsNullOrWhiteSpace(w.ExecutablePath)) return false;
                    try
                    {
                        // Both sides are normalized so relative or differently written paths still
                        // compare equal. If normalization throws, the raw path is compared
                        // instead.
                        return string.Equals(Path.GetFullPath(w.ExecutablePath), normalizedTarget, StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return string.Equals(w.ExecutablePath, normalizedTarget, StringComparison.OrdinalIgnoreCase);
                    }
                }).ToList();

                if (exactExecutable.Count > 0)
                    return exactExecutable;
            }

            var processNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AdicionarNomeProcessoAppControl(processNames, ObterParametroIntegracao(integration, "process"));
            AdicionarNomeProcessoAppControl(processNames, targetPath);

            // Apps com launcher/proxy mantêm a janela no processo principal.
            // O alvo do atalho termina em _proxy.exe, mas a janela visível
            // pertence ao executável sem esse sufixo.
            foreach (var processName in processNames.ToArray())
            {
                if (processName.EndsWith("_proxy", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the six-character "_proxy" suffix, so "app_proxy" also adds "app".
                    // The proxy name stays in the set as well.
                    var mainProcessName = processName[..^6];
                    if (!string.IsNullOrWhiteSpace(mainProcessName))
                        processNames.Add(mainProcessName);
                }
            }

            if (processNames.Count > 0)
            {
                // ProcessName has no extension, which matches the extension-free names stored in
                // the set.
                var byProcess = windows.Where(w => processNames.Contains(w.ProcessName)).ToList();
                if (byProcess.Count > 0)
                    return byProcess;
            }

            if (!string.IsNullOrWhiteSpace(targetDirectory))
            {
                // Fallback para apps empacotadas que relançam o executável fora do
                // caminho original do atalho. Usamos diretório + produto para evitar
                // misturar janelas de aplicações diferentes.
                var byDirectory = windows.Where(w =>
                {
                    if (string.IsNullOrWhiteSpace(w.ExecutablePath)) return false;

                    try
                    {
                        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(w.ExecutablePath)) ?? string.Empty,
                            targetDirectory, StringComparison.OrdinalIgnoreCase))
                            return false;

                        // A window in the same directory is rejected only when both products are
                        // known and differ. A window whose product cannot be read is still
                        // accepted.
                        if (!string.IsNullOrWhiteSpace(targetProduct))
                        {
                            string windowProduct = string.Empty;
                            try { windowProduct = FileVersionInfo.GetVersionInfo(w.ExecutablePath).ProductName ?? string.Empty; }
                            catch { }

                            if (!string.IsNullOrWhiteSpace(windowProduct) &&
                                !string.Equals(windowProduct, targetProduct, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }

                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }).ToList();

                if (byDirectory.Count > 0)
                    return byDirectory;
            }

            // Fallback final para apps lançadas por identidades opacas
            // (Store/Electron/proxy): o AUMID não reflete o caminho do atalho e o
            // nome do processo pode ser outro. Combinamos o nome visível
            // (título/descrição/produto/processo da janela) com o nome final do
            // atalho, ignorando carateres que não sejam letras ou dígitos.
            string displayName = ObterNomeVisivelAppControl(ObterParametroIntegracao(integration, "path"));
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var byDisplayName = windows
                    .Where(w => IdentidadeVisualAppControlCombina(w, displayName))
                    .ToList();
                if (byDisplayName.Count > 0)
                    return byDisplayName;
            }

            // Último recurso: procurar pelos processos conhecidos, mesmo que a
            // janela principal esteja oculta (ex.: bandeja do sistema).
            var byProcessFallback = EncontrarJanelasViaProcessosAppControl(processNames, displayName);
            if (byProcessFallback.Count > 0)
                return byProcessFallback;

            return new List<AppControlWindowTarget>();
        }

        /// <summary>
        /// Adds the file name without extension. Shell and CLSID paths are ignored, and any value
        /// containing a slash must end in .exe to count. Example: "C:\\Apps\\tool.exe" adds "tool".
        /// </summary>
        private static void AdicionarNomeProcessoAppControl(HashSet<string> names, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            string trimmed = value.Trim();
            if (trimmed.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("::{", StringComparison.OrdinalIgnoreCase))
                return;

            // Proteção adicional para casos como file:///, C:\... ou /mnt/c/....
            if (trimmed.Contains('\\') || trimmed.Contains('/'))
            {
                if (!trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return;
            }

            try
            {
                string name = Path.GetFileNameWithoutExtension(trimmed);
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(name);
            }
            catch
            {
                // If the name cannot be parsed, the trimmed text itself is used as the process
                // name.
                names.Add(trimmed);
            }
        }

        /// <summary>
        /// Example: "Notes - Shortcut.lnk" yields "Notes". Only the first matching suffix is
        /// removed. The longer " - " forms are listed first so that they win over the bare forms.
        /// </summary>
        private static string ObterNomeVisivelAppControl(string? originalPath)
        {
            if (string.IsNullOrWhiteSpace(originalPath)) return string.Empty;

            string name;
            try
            {
                name = Path.GetFileNameWithoutExtension(originalPath.Trim()) ?? string.Empty;
            }
            catch
            {
                name = originalPath.Trim();
            }

            if (string.IsNullOrWhiteSpace(name)) return string.Empty;

            // Remove o sufixo acrescentado pelo Windows ao criar atalhos de alias.
            foreach (var suffix in new[] { " - Atalho", " - Shortcut", " Atalho", " Shortcut" })
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name[..^suffix.Length].Trim();
                    break;
                }
            }

            return name;
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased invariantly. Example: "My-App 2" becomes
        /// "myapp2". Whitespace or null gives an empty string.
        /// </summary>
        private static string NormalizarIdentidadeAppControl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (char.IsLetterOrDigit(ch))
                    sb.Append(char.ToLowerInvariant(ch));
            }

            return sb.ToString();
        }

        private static bool IdentidadeVisualAppControlCombina(AppControlWindowTarget window, string displayName)
        {
            string wanted = NormalizarIdentidadeAppControl(displayName);
            // Names shorter than four normalized characters are refused. This keeps the two-way
            // substring test below from matching almost anything.
            if (wanted.Length < 4) return false;

            string[] candidates =
            {
                window.Title,
                window.ProductName,
                window.FileDescription,
                window.ProcessName,
                Path.GetFileNameWithoutExtension(window.ExecutablePath) ?? string.Empty
            };

            foreach (string candidate in candidates)
            {
                string normalized = NormalizarIdentidadeAppControl(candidate);
                if (normalized.Length < 4) continue;

                // The match is a substring test in either direction, so "notes" matches
                // "stickynotes" and the reverse.
                if (normalized.Contains(wanted, StringComparison.Ordinal) ||
                    wanted.Contains(normalized, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private static List<AppControlWindowTarget> EncontrarJanelasViaProcessosAppControl(
            HashSet<string> processNames,
            string? displayName)
        {
            var result = new List<AppControlWindowTarget>();
            var seen = new HashSet<IntPtr>();

            IEnumerable<Process> processes;
            try
            {
                if (processNames.Count > 0)
                {
                    var list = new List<Process>();
                    foreach (var processName in processNames)
                    {
                        try { list.AddRange(Process.GetProcessesByName(processName)); }
                        catch { }
                    }
                    processes = list;
                }
                else
                {
                    processes = Process.GetProcesses();
                }
            }
            catch
            {
                return result;
            }

            foreach (var process in processes)
            {
                try
                {
                    // Each process is disposed here. If an exception escapes, the catch below
                    // disposes it again.
                    using (process)
                    {
                        // Windows owned by this application itself are never returned.
                        if (process.Id == Environment.ProcessId) continue;

                        IntPtr hWnd = IntPtr.Zero;
                        try { hWnd = process.MainWindowHandle; }
                        catch { }

                        // Only processes that report a live main window handle are used.
                        if (hWnd == IntPtr.Zero || !IsWindow(hWnd)) continue;

                        string processName = string.Empty;
                        string executablePath = string.Empty;
                        string productName = string.Empty;
                        string fileDescription = string.Empty;

                        try { processName = process.ProcessName ?? string.Empty; } catch { }
                        try { executablePath = process.MainModule?.FileName ?? string.Empty; } catch { }
                        if (!string.IsNullOrWhiteSpace(executablePath))
                        {
                            try
                            {
                                var info = FileVersionInfo.GetVersionInfo(executablePath);
                                productName = info.ProductName ?? string.Empty;
                                fileDescription = info.FileDescription ?? string.Empty;
                            }
                            catch { }
                        }

                        var target = new AppControlWindowTarget
                        {
                            Hwnd = hWnd,
                            ProcessId = process.Id,
                            ProcessName = processName,
                            ExecutablePath = executablePath,
                            ProductName = productName,
                            FileDescription = fileDescription,
                            AppUserModelId = ObterAppUserModelIdJanela(hWnd) ?? ObterAppUserModelIdProcesso(process) ?? string.Empty,
                            Title = ObterTituloJanelaAppControl(hWnd)
                        };

                        bool byProcess = processNames.Count > 0 && processNames.Contains(processName);
                        bool byDisplayName = !string.IsNullOrWhiteSpace(displayName) &&
                            IdentidadeVisualAppControlCombina(target, displayName);

                        // The seen set keeps one entry per handle even when a process is listed
                        // under two names.
                        if ((byProcess || byDisplayName) && seen.Add(hWnd))
                            result.Add(target);
                    }
                }
                catch
                {
                    try { process.Dispose(); } catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// EnumWindows visits top-level windows only. Windows that are invisible or cloaked are
        /// skipped, as are this application's own windows. Returning true from the callback
        /// continues the enumeration. An exception for one window is swallowed so the rest are
        /// still listed.
        /// </summary>
        private static List<AppControlWindowTarget> EnumerarJanelasAppControl()
        {
            var result = new List<AppControlWindowTarget>();

            try
            {
                EnumWindows((hWnd, lParam) =>
                {
                    try
                    {
                        if (hWnd == IntPtr.Zero || !IsWindowVisible(hWnd) ||
                            JanelaAppControlEstaOcultaPeloDwm(hWnd)) return true;

                        GetWindowThreadProcessId(hWnd, out uint pidUnsigned);
                        // A pid of zero, or one above int.MaxValue, is skipped because Process
                        // APIs take an int.
                        if (pidUnsigned == 0 || pidUnsigned > int.MaxValue) return true;

                        int processId = (int)pidUnsigned;
                        if (processId == Environment.ProcessId) return true;

                        using var process = Process.GetProcessById(processId);
                        string processName = string.Empty;
                        string executablePath = string.Empty;
                        string productName = string.Empty;
                        string fileDescription = string.Empty;

                        try { processName = process.ProcessName ?? string.Empty; } catch { }
                        try { executablePath = process.MainModule?.FileName ?? string.Empty; } catch { }
                        if (!string.IsNullOrWhiteSpace(executablePath))
                        {
                            try
                            {
                                var info = FileVersionInfo.GetVersionInfo(executablePath);
                                productName = info.ProductName ?? string.Empty;
                                fileDescription = info.FileDescription ?? string.Empty;
                            }
                            catch { }
                        }

                        // An AUMID set on the window itself wins over the process-level one,
                        // because a single process can host windows with different identities.
                        string windowAumid = ObterAppUserModelIdJanela(hWnd) ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(windowAumid))
                            windowAumid = ObterAppUserModelIdProcesso(process) ?? string.Empty;

                        string title = ObterTituloJanelaAppControl(hWnd);

                        result.Add(new AppControlWindowTarget
                        {
                            Hwnd = hWnd,
                            ProcessId = processId,
                            ProcessName = processName,
                            ExecutablePath = executablePath,
                            ProductName = productName,
                            FileDescription = fileDescription,
                            AppUserModelId = windowAumid,
                            Title = title
                        });
                    }
                    catch { }

                    return true;
                }, IntPtr.Zero);
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Cloaked windows report as visible but are not shown on screen. A failed DWM call counts
        /// as not cloaked.
        /// </summary>
        private static bool JanelaAppControlEstaOcultaPeloDwm(nint hWnd)
        {
            try
            {
                int hr = DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int));
                return hr >= 0 && cloaked != 0;
            }
            catch
            {
                return false;
            }
        }

        private static string ObterTituloJanelaAppControl(IntPtr hWnd)
        {
            try
            {
                int length = GetWindowTextLength(hWnd);
                if (length <= 0) return string.Empty;

                // The title length is capped at 4096 characters, and the extra byte of capacity
                // holds the terminating null.
                length = Math.Min(length, 4096);
                var sb = new StringBuilder(length + 1);
                GetWindowText(hWnd, sb, sb.Capacity);
                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string? ObterAppUserModelIdJanela(IntPtr hWnd)
        {
            IPropertyStore? store = null;
            try
            {
                var iid = IID_IPropertyStore;
                int hr = SHGetPropertyStoreForWindow(hWnd, ref iid, out var obj);
                if (hr < 0 || obj == null) return null;

                store = obj;
                return LerAppUserModelIdPropertyStore(store);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (store != null)
                {
                    // The property store is released even when reading it throws, so no COM
                    // reference is left behind.
                    try { Marshal.FinalReleaseComObject(store); } catch { }
                }
            }
        }

        private static string? ObterAppUserModelIdProcesso(Process process)
        {
            try
            {
                uint len = 0;
                // The first call with a null buffer only asks for the length. Any result other
                // than ERROR_INSUFFICIENT_BUFFER means the process has no AUMID or could not be
                // queried.
                int rc = GetApplicationUserModelId(process.Handle, ref len, null);
                if (rc != ERROR_INSUFFICIENT_BUFFER || len == 0) return null;

                var sb = new StringBuilder((int)len);
                rc = GetApplicationUserModelId(process.Handle, ref len, sb);
                if (rc != 0) return null;

                string value = sb.ToString().Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null only for an empty list. Otherwise preference goes to the foreground window,
        /// then the first window with a title, then the first entry.
        /// </summary>
        private static AppControlWindowTarget? EscolherJanelaAppControl(List<AppControlWindowTarget> windows)
        {
            if (windows.Count == 0) return null;

            var foreground = GetForegroundWindow();
            var foregroundWindow = windows.FirstOrDefault(w => w.Hwnd == foreground);
            if (foregroundWindow != null) return foregroundWindow;

            return windows.FirstOrDefault(w => !string.IsNullOrWhiteSpace(w.Title)) ?? windows[0];
        }

        /// <summary>
        /// This uses the same order as the lookup above, but each stage picks a single window.
        /// There is no directory-only stage and no hidden-process stage, so when nothing matches
        /// the caller launches a new instance.
        /// </summary>
        private static AppControlWindowTarget? EscolherJanelaAppControlParaAbrir(List<AppControlWindowTarget> windows, IntegrationAction integration, string targetPath, string? appUserModelId)
        {
            if (windows.Count == 0) return null;

            // Regra dura do AppControl: Abrir/foco só se pode usar uma janela já
            // existente. Nunca procurar/lançar processos ocultos para Bring Focus,
            // porque isso cria duplicados em apps com proxy/tray/background.

            // 1) Prioridade máxima: correspondência exata do protocolo/AUMID do atalho.
            //    Em apps Store/Electron/WPF, o processo pode ter outro nome (ex.:
            //    espaço vs sublinhado), mas o AUMID identifica a instância.
            if (!string.IsNullOrWhiteSpace(appUserModelId))
            {
                var byAumid = EscolherJanelaAppControl(windows.Where(w =>
                    !string.IsNullOrWhiteSpace(w.AppUserModelId) &&
                    string.Equals(w.AppUserModelId, appUserModelId, StringComparison.OrdinalIgnoreCase)).ToList());
                if (byAumid != null) return byAumid;
            }

            // 2) Executável exato do destino.
            if (!string.IsNullOrWhiteSpace(targetPath) &&
                targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                string normalizedTarget = string.Empty;
                try { normalizedTarget = Path.GetFullPath(targetPath); }
                catch { }

                if (!string.IsNullOrWhiteSpace(normalizedTarget))
                {
                    var exactExecutable = EscolherJanelaAppControl(windows.Where(w =>
                    {
                        if (string.IsNullOrWhiteSpace(w.ExecutablePath)) return false;
                        try
                        {
                            return string.Equals(Path.GetFullPath(w.ExecutablePath), normalizedTarget, StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return string.Equals(w.ExecutablePath, normalizedTarget, StringComparison.OrdinalIgnoreCase);
                        }
                    }).ToList());

                    if (exactExecutable != null) return exactExecutable;
                }
            }

            // 3) Nome do processo como fallback, para apps clássicas onde o
            //    nome/caminho já coincidem com a janela visível.
            var processNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AdicionarNomeProcessoAppControl(processNames, ObterParametroIntegracao(integration, "process"));
            AdicionarNomeProcessoAppControl(processNames, targetPath);

            foreach (var processName in processNames.ToArray())
            {
                if (processName.EndsWith("_proxy", StringComparison.OrdinalIgnoreCase))
                {
                    var mainProcessName = processName[..^6];
                    if (!string.IsNullOrWhiteSpace(mainProcessName))
                        processNames.Add(mainProcessName);
                }
            }

            if (processNames.Count > 0)
            {
                var byProcess = EscolherJanelaAppControl(windows.Where(w => processNames.Contains(w.ProcessName)).ToList());
                if (byProcess != null) return byProcess;
            }

            // 4) Última correspondência segura por identidade do atalho (nome do
            //    executável e produto), útil quando o AUMID não é escrito no HWND.
            //    Não aceita o diretório sozinho para evitar focar outra app nova.
            var displayName = ObterNomeVisivelAppControl(ObterParametroIntegracao(integration, "path"));
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                var exactIdentity = EscolherJanelaAppControl(windows
                    .Where(w => IdentidadeExecutavelAppControlCombina(w, displayName))
                    .ToList());
                if (exactIdentity != null) return exactIdentity;
            }

            return null;
        }

        /// <summary>
        /// This is the same test as the visual match, except the window title is left out. A title
        /// that merely mentions the name therefore cannot select the window.
        /// </summary>
        private static bool IdentidadeExecutavelAppControlCombina(AppControlWindowTarget window, string displayName)
        {
            string wanted = NormalizarIdentidadeAppControl(displayName);
            if (wanted.Length < 4) return false;

            string[] candidates =
            {
                window.ProductName,
                window.FileDescription,
                window.ProcessName,
                Path.GetFileNameWithoutExtension(window.ExecutablePath) ?? string.Empty
            };

            foreach (string candidate in candidates)
            {
                string normalized = NormalizarIdentidadeAppControl(candidate);
                if (normalized.Length < 4) continue;

                if (normalized.Contains(wanted, StringComparison.Ordinal) ||
                    wanted.Contains(normalized, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        private static void ExigirJanelasAppControl(List<AppControlWindowTarget> windows)
        {
            if (windows.Count == 0)
                throw new InvalidOperationException(LanguageManager.T(
                    "A aplicação não está em execução ou não tem uma janela aberta.",
                    "The application is not running or has no open window."));
        }

        private static void FecharJanelasAppControl(List<AppControlWindowTarget> windows)
        {
            var closed = new HashSet<IntPtr>();
            foreach (var window in windows)
            {
                // Handles that are zero or repeated are posted WM_CLOSE only once. PostMessage
                // does not wait, so the app may still show a save prompt and keep running.
                if (window.Hwnd == IntPtr.Zero || !closed.Add(window.Hwnd)) continue;

                try
                {
                    PostMessage(window.Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true once none of the handles is still a window, or right away when the list
        /// holds no handles. It polls every 80 ms until the timeout. A handle whose check throws
        /// counts as closed.
        /// </summary>
        private static bool EsperarFechoJanelasAppControl(List<AppControlWindowTarget> windows, int timeoutMs)
        {
            var handles = windows.Select(w => w.Hwnd).Where(h => h != IntPtr.Zero).Distinct().ToArray();
            if (handles.Length == 0) return true;

            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                bool any = false;
                foreach (var handle in handles)
                {
                    try { if (IsWindow(handle)) { any = true; break; } }
                    catch { }
                }

                if (!any) return true;
                Thread.Sleep(80);
            }

            return handles.All(handle =>
            {
                try { return !IsWindow(handle); }
                catch { return true; }
            });
        }

        private static void IniciarAppControl(string? originalPath, string targetPath)
        {
            // The original action path, which may be a shortcut, is preferred over the resolved
            // target. Launching through the shell lets .lnk files and registered handlers open the
            // app the same way the shortcut would.
            string path = !string.IsNullOrWhiteSpace(originalPath) ? originalPath : targetPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new InvalidOperationException(LanguageManager.T("O ficheiro da aplicação ou atalho já não existe.", "The application or shortcut file no longer exists."));

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

    }
}
