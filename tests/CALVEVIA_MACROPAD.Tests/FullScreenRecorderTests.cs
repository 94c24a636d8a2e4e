/*
 * Exercises the static FullScreenRecorder, whose state is shared across tests, against a fresh
 * temporary folder.
 */
using System;
using System.IO;
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class FullScreenRecorderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "macropad-rec-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Stopping in Dispose keeps a failed assertion from leaving the shared recorder
            // running for the next test; the folder is then deleted with its contents.
            FullScreenRecorder.Stop();
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        [Fact]
        public void StartTwiceReturnsTheSameFileAndStopEndsTheRecording()
        {
            string file = FullScreenRecorder.Start(folder);

            Assert.True(FullScreenRecorder.IsRecording);
            Assert.True(File.Exists(file));
            Assert.Equal(folder, Path.GetDirectoryName(file));
            // File names carry the start time as Recording_yyyy-MM-dd_HH-mm-ss.mp4.
            Assert.Matches(@"^Recording_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.mp4$", Path.GetFileName(file));
            // A second Start while recording returns the same file instead of beginning a new
            // recording.
            Assert.Equal(file, FullScreenRecorder.Start(folder));

            FullScreenRecorder.Stop();

            Assert.False(FullScreenRecorder.IsRecording);
            Assert.Null(FullScreenRecorder.CurrentFile);
        }
    }
}
