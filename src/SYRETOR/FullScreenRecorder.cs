/*
 * Keeps at most one full-screen recording of the main monitor, shared across the process. Start
 * builds a recorder using Windows Graphics Capture and records to a timestamped MP4, while Stop
 * only asks the current recorder to stop. The completion and failure callbacks dispose their
 * recorder and clear the shared state only if it is still the current one. All three fields are
 * read and written under Sync.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using ScreenRecorderLib;

namespace SYRETOR
{
    internal static class FullScreenRecorder
    {
        private static readonly object Sync = new();
        private static Recorder? recorder;
        private static bool isRecording;
        private static string? currentFile;

        public static bool IsRecording { get { lock (Sync) return isRecording; } }
        public static string? CurrentFile { get { lock (Sync) return currentFile; } }

        public static string Start(string outputFolder)
        {
            lock (Sync)
            {
                // A second Start while recording returns the file already being written instead of
                // starting another recorder.
                if (isRecording && !string.IsNullOrWhiteSpace(currentFile))
                    return currentFile;

                Directory.CreateDirectory(outputFolder);
                var source = DisplayRecordingSource.MainMonitor;
                if (source is null)
                    throw new InvalidOperationException(
                        LanguageManager.T("Não foi possível encontrar o ecrã principal.", "The main display could not be found."));

                // Includes the cursor and turns off the capture border around the screen.
                source.RecorderApi = RecorderApi.WindowsGraphicsCapture;
                source.IsCursorCaptureEnabled = true;
                source.IsBorderRequired = false;
                var options = new RecorderOptions
                {
                    SourceOptions = new SourceOptions { RecordingSources = { source } }
                };
                var newRecorder = Recorder.CreateRecorder(options);
                // The name has one-second resolution, from local time.
                string file = Path.Combine(outputFolder,
                    "Recording_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".mp4");
                // Each handler captures its own recorder so ResetAfterRecording can tell whether
                // it is still the current one.
                newRecorder.OnRecordingComplete += (_, _) => ResetAfterRecording(newRecorder);
                newRecorder.OnRecordingFailed += (_, _) => ResetAfterRecording(newRecorder);
                recorder = newRecorder;
                currentFile = file;
                isRecording = true;
                try
                {
                    newRecorder.Record(file);
                }
                catch
                {
                    // If Record throws, the new recorder is disposed and all state rolled back
                    // before rethrowing, so IsRecording reads false.
                    newRecorder.Dispose();
                    recorder = null;
                    currentFile = null;
                    isRecording = false;
                    throw;
                }
                return file;
            }
        }

        public static void Stop()
        {
            Recorder? current;
            lock (Sync)
            {
                // Does nothing when idle.
                if (!isRecording || recorder is null) return;
                current = recorder;
                // The flag drops at once, so a Start right after Stop makes a fresh recorder while
                // the old one finishes; the old callback then only disposes it.
                isRecording = false;
            }
            // Called outside the lock, so Sync is not held during the library's stop.
            current.Stop();
        }

        private static void ResetAfterRecording(Recorder source)
        {
            // Every finished recorder is released, also one that a newer recorder has replaced.
            source.Dispose();
            lock (Sync)
            {
                // A recorder replaced by a newer Start must not clear the newer one's state.
                if (!ReferenceEquals(recorder, source)) return;
                recorder = null;
                currentFile = null;
                isRecording = false;
            }
        }
    }
}
