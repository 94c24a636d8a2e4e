/*
 * Drives ObsWebSocketClient.ExecuteAsync against an in-process ObsWebSocketServer and then asserts
 * on the state the server exposes: current scene, recording, replay buffer, mute and item
 * visibility. Each test builds an IntegrationAction of type OBS whose Parameters carry the
 * server's port plus the command's own keys, and awaits it. The constructor sets English and
 * starts the server before any test runs, and Dispose closes it and restores Portuguese. Failures
 * are expected as InvalidOperationException with English messages naming the cause.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObsWebSocket;
using SYRETOR;
using Xunit;

namespace CALVEVIA_MACROPAD.Tests
{
    public class ObsWebSocketClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the server take a free port, read back through obs.Port. Main holds the
        /// items Camera and Overlay, BRB is empty, and Mic is the only input.
        /// </summary>
        private readonly ObsWebSocketServer obs = new ObsWebSocketServer(0, null)
            .AddScene("Main", "Camera", "Overlay").AddScene("BRB").AddInput("Mic");

        public ObsWebSocketClientTests()
        {
            // English must be set first, because the error-message assertions compare against
            // English text.
            LanguageManager.SetLanguage("en");
            obs.Start();
        }

        public void Dispose()
        {
            obs.Dispose();
            LanguageManager.SetLanguage("pt");
        }

        private static Task Press(int port, string command, params (string Key, string Value)[] parameters)
        {
            var action = new IntegrationAction { Type = "OBS", Command = command };
            // The port travels as a string parameter, like every other key the command reads.
            action.Parameters["port"] = port.ToString();
            foreach (var (key, value) in parameters) action.Parameters[key] = value;
            return ObsWebSocketClient.ExecuteAsync(action);
        }

        [Fact]
        public async Task Scene_ChangesTheCurrentScene()
        {
            await Press(obs.Port, "scene", ("scene", "BRB"));
            Assert.Equal("BRB", obs.CurrentScene);
        }

        [Fact]
        public async Task RecordStartThenStop()
        {
            // Starting and then stopping recording must leave the server's Recording flag off
            // again.
            await Press(obs.Port, "record_start");
            Assert.True(obs.Recording);
            await Press(obs.Port, "record_stop");
            Assert.False(obs.Recording);
        }

        [Fact]
        public async Task Mute_TogglesTheInput()
        {
            // The same mute command twice flips the input, so it toggles rather than sets.
            await Press(obs.Port, "mute", ("input", "Mic"));
            Assert.True(obs.IsInputMuted("Mic"));
            await Press(obs.Port, "mute", ("input", "Mic"));
            Assert.False(obs.IsInputMuted("Mic"));
        }

        [Fact]
        public async Task SourceHideThenShow_UsesTheSceneItemId()
        {
            // Only the named item in the named scene is hidden; Camera in the same scene stays
            // visible.
            await Press(obs.Port, "source_hide", ("scene", "Main"), ("source", "Overlay"));
            Assert.False(obs.IsItemEnabled("Main", "Overlay"));
            Assert.True(obs.IsItemEnabled("Main", "Camera"));
            await Press(obs.Port, "source_show", ("scene", "Main"), ("source", "Overlay"));
            Assert.True(obs.IsItemEnabled("Main", "Overlay"));
        }

        [Fact]
        public async Task ReplaySave_SavesTheRunningBuffer()
        {
            // The buffer is started first, so the save acts on a running buffer and is counted
            // once.
            await Press(obs.Port, "replay_start");
            await Press(obs.Port, "replay_save");
            Assert.True(obs.ReplayBuffer);
            Assert.Equal(1, obs.SavedReplays);
        }

        [Fact]
        public async Task Password_RightIsAcceptedAndWrongFails()
        {
            // A second server requiring a password is used here, so the shared unlocked server is
            // unaffected.
            using var locked = new ObsWebSocketServer(0, "secret").AddScene("Main").AddScene("BRB");
            locked.Start();

            // The password travels as an action parameter next to the scene.
            await Press(locked.Port, "scene", ("scene", "BRB"), ("password", "secret"));
            Assert.Equal("BRB", locked.CurrentScene);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Press(locked.Port, "scene", ("scene", "Main"), ("password", "wrong")));
            Assert.Equal("OBS refused the WebSocket password.", error.Message);
            // The refused request must not have changed the scene set by the previous, accepted
            // one.
            Assert.Equal("BRB", locked.CurrentScene);
        }

        [Fact]
        public async Task UnknownScene_FailsWithTheRequestAndStatus()
        {
            // The message names the request type, OBS's status code and its comment, and the
            // current scene stays on Main, the first scene added.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => Press(obs.Port, "scene", ("scene", "Nowhere")));
            Assert.Equal("OBS refused the request SetCurrentProgramScene (code 600): No scene named 'Nowhere' was found.",
                         error.Message);
            Assert.Equal("Main", obs.CurrentScene);
        }

        [Fact]
        public async Task NothingListening_FailsWithTheNotRunningMessage()
        {
            // Binding to port 0 and stopping at once yields a port that was just free, so the
            // connection attempt is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Press(port, "record_start"));
            Assert.Equal($"OBS is not running or its WebSocket server is off (127.0.0.1:{port}).", error.Message);
        }
    }
}
