// Stand-in for the ScreenRecorderLib package (a Windows screen recorder), which no registry here serves.
// It holds only what FullScreenRecorder calls: Record creates the output file, Stop raises
// OnRecordingComplete, Dispose drops the handlers and the file. It captures nothing.
using System;
using System.Collections.Generic;
using System.IO;

namespace ScreenRecorderLib
{
    public enum RecorderApi
    {
        DesktopDuplication,
        WindowsGraphicsCapture
    }

    public class DisplayRecordingSource
    {
        public static DisplayRecordingSource MainMonitor => new();

        public RecorderApi RecorderApi { get; set; }
        public bool IsCursorCaptureEnabled { get; set; }
        public bool IsBorderRequired { get; set; }
    }

    public class SourceOptions
    {
        public List<DisplayRecordingSource> RecordingSources { get; } = new();
    }

    public class RecorderOptions
    {
        public SourceOptions? SourceOptions { get; set; }
    }

    public class RecordingCompleteEventArgs : EventArgs
    {
        public RecordingCompleteEventArgs(string filePath) => FilePath = filePath;
        public string FilePath { get; }
    }

    public class RecordingFailedEventArgs : EventArgs
    {
        public RecordingFailedEventArgs(string error, string filePath)
        {
            Error = error;
            FilePath = filePath;
        }

        public string Error { get; }
        public string FilePath { get; }
    }

    public class Recorder : IDisposable
    {
        private readonly RecorderOptions options;
        private string? filePath;

        private Recorder(RecorderOptions options) => this.options = options;

        public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

        public static Recorder CreateRecorder(RecorderOptions options) => new(options);

        public void Record(string path)
        {
            if (options.SourceOptions is null || options.SourceOptions.RecordingSources.Count == 0)
            {
                OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs("No recording source.", path));
                return;
            }
            File.Create(path).Dispose();
            filePath = path;
        }

        public void Stop()
        {
            if (filePath is null) return;
            var path = filePath;
            filePath = null;
            OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path));
        }

        public void Dispose()
        {
            filePath = null;
            OnRecordingComplete = null;
            OnRecordingFailed = null;
        }
    }
}
