/*
 * Builds an ordered list of up to 20 steps, each either an action picked in a ButtonConfigWindow
 * or a delay from a DelaySecondsWindow, and lets the user reorder or remove them. The steps list
 * holds the real state, and every edit changes it first and then calls RefreshList to rebuild the
 * visible list, so list index and step index always match. On save the whole list is serialized as
 * JSON under the "steps" key of a MULTI_ACTION IntegrationAction. Colours are derived from
 * MainWindow.CorTema.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace SYRETOR;

public partial class MultiActionWindow : Window
{
    /// <summary>
    /// Set only by Save_Click, so it stays null when the dialog is closed or cancelled.
    /// </summary>
    public IntegrationAction? Action { get; private set; }
    /// <summary>
    /// Index i here is item i in StepsList because RefreshList rebuilds the list from this
    /// collection.
    /// </summary>
    private readonly List<MultiActionStep> steps = [];

    /// <summary>
    /// LoadExisting must run before RefreshList, or loaded steps would not be shown until the first
    /// edit.
    /// </summary>
    public MultiActionWindow(IntegrationAction? existing = null)
    {
        InitializeComponent();
        ApplyTheme();
        ApplyLanguage();
        LoadExisting(existing);
        RefreshList();
    }

    private void LoadExisting(IntegrationAction? existing)
    {
        // With nothing to load, the window starts with an empty sequence.
        if (existing is null || existing.Parameters is null)
        {
            return;
        }

        try
        {
            string? json = null;
            if (existing.Type.Equals("MULTI_ACTION", System.StringComparison.OrdinalIgnoreCase))
            {
                // Types other than MULTI_ACTION and SMART_BUTTON leave json null, so nothing is
                // loaded.
                existing.Parameters.TryGetValue("steps", out json);
            }
            else if (existing.Type.Equals("SMART_BUTTON", System.StringComparison.OrdinalIgnoreCase))
            {
                // SMART_BUTTON prefers the "single" entry and only falls back to "steps" when that
                // key is absent.
                if (!existing.Parameters.TryGetValue("single", out json))
                {
                    existing.Parameters.TryGetValue("steps", out json);
                }
            }

            if (!string.IsNullOrWhiteSpace(json))
            {
                // Take(20) applies the same cap as the add buttons: 25 stored steps load as the
                // first 20. A JSON null becomes an empty list, and a parse error is swallowed
                // before AddRange runs, so no partial list is added.
                steps.AddRange(JsonSerializer.Deserialize<List<MultiActionStep>>(json)?.Take(20) ?? []);
            }
        }
        catch
        {
        }
    }

    private void ApplyLanguage()
    {
        TitleText.Text = "MULTI ACTION";
        HelpText.Text = LanguageManager.T(
            "Adicione ações e atrasos. São executados por ordem com um único toque.",
            "Add actions and delays. They run in order with a single press.");
        AddActionButton.Content = LanguageManager.T("+ AÇÃO", "+ ACTION");
        AddDelayButton.Content = LanguageManager.T("+ ATRASO", "+ DELAY");
        RemoveButton.Content = LanguageManager.T("REMOVER", "REMOVE");
        SaveButton.Content = LanguageManager.T("GUARDAR MULTI ACTION", "SAVE MULTI ACTION");
        EmptyActionMessageText.Text = LanguageManager.T("Adiciona pelo menos uma ação.", "Add at least one action.");
    }

    private void AddAction_Click(object sender, RoutedEventArgs e)
    {
        if (steps.Count >= 20)
        {
            return;
        }

        ButtonConfigWindow child = new(false)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (child.ShowDialog() != true)
        {
            return;
        }

        IntegrationAction? integration = child.SelectedIntegrationAction;
        string action = child.SelectedAction?.Trim() ?? string.Empty;
        // A step is kept if it has either an integration or a non-blank action string.
        if (integration is null && string.IsNullOrWhiteSpace(action))
        {
            return;
        }

        // Description is stored and serialized, but RefreshList recomputes the text from Action
        // and Integration for display.
        steps.Add(new MultiActionStep
        {
            Kind = "ACTION",
            Action = action,
            Integration = integration,
            Description = Describe(action, integration)
        });
        // Selects the newly appended last step.
        RefreshList(steps.Count - 1);
    }

    private void AddDelay_Click(object sender, RoutedEventArgs e)
    {
        if (steps.Count >= 20)
        {
            return;
        }

        DelaySecondsWindow child = new()
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (child.ShowDialog() != true)
        {
            return;
        }

        steps.Add(new MultiActionStep
        {
            Kind = "DELAY",
            DelaySeconds = child.Seconds,
            Description = BuildDelayDescription(child.Seconds)
        });
        RefreshList(steps.Count - 1);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        int selected = StepsList.SelectedIndex;
        if (selected < 0 || selected >= steps.Count)
        {
            return;
        }

        steps.RemoveAt(selected);
        // Keeps the selection near the removed row: removing index 2 of 3 selects index 1, and
        // removing the only step passes -1, leaving no selection.
        RefreshList(System.Math.Min(selected, steps.Count - 1));
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int selected = StepsList.SelectedIndex;
        // Also covers no selection (-1); the first step cannot move up.
        if (selected <= 0)
        {
            return;
        }

        (steps[selected - 1], steps[selected]) = (steps[selected], steps[selected - 1]);
        // Selection follows the moved step to its new index.
        RefreshList(selected - 1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int selected = StepsList.SelectedIndex;
        // The last step cannot move down.
        if (selected < 0 || selected >= steps.Count - 1)
        {
            return;
        }

        (steps[selected + 1], steps[selected]) = (steps[selected], steps[selected + 1]);
        RefreshList(selected + 1);
    }

    private void RefreshList(int selected = -1)
    {
        StepsList.Items.Clear();
        for (int i = 0; i < steps.Count; i++)
        {
            MultiActionStep step = steps[i];
            // Kind is compared case-insensitively; any kind other than DELAY is shown as an
            // action.
            string description = step.Kind.Equals("DELAY", System.StringComparison.OrdinalIgnoreCase)
                ? BuildDelayDescription(step.DelaySeconds)
                : Describe(step.Action, step.Integration);
            // Numbering is 1-based, for example "2.  DELAY · 1.5 s".
            StepsList.Items.Add($"{i + 1}.  {description}");
        }

        if (selected >= 0 && selected < StepsList.Items.Count)
        {
            StepsList.SelectedIndex = selected;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // An empty sequence is not saved; an overlay asks for at least one step and the dialog
        // stays open.
        if (steps.Count == 0)
        {
            EmptyActionOverlay.Visibility = Visibility.Visible;
            EmptyActionOkButton.Focus();
            return;
        }

        Action = new IntegrationAction
        {
            Type = "MULTI_ACTION",
            Command = "sequence",
            Parameters = new Dictionary<string, string>
            {
                ["steps"] = JsonSerializer.Serialize(steps)
            }
        };
        // Setting DialogResult closes the modal dialog with a true result.
        DialogResult = true;
    }

    private void EmptyActionOk_Click(object sender, RoutedEventArgs e)
    {
        EmptyActionOverlay.Visibility = Visibility.Collapsed;
        SaveButton.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2 gives "2 s", 1.25 gives "1.25 s",
    /// 0.33333 gives "0.333 s".
    /// </summary>
    private static string BuildDelayDescription(double seconds) =>
        LanguageManager.T("ATRASO", "DELAY") + $" · {seconds:0.###} s";

    private static string Describe(string action, IntegrationAction? integration)
    {
        if (integration is not null)
        {
            string type = (integration.Type ?? string.Empty).ToUpperInvariant();
            // Underscores become spaces, so a command "volume_up" shows as "VOLUME UP"; null type
            // or command become empty strings.
            string command = (integration.Command ?? string.Empty).Replace('_', ' ').ToUpperInvariant();
            return type switch
            {
                "MULTI_ACTION" => "MULTI ACTION",
                "SMART_BUTTON" => "MULTI ACTION",
                "MOUSE_CONTROL" => $"MOUSE CONTROL · {command}",
                "APP_AUDIO" => $"{LanguageManager.T("ÁUDIO DE APP", "APP AUDIO")} · {command}",
                "APP_CONTROL" => $"{LanguageManager.T("CONTROLO DE APP", "APP CONTROL")} · {command}",
                "LAYER" => $"PROFILE SWITCH · {command}",
                _ => type + (string.IsNullOrWhiteSpace(command) ? string.Empty : $" · {command}")
            };
        }

        if (action.StartsWith("LINK|", System.StringComparison.OrdinalIgnoreCase))
        {
            try { return "LINK · " + new System.Uri(action[5..]).Host; } catch { return "LINK"; }
        }
        if (action.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)
            || action.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase))
        {
            // "C:\Tools\Foo.exe" is shown as "FOO".
            return Path.GetFileNameWithoutExtension(action).ToUpperInvariant();
        }
        if (action.StartsWith("TEXT|", System.StringComparison.OrdinalIgnoreCase))
        {
            return LanguageManager.T("TEXTO / FRASE", "TEXT / SNIPPET");
        }

        // Anything else is shown as typed, which may be an empty string when only an integration
        // was expected.
        return action;
    }

    private void ApplyTheme()
    {
        try
        {
            // A blank theme colour uses the default; an unparsable one throws and is swallowed, so
            // the window keeps its XAML brushes.
            Color accent = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(MainWindow.CorTema) ? "#00AFFF" : MainWindow.CorTema);
            Resources["Accent"] = new SolidColorBrush(accent);
            Resources["Dark"] = new SolidColorBrush(Shade(accent, 0.11, 4));
            Resources["ButtonBg"] = new SolidColorBrush(Shade(accent, 0.25, 10));
            Resources["ListBg"] = new SolidColorBrush(Shade(accent, 0.09, 3));
            Resources["ItemBg"] = new SolidColorBrush(Shade(accent, 0.17, 7));
            Resources["ItemSelectedBg"] = new SolidColorBrush(Shade(accent, 0.34, 12));
            Resources["FieldBorder"] = new SolidColorBrush(Shade(accent, 0.48, 18));
            Resources["MutedText"] = new SolidColorBrush(Tint(accent, 0.72));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scales each channel by f and keeps it at least min: with accent #00AFFF, f 0.11 and min 4
    /// give R 4, G round(19.25) = 19, B round(28.05) = 28.
    /// </summary>
    private static Color Shade(Color c, double f, byte min) => Color.FromRgb(
        (byte)System.Math.Clamp(System.Math.Round(c.R * f), min, 255),
        (byte)System.Math.Clamp(System.Math.Round(c.G * f), min, 255),
        (byte)System.Math.Clamp(System.Math.Round(c.B * f), min, 255));

    /// <summary>
    /// Blends each channel toward white by whiteAmount. With whiteAmount 0.72, G 175 becomes
    /// 175·0.28 + 255·0.72 ≈ 233.
    /// </summary>
    private static Color Tint(Color c, double whiteAmount)
    {
        // Clamping keeps the result between the original channel and white, so the byte casts
        // cannot wrap.
        whiteAmount = System.Math.Clamp(whiteAmount, 0.0, 1.0);
        return Color.FromRgb(
            (byte)System.Math.Clamp(System.Math.Round(c.R * (1 - whiteAmount) + 255 * whiteAmount), 0, 255),
            (byte)System.Math.Clamp(System.Math.Round(c.G * (1 - whiteAmount) + 255 * whiteAmount), 0, 255),
            (byte)System.Math.Clamp(System.Math.Round(c.B * (1 - whiteAmount) + 255 * whiteAmount), 0, 255));
    }
}
