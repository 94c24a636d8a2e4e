/*
 * Resolves Windows shortcut (.lnk) files to their targets, app user model ids and icons through
 * shell COM interfaces. It also manages the window's button profiles: saving and loading the JSON
 * configuration, switching and resetting profiles, and dispatching button presses to plain actions
 * or integrations. Shortcut resolution tries, in turn, the property store's target parsing path,
 * the ShellLink ID list, GetPath and WScript.Shell, and ObterDestinoLnk follows chains of
 * shortcuts for up to eight hops. Profile state is shared through fields: botoes and acoes hold
 * the active profile's slots, perfis maps names to saved copies, and perfilAtivo names the active
 * one. GuardarPerfilAtualEmMemoria must run before perfilAtivo changes so live edits are kept, and
 * CarregarPerfilAtivo then copies the new profile into the slots.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HidSharp;
using CALVEVIA_MACROPAD;

namespace SYRETOR
{
    public partial class MainWindow : Window
    {
        // ═══════════════ PROPERTY STORE → TEXTO ═══════════════
        private static string? LerStringPropertyStore(IPropertyStore propertyStore, PROPERTYKEY propertyKey)
        {
            // Reads one property from a shell property store as trimmed text, or null when
            // GetValue fails, the value is empty (vt 0), the conversion fails, the text is blank
            // or anything throws. The key is copied to a local because GetValue takes it by ref.
            // PropVariantToStringAlloc allocates the string, which the inner finally frees with
            // FreeCoTaskMem. The outer finally clears the PROPVARIANT on every exit path, early
            // returns included.
            PROPERTYKEY chave = propertyKey;
            PROPVARIANT valor = default;

            try
            {
                int resultado = propertyStore.GetValue(ref chave, out valor);
                // A negative HRESULT means failure; vt 0 is VT_EMPTY, meaning the property is not
                // set.
                if (resultado < 0 || valor.vt == 0)
                {
                    return null;
                }

                IntPtr textoPtr = IntPtr.Zero;
                try
                {
                    resultado = PropVariantToStringAlloc(ref valor, out textoPtr);
                    if (resultado < 0 || textoPtr == IntPtr.Zero)
                    {
                        return null;
                    }

                    string? texto = Marshal.PtrToStringUni(textoPtr)?.Trim();
                    return string.IsNullOrWhiteSpace(texto) ? null : texto;
                }
                finally
                {
                    if (textoPtr != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(textoPtr);
                    }
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                try
                {
                    PropVariantClear(ref valor);
                }
                catch
                {
                    // Ignorado: alguns valores nao necessitam de limpeza.
                }
            }
        }

        /// <summary>
        /// Returns a shortcut's target parsing path, or null. It first asks the shell for the .lnk
        /// file's own property store and reads PKEY_Link_TargetParsingPath. If that yields nothing,
        /// it loads the file into a ShellLink, resolves it without UI and reads the same key from
        /// the ShellLink's property store. Last, it opens a property store on the link's target ID
        /// list, preferring PKEY_ParsingPath over the link key. Each failure falls through to the
        /// next attempt, and every COM object and the ID list is released in a finally block.
        /// </summary>
        private static string? ObterTargetParsingPathLnkDireto(string caminhoAtalho)
        {
            if (string.IsNullOrWhiteSpace(caminhoAtalho) ||
                !caminhoAtalho.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(caminhoAtalho))
            {
                return null;
            }

            IPropertyStore? propertyStore = null;
            try
            {
                // The interface id is copied to a local because the call takes it by ref.
                Guid iid = IID_IPropertyStore;
                int resultado = SHGetPropertyStoreFromParsingName(
                    caminhoAtalho,
                    IntPtr.Zero,
                    0x00000000, // GPS_DEFAULT
                    ref iid,
                    out IPropertyStore? store);

                // A non-negative HRESULT with a non-null store is success; a blank value falls
                // through to the ShellLink route below.
                if (resultado >= 0 && store != null)
                {
                    propertyStore = store;
                    string? targetParsingPath = LerStringPropertyStore(propertyStore, PKEY_Link_TargetParsingPath);
                    if (!string.IsNullOrWhiteSpace(targetParsingPath))
                    {
                        return targetParsingPath.Trim();
                    }
                }
            }
            catch
            {
                // Ignorado: fallback via ShellLink::GetIDList abaixo.
            }
            finally
            {
                if (propertyStore != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(propertyStore);
                    }
                    catch
                    {
                        // Ignorado
                    }
                }
            }

            object? shellLinkObj = null;
            try
            {
                // Load reads the shortcut file into the ShellLink object; the same object is then
                // used through both IShellLinkW and IPropertyStore.
                shellLinkObj = new ShellLink();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLinkObj).Load(caminhoAtalho, 0);
                IShellLinkW shellLink = (IShellLinkW)shellLinkObj;

                // Resolve sem UI (SLR_NO_UI)
                try
                {
                    shellLink.Resolve(IntPtr.Zero, 0x00000001);
                }
                catch
                {
                    // Ignorado
                }

                // Tenta a property store que o ShellLink expõe diretamente (ain pode ter targetParsingPath já resolvido).
                try
                {
                    string? targetParsingPath = LerStringPropertyStore((IPropertyStore)shellLinkObj, PKEY_Link_TargetParsingPath);
                    if (!string.IsNullOrWhiteSpace(targetParsingPath))
                    {
                        return targetParsingPath.Trim();
                    }
                }
                catch
                {
                    // Ignorado
                }

                // GetIDList allocates the ID list; the finally below frees it with FreeCoTaskMem
                // whichever way this block exits.
                IntPtr pidl = IntPtr.Zero;
                try
                {
                    shellLink.GetIDList(out pidl);
                    if (pidl == IntPtr.Zero)
                    {
                        // With no ID list there is nothing left to query, so null is returned at
                        // once; the outer finally still releases the ShellLink.
                        return null;
                    }

                    Guid iid = IID_IPropertyStore;
                    int resultado = SHGetPropertyStoreFromIDList(pidl, 0x00000000, ref iid, out IPropertyStore? store);
                    if (resultado >= 0 && store != null)
                    {
                        try
                        {
                            // The target item's own parsing path is tried before the link key,
                            // because this store describes the target rather than the shortcut.
                            string? targetParsingPath = LerStringPropertyStore(store, PKEY_ParsingPath);
                            if (!string.IsNullOrWhiteSpace(targetParsingPath))
                            {
                                return targetParsingPath.Trim();
                            }

                            targetParsingPath = LerStringPropertyStore(store, PKEY_Link_TargetParsingPath);
                            if (!string.IsNullOrWhiteSpace(targetParsingPath))
                            {
                                return targetParsingPath.Trim();
                            }
                        }
                        finally
                        {
                            try
                            {
                                Marshal.FinalReleaseComObject(store);
                            }
                            catch
                            {
                                // Ignorado
                            }
                        }
                    }
                }
                finally
                {
                    if (pidl != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pidl);
                    }
                }
            }
            catch
            {
                // Ignorado
            }
            finally
            {
                if (shellLinkObj != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(shellLinkObj);
                    }
                    catch
                    {
                        // Ignorado
                    }
                }
            }

            // Reached when every attempt gave a blank value or threw.
            return null;
        }

        /// <summary>
        /// Extracts an app user model id from a parsing path, accepting two forms after trimming
        /// whitespace and surrounding quotes. For "shell:AppsFolder\Pkg!App" it returns "Pkg!App".
        /// For a path that contains the prefixoApps GUID, it returns everything after the first
        /// backslash that follows the GUID, so "{4234D49B-0245-4DF3-B780-3893943456E1}\Pkg!App"
        /// also gives "Pkg!App". Blank input, a blank id or any other form gives null.
        /// </summary>
        internal static string? ExtrairAppUserModelIdDeParsingPath(string parsingPath)
        {
            if (string.IsNullOrWhiteSpace(parsingPath))
            {
                return null;
            }

            string normalizado = parsingPath.Trim().Trim('"');
            if (normalizado.StartsWith("shell:AppsFolder\\", StringComparison.OrdinalIgnoreCase))
            {
                string aumid = normalizado.Substring("shell:AppsFolder\\".Length).Trim();
                return string.IsNullOrWhiteSpace(aumid) ? null : aumid;
            }

            const string prefixoApps = "{4234D49B-0245-4DF3-B780-3893943456E1}";
            int idx = normalizado.IndexOf(prefixoApps, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // The search starts after the GUID, so later backslashes stay in the id:
                // "X{GUID}\A\B" yields "A\B".
                int indiceBarra = normalizado.IndexOf('\\', idx + prefixoApps.Length);
                // The check indiceBarra + 1 < Length rejects a path that ends right at the backslash,
                // so Substring never yields an empty id from it.
                if (indiceBarra >= 0 && indiceBarra + 1 < normalizado.Length)
                {
                    string aumid = normalizado.Substring(indiceBarra + 1).Trim();
                    return string.IsNullOrWhiteSpace(aumid) ? null : aumid;
                }
            }

            return null;
        }

        /// <summary>
        /// Follows a shortcut to its final target, through chains of shortcuts. Each hop is
        /// resolved by ObterDestinoLnkDireto. An existing .lnk result is followed further, and
        /// anything else is returned. Example: a.lnk points to b.lnk, which points to C:\app.exe.
        /// Iteration 0 adds a.lnk to visitados and continues with b.lnk; iteration 1 adds b.lnk and
        /// returns C:\app.exe. It returns null on a cycle, on a hop that resolves to nothing, or
        /// when the eighth hop still lands on an existing .lnk.
        /// </summary>
        internal static string? ObterDestinoLnk(string caminhoAtalho)
        {
            if (string.IsNullOrWhiteSpace(caminhoAtalho) ||
                !caminhoAtalho.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(caminhoAtalho))
            {
                return null;
            }

            // Normalizing the start path lets visitados compare full paths, so two spellings of
            // the same file count as one visit.
            string? destinoAtual = NormalizarDestinoAtalho(caminhoAtalho);
            if (string.IsNullOrWhiteSpace(destinoAtual))
            {
                return null;
            }

            HashSet<string> visitados = new(StringComparer.OrdinalIgnoreCase);
            for (int iteracao = 0; iteracao < 8; iteracao++)
            {
                // Add returns false for a path already seen, case-insensitively, which ends a loop
                // such as a.lnk pointing to b.lnk pointing back to a.lnk.
                if (!visitados.Add(destinoAtual))
                {
                    return null;
                }

                string? proximoDestino = ObterDestinoLnkDireto(destinoAtual);
                proximoDestino = NormalizarDestinoAtalho(proximoDestino);
                if (string.IsNullOrWhiteSpace(proximoDestino))
                {
                    return null;
                }

                // A target that ends in .lnk but does not exist on disk is returned as the
                // destination rather than followed.
                if (proximoDestino.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(proximoDestino))
                {
                    destinoAtual = proximoDestino;
                    continue;
                }

                return proximoDestino;
            }

            return null;
        }

        /// <summary>
        /// Resolves a single hop of a shortcut. The order is: the target parsing path through
        /// ObterTargetParsingPathLnkDireto (which loads the file again on its own), then GetPath
        /// with flag 0x00000004, then GetPath with flags 0, and last the TargetPath of a
        /// WScript.Shell shortcut through late binding. Every candidate is normalized and the first
        /// non-blank one wins. An exception anywhere in the ShellLink part skips straight to the
        /// WScript.Shell attempt.
        /// </summary>
        private static string? ObterDestinoLnkDireto(string caminhoAtalho)
        {
            if (!caminhoAtalho.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !File.Exists(caminhoAtalho))
            {
                return null;
            }

            object? shellLinkObj = null;
            try
            {
                shellLinkObj = new ShellLink();
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLinkObj).Load(caminhoAtalho, 0);
                IShellLinkW shellLink = (IShellLinkW)shellLinkObj;
                try
                {
                    shellLink.Resolve(IntPtr.Zero, 0x00000001);
                }
                catch
                {
                    // Resolve sem UI pode falhar em erros temporários; seguimos com caminho manual.
                }

                // Primeiro: Shell resolve target path via property store
                var targetParsingPath = ObterTargetParsingPathLnkDireto(caminhoAtalho);
                if (!string.IsNullOrWhiteSpace(targetParsingPath))
                {
                    var destinoShell = NormalizarDestinoAtalho(targetParsingPath);
                    if (!string.IsNullOrWhiteSpace(destinoShell))
                    {
                        return destinoShell;
                    }
                }

                // Obtem path principal do destino sem UI.
                StringBuilder resolvedPath = new(32768);
                // The buffer's capacity is passed as its size, so GetPath writes within the
                // StringBuilder's allocation.
                shellLink.GetPath(resolvedPath, resolvedPath.Capacity, IntPtr.Zero, 0x00000004);
                string? destino = NormalizarDestinoAtalho(resolvedPath.ToString());
                if (!string.IsNullOrWhiteSpace(destino))
                {
                    return destino;
                }

                // Clear resets the length but keeps the capacity, so the second GetPath call gets
                // the same buffer size.
                resolvedPath.Clear();
                shellLink.GetPath(resolvedPath, resolvedPath.Capacity, IntPtr.Zero, 0);
                destino = NormalizarDestinoAtalho(resolvedPath.ToString());
                if (!string.IsNullOrWhiteSpace(destino))
                {
                    return destino;
                }
            }
            catch
            {
                // ShellLink não disponível ou ficheiro corrompido.
            }
            finally
            {
                if (shellLinkObj != null)
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(shellLinkObj);
                    }
                    catch
                    {
                        // Ignorado.
                    }
                }
            }

            // Fallback com WScript.Shell, para contornar incompatibilidades de COM mais antigas.
            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered, which skips
                // this fallback.
                var tipoShell = Type.GetTypeFromProgID("WScript.Shell");
                if (tipoShell != null)
                {
                    object? shellObj = null;
                    object? atalho = null;
                    try
                    {
                        shellObj = Activator.CreateInstance(tipoShell);
                        if (shellObj != null)
                        {
                            // CreateShortcut is called on an existing .lnk path to read its stored
                            // properties; late binding is used because no typed interface is
                            // declared for this object.
                            atalho = tipoShell.InvokeMember(
                                "CreateShortcut",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null,
                                shellObj,
                                new object[] { caminhoAtalho });
                            if (atalho != null)
                            {
                                var valor = atalho.GetType().InvokeMember(
                                    "TargetPath",
                                    System.Reflection.BindingFlags.GetProperty,
                                    null,
                                    atalho,
                                    null);
                                var destino = NormalizarDestinoAtalho(valor?.ToString());
                                // The method returns here even when TargetPath is blank, which
                                // gives the same null as reaching the end.
                                return string.IsNullOrWhiteSpace(destino) ? null : destino;
                            }
                        }
                    }
                    finally
                    {
                        // IsComObject is checked first because FinalReleaseComObject throws for an
                        // object that is not a COM wrapper.
                        if (atalho != null && Marshal.IsComObject(atalho))
                        {
                            try
                            {
                                Marshal.FinalReleaseComObject(atalho);
                            }
                            catch
                            {
                                // Ignorado.
                            }
                        }

                        if (shellObj != null && Marshal.IsComObject(shellObj))
                        {
                            try
                            {
                                Marshal.FinalReleaseComObject(shellObj);
                            }
                            catch
                            {
                                // Ignorado.
                            }
                        }
                    }
                }
            }
            catch
            {
                // Sem fallback útil.
            }

            return null;
        }

        /// <summary>
        /// Normalizes a shortcut target. It trims whitespace and surrounding quotes, expands %VAR%
        /// environment variables, returns "shell:" and "::{" namespace targets unchanged, and
        /// otherwise makes the path absolute with Path.GetFullPath. Null or blank input, or an
        /// expansion that comes out blank, gives null. Example: "\"%SystemRoot%\\notepad.exe\""
        /// loses its quotes, then expands to the system folder followed by \notepad.exe.
        /// </summary>
        private static string? NormalizarDestinoAtalho(string? caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho))
            {
                return null;
            }

            string destino = Environment.ExpandEnvironmentVariables(caminho.Trim().Trim('"'));
            if (string.IsNullOrWhiteSpace(destino))
            {
                return null;
            }

            // Alvos canónicos (shell/namespace) não são caminhos de ficheiro reais.
            if (destino.StartsWith("shell:", StringComparison.OrdinalIgnoreCase) ||
                destino.StartsWith("::{", StringComparison.OrdinalIgnoreCase))
            {
                return destino;
            }

            try
            {
                // A relative path is resolved against the process's current directory. If
                // GetFullPath throws, for example on invalid characters, the expanded text is
                // returned as it is.
                return Path.GetFullPath(destino);
            }
            catch
            {
                // Preserva aliases/caminhos não reformatáveis.
                return destino;
            }
        }

        /// <summary>
        /// Produces a frozen 110×110 icon image for a shortcut, or null. It makes up to three
        /// attempts: SHGetFileInfo on the .lnk path, then ObterIconeExe on the resolved target when
        /// that is an existing .exe, then SHGetFileInfo on the link's ID list with SHGFI_PIDL. Any
        /// exception gives null.
        /// </summary>
        private static ImageSource? ObterIconeLnk(string caminhoAtalho)
        {
            try
            {
                if (!caminhoAtalho.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (!File.Exists(caminhoAtalho))
                {
                    return null;
                }

                var shfileInfo = new SHFILEINFO();
                var flagsShellIcon = 0x00000100u; // SHGFI_ICON
                var ok = SHGetFileInfo(caminhoAtalho, 0, ref shfileInfo, (uint)Marshal.SizeOf<SHFILEINFO>(), flagsShellIcon);
                // A zero return or a zero hIcon means the shell gave no icon, so the next attempt
                // is tried.
                if (ok != IntPtr.Zero && shfileInfo.hIcon != IntPtr.Zero)
                {
                    try
                    {
                        // The HICON from SHGetFileInfo belongs to the caller and is destroyed in
                        // the finally after conversion. Freeze makes the bitmap immutable so other
                        // threads can use it.
                        var icone = Imaging.CreateBitmapSourceFromHIcon(shfileInfo.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(110, 110));
                        icone.Freeze();
                        return icone;
                    }
                    finally
                    {
                        DestroyIcon(shfileInfo.hIcon);
                    }
                }

                // Se o ícone direto falhar, tentativa específica para executáveis.
                var destino = ObterDestinoLnk(caminhoAtalho);
                // Only an existing target ending in .exe is tried here; anything else moves on to
                // the ID list route.
                if (!string.IsNullOrWhiteSpace(destino) && File.Exists(destino) && destino.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    var iconeExe = ObterIconeExe(destino);
                    if (iconeExe != null)
                    {
                        return iconeExe;
                    }
                }

                // Alguns .lnk de apps Windows Store já trazem o alvo resolvido (targetParsingPath); o FileInfo retorna ficheiro vazio.
                // O IDList do ShellLink resolve o alvo direto e devolve o ícone completo da loja.
                var shellLink = (IShellLinkW)new ShellLink();
                IntPtr idlistPtr = IntPtr.Zero;
                try
                {
                    ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink).Load(caminhoAtalho, 0);
                    // The ID list is freed with FreeCoTaskMem and the ShellLink released in the
                    // finally below, also when null is returned early.
                    shellLink.GetIDList(out idlistPtr);
                    if (idlistPtr == IntPtr.Zero)
                    {
                        return null;
                    }

                    var ficheiroInfoById = new SHFILEINFO();
                    var okPorIdList = SHGetFileInfo(idlistPtr, 0, ref ficheiroInfoById, (uint)Marshal.SizeOf<SHFILEINFO>(), 0x00000108u); // SHGFI_ICON | SHGFI_PIDL
                    if (okPorIdList == IntPtr.Zero || ficheiroInfoById.hIcon == IntPtr.Zero)
                    {
                        return null;
                    }

                    try
                    {
                        var icone = Imaging.CreateBitmapSourceFromHIcon(ficheiroInfoById.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(110, 110));
                        icone.Freeze();
                        return icone;
                    }
                    finally
                    {
                        DestroyIcon(ficheiroInfoById.hIcon);
                    }
                }
                finally
                {
                    if (idlistPtr != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(idlistPtr);
                    }

                    try
                    {
                        Marshal.ReleaseComObject(shellLink);
                    }
                    catch
                    {
                        // Ignorado.
                    }
                }
            }
            catch
            {
                return null;
            }
        }

    /// <summary>
    /// Saves the configuration with a confirmation window. GuardarConfiguracaoInterna catches its
    /// own exceptions and reports them when mostrarMensagem is true, so this catch handles only
    /// what escapes that.
    /// </summary>
    private void GuardarButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            GuardarConfiguracaoInterna(mostrarMensagem: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes the configuration file. It creates the folder, stores the live slots into perfis
    /// under the active profile, builds a DadosConfiguracao from a copy of botoes, the theme, the
    /// active name and a new case-insensitive dictionary of the profiles, and overwrites the file
    /// with indented JSON. When mostrarMensagem is false, both success and failure are silent.
    /// </summary>
    private void GuardarConfiguracaoInterna(bool mostrarMensagem)
    {
        try
        {
            var pasta = Path.GetDirectoryName(ficheiroConfiguracao);
            if (!string.IsNullOrEmpty(pasta))
            {
                Directory.CreateDirectory(pasta);
            }

            // This must come before the snapshot so the active profile's entry holds the current
            // botoes, acoes and theme rather than what was stored at the last switch.
            GuardarPerfilAtualEmMemoria();

            var dados = new DadosConfiguracao
            {
                Botoes = (string[])botoes.Clone(),
                Tema = CorTema,
                PerfilAtivo = perfilAtivo,
                Perfis = new Dictionary<string, DadosPerfil>(perfis, StringComparer.OrdinalIgnoreCase)
            };

            File.WriteAllText(
                ficheiroConfiguracao,
                JsonSerializer.Serialize(dados, new JsonSerializerOptions { WriteIndented = true })
            );

            if (mostrarMensagem)
            {
                var saveWindow = new SaveConfirmationWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                saveWindow.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            if (mostrarMensagem)
            {
                MessageBox.Show(
                    LanguageManager.T("Não foi possível guardar a configuração.", "The configuration could not be saved.") + "\n\n" + ex.Message,
                    NomeArranqueWindows,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }

    // ════════════════ RESET PARA ESTADO DE FÁBRICA ════════════════
    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Resets all profiles after confirmation; if the dialog result is anything other than
        // true, nothing changes. The current theme is kept. Each name in NomesPerfis gets an empty
        // nine-slot button array with that theme, and any other entries in perfis are dropped.
        // WORK becomes active, the live slots are cleared, and the theme, menu and buttons are
        // refreshed before a silent save.
        var resetWindow = new ResetConfirmationWindow(MacropadVersionManager.ButtonCount) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        if (resetWindow.ShowDialog() != true)
        {
            return;
        }

        // The theme is captured before perfis is cleared so that it survives the reset.
        string tema = CorTema;

        perfis.Clear();
        foreach (var nomePerfil in NomesPerfis)
        {
            perfis[nomePerfil] = new DadosPerfil
            {
                Botoes = new string[9],
                Tema = tema
            };
        }
        perfilAtivo = "WORK";
        Array.Clear(botoes);
        acoes = new IntegrationAction[9];

        AplicarTema(tema);
        CriarMenuPerfis();
        AtualizarBotoes();
        // Saving silently makes the reset persist without a confirmation window.
        GuardarConfiguracaoInterna(mostrarMensagem: false);
    }

    // ═══════════════ PERFIS ═══════════════
    private void ProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the profile menu centred over the window.
        ProfilesMenu.PlacementTarget = this;
        ProfilesMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Center;
        ProfilesMenu.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds the profile menu from NomesPerfis, with one checkable item per name, checked when
    /// it matches perfilAtivo case-insensitively. Items for profiles that are not available stay
    /// enabled but are dimmed to 0.58 opacity, get a " · PRO" suffix and a tooltip. Because they
    /// stay enabled, a click on them still reaches Perfil_Click, which shows the PRO prompt. Items
    /// are recreated on each call, so the Click handler is attached only to the new items.
    /// </summary>
    private void CriarMenuPerfis()
    {
        ProfilesMenu.Items.Clear();

        foreach (var nomePerfil in NomesPerfis)
        {
            bool disponivel = PerfilDisponivel(nomePerfil);
            var item = new MenuItem
            {
                Header = disponivel ? ObterNomePerfil(nomePerfil) : ObterNomePerfil(nomePerfil) + " · PRO",
                Tag = nomePerfil,
                IsCheckable = true,
                IsEnabled = true,
                Opacity = disponivel ? 1 : .58,
                IsChecked = nomePerfil.Equals(perfilAtivo, StringComparison.OrdinalIgnoreCase),
                Style = (Style)FindResource("ProfileMenuItem")
            };

            if (!disponivel)
            {
                item.ToolTip = LanguageManager.T("Disponível na versão PRO", "Available in the PRO version");
            }

            item.Click += Perfil_Click;
            ProfilesMenu.Items.Add(item);
        }

        // The button tooltip shows the localized name of the active profile.
        ProfilesButton.ToolTip = LanguageManager.T("Perfil atual: " + ObterNomePerfil(perfilAtivo), "Current profile: " + ObterNomePerfil(perfilAtivo));
    }

    /// <summary>
    /// Maps the four known profile keys to localized display names, Portuguese first and English
    /// second in LanguageManager.T. The match is case-sensitive, so any other key, including
    /// "work", is shown as it is.
    /// </summary>
    private string ObterNomePerfil(string nome) => nome switch
    {
        "WORK" => LanguageManager.T("TRABALHO", "WORK"),
        "GAMING" => LanguageManager.T("JOGOS", "GAMES"),
        "MUSIC" => LanguageManager.T("MÚSICA", "MUSIC"),
        "OFFICE" => LanguageManager.T("ESCRITÓRIO", "OFFICE"),
        _ => nome
    };

    /// <summary>
    /// Switches profile from a menu click. Items without a string tag are ignored, unavailable
    /// profiles show the PRO prompt, and the active profile is a no-op. Otherwise it saves the live
    /// slots into perfis, switches, loads the new profile, rebuilds the menu, refreshes the buttons
    /// and saves silently; ExecutarLayer uses the same sequence.
    /// </summary>
    private void Perfil_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not string perfil)
        {
            return;
        }

        if (!PerfilDisponivel(perfil))
        {
            MostrarFuncaoPro();
            return;
        }

        if (perfil.Equals(perfilAtivo, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Saving before perfilAtivo changes is required; done after, the old profile's edits would
        // be written under the new name.
        GuardarPerfilAtualEmMemoria();
        perfilAtivo = perfil;
        CarregarPerfilAtivo();
        CriarMenuPerfis();
        AtualizarBotoes();
        GuardarConfiguracaoInterna(mostrarMensagem: false);
    }

    /// <summary>
    /// Snapshots the live slots and theme into perfis under perfilAtivo, replacing the previous
    /// entry. The arrays are cloned so that later edits to botoes or acoes do not alter the saved
    /// profile. Clone is shallow, so the IntegrationAction objects themselves are shared.
    /// </summary>
    private void GuardarPerfilAtualEmMemoria()
    {
        perfis[perfilAtivo] = new DadosPerfil
        {
            Botoes = (string[])botoes.Clone(),
            Tema = CorTema,
            Acoes = (IntegrationAction[])acoes.Clone()
        };
    }

    /// <summary>
    /// Loads the active profile into the live slots, creating and storing an empty profile when the
    /// name is missing. Buttons are copied up to the shorter of the two lengths, with null entries
    /// turned into "". Slots beyond a shorter saved array stay null from Array.Clear. acoes is
    /// reset to nine nulls and filled with at most nine saved actions. A blank theme falls back to
    /// "#00AFFF".
    /// </summary>
    private void CarregarPerfilAtivo()
    {
        if (!perfis.TryGetValue(perfilAtivo, out var perfil))
        {
            perfil = new DadosPerfil();
            perfis[perfilAtivo] = perfil;
        }

        Array.Clear(botoes);
        if (perfil.Botoes != null)
        {
            for (int i = 0; i < botoes.Length && i < perfil.Botoes.Length; i++)
            {
                botoes[i] = perfil.Botoes[i] ?? "";
            }
        }

        acoes = new IntegrationAction[9];
        if (perfil.Acoes != null)
        {
            Array.Copy(perfil.Acoes, acoes, Math.Min(perfil.Acoes.Length, acoes.Length));
        }

        AplicarTema(string.IsNullOrWhiteSpace(perfil.Tema) ? "#00AFFF" : perfil.Tema);
    }

    /// <summary>
    /// Loads the configuration file in one of three shapes: a DadosConfiguracao with Perfis, an
    /// older DadosConfiguracao with only Botoes and Tema, or a plain JSON array of strings. A
    /// missing or blank file leaves the state unchanged. The outer catch swallows every error, so a
    /// corrupt file also leaves the current state as it was.
    /// </summary>
    private void CarregarConfiguracao()
    {
        try
        {
            if (!File.Exists(ficheiroConfiguracao))
            {
                return;
            }

            var jsonTexto = File.ReadAllText(ficheiroConfiguracao);
            if (string.IsNullOrWhiteSpace(jsonTexto))
            {
                return;
            }

            string?[]? legado = null;
            try
            {
                var dados = JsonSerializer.Deserialize<DadosConfiguracao>(jsonTexto);
                // An object counts only if it has Botoes or a Tema; otherwise, or when
                // deserializing throws (as with a JSON array), the legacy string-array parse below
                // is tried.
                if (dados != null && (dados.Botoes != null || !string.IsNullOrWhiteSpace(dados.Tema)))
                {
                    if (dados.Perfis != null && dados.Perfis.Count > 0)
                    {
                        perfis.Clear();
                        DadosPerfil? custom = null;
                        DadosPerfil? globalPerfil = null;
                        // A missing saved active name becomes "", which matches none of the keys
                        // tested below.
                        string? perfilGuardado = dados.PerfilAtivo ?? string.Empty;
                        foreach (var pair in dados.Perfis)
                        {
                            // CUSTOM is held aside rather than stored under its own name, because
                            // it may replace WORK below.
                            if (pair.Key.Equals("CUSTOM", StringComparison.OrdinalIgnoreCase))
                            {
                                custom = pair.Value ?? new DadosPerfil();
                                continue;
                            }

                            // OBS, DISCORD and SPOTIFY entries are dropped, unless one of them was
                            // the saved active profile; that one is kept as globalPerfil.
                            if (pair.Key.Equals("OBS", StringComparison.OrdinalIgnoreCase) ||
                                pair.Key.Equals("DISCORD", StringComparison.OrdinalIgnoreCase) ||
                                pair.Key.Equals("SPOTIFY", StringComparison.OrdinalIgnoreCase))
                            {
                                if (pair.Key.Equals(perfilGuardado, StringComparison.OrdinalIgnoreCase))
                                {
                                    globalPerfil = pair.Value ?? new DadosPerfil();
                                }

                                continue;
                            }

                            // Only keys that match a name in NomesPerfis are kept; they are stored
                            // with the key as written in the file.
                            if (Array.Exists(NomesPerfis, nome => nome.Equals(pair.Key, StringComparison.OrdinalIgnoreCase)))
                            {
                                perfis[pair.Key] = pair.Value ?? new DadosPerfil();
                            }
                        }

                        // Perfil externo antigo foi removido; o estado global actual continua no WORK.
                        bool perfilCustomAtivo = dados.PerfilAtivo?.Equals("CUSTOM", StringComparison.OrdinalIgnoreCase) ?? false;
                        // Migration order: a saved active OBS/DISCORD/SPOTIFY profile replaces
                        // WORK. Otherwise CUSTOM replaces WORK when CUSTOM was active or when no
                        // WORK entry exists. Example: a file with WORK and CUSTOM and active
                        // CUSTOM gives WORK the CUSTOM contents.
                        if (globalPerfil != null)
                        {
                            perfis["WORK"] = globalPerfil;
                        }
                        else if (custom != null)
                        {
                            // Mantém o estado anterior: se WORK já existe e o CUSTOM estava ativo, usa CUSTOM; caso contrário, usa o WORK que exista.
                            if (perfilCustomAtivo || !perfis.ContainsKey("WORK"))
                            {
                                perfis["WORK"] = custom;
                            }
                        }

                        // The saved name is upper-cased to match the profile keys; an unavailable
                        // name falls back to WORK.
                        perfilAtivo = PerfilDisponivel(perfilGuardado) ? perfilGuardado.ToUpperInvariant() : "WORK";
                        CarregarPerfilAtivo();
                        return;
                    }

                    // Older shape without profiles: fill the buttons, apply the theme and record
                    // both as the active profile.
                    if (dados.Botoes != null)
                    {
                        for (int i = 0; i < botoes.Length && i < dados.Botoes.Length; i++)
                        {
                            botoes[i] = dados.Botoes[i] ?? "";
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(dados.Tema))
                        AplicarTema(dados.Tema);

                    GuardarPerfilAtualEmMemoria();
                    return;
                }
            }
            catch
            {
                // ignora e tenta JSON antigo
            }

            // A failure here is caught by the outer catch and leaves the state unchanged.
            legado = JsonSerializer.Deserialize<string[]>(jsonTexto);
            if (legado == null)
            {
                return;
            }

            for (int i = 0; i < botoes.Length && i < legado.Length; i++)
            {
                botoes[i] = legado[i] ?? "";
            }

            // Recording the legacy buttons into perfis means the next save writes them in the
            // profile format.
            GuardarPerfilAtualEmMemoria();
        }
        catch (Exception)
        {
        }
    }

    // Executa a ação do botão numero 'numeroBotao' (de 1 a 9).
    public void ExecutarBotao(int numeroBotao)
    {
        // An integration in the slot takes precedence over the text action. It runs
        // fire-and-forget and only when IsPro is set, so in FREE such a press does nothing, even
        // when the slot also has text. Text actions run synchronously through ExecutarAcao.
        if (numeroBotao < 1 || numeroBotao > 9)
        {
            return;
        }

        string valorAcao = botoes[numeroBotao - 1];
        IntegrationAction? integration = acoes[numeroBotao - 1];
        if (integration != null)
        {
            if (MacropadVersionManager.IsPro)
            {
                _ = ExecutarIntegracaoAsync(integration);
            }
            return;
        }
        if (string.IsNullOrWhiteSpace(valorAcao))
        {
            return;
        }

        // This is checked before the action runs so that the buttons can be refreshed afterwards
        // to show the new recording state.
        bool iniciarOuPararGravacao = valorAcao.Equals("SCREEN|RECORD_TOGGLE", StringComparison.OrdinalIgnoreCase);
        ExecutarAcao(valorAcao);

        if (iniciarOuPararGravacao)
        {
            AtualizarBotoes();
        }
    }

    // ═══════════════ INTEGRATIONS (OBS / DISCORD / SPOTIFY) ═══════════════
    private async Task ExecutarIntegracaoAsync(IntegrationAction integration)
    {
        // Dispatches an integration by Type, case-insensitively. MULTI_ACTION and SMART_BUTTON go
        // to the step runner, LAYER switches profile on the current thread, and OBS goes to
        // ObsWebSocketClient. Every other type runs ExecutarIntegracaoDesktop on the thread pool.
        // Any exception is shown as a warning through Dispatcher.BeginInvoke, titled with the
        // upper-cased type or "INTEGRATION" when the type is blank.
        try
        {
            // O wrapper recusa integrações em contexto FREE;
            // se chegarmos aqui é porque estamos em PRO.
            if (string.Equals(integration.Type, "MULTI_ACTION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(integration.Type, "SMART_BUTTON", StringComparison.OrdinalIgnoreCase))
            {
                await ExecutarMultiActionAsync(integration);
                return;
            }

            if (string.Equals(integration.Type, "LAYER", StringComparison.OrdinalIgnoreCase))
            {
                ExecutarLayer(integration);
                return;
            }

            if (string.Equals(integration.Type, "OBS", StringComparison.OrdinalIgnoreCase))
            {
                await ObsWebSocketClient.ExecuteAsync(integration);
                return;
            }

            // Task.Run keeps the desktop work, which may block, off the calling thread.
            await Task.Run(() => ExecutarIntegracaoDesktop(integration));
        }
        catch (Exception ex)
        {
            var tipo = string.IsNullOrWhiteSpace(integration.Type) ? "INTEGRATION" : integration.Type.ToUpperInvariant();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show($"{tipo}: {ex.Message}", NomeArranqueWindows, MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }
    }

    /// <summary>
    /// Switches profile from a LAYER command. layer1 to layer4 map to fixed profiles; next and
    /// previous step through NomesPerfis with wrap-around. Example with four names and the active
    /// one at index 0: previous gives (0 − 1 + 4) % 4 = 3. An active name not found in the list
    /// gives FindIndex −1, which Math.Max turns into 0. Unknown commands are ignored. The switch
    /// itself follows the same checks and sequence as Perfil_Click.
    /// </summary>
    private void ExecutarLayer(IntegrationAction integration)
    {
        var comando = (integration.Command ?? string.Empty).Trim().ToLowerInvariant();
        int indiceAtual = Math.Max(0, Array.FindIndex(NomesPerfis, p => p.Equals(perfilAtivo, StringComparison.OrdinalIgnoreCase)));
        var alvo = comando switch
        {
            "layer1" => "WORK",
            "layer2" => "GAMING",
            "layer3" => "OFFICE",
            "layer4" => "MUSIC",
            "next" or "previous" => NomesPerfis[(indiceAtual + (comando == "next" ? 1 : -1) + NomesPerfis.Length) % NomesPerfis.Length],
            _ => null
        };

        if (alvo == null)
        {
            return;
        }

        if (!PerfilDisponivel(alvo))
        {
            MostrarFuncaoPro();
            return;
        }

        if (alvo.Equals(perfilAtivo, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        GuardarPerfilAtualEmMemoria();
        perfilAtivo = alvo;
        CarregarPerfilAtivo();
        CriarMenuPerfis();
        AtualizarBotoes();
        GuardarConfiguracaoInterna(mostrarMensagem: false);
    }

    /// <summary>
    /// Runs a stored sequence of steps. It needs PRO and Parameters; the JSON comes from "steps",
    /// or from "single" for a SMART_BUTTON without "steps". Invalid or null JSON ends it silently.
    /// At most the first 20 steps run, in order, each awaited before the next. A DELAY step is
    /// clamped to 0.1–3600 seconds, so 0 waits 100 ms and 5000 waits one hour.
    /// </summary>
    private async Task ExecutarMultiActionAsync(IntegrationAction integration)
    {
        if (!MacropadVersionManager.IsPro)
        {
            return;
        }

        if (integration.Parameters == null)
        {
            return;
        }

        string? stepsJson = null;
        // TryGetValue leaves stepsJson null when "steps" is missing, which lets the "single"
        // lookup fill it.
        if (!integration.Parameters.TryGetValue("steps", out stepsJson) && string.Equals(integration.Type, "SMART_BUTTON", StringComparison.OrdinalIgnoreCase))
        {
            integration.Parameters.TryGetValue("single", out stepsJson);
        }
        if (string.IsNullOrWhiteSpace(stepsJson))
        {
            return;
        }

        List<MultiActionStep>? steps;
        try
        {
            steps = JsonSerializer.Deserialize<List<MultiActionStep>>(stepsJson);
        }
        catch
        {
            return;
        }

        if (steps == null)
        {
            return;
        }

        foreach (var step in steps.Take(20))
        {
            if (string.Equals(step.Kind, "DELAY", StringComparison.OrdinalIgnoreCase))
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(step.DelaySeconds, 0.1, 3600)));
            }
            else if (step.Integration != null)
            {
                // Nested MULTI_ACTION and SMART_BUTTON steps are skipped, so a sequence cannot
                // start another sequence.
                if (!string.Equals(step.Integration.Type, "MULTI_ACTION", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(step.Integration.Type, "SMART_BUTTON", StringComparison.OrdinalIgnoreCase))
                    await ExecutarIntegracaoAsync(step.Integration);
            }
            else if (!string.IsNullOrWhiteSpace(step.Action))
            {
                // A ação SCREEN|RECORD_TOGGLE só funciona na thread UI.
                if (step.Action.Equals("SCREEN|RECORD_TOGGLE", StringComparison.OrdinalIgnoreCase))
                {
                    // The recording toggle runs directly on the current thread, and the button
                    // refresh is queued to the UI thread through Dispatcher.
                    ExecutarAcao(step.Action);
                    await Dispatcher.InvokeAsync(AtualizarBotoes);
                }
                else
                {
                    // Other actions run on the thread pool and are awaited, so the order of steps
                    // is kept.
                    await Task.Run(() => ExecutarAcao(step.Action));
                }
            }
        }
    }

    /// <summary>
    /// Performs desktop integrations, with the type upper-cased and the command lower-cased after
    /// trimming. For SPOTIFY, "open" launches the "spotify:" URI or the app, and any other command
    /// goes to ExecutarComandoMultimedia. For DISCORD, "open" launches its URI, and other commands
    /// become key chords passed with three Discord process names. APP_CONTROL, APP_AUDIO (given the
    /// "process" parameter) and MOUSE_CONTROL are delegated. An unknown type or Discord command
    /// throws, and ExecutarIntegracaoAsync shows the exception as a warning.
    /// </summary>
    private static void ExecutarIntegracaoDesktop(IntegrationAction integration)
    {
        var tipo = (integration.Type ?? string.Empty).Trim().ToUpperInvariant();
        var comando = (integration.Command ?? string.Empty).Trim().ToLowerInvariant();

        switch (tipo)
        {
            case "SPOTIFY":
                if (comando == "open") { AbrirUriOuAplicacao("spotify:", "Spotify"); return; }
                ExecutarComandoMultimedia(comando);
                break;

            case "DISCORD":
                // The key chord is chosen before ExecutarAtalhoNaAplicacao is called, so an
                // unknown command throws before that call runs.
                if (comando == "open") AbrirUriOuAplicacao("discord://-/channels/@me", "Discord");
                else ExecutarAtalhoNaAplicacao(["Discord", "DiscordPTB", "DiscordCanary"],
                    comando switch {
                        "mute" => "CTRL+SHIFT+M", "deafen" => "CTRL+SHIFT+D",
                        "quick_switcher" => "CTRL+K", "members" => "CTRL+U", "pins" => "CTRL+P",
                        _ => throw new InvalidOperationException(LanguageManager.T("Ação Discord desconhecida.", "Unknown Discord action."))}, LanguageManager.T("O Discord não está em execução.", "Discord is not running."));
                break;

            case "APP_CONTROL":
                ExecutarAppControl(integration, comando);
                break;

            case "APP_AUDIO":
                // ObterParametroIntegracao supplies the "process" parameter that names the target
                // application for the audio command.
                AppAudioController.Execute(ObterParametroIntegracao(integration, "process"), comando);
                break;

            case "MOUSE_CONTROL":
                ExecutarMouseControl(comando);
                break;

            default:
                // Thrown here, the exception reaches ExecutarIntegracaoAsync, which shows it as a
                // warning.
                throw new InvalidOperationException(LanguageManager.T("Tipo de integração desconhecido.", "Unknown integration type."));
        }
    }

}
}
