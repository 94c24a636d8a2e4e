// Stand-in for the websocket server inside OBS Studio (obs-websocket 5), which cannot run here. It
// speaks the same protocol on 127.0.0.1 (Hello, Identify with the optional password, Identified,
// Request and RequestResponse) and does the requests a macropad OBS key sends on its own state:
// scenes with their items, the current program scene, the record, stream and replay-buffer flags and
// input mute. It answers with OBS's status codes, and closes with 4009 when the password is wrong.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ObsWebSocket
{
    public sealed class ObsWebSocketServer : IDisposable
    {
        // obs-websocket 5 request status codes.
        private const int Success = 100, UnknownRequestType = 204, MissingRequestField = 300,
            OutputRunning = 500, OutputNotRunning = 501, ResourceNotFound = 600;
        private const WebSocketCloseStatus AuthenticationFailed = (WebSocketCloseStatus)4009;
        // Fields left out of a message are not sent at all, as OBS does (no "authentication": null).
        private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        private sealed class SceneItem
        {
            public int Id;
            public string Source = "";
            public bool Enabled = true;
        }

        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new();
        private readonly object gate = new();
        private readonly string? password;
        private readonly Dictionary<string, List<SceneItem>> scenes = new();
        private readonly Dictionary<string, bool> inputs = new();
        private bool recording, streaming, replayBuffer;

        /// <summary>Listens on 127.0.0.1; port 0 picks a free one (read it from Port after Start).</summary>
        public ObsWebSocketServer(int port, string? password)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.password = string.IsNullOrEmpty(password) ? null : password;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string CurrentScene { get; private set; } = "";
        public bool Recording => recording;
        public bool Streaming => streaming;
        public bool ReplayBuffer => replayBuffer;
        public int SavedReplays { get; private set; }
        public bool IsInputMuted(string input) => inputs[input];
        public bool IsItemEnabled(string scene, string source) => scenes[scene].First(item => item.Source == source).Enabled;

        /// <summary>Adds a scene with its sources; the first scene added is the current one.</summary>
        public ObsWebSocketServer AddScene(string name, params string[] sources)
        {
            // Item ids are numbered per scene from 1, as OBS does.
            scenes[name] = sources.Select((source, index) => new SceneItem { Id = index + 1, Source = source }).ToList();
            if (CurrentScene.Length == 0) CurrentScene = name;
            return this;
        }

        public ObsWebSocketServer AddInput(string name)
        {
            inputs[name] = false;
            return this;
        }

        public void Start()
        {
            listener.Start();
            _ = AcceptLoopAsync();
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stop.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    using WebSocket? socket = await UpgradeAsync(stream);
                    if (socket != null) await SessionAsync(socket);
                }
                catch (Exception ex) when (ex is IOException or WebSocketException or OperationCanceledException or JsonException)
                {
                }
            }
        }

        /// <summary>The HTTP upgrade to a websocket (RFC 6455); null after a 400 for anything else.</summary>
        private async Task<WebSocket?> UpgradeAsync(NetworkStream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one, stop.Token) == 0) return null;
                head.Append((char)one[0]);
            }
            string? Header(string name) => head.ToString().Split("\r\n")
                .Where(line => line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(line => line[(name.Length + 1)..].Trim()).FirstOrDefault();

            string? key = Header("Sec-WebSocket-Key");
            if (key == null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"), stop.Token);
                return null;
            }
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            string? protocol = Header("Sec-WebSocket-Protocol")?.Split(',').Any(p => p.Trim() == "obswebsocket.json") == true
                ? "obswebsocket.json" : null;
            string answer = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                            $"Sec-WebSocket-Accept: {accept}\r\n" +
                            (protocol != null ? $"Sec-WebSocket-Protocol: {protocol}\r\n" : "") + "\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(answer), stop.Token);
            return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, SubProtocol = protocol });
        }

        private async Task SessionAsync(WebSocket socket)
        {
            string challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            // The version is fixed at 5.0.0 in this stub, whereas OBS reports the obs-websocket
            // version it actually runs.
            await SendAsync(socket, 0, new
            {
                obsWebSocketVersion = "5.0.0",
                rpcVersion = 1,
                authentication = password == null ? null : new { challenge, salt }
            });

            JsonElement? identify = await ReceiveAsync(socket);
            if (identify?.GetProperty("op").GetInt32() != 1) return;
            if (password != null)
            {
                string secret = Sha256Base64(password + salt);
                bool matches = identify.Value.GetProperty("d").TryGetProperty("authentication", out JsonElement given)
                               && given.GetString() == Sha256Base64(secret + challenge);
                if (!matches)
                {
                    await socket.CloseOutputAsync(AuthenticationFailed, "Authentication failed.", stop.Token);
                    return;
                }
            }
            // This stub never reads the Identify's rpcVersion or eventSubscriptions and never
            // sends events. OBS checks the requested rpcVersion and sends events for the
            // subscribed categories.
            await SendAsync(socket, 2, new { negotiatedRpcVersion = 1 });

            while (await ReceiveAsync(socket) is JsonElement message)
            {
                // Only op 6 is answered in this stub. Reidentify and RequestBatch messages, which
                // OBS handles, are skipped without a reply.
                if (message.GetProperty("op").GetInt32() != 6) continue;
                JsonElement d = message.GetProperty("d");
                string requestType = d.GetProperty("requestType").GetString() ?? "";
                JsonElement data = d.TryGetProperty("requestData", out JsonElement value) ? value : default;
                (int code, string? comment, object? responseData) answer;
                lock (gate)
                {
                    answer = Handle(requestType, data);
                }
                await SendAsync(socket, 7, new
                {
                    requestType,
                    requestId = d.GetProperty("requestId").GetString(),
                    requestStatus = new { result = answer.code == Success, answer.code, answer.comment },
                    answer.responseData
                });
            }
            if (socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stop.Token);
            }
        }

        private (int, string?, object?) Handle(string requestType, JsonElement data)
        {
            // A missing or non-string name reads as empty, so such a request fails here with
            // ResourceNotFound (600). OBS answers a missing required field with
            // MissingRequestField (300).
            string Text(string name) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(name, out JsonElement v)
                                        && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            (int, string?, object?) NotFound(string what) => (ResourceNotFound, $"No {what} was found.", null);

            switch (requestType)
            {
                case "SetCurrentProgramScene":
                    if (!scenes.ContainsKey(Text("sceneName"))) return NotFound($"scene named '{Text("sceneName")}'");
                    CurrentScene = Text("sceneName");
                    return (Success, null, null);
                case "StartRecord": return Output(ref recording, true);
                case "StopRecord": return Output(ref recording, false);
                case "StartStream": return Output(ref streaming, true);
                case "StopStream": return Output(ref streaming, false);
                case "StartReplayBuffer": return Output(ref replayBuffer, true);
                case "StopReplayBuffer": return Output(ref replayBuffer, false);
                case "SaveReplayBuffer":
                    if (!replayBuffer) return (OutputNotRunning, "The replay buffer is not active.", null);
                    SavedReplays++;
                    return (Success, null, null);
                case "ToggleInputMute":
                    if (!inputs.TryGetValue(Text("inputName"), out bool muted)) return NotFound($"input named '{Text("inputName")}'");
                    inputs[Text("inputName")] = !muted;
                    return (Success, null, new { inputMuted = !muted });
                case "GetSceneItemId":
                {
                    if (!scenes.TryGetValue(Text("sceneName"), out List<SceneItem>? items)) return NotFound($"scene named '{Text("sceneName")}'");
                    SceneItem? item = items.FirstOrDefault(i => i.Source == Text("sourceName"));
                    if (item == null) return NotFound($"source named '{Text("sourceName")}' in that scene");
                    return (Success, null, new { sceneItemId = item.Id });
                }
                case "SetSceneItemEnabled":
                {
                    if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("sceneItemId", out JsonElement id)
                        || !data.TryGetProperty("sceneItemEnabled", out JsonElement enabled))
                        return (MissingRequestField, "sceneItemId and sceneItemEnabled are required.", null);
                    if (!scenes.TryGetValue(Text("sceneName"), out List<SceneItem>? items)) return NotFound($"scene named '{Text("sceneName")}'");
                    SceneItem? item = items.FirstOrDefault(i => i.Id == id.GetInt32());
                    if (item == null) return NotFound($"scene item with id {id.GetInt32()} in that scene");
                    item.Enabled = enabled.GetBoolean();
                    return (Success, null, null);
                }
                default:
                    return (UnknownRequestType, $"Unknown request type '{requestType}'.", null);
            }
        }

        private static (int, string?, object?) Output(ref bool running, bool start)
        {
            if (running == start)
            {
                return start ? (OutputRunning, "The output is already running.", null)
                             : (OutputNotRunning, "The output is not running.", null);
            }
            running = start;
            return (Success, null, null);
        }

        private Task SendAsync(WebSocket socket, int op, object d)
        {
            byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { op, d }, Json);
            return socket.SendAsync(message, WebSocketMessageType.Text, true, stop.Token);
        }

        /// <summary>The next whole message, or null when the client closes.</summary>
        private async Task<JsonElement?> ReceiveAsync(WebSocket socket)
        {
            byte[] buffer = new byte[8192];
            using var message = new MemoryStream();
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(), stop.Token);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            using JsonDocument document = JsonDocument.Parse(message.ToArray());
            return document.RootElement.Clone();
        }

        private static string Sha256Base64(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
