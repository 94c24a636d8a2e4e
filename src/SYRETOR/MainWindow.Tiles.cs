/*
 * Decides how one action tile is drawn. AtualizarBotao takes the tile's action string and an
 * optional IntegrationAction, and styles five controls passed in by the caller: the empty
 * placeholder, the configured panel, an Image, a TextBlock and a Windows-logo Grid. Each call
 * first resets those controls to a neutral baseline. It then walks an ordered chain of checks:
 * integration type first, then action-string prefixes, exact names and shortcut patterns. The
 * first match styles the controls and returns, and any action left unmatched is shown as plain
 * text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using ScreenRecorderLib;
using System.Windows.Automation;

namespace SYRETOR
{
    public partial class MainWindow : Window
    {
        
        /// <summary>
        /// The same controls are reused on every refresh. Any property one branch sets would carry
        /// over into the next call unless the reset block below restores it first. Only the first
        /// matching check in the chain below applies, so the order of the checks decides which look
        /// wins.
        /// </summary>
        private static void AtualizarBotao(string acao, IntegrationAction integration, UIElement vazio, UIElement configurado, Image icone, TextBlock texto, Grid winLogo)
        {
            // Normalising null to an empty string lets every StartsWith, EndsWith and Equals check
            // below run without a null guard.
            acao ??= "";
            // A tile counts as configured when it has an integration or a non-blank action. An
            // action of only spaces is treated the same as no action and shows the placeholder.
            bool acaoConfigurada = integration != null || !string.IsNullOrWhiteSpace(acao);
            vazio.Visibility = acaoConfigurada ? Visibility.Collapsed : Visibility.Visible;
            configurado.Visibility = acaoConfigurada ? Visibility.Visible : Visibility.Collapsed;
            // The logo Grid is shown only by the WIN + branch, so hiding it here keeps it from
            // staying visible after the tile is given another action.
            winLogo.Visibility = Visibility.Collapsed; // sempre oculta a logo do Windows por padrão
            winLogo.Margin = new Thickness(0);
            // Source, Tag, size and margin are cleared so that an icon, a favicon URL or an offset
            // left from an earlier call cannot leak into a tile that now uses only text.
            icone.Source = null;
            icone.Tag = null;
            icone.Visibility = Visibility.Collapsed;
            // NaN restores automatic sizing, undoing the fixed pixel sizes that the branches below
            // assign.
            icone.Width = double.NaN; icone.Height = double.NaN;
            icone.Margin = new Thickness(0);
            // Reset padrão do texto
            texto.Text = "";
            texto.Visibility = Visibility.Collapsed;
            // These values match the final fallback style, so a branch that sets only some
            // properties inherits a known font, size, weight and colour.
            texto.FontFamily = new FontFamily("Segoe UI");
            texto.FontSize = 18;
            texto.FontWeight = FontWeights.Bold;
            texto.Foreground = Brushes.White;
            texto.Width = double.NaN; texto.Height = double.NaN; texto.MinHeight = 0;
            texto.Margin = new Thickness(0);
            // Clears any TranslateTransform left by the LINK, multimedia or FOLDER branches, which
            // nudge the glyph downward.
            texto.RenderTransform = Transform.Identity;
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.TextAlignment = TextAlignment.Center;
            // For an unconfigured tile only the placeholder stays visible, and the icon and text
            // stay hidden and empty.
            if (!acaoConfigurada) return;

            if (integration != null)
            {
                // APP_AUDIO always returns from this block, even when both its icon and its label
                // are missing. In that case the configured panel shows nothing.
                if (string.Equals(integration.Type, "APP_AUDIO", StringComparison.OrdinalIgnoreCase))
                {
                    // Both the icon and the label are optional. Each is shown only when its helper
                    // returns something non-null or non-blank.
                    ImageSource appIcone = ObterIconeAppAudio(integration);
                    if (appIcone != null)
                    {
                        icone.Source = appIcone;
                        icone.Visibility = Visibility.Visible;
                        icone.Width = 52;
                        icone.Height = 52;
                        icone.Stretch = Stretch.Uniform;
                        icone.HorizontalAlignment = HorizontalAlignment.Center;
                        icone.VerticalAlignment = VerticalAlignment.Center;
                        icone.Margin = new Thickness(0, 1, 0, 1);
                    }

                    string appRotulo = ObterRotuloIntegracao(integration);
                    if (!string.IsNullOrWhiteSpace(appRotulo))
                    {
                        texto.Visibility = Visibility.Visible;
                        texto.Text = appRotulo;
                        texto.FontFamily = new FontFamily("Segoe UI");
                        texto.FontSize = 10.5;
                        texto.FontWeight = FontWeights.SemiBold;
                        texto.Foreground = Brushes.White;
                        // A fixed 104-pixel width with NoWrap and CharacterEllipsis keeps a long
                        // label on one line, cut with an ellipsis, under the 52-pixel icon.
                        texto.Width = 104;
                        texto.Height = 22;
                        texto.MinHeight = 22;
                        texto.TextTrimming = TextTrimming.CharacterEllipsis;
                        texto.TextWrapping = TextWrapping.NoWrap;
                        texto.HorizontalAlignment = HorizontalAlignment.Center;
                        texto.VerticalAlignment = VerticalAlignment.Center;
                        texto.TextAlignment = TextAlignment.Center;
                        texto.Margin = new Thickness(0);
                    }
                    return;
                }

                // APP_CONTROL uses the same layout as APP_AUDIO, with a different icon source. It
                // likewise returns even when nothing could be shown.
                if (string.Equals(integration.Type, "APP_CONTROL", StringComparison.OrdinalIgnoreCase))
                {
                    ImageSource appControlIcone = ObterIconeAppControl(integration);
                    if (appControlIcone != null)
                    {
                        icone.Source = appControlIcone;
                        icone.Visibility = Visibility.Visible;
                        icone.Width = 52;
                        icone.Height = 52;
                        icone.Stretch = Stretch.Uniform;
                        icone.HorizontalAlignment = HorizontalAlignment.Center;
                        icone.VerticalAlignment = VerticalAlignment.Center;
                        icone.Margin = new Thickness(0, 1, 0, 1);
                    }

                    string appControlRotulo = ObterRotuloIntegracao(integration);
                    if (!string.IsNullOrWhiteSpace(appControlRotulo))
                    {
                        texto.Visibility = Visibility.Visible;
                        texto.Text = appControlRotulo;
                        texto.FontFamily = new FontFamily("Segoe UI");
                        texto.FontSize = 10.5;
                        texto.FontWeight = FontWeights.SemiBold;
                        texto.Foreground = Brushes.White;
                        texto.Width = 104;
                        texto.Height = 22;
                        texto.MinHeight = 22;
                        texto.TextTrimming = TextTrimming.CharacterEllipsis;
                        texto.TextWrapping = TextWrapping.NoWrap;
                        texto.HorizontalAlignment = HorizontalAlignment.Center;
                        texto.VerticalAlignment = VerticalAlignment.Center;
                        texto.TextAlignment = TextAlignment.Center;
                        texto.Margin = new Thickness(0);
                    }
                    return;
                }

                // MOUSE_CONTROL is the one integration whose icon is made directly by
                // CriarIconeMouseControl, with no null check. It is 50 pixels rather than 52.
                if (string.Equals(integration.Type, "MOUSE_CONTROL", StringComparison.OrdinalIgnoreCase))
                {
                    icone.Source = CriarIconeMouseControl();
                    icone.Visibility = Visibility.Visible;
                    icone.Width = 50;
                    icone.Height = 50;
                    icone.Stretch = Stretch.Uniform;
                    icone.HorizontalAlignment = HorizontalAlignment.Center;
                    icone.VerticalAlignment = VerticalAlignment.Center;
                    icone.Margin = new Thickness(0, 1, 0, 1);

                    string mouseRotulo = ObterRotuloIntegracao(integration);
                    if (!string.IsNullOrWhiteSpace(mouseRotulo))
                    {
                        texto.Visibility = Visibility.Visible;
                        texto.Text = mouseRotulo;
                        texto.FontFamily = new FontFamily("Segoe UI");
                        texto.FontSize = 10.5;
                        texto.FontWeight = FontWeights.SemiBold;
                        texto.Foreground = Brushes.White;
                        texto.Width = 104;
                        texto.Height = 22;
                        texto.MinHeight = 22;
                        texto.TextTrimming = TextTrimming.CharacterEllipsis;
                        texto.TextWrapping = TextWrapping.NoWrap;
                        texto.HorizontalAlignment = HorizontalAlignment.Center;
                        texto.VerticalAlignment = VerticalAlignment.Center;
                        texto.TextAlignment = TextAlignment.Center;
                        texto.Margin = new Thickness(0);
                    }
                    return;
                }

                // For any other integration type, the tile returns only when ObterIconeIntegracao
                // yields an icon. With a null icon, the code falls through to the action-string
                // checks below. For example, an integration of an unknown type paired with an
                // empty action ends in the final plain-text fallback with empty text.
                ImageSource integracaoIcone = ObterIconeIntegracao(integration.Type);
                if (integracaoIcone != null)
                {
                    icone.Source = integracaoIcone;
                    icone.Visibility = Visibility.Visible;
                    icone.Width = 54;
                    icone.Height = 54;
                    icone.Stretch = Stretch.Uniform;
                    icone.HorizontalAlignment = HorizontalAlignment.Center;
                    icone.VerticalAlignment = VerticalAlignment.Center;
                    icone.Margin = new Thickness(0, 2, 0, 1);

                    // The label is looked up only after an icon was found, so an integration with
                    // a label but no icon never shows that label here.
                    string integracaoRotulo = ObterRotuloIntegracao(integration);
                    if (!string.IsNullOrWhiteSpace(integracaoRotulo))
                    {
                        texto.Visibility = Visibility.Visible;
                        texto.Text = integracaoRotulo;
                        texto.FontFamily = new FontFamily("Segoe UI");
                        // This branch uses slightly larger text than the other integration types
                        // (11 instead of 10.5), in a 100-pixel-wide box.
                        texto.FontSize = 11;
                        texto.FontWeight = FontWeights.SemiBold;
                        texto.Foreground = Brushes.White;
                        texto.Width = 100;
                        texto.Height = 22;
                        texto.MinHeight = 22;
                        texto.TextTrimming = TextTrimming.CharacterEllipsis;
                        texto.TextWrapping = TextWrapping.NoWrap;
                        texto.HorizontalAlignment = HorizontalAlignment.Center;
                        texto.VerticalAlignment = VerticalAlignment.Center;
                        texto.TextAlignment = TextAlignment.Center;
                        texto.Margin = new Thickness(0, 0, 0, 0);
                    }
                    return;
                }
            }

            // TEXT| tiles always show the same bilingual caption rather than any part of the
            // stored text. The caption gets the smallest font size here, 9.5.
            if (acao.StartsWith("TEXT|", StringComparison.OrdinalIgnoreCase))
            {
                icone.Source = CriarIconeTextSnippets();
                icone.Visibility = Visibility.Visible;
                icone.Width = 50;
                icone.Height = 50;
                icone.Stretch = Stretch.Uniform;
                icone.HorizontalAlignment = HorizontalAlignment.Center;
                icone.VerticalAlignment = VerticalAlignment.Center;
                icone.Margin = new Thickness(0, 1, 0, 1);

                texto.Visibility = Visibility.Visible;
                // The two arguments are the Portuguese and English forms of the same caption.
                texto.Text = LanguageManager.T("TEXTO / FRASES", "TEXT / SNIPPETS");
                texto.FontFamily = new FontFamily("Segoe UI");
                texto.FontSize = 9.5;
                texto.FontWeight = FontWeights.SemiBold;
                texto.Foreground = Brushes.White;
                texto.Width = 104;
                texto.Height = 22;
                texto.MinHeight = 22;
                texto.TextTrimming = TextTrimming.CharacterEllipsis;
                texto.TextWrapping = TextWrapping.NoWrap;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextAlignment = TextAlignment.Center;
                texto.Margin = new Thickness(0);
                return;
            }

            // The four command kinds share one layout. KEY| hotkeys then get a larger icon that is
            // pulled up and a smaller caption, while CMD, PS and OPEN get a fixed word as their
            // caption.
            if (acao.StartsWith("CMD|", StringComparison.OrdinalIgnoreCase) ||
                acao.StartsWith("PS|", StringComparison.OrdinalIgnoreCase) ||
                acao.StartsWith("KEY|", StringComparison.OrdinalIgnoreCase) ||
                acao.StartsWith("OPEN|", StringComparison.OrdinalIgnoreCase))
            {
                bool ehHotkey = acao.StartsWith("KEY|", StringComparison.OrdinalIgnoreCase);
                // ObterIconeComandoPersonalizado receives the whole action, prefix included. Its
                // result is assigned without a null check.
                icone.Source = ObterIconeComandoPersonalizado(acao);
                icone.Visibility = Visibility.Visible;
                icone.Width = ehHotkey ? 58 : 44;
                icone.Height = ehHotkey ? 58 : 44;
                icone.Stretch = Stretch.Uniform;
                icone.HorizontalAlignment = HorizontalAlignment.Center;
                icone.VerticalAlignment = VerticalAlignment.Center;
                // The -8 top margin pulls the hotkey icon up to make room for the key caption
                // beneath it.
                icone.Margin = ehHotkey ? new Thickness(0, -8, 0, 0) : new Thickness(0, 0, 0, 0);

                string rotulo;
                if (ehHotkey)
                {
                    // The caption is the text after the four-character "KEY|" prefix. The regex
                    // puts exactly one space on each side of every plus sign. For example,
                    // "KEY|ctrl+shift+ s" becomes "ctrl + shift + s".
                    rotulo = acao.Substring(4).Trim();
                    // A KEY| action with nothing after the prefix still gets a visible caption
                    // instead of an empty box.
                    if (string.IsNullOrWhiteSpace(rotulo)) rotulo = "KEYS";
                    else rotulo = Regex.Replace(rotulo, @"\s*\+\s*", " + ");
                }
                else if (acao.StartsWith("PS|", StringComparison.OrdinalIgnoreCase))
                {
                    rotulo = "POWERSHELL";
                }
                else if (acao.StartsWith("OPEN|", StringComparison.OrdinalIgnoreCase))
                {
                    rotulo = "WINDOWS";
                }
                else
                {
                    rotulo = "CMD";
                }

                texto.Visibility = Visibility.Visible;
                texto.Text = rotulo;
                texto.FontFamily = new FontFamily("Segoe UI");
                // Hotkey captions shrink to 9 points once they pass 12 characters and use 11
                // otherwise. Other command captions use 13. For example, "ctrl + shift + s" has 16
                // characters and so gets 9, while the fallback "KEYS" gets 11.
                texto.FontSize = ehHotkey ? (rotulo.Length > 12 ? 9 : 11) : 13;
                texto.FontWeight = FontWeights.Bold;
                texto.Foreground = Brushes.White;
                texto.Width = ehHotkey ? 108 : 180;
                texto.Height = ehHotkey ? 19 : 30;
                texto.MinHeight = ehHotkey ? 19 : 0;
                texto.TextTrimming = TextTrimming.CharacterEllipsis;
                texto.TextWrapping = TextWrapping.NoWrap;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextAlignment = TextAlignment.Center;
                // A hotkey caption is raised 5 pixels to sit under its raised icon. Other command
                // captions use a -10 bottom margin, the same as the WIN + tiles.
                texto.Margin = ehHotkey ? new Thickness(0, -5, 0, 0) : new Thickness(0, 0, 0, -10);
                return;
            }

            if (acao.StartsWith("SCREEN|", System.StringComparison.OrdinalIgnoreCase))
            {
                // The mode is the text after the seven-character "SCREEN|" prefix, trimmed and
                // upper-cased. For example, "SCREEN| record_toggle" yields RECORD_TOGGLE.
                string screenMode = acao.Substring(7).Trim().ToUpperInvariant();

                texto.Visibility = Visibility.Visible;
                texto.FontFamily = new FontFamily("Segoe UI Emoji");
                texto.FontWeight = FontWeights.SemiBold;
                texto.Width = 110;
                texto.Height = 75;
                // The wrapping and the 75-pixel height leave room for the two-line idle record
                // caption.
                texto.TextWrapping = TextWrapping.Wrap;
                texto.TextAlignment = TextAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.HorizontalAlignment = HorizontalAlignment.Center;

                // The recording state is read only when the tile is refreshed. The red REC look
                // stays until AtualizarBotao runs again after recording stops.
                if (screenMode == "RECORD_TOGGLE" && FullScreenRecorder.IsRecording)
                {
                    texto.Text = "● REC";
                    // The active-recording look switches back to Segoe UI, uses a smaller single
                    // line and is pushed 18 pixels down.
                    texto.FontFamily = new FontFamily("Segoe UI");
                    texto.FontSize = 20;
                    texto.Height = 60;
                    texto.Margin = new Thickness(0, 18, 0, 0);
                    texto.Foreground = Brushes.Red;
                    return;
                }

                // Idle record toggle: the glyph and "REC" sit on two lines, which is why
                // TextWrapping was turned on above.
                if (screenMode == "RECORD_TOGGLE")
                {
                    texto.Margin = new Thickness(0, 2, 0, 0);
                    texto.Text = "⏺\nREC";
                    texto.FontSize = 27;
                    texto.Foreground = Brushes.White;
                    return;
                }

                // Every other SCREEN| mode, including an empty one, falls to this single glyph.
                texto.Text = "📷";
                texto.FontSize = 42;
                texto.Foreground = Brushes.White;
                return;
            }

            if (acao.StartsWith("LINK|", System.StringComparison.OrdinalIgnoreCase))
            {
                // The URL is the text after the five-character "LINK|" prefix, with surrounding
                // spaces trimmed.
                string url = acao.Substring(5).Trim();

                texto.Visibility = Visibility.Visible;
                texto.Text = "🔗";
                texto.FontFamily = new FontFamily("Segoe UI Emoji");
                texto.FontSize = 52;
                texto.FontWeight = FontWeights.Normal;
                texto.Foreground = Brushes.White;
                texto.Width = 180;
                texto.Height = 100;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;

                // Moves the link glyph 8 pixels down. The reset at the top of the next call
                // removes this shift.
                texto.RenderTransform = new TranslateTransform(0, 8);

                // Icone do site: CHAMADA ÚNICA e ASSÍNCRONA (não bloqueia a UI)
                icone.Tag = url;
                // The task is discarded and not awaited, so this method returns at once while the
                // favicon work goes on. The reset at the start of each call clears Tag, so Tag
                // always holds the URL from this Image's most recent LINK refresh.
                _ = AplicarFaviconLinkAsync(url, icone, texto);
                return;
            }

            // The file's existence is checked at refresh time. A path to a missing .exe fails this
            // check, reaches none of the later checks and ends in the final fallback, which shows
            // the raw path as text. An existing file whose icon cannot be read returns with an
            // empty configured panel.
            if (acao.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(acao))
            {
                ImageSource exeIcone = ObterIconeExe(acao);
                if (exeIcone != null)
                {
                    icone.Source = exeIcone;
                    icone.Visibility = Visibility.Visible;
                    icone.Width = 60;
                    icone.Height = 60;
                    icone.Stretch = Stretch.Uniform;
                    icone.HorizontalAlignment = HorizontalAlignment.Center;
                    icone.VerticalAlignment = VerticalAlignment.Center;
                    icone.Margin = new Thickness(0, -5, 0, 2);
                }
                return;
            }
			// Shortcut files follow the same rules as .exe files, but with an 8-pixel bottom
			// margin instead of the .exe icon's upward nudge.
			if (acao.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && File.Exists(acao))
            {
                ImageSource lnkIcone = ObterIconeLnk(acao);
                if (lnkIcone != null)
                {
                    icone.Source = lnkIcone;
                    icone.Visibility = Visibility.Visible;
                    icone.Width = 60;
                    icone.Height = 60;
                    icone.Stretch = Stretch.Uniform;
                    icone.HorizontalAlignment = HorizontalAlignment.Center;
                    icone.VerticalAlignment = VerticalAlignment.Center;
                    icone.Margin = new Thickness(0, 0, 0, 8);
                }
                return;
            }

            // Mute Mic / Mute Audio
            if (string.Equals(acao, "MUTE MIC", StringComparison.OrdinalIgnoreCase))
            {
                ImageSource micIcone = ObterIconeMute("MUTE MIC");
                // Both mute tiles use the largest icon, 72 pixels, raised 5 pixels. When
                // ObterIconeMute returns null the tile is left blank.
                if (micIcone != null) { icone.Source = micIcone; icone.Visibility = Visibility.Visible; icone.Width = 72; icone.Height = 72; icone.Stretch = Stretch.Uniform; icone.HorizontalAlignment = HorizontalAlignment.Center; icone.VerticalAlignment = VerticalAlignment.Center; icone.Margin = new Thickness(0, -5, 0, 0); }
                return;
            }
            if (string.Equals(acao, "MUTE AUDIO", StringComparison.OrdinalIgnoreCase))
            {
                ImageSource spkIcone = ObterIconeMute("MUTE AUDIO");
                if (spkIcone != null) { icone.Source = spkIcone; icone.Visibility = Visibility.Visible; icone.Width = 72; icone.Height = 72; icone.Stretch = Stretch.Uniform; icone.HorizontalAlignment = HorizontalAlignment.Center; icone.VerticalAlignment = VerticalAlignment.Center; icone.Margin = new Thickness(0, -5, 0, 0); }
                return;
            }

            // The match is exact and case-insensitive because the action is upper-cased first.
            // "play / pause" matches, but "PLAY/PAUSE" without spaces does not and falls through.
            string? simboloMultimedia = acao.ToUpperInvariant() switch
            {
                "PLAY / PAUSE" => "⏯",
                "NEXT TRACK" => "⏭",
                "PREVIOUS TRACK" => "⏮",
                "STOP MEDIA" => "⏹",
                "VOLUME UP" => "🔊",
                "VOLUME DOWN" => "🔉",
                _ => null
            };

            if (simboloMultimedia != null)
            {
                texto.Visibility = Visibility.Visible;
                texto.Text = simboloMultimedia;
                // The two volume actions use the emoji font at 54 points. The four transport
                // actions use the symbol font at 62 points.
                texto.FontFamily = new FontFamily(acao.StartsWith("VOLUME", StringComparison.OrdinalIgnoreCase) ? "Segoe UI Emoji" : "Segoe UI Symbol");
                texto.FontSize = acao.StartsWith("VOLUME", StringComparison.OrdinalIgnoreCase) ? 54 : 62;
                texto.FontWeight = FontWeights.Normal;
                texto.Foreground = Brushes.White;
                texto.Width = 130;
                texto.Height = 130;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextAlignment = TextAlignment.Center;
                texto.Margin = new Thickness(0);
                // Vertical nudges chosen per glyph: 12 pixels for play, next and previous, 18 for
                // stop and 22 for the volume pair.
                double offsetY = acao.ToUpperInvariant() switch
                {
                    "PLAY / PAUSE" => 12,
                    "NEXT TRACK" => 12,
                    "PREVIOUS TRACK" => 12,
                    "STOP MEDIA" => 18,
                    "VOLUME UP" => 22,
                    "VOLUME DOWN" => 22,
                    _ => 10
                };
                texto.RenderTransform = new TranslateTransform(0, offsetY);
                return;
            }

            // WIN + tiles are the only ones that show the Windows-logo Grid, together with the
            // full shortcut text beneath it.
            if (acao.StartsWith("WIN +", StringComparison.OrdinalIgnoreCase))
            {
                winLogo.Visibility = Visibility.Visible;
                winLogo.Width = 44;
                winLogo.Height = 44;
                winLogo.Margin = new Thickness(0);
                texto.Visibility = Visibility.Visible;
                texto.Text = acao;
                texto.FontFamily = new FontFamily("Segoe UI");
                texto.FontSize = 13;
                texto.FontWeight = FontWeights.Bold;
                texto.Foreground = Brushes.White;
                texto.Width = 180;
                texto.Height = 30;
                texto.MinHeight = 0;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextAlignment = TextAlignment.Center;
                texto.Margin = new Thickness(0, 0, 0, -10);
                return;
            }

            // 1. Atalho Comum (CTRL)
            if (acao.StartsWith("CTRL +", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(acao, "CTRL + SHIFT + ESC", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(acao, "CTRL + ALT + DEL", StringComparison.OrdinalIgnoreCase))
            {
                // Passes the glyph, the full action as caption, the font family, a size of 60 and
                // the brush to the shared shortcut helper.
                ConfigurarAtalhoComLegenda(icone, texto, "⌘", acao, "Segoe UI Symbol", 60, Brushes.White);
                return;
            }

            // 2. Alternador de Janelas (ALT + TAB)
            if (string.Equals(acao, "ALT + TAB", StringComparison.OrdinalIgnoreCase))
            {
                ConfigurarAtalhoComLegenda(icone, texto, "⇄", acao, "Segoe UI Symbol", 60, Brushes.White);
                return;
            }

            // 3. Fechar Janela (ALT + F4)
            if (string.Equals(acao, "ALT + F4", StringComparison.OrdinalIgnoreCase))
            {
                // ALT + F4 is the only shortcut whose glyph is drawn with a red brush.
                ConfigurarAtalhoComLegenda(icone, texto, "✕", acao, "Segoe UI Symbol", 58, Brushes.Red);
                return;
            }

            // 4. Outros atalhos com Alt (ALT + ...)
            if (acao.StartsWith("ALT +", StringComparison.OrdinalIgnoreCase))
            {
                ConfigurarAtalhoComLegenda(icone, texto, "⌥", acao, "Segoe UI Symbol", 58, Brushes.White);
                return;
            }

            // 5. Gerenciador de Tarefas (CTRL + SHIFT + ESC)
            if (string.Equals(acao, "CTRL + SHIFT + ESC", StringComparison.OrdinalIgnoreCase))
            {
                ConfigurarAtalhoComLegenda(icone, texto, "⚙", acao, "Segoe UI Symbol", 56, Brushes.White);
                return;
            }

            // 6. Tela de segurança (CTRL + ALT + DEL)
            if (string.Equals(acao, "CTRL + ALT + DEL", StringComparison.OrdinalIgnoreCase))
            {
                // This shortcut uses the emoji font, with a smaller size of 48.
                ConfigurarAtalhoComLegenda(icone, texto, "🛡", acao, "Segoe UI Emoji", 48, Brushes.White);
                return;
            }

            // The folder path after the prefix is not read here. Every FOLDER| tile shows the same
            // glyph, moved 18 pixels down.
            if (acao.StartsWith("FOLDER|", System.StringComparison.OrdinalIgnoreCase))
            {

                texto.Visibility = Visibility.Visible;
                texto.Text = "📁";
                texto.FontFamily = new FontFamily("Segoe UI Emoji");
                texto.FontSize = 58;
                texto.FontWeight = FontWeights.Normal;
                texto.Foreground = Brushes.White;
                texto.Width = 130;
                texto.Height = 130;
                texto.HorizontalAlignment = HorizontalAlignment.Center;
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.TextAlignment = TextAlignment.Center;
                texto.Margin = new Thickness(0);
                texto.RenderTransform = new TranslateTransform(0, 18);
                return;
            }

            // Final fallback for any configured action that matched nothing above, such as a plain
            // label or a missing file path. The raw action is shown as bold 18-point text in a
            // 180×55 box with a 5-pixel margin.
            texto.Visibility = Visibility.Visible;
            texto.Text = acao;
            texto.FontFamily = new FontFamily("Segoe UI");
            texto.FontSize = 18;
            texto.FontWeight = FontWeights.Bold;
            texto.Foreground = Brushes.White;
            texto.Width = 180;
            texto.Height = 55;
            texto.MinHeight = 55;
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.TextAlignment = TextAlignment.Center;
            texto.Margin = new Thickness(5, 5, 5, 5);
        }
    }
}
