/*
 * Builds the images and short captions that tiles show for integration actions and custom
 * commands. Icons come from four sources: PNG resources bundled under Assets, icons pulled out of
 * executables (given directly, found through a running process, or reached through a shortcut),
 * vector drawings built in code on a roughly 110-unit square, and base64-embedded PNGs for the
 * mute actions. Lookup helpers catch their own errors and return null, so a caller can fall back
 * to another icon or show none. Images built here are frozen before they are returned, or their
 * drawing is, so they can be shared and cached. A separate path follows a chain of shortcuts
 * through shell COM interfaces to find an AppUserModelID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IOPath = System.IO.Path;
using WpfColor = System.Windows.Media.Color;

namespace SYRETOR;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks an icon for an APP_AUDIO action. It tries the "path" parameter as an .exe first, then
    /// the executables of running processes whose name matches "process", then bundled Spotify or
    /// Discord logos by process name. It returns null when nothing matches or anything throws.
    /// </summary>
    private static ImageSource ObterIconeAppAudio(IntegrationAction integration)
    {
        try
        {
            if (integration.Parameters == null)
            {
                return null;
            }

            // A missing key leaves the variable null, which the blank checks below treat the same
            // as an absent parameter.
            integration.Parameters.TryGetValue("path", out string path);
            integration.Parameters.TryGetValue("process", out string processName);

            if (!string.IsNullOrWhiteSpace(path)
                && File.Exists(path)
                && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                ImageSource icon = ObterIconeExe(path);
                if (icon != null)
                {
                    return icon;
                }
            }

            if (!string.IsNullOrWhiteSpace(processName))
            {
                string processBaseName;
                // GetProcessesByName wants the bare name, so "Spotify.exe" becomes "Spotify". If
                // the text can't be parsed as a path, the trimmed name is used as it is.
                try
                {
                    processBaseName = IOPath.GetFileNameWithoutExtension(processName.Trim());
                }
                catch
                {
                    processBaseName = processName.Trim();
                }

                // Several processes can share a name, for example multi-process apps. The first
                // one whose main module yields an icon wins.
                Process[] processos = Process.GetProcessesByName(processBaseName);
                foreach (Process process in processos)
                {
                    using (process)
                    {
                        try
                        {
                            // Reading MainModule can throw for processes this one isn't allowed to
                            // inspect. The empty catch below skips that process and tries the next
                            // match.
                            string exePath = process.MainModule?.FileName;
                            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                            {
                                ImageSource icon = ObterIconeExe(exePath);
                                if (icon != null)
                                {
                                    // The processes not yet reached are disposed before returning.
                                    foreach (Process restante in processos) restante.Dispose();
                                    return icon;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // This is the fallback when no running process gave an icon, or none was running.
                // Only these exact base names, ignoring case, map to bundled logos. Any other name
                // ends with null.
                if (processBaseName.Equals("spotify", StringComparison.OrdinalIgnoreCase))
                {
                    return ObterIconeIntegracao("SPOTIFY");
                }

                if (processBaseName.Equals("discord", StringComparison.OrdinalIgnoreCase)
                    || processBaseName.Equals("discordptb", StringComparison.OrdinalIgnoreCase)
                    || processBaseName.Equals("discordcanary", StringComparison.OrdinalIgnoreCase))
                {
                    return ObterIconeIntegracao("DISCORD");
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Picks an icon for an APP_CONTROL action. A .lnk "path" is read through ObterIconeLnk and an
    /// .exe "path" through ObterIconeExe. Failing that, it uses the "target" parameter, or the
    /// shortcut's resolved destination when "target" is blank. Returns null on any failure.
    /// </summary>
    private static ImageSource ObterIconeAppControl(IntegrationAction integration)
    {
        try
        {
            if (integration.Parameters == null)
            {
                return null;
            }

            integration.Parameters.TryGetValue("path", out string path);
            integration.Parameters.TryGetValue("target", out string target);

            // Paths with other extensions skip this block and can only get an icon through
            // "target".
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    ImageSource icon = ObterIconeLnk(path);
                    if (icon != null)
                    {
                        return icon;
                    }
                }
                else if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    ImageSource icon = ObterIconeExe(path);
                    if (icon != null)
                    {
                        return icon;
                    }
                }
            }

            // The shortcut destination is looked up only when no explicit target was supplied.
            // This also runs when the shortcut file itself gave no icon.
            if (string.IsNullOrWhiteSpace(target)
                && !string.IsNullOrWhiteSpace(path)
                && path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                target = ObterDestinoLnk(path);
            }

            // The target must be an existing .exe. Any other kind of file yields null rather than
            // a generic shell icon.
            if (!string.IsNullOrWhiteSpace(target)
                && File.Exists(target)
                && target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return ObterIconeExe(target);
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Maps an integration type to a PNG in the application's resources. Matching ignores
    /// surrounding spaces and case, so " obs " loads Assets/obs.png. Unlisted types, including
    /// null, return null without touching resources.
    /// </summary>
    private static ImageSource ObterIconeIntegracao(string type)
    {
        string logoPath = ((type ?? string.Empty).Trim().ToUpperInvariant()) switch
        {
            "OBS" => "Assets/obs.png",
            "DISCORD" => "Assets/discord.png",
            "SPOTIFY" => "Assets/spotify.png",
            "MULTI_ACTION" => "Assets/multi_action.png",
            "LAYER" => "Assets/profile_switch.png",
            _ => string.Empty
        };

        if (string.IsNullOrEmpty(logoPath))
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/" + logoPath, UriKind.Absolute);
            // OnLoad decodes the whole image at EndInit, so no resource stream stays open
            // afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the bitmap immutable and usable from any thread.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the short tile caption for an integration from its Type and Command, both trimmed and
    /// compared case-insensitively. Example: Type "obs" with Command " Record_Start " becomes "OBS"
    /// and "record_start", which selects the pair ("Gravar", "Record"). An unknown command falls
    /// back to the product name, MULTI_ACTION ignores the command, and an unknown type returns an
    /// empty string.
    /// </summary>
    private static string ObterRotuloIntegracao(IntegrationAction integration)
    {
        string type = (integration.Type ?? string.Empty).Trim().ToUpperInvariant();
        string command = (integration.Command ?? string.Empty).Trim().ToLowerInvariant();

        // Captions wrapped in LanguageManager.T pass a Portuguese and an English text. Plain
        // literals are the same in both languages.
        return type switch
        {
            "OBS" => command switch
            {
                "scene" => LanguageManager.T("Cena", "Scene"),
                "record_start" => LanguageManager.T("Gravar", "Record"),
                "record_stop" => LanguageManager.T("Parar gravação", "Stop rec."),
                "stream_start" => LanguageManager.T("Stream", "Stream"),
                "stream_stop" => LanguageManager.T("Parar stream", "Stop stream"),
                "mute" => "Mute",
                "source_show" => LanguageManager.T("Mostrar", "Show"),
                "source_hide" => LanguageManager.T("Ocultar", "Hide"),
                "replay_start" => LanguageManager.T("Replay", "Replay"),
                "replay_stop" => LanguageManager.T("Parar replay", "Stop replay"),
                "replay_save" => LanguageManager.T("Guardar replay", "Save replay"),
                _ => "OBS"
            },
            "DISCORD" => command switch
            {
                "open" => LanguageManager.T("Abrir", "Open"),
                "mute" => "Mute",
                "deafen" => "Deafen",
                "quick_switcher" => LanguageManager.T("Pesquisa", "Switcher"),
                "members" => LanguageManager.T("Membros", "Members"),
                "pins" => "Pins",
                _ => "Discord"
            },
            "SPOTIFY" => command switch
            {
                "open" => LanguageManager.T("Abrir", "Open"),
                "play_pause" => "Play / Pause",
                "next" => LanguageManager.T("Seguinte", "Next"),
                "previous" => LanguageManager.T("Anterior", "Previous"),
                "stop" => "Stop",
                "volume_up" => "Vol +",
                "volume_down" => "Vol -",
                "volume_mute" => "Mute",
                _ => "Spotify"
            },
            "APP_AUDIO" => command switch
            {
                "volume_up" => "Vol +",
                "volume_down" => "Vol -",
                "mute_toggle" => "Mute",
                "volume_25" => "Vol 25%",
                "volume_50" => "Vol 50%",
                "volume_75" => "Vol 75%",
                "volume_100" => "Vol 100%",
                _ => LanguageManager.T("Áudio", "Audio")
            },
            "APP_CONTROL" => command switch
            {
                "open_focus" => LanguageManager.T("Abrir / frente", "Open / front"),
                "minimize" => LanguageManager.T("Minimizar", "Minimize"),
                "maximize_toggle" => LanguageManager.T("Max / restaurar", "Max / restore"),
                "close" => LanguageManager.T("Fechar", "Close"),
                "restart" => LanguageManager.T("Reiniciar", "Restart"),
                _ => LanguageManager.T("Controlo", "Control")
            },
            "LAYER" => command switch
            {
                "layer1" => LanguageManager.T("PERFIL · 1", "PROFILE · 1"),
                "layer2" => LanguageManager.T("PERFIL · 2", "PROFILE · 2"),
                "layer3" => LanguageManager.T("PERFIL · 3", "PROFILE · 3"),
                "layer4" => LanguageManager.T("PERFIL · 4", "PROFILE · 4"),
                "next" => LanguageManager.T("PRÓXIMO", "NEXT"),
                "previous" => LanguageManager.T("ANTERIOR", "PREVIOUS"),
                _ => "PROFILE SWITCH"
            },
            "MULTI_ACTION" => "Multi Action",
            "MOUSE_CONTROL" => command switch
            {
                "left_click" => LanguageManager.T("Clique esquerdo", "Left click"),
                "right_click" => LanguageManager.T("Clique direito", "Right click"),
                "double_click" => LanguageManager.T("Duplo clique", "Double click"),
                "middle_click" => LanguageManager.T("Clique do meio", "Middle click"),
                "scroll_up" => LanguageManager.T("Scroll cima", "Scroll up"),
                "scroll_down" => LanguageManager.T("Scroll baixo", "Scroll down"),
                "back" => LanguageManager.T("Voltar", "Back"),
                "forward" => LanguageManager.T("Avançar", "Forward"),
                "left_down" => LanguageManager.T("Manter esquerdo", "Hold left"),
                "left_up" => LanguageManager.T("Soltar esquerdo", "Release left"),
                _ => "Mouse Control"
            },
            _ => string.Empty
        };
    }

    /// <summary>
    /// Draws a white mouse outline with a centre divider on the upper half and a blue accent on
    /// that divider. The drawing is vector art on a 110-unit square, so it scales cleanly to any
    /// tile size.
    /// </summary>
    private static ImageSource CriarIconeMouseControl()
    {
        var group = new DrawingGroup();
        var strokeBrush = new SolidColorBrush(Colors.White);
        strokeBrush.Freeze();
        var accentBrush = new SolidColorBrush(WpfColor.FromRgb(0, 183, 255));
        accentBrush.Freeze();
        // Round joins and caps keep the 5-unit stroke from showing sharp corners at line ends.
        var strokePen = new Pen(strokeBrush, 5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        strokePen.Freeze();
        // The corner radius of 27 is half the 54-unit width, so the top and bottom of the body
        // become full semicircles.
        var mouseBody = new RectangleGeometry(new Rect(28, 8, 54, 94), 27, 27);
        group.Children.Add(new GeometryDrawing(null, strokePen, mouseBody));
        var divider = new LineGeometry(new System.Windows.Point(55, 10), new System.Windows.Point(55, 42));
        group.Children.Add(new GeometryDrawing(null, strokePen, divider));
        // The filled ellipse, 10 wide and 18 tall, is centred on the divider line at y 29, halfway
        // along its 10 to 42 span.
        var leftClick = new EllipseGeometry(new System.Windows.Point(55, 29), 5, 9);
        group.Children.Add(new GeometryDrawing(accentBrush, null, leftClick));
        group.Freeze();

        var icon = new DrawingImage(group);
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Draws a page outline with a folded top-right corner, plus three blue text lines, as the
    /// text-snippet icon.
    /// </summary>
    private static ImageSource CriarIconeTextSnippets()
    {
        var group = new DrawingGroup();
        var strokeBrush = new SolidColorBrush(Colors.White);
        strokeBrush.Freeze();
        var accentBrush = new SolidColorBrush(WpfColor.FromRgb(0, 183, 255));
        accentBrush.Freeze();
        var strokePen = new Pen(strokeBrush, 5) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        strokePen.Freeze();

        var doc = new StreamGeometry();
        using (StreamGeometryContext context = doc.Open())
        {
            // Figures are neither filled nor closed, so the outline is closed by hand: the last
            // LineTo returns to (25, 8). The diagonal from (68, 8) to (88, 28) cuts the corner
            // off.
            context.BeginFigure(new System.Windows.Point(25, 8), false, false);
            context.LineTo(new System.Windows.Point(68, 8), true, false);
            context.LineTo(new System.Windows.Point(88, 28), true, false);
            context.LineTo(new System.Windows.Point(88, 102), true, false);
            context.LineTo(new System.Windows.Point(25, 102), true, false);
            context.LineTo(new System.Windows.Point(25, 8), true, false);
            // The second figure draws the fold: down from the cut start, then across to the page
            // edge.
            context.BeginFigure(new System.Windows.Point(68, 8), false, false);
            context.LineTo(new System.Windows.Point(68, 28), true, false);
            context.LineTo(new System.Windows.Point(88, 28), true, false);
        }
        doc.Freeze();
        group.Children.Add(new GeometryDrawing(null, strokePen, doc));

        var textPen = new Pen(accentBrush, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        textPen.Freeze();
        // The int literals convert to double in the foreach, so the y == 78 check below compares
        // exact values.
        foreach (double y in new[] { 46, 62, 78 })
        {
            // The first two lines end at x 74 and the last at x 68, so the bottom line is shorter,
            // like the end of a paragraph.
            var line = new LineGeometry(new System.Windows.Point(39, y), new System.Windows.Point(y == 78 ? 68 : 74, y));
            group.Children.Add(new GeometryDrawing(null, textPen, line));
        }
        group.Freeze();

        var icon = new DrawingImage(group);
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Chooses an icon for a custom command string by its prefix, ignoring case: "KEY|", "PS|" or
    /// "OPEN|". Anything else gets the generic command icon. StartsWith is called on acao directly,
    /// so callers must pass a non-null value.
    /// </summary>
    private static ImageSource ObterIconeComandoPersonalizado(string acao)
    {
        if (acao.StartsWith("KEY|", StringComparison.OrdinalIgnoreCase))
        {
            return CriarIconeTipoComando("KEY");
        }

        if (acao.StartsWith("PS|", StringComparison.OrdinalIgnoreCase))
        {
            return CriarIconeTipoComando("PS");
        }

        if (acao.StartsWith("OPEN|", StringComparison.OrdinalIgnoreCase))
        {
            return CriarIconeTipoComando("OPEN");
        }

        return CriarIconeComandoPersonalizado();
    }

    /// <summary>
    /// Draws the icon for one command kind: a keyboard for "KEY", a striped circle for "PS", and a
    /// globe for any other value, including "OPEN".
    /// </summary>
    private static ImageSource CriarIconeTipoComando(string tipo)
    {
        var group = new DrawingGroup();
        var brush = new SolidColorBrush(Colors.White);
        brush.Freeze();
        var pen = new Pen(brush, 6) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();

        if (tipo == "KEY")
        {
            // The keyboard body spans x 8 to 102 and y 25 to 85.
            var keyboard = new RectangleGeometry(new Rect(8, 25, 94, 60), 9, 9);
            group.Children.Add(new GeometryDrawing(null, pen, keyboard));
            // The two key rows are offset by 9 units, four keys on top and three below, to look
            // staggered like a real keyboard.
            foreach (var point in new[]
            {
                new System.Windows.Point(25, 43), new System.Windows.Point(43, 43), new System.Windows.Point(61, 43), new System.Windows.Point(79, 43),
                new System.Windows.Point(34, 60), new System.Windows.Point(52, 60), new System.Windows.Point(70, 60)
            })
            {
                group.Children.Add(new GeometryDrawing(brush, null, new RectangleGeometry(new Rect(point.X, point.Y, 8, 7), 1.5, 1.5)));
            }
            group.Children.Add(new GeometryDrawing(brush, null, new RectangleGeometry(new Rect(35, 72, 40, 5), 2, 2)));
        }
        else if (tipo == "PS")
        {
            var circle = new EllipseGeometry(new System.Windows.Point(55, 55), 45, 45);
            group.Children.Add(new GeometryDrawing(null, pen, circle));
            var bars = new GeometryGroup();
            // The loop draws three parallel diagonals, each shifted 18 units sideways. For i = -1
            // the line runs from (10, 83) to (44, 27), and for i = 1 from (46, 83) to (80, 27).
            for (int i = -1; i <= 1; i++)
            {
                bars.Children.Add(new LineGeometry(new System.Windows.Point(28 + i * 18, 83), new System.Windows.Point(62 + i * 18, 27)));
            }
            group.Children.Add(new GeometryDrawing(null, pen, bars));
            // Clipping to the circle trims any stroke that runs outside the ring.
            group.ClipGeometry = circle;
        }
        else
        {
            // The globe is a circle crossed by an equator and a central meridian. Two Bezier arcs
            // form the curved meridians on either side.
            var globe = new EllipseGeometry(new System.Windows.Point(55, 55), 46, 46);
            group.Children.Add(new GeometryDrawing(null, pen, globe));
            group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(new System.Windows.Point(10, 55), new System.Windows.Point(100, 55))));
            group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(new System.Windows.Point(55, 10), new System.Windows.Point(55, 100))));
            var oval = new StreamGeometry();
            using (StreamGeometryContext context = oval.Open())
            {
                context.BeginFigure(new System.Windows.Point(55, 10), false, false);
                // Both arcs run from the top pole (55, 10) to the bottom pole (55, 100). Control
                // points at x 30 and x 80 bend one arc left and the other right.
                context.BezierTo(new System.Windows.Point(30, 32), new System.Windows.Point(30, 78), new System.Windows.Point(55, 100), true, false);
                context.BeginFigure(new System.Windows.Point(55, 10), false, false);
                context.BezierTo(new System.Windows.Point(80, 32), new System.Windows.Point(80, 78), new System.Windows.Point(55, 100), true, false);
            }
            oval.Freeze();
            group.Children.Add(new GeometryDrawing(null, pen, oval));
        }

        group.Freeze();
        var icon = new DrawingImage(group);
        icon.Freeze();
        return icon;
    }

    /// <summary>
    /// Draws a terminal-style window as the generic command icon. It has a rounded frame, a title
    /// bar line with three dots, a "&gt;" prompt and an underscore cursor.
    /// </summary>
    private static ImageSource CriarIconeComandoPersonalizado()
    {
        var group = new DrawingGroup();
        var brush = new SolidColorBrush(Colors.White);
        brush.Freeze();
        // This 7-unit outline is the thickest stroke here. Half of it falls outside the 8 to 102
        // frame, which the scale below brings back inside the square.
        var outlinePen = new Pen(brush, 7) { LineJoin = PenLineJoin.Round };
        outlinePen.Freeze();
        var shell = new RectangleGeometry(new Rect(8, 8, 94, 94), 11, 11);
        group.Children.Add(new GeometryDrawing(null, outlinePen, shell));

        var topPen = new Pen(brush, 5);
        topPen.Freeze();
        var topBar = new StreamGeometry();
        using (StreamGeometryContext context = topBar.Open())
        {
            // The title bar line at y 31 stops 4 units inside the frame on each side, so its ends
            // sit within the outline stroke.
            context.BeginFigure(new System.Windows.Point(12, 31), false, false);
            context.LineTo(new System.Windows.Point(98, 31), true, false);
        }
        topBar.Freeze();
        group.Children.Add(new GeometryDrawing(null, topPen, topBar));
        // The three dots are 13 units apart, centred at y 20 between the frame top and the title
        // bar line.
        group.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(new System.Windows.Point(22, 20), 3.5, 3.5)));
        group.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(new System.Windows.Point(35, 20), 3.5, 3.5)));
        group.Children.Add(new GeometryDrawing(brush, null, new EllipseGeometry(new System.Windows.Point(48, 20), 3.5, 3.5)));

        var symbolPen = new Pen(brush, 8) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        symbolPen.Freeze();
        var chevron = new StreamGeometry();
        using (StreamGeometryContext context = chevron.Open())
        {
            // The prompt chevron is a two-segment open path whose tip points right at (49, 65).
            context.BeginFigure(new System.Windows.Point(32, 49), false, false);
            context.LineTo(new System.Windows.Point(49, 65), true, false);
            context.LineTo(new System.Windows.Point(32, 81), true, false);
        }
        chevron.Freeze();
        group.Children.Add(new GeometryDrawing(null, symbolPen, chevron));

        var cursor = new StreamGeometry();
        using (StreamGeometryContext context = cursor.Open())
        {
            context.BeginFigure(new System.Windows.Point(58, 82), false, false);
            context.LineTo(new System.Windows.Point(82, 82), true, false);
        }
        cursor.Freeze();
        group.Children.Add(new GeometryDrawing(null, symbolPen, cursor));

        // Escala o desenho para caber no tile.
        group.Transform = new ScaleTransform(0.82, 0.82, 55, 55);
        group.Freeze();
        return new DrawingImage(group);
    }

    /// <summary>
    /// Returns the embedded mute icon. A case-insensitive match on "MUTE MIC" selects the
    /// microphone image, and any other value, including null, selects the audio one. Returns null
    /// if the base64 can't be decoded or the image can't be read.
    /// </summary>
    public static ImageSource ObterIconeMute(string acao)
    {
        try
        {
            string base64 = string.Equals(acao, "MUTE MIC", StringComparison.OrdinalIgnoreCase)
                ? MUTE_MIC_PNG_BASE64
                : MUTE_AUDIO_PNG_BASE64;
            byte[] bytes = Convert.FromBase64String(base64);
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                // OnLoad reads the whole image at EndInit. That is required here because the
                // MemoryStream is disposed as soon as the using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                // The image is decoded at 110x110 pixels, the same size ObterIconeExe renders
                // executable icons at.
                bitmap.DecodePixelWidth = 110;
                bitmap.DecodePixelHeight = 110;
                bitmap.EndInit();
            }

            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts the first icon stored in an executable and copies it into a 110x110 frozen bitmap.
    /// Returns null if the file isn't an existing .exe, has no icons, or conversion fails. The path
    /// must not be null, since EndsWith runs before any check.
    /// </summary>
    private static ImageSource ObterIconeExe(string caminho)
    {
        if (!caminho.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(caminho))
        {
            return null;
        }

        // The array starts as IntPtr.Zero, so the finally block frees nothing when extraction
        // fails or throws.
        var icons = new IntPtr[1];
        try
        {
            // Index 0 asks for the first icon. One large icon is requested and the small-icon
            // buffer is null; the return value counts the icons actually extracted.
            uint extracted = ExtractIconEx(caminho, 0, icons, null, 1);
            if (extracted == 0)
            {
                return null;
            }

            // The native icon is copied into a managed bitmap, so the handle can be destroyed
            // right after without affecting the result.
            var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icons[0],
                Int32Rect.Empty,
                BitmapSizeOptions.FromWidthAndHeight(110, 110));
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The native icon handle is freed on every path, including the early return and the
            // catch.
            if (icons[0] != IntPtr.Zero)
            {
                DestroyIcon(icons[0]);
            }
        }
    }

    /// <summary>
    /// Finds the AppUserModelID for a shortcut file, following chains of shortcuts that point to
    /// other shortcuts. Each step first reads the ID from the shortcut itself, then tries to pull
    /// one out of its normalized target. Returns null for a missing or non-.lnk path, a blank
    /// normalized path, a loop, a dead end, or more than 8 hops.
    /// </summary>
    internal static string ObterAppUserModelIdLnk(string caminhoAtalho)
    {
        if (string.IsNullOrWhiteSpace(caminhoAtalho)
            || !caminhoAtalho.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(caminhoAtalho))
        {
            return null;
        }

        string atualLnk = NormalizarDestinoAtalho(caminhoAtalho);
        if (string.IsNullOrWhiteSpace(atualLnk))
        {
            return null;
        }

        // The visited set is case-insensitive, like Windows paths. A chain such as a.lnk to b.lnk
        // to a.lnk stops on the second visit to a.lnk instead of looping.
        var lnkVisitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int depth = 0; depth < 8; depth++)
        {
            if (!lnkVisitados.Add(atualLnk))
            {
                return null;
            }

            string appId = ObterAppUserModelIdLnkDireto(atualLnk);
            if (!string.IsNullOrWhiteSpace(appId))
            {
                return appId;
            }

            // The target is normalized before it is parsed, checked as a .lnk, or added to the
            // visited set, so equivalent spellings compare equal.
            string target = NormalizarDestinoAtalho(ObterDestinoLnkDireto(atualLnk));
            string appIdPorTarget = ExtrairAppUserModelIdDeParsingPath(target);
            if (!string.IsNullOrWhiteSpace(appIdPorTarget))
            {
                return appIdPorTarget;
            }

            // The walk continues only while the target is itself an existing .lnk file. An .exe or
            // other destination ends the search with null.
            if (string.IsNullOrWhiteSpace(target)
                || !target.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(target))
            {
                break;
            }

            atualLnk = target;
        }

        return null;
    }

    /// <summary>
    /// Reads an AppUserModelID from one shortcut without following further shortcuts. It checks the
    /// shortcut's own property store first, then the property store of the item its ID list points
    /// at. Every COM object and the PIDL are released on all paths, and any failure yields null.
    /// </summary>
    private static string ObterAppUserModelIdLnkDireto(string caminhoAtalho)
    {
        object shellLinkObject = null;
        try
        {
            // One ShellLink COM object is loaded through IPersistFile and then cast to IShellLinkW
            // and IPropertyStore. The casts query the same object, so it is released once, in the
            // outer finally.
            shellLinkObject = new ShellLink();
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shellLinkObject).Load(caminhoAtalho, 0);
            IShellLinkW shellLink = (IShellLinkW)shellLinkObject;
            try
            {
                // A failed Resolve is ignored. The stored ID and ID list can still be read from
                // the loaded file.
                shellLink.Resolve(IntPtr.Zero, 1);
            }
            catch
            {
            }

            try
            {
                // Errors reading the shortcut's own store are swallowed so that the ID-list
                // fallback below still runs.
                string appIdPropertyStore = LerAppUserModelIdPropertyStore((IPropertyStore)shellLinkObject);
                if (!string.IsNullOrWhiteSpace(appIdPropertyStore))
                {
                    return appIdPropertyStore;
                }
            }
            catch
            {
            }

            IntPtr pidl = IntPtr.Zero;
            try
            {
                // No ID list means there is no target item to ask, so the method gives up with
                // null.
                shellLink.GetIDList(out pidl);
                if (pidl == IntPtr.Zero)
                {
                    return null;
                }

                Guid iidPropertyStore = IID_IPropertyStore;
                // A non-negative HRESULT means success. The property store comes from the item the
                // shortcut points at, not from the .lnk file.
                int hr = SHGetPropertyStoreFromIDList(pidl, 0, ref iidPropertyStore, out IPropertyStore propertyStore);
                if (hr >= 0 && propertyStore != null)
                {
                    try
                    {
                        return LerAppUserModelIdPropertyStore(propertyStore);
                    }
                    finally
                    {
                        try
                        {
                            Marshal.FinalReleaseComObject(propertyStore);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                if (pidl != IntPtr.Zero)
                {
                    // The shell allocates the PIDL with the COM task allocator, so it is freed
                    // here. The finally also runs after the return above has already computed its
                    // value.
                    Marshal.FreeCoTaskMem(pidl);
                }
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // FinalReleaseComObject drops the runtime wrapper's references right away instead of
            // waiting for garbage collection. Errors from it are ignored.
            if (shellLinkObject != null)
            {
                try
                {
                    Marshal.FinalReleaseComObject(shellLinkObject);
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the PKEY_AppUserModel_ID string from the given property store through
    /// LerStringPropertyStore.
    /// </summary>
    private static string LerAppUserModelIdPropertyStore(IPropertyStore propertyStore)
    {
        return LerStringPropertyStore(propertyStore, PKEY_AppUserModel_ID);
    }
}
