/*
 * Lists and controls per-application audio sessions on the default multimedia playback device
 * through NAudio's Core Audio wrappers. GetActiveAudioApps walks every session, resolves its
 * process, picks a display name and keeps one AudioAppInfo per process name. Execute walks the
 * sessions again and applies a volume or mute command to each session whose process name matches.
 * Each call opens its own enumerator and endpoint, so no state is shared between calls. The
 * process name is the only link between a listed entry and a later command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;
using SYRETOR;

namespace CALVEVIA_MACROPAD
{
    /// <summary>
    /// Snapshot of one session's process; ToString returns DisplayName, so a list control holding
    /// these items shows that text.
    /// </summary>
    public sealed class AudioAppInfo
    {
        public int ProcessId { get; init; }
        public string ProcessName { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public string ExecutablePath { get; init; } = "";
        public override string ToString() => DisplayName;
    }

    public static class AppAudioController
    {
        public static List<AudioAppInfo> GetActiveAudioApps()
        {
            // Keyed by lowercased process name, so several sessions from one process, or from
            // processes with the same name, collapse into the first one seen along with that
            // session's pid and display name.
            var unique = new Dictionary<string, AudioAppInfo>(StringComparer.OrdinalIgnoreCase);

            using var deviceEnumerator = new MMDeviceEnumerator();
            using var device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;

            for (int i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                try
                {
                    // Sessions with a pid of 0 or less are skipped, such as the system sounds
                    // session.
                    int pid = (int)session.GetProcessID;
                    if (pid <= 0) continue;

                    using var process = Process.GetProcessById(pid);
                    string processName = process.ProcessName;
                    if (string.IsNullOrWhiteSpace(processName)) continue;

                    string path = "";
                    // Reading MainModule can throw for processes the caller cannot inspect; the
                    // path then stays empty and the entry is still kept.
                    try { path = process.MainModule?.FileName ?? ""; } catch { }

                    string display = (session.DisplayName ?? "").Trim();
                    // The display name falls back in order: the session's own name, then the
                    // executable's ProductName, then its FileDescription, and finally the process
                    // name. Each value is trimmed.
                    if (string.IsNullOrWhiteSpace(display))
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(path))
                            {
                                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                                display = (info.ProductName ?? "").Trim();
                                if (string.IsNullOrWhiteSpace(display))
                                    display = (info.FileDescription ?? "").Trim();
                            }
                        }
                        catch { }
                    }
                    if (string.IsNullOrWhiteSpace(display)) display = processName;

                    string key = processName.ToLowerInvariant();
                    if (!unique.ContainsKey(key))
                    {
                        unique[key] = new AudioAppInfo
                        {
                            ProcessId = pid,
                            ProcessName = processName,
                            DisplayName = display,
                            ExecutablePath = path
                        };
                    }
                }
                catch
                {
                    // Drops any session whose process exited or could not be read (for example,
                    // GetProcessById throws for a pid that no longer exists), so one bad session
                    // does not abort the listing.
                    continue;
                }
            }

            // Ordered by display name, ignoring case under the current culture.
            return unique.Values.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// processName is compared, ignoring case, with Process.ProcessName, which carries no
        /// extension. The command is applied to every matching session, not just the first one.
        /// </summary>
        public static void Execute(string processName, string command)
        {
            if (string.IsNullOrWhiteSpace(processName))
                throw new InvalidOperationException(LanguageManager.T("Aplicação de áudio não definida.", "Audio application is not defined."));

            bool foundSession = false;

            using var deviceEnumerator = new MMDeviceEnumerator();
            using var device = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;

            for (int i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                try
                {
                    int pid = (int)session.GetProcessID;
                    if (pid <= 0) continue;

                    using var process = Process.GetProcessById(pid);
                    if (!process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foundSession = true;
                    var volume = session.SimpleAudioVolume;

                    // The command is trimmed and lowercased, so " Volume_Up " matches; a null
                    // command becomes empty and falls to the default case.
                    switch ((command ?? "").Trim().ToLowerInvariant())
                    {
                        case "volume_up":
                            // Steps of 0.05 are clamped to the range 0 to 1. For example,
                            // volume_up at 0.98 gives 1.0, and volume_down at 0.02 gives 0.
                            volume.Volume = Math.Clamp(volume.Volume + 0.05f, 0f, 1f);
                            break;
                        case "volume_down":
                            volume.Volume = Math.Clamp(volume.Volume - 0.05f, 0f, 1f);
                            break;
                        case "mute_toggle":
                            volume.Mute = !volume.Mute;
                            break;
                        case "volume_25":
                            volume.Volume = 0.25f;
                            break;
                        case "volume_50":
                            volume.Volume = 0.50f;
                            break;
                        case "volume_75":
                            volume.Volume = 0.75f;
                            break;
                        case "volume_100":
                            volume.Volume = 1.0f;
                            break;
                        default:
                            // InvalidOperationException is not caught by the ArgumentException
                            // handler below, so an unknown command leaves the method at the first
                            // matching session, before any volume changes.
                            throw new InvalidOperationException(LanguageManager.T("Ação de áudio desconhecida.", "Unknown audio action."));
                    }
                }
                catch (ArgumentException)
                {
                    // Only ArgumentException is skipped, for example when a pid's process has
                    // exited between listing and lookup; any other failure leaves the method.
                    continue;
                }
            }

            if (!foundSession)
            {
                // Thrown when no session matched, which includes the case where every lookup for a
                // matching process failed.
                throw new InvalidOperationException(LanguageManager.T(
                    "A aplicação selecionada não tem uma sessão de áudio ativa.",
                    "The selected application does not have an active audio session."));
            }
        }
    }
}
