/*
 * Turns an IntegrationAction's command into an obs-websocket request, connects to the configured
 * host and port, and runs the exchange under a single five-second budget. The request is built
 * first, so an unknown command fails before any connection is made. IdentifyAsync then completes
 * the handshake, and RequestAsync sends each request and waits for the answer carrying the same
 * id. SendAsync and ReceiveAsync wrap everything in the {op, d} JSON envelope. Show and hide use
 * two requests on one connection, with the scene item id from the first feeding the second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SYRETOR
{
    /// <summary>
    /// Runs one OBS key through obs-websocket 5: a new connection per key press, the Hello/Identify
    /// handshake (with the password when OBS asks for one), the request(s) of the command, and close.
    /// Every failure becomes an InvalidOperationException with a message for the user.
    /// </summary>
    public static class ObsWebSocketClient
    {
        /// <summary>
        /// One budget for the whole key press, not per step: connect, handshake, requests and close
        /// must all finish within five seconds together.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Null members are left out of the JSON. Identify without a password therefore sends no
        /// authentication field, and a request with no data sends no requestData.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        public static async Task ExecuteAsync(IntegrationAction action)
        {
            // Case and surrounding spaces are ignored, so " Record_Start " runs StartRecord.
            string command = (action.Command ?? string.Empty).Trim().ToLowerInvariant();
            // Read once because show and hide send the same scene name in both of their requests.
            string scene = Parameter(action, "scene", "");
            (string Type, object? Data) request = command switch
            {
                "scene" => ("SetCurrentProgramScene", new { sceneName = scene }),
                "record_start" => ("StartRecord", null),
                "record_stop" => ("StopRecord", null),
                "stream_start" => ("StartStream", null),
                "stream_stop" => ("StopStream", null),
                "mute" => ("ToggleInputMute", new { inputName = Parameter(action, "input", "") }),
                "source_show" or "source_hide" => ("GetSceneItemId", new { sceneName = scene, sourceName = Parameter(action, "source", "") }),
                "replay_start" => ("StartReplayBuffer", null),
                "replay_stop" => ("StopReplayBuffer", null),
                "replay_save" => ("SaveReplayBuffer", null),
                _ => throw new InvalidOperationException(LanguageManager.T(
                    $"Comando OBS desconhecido: {command}.", $"Unknown OBS command: {command}."))
            };

            // A blank or missing host or port falls back to the local machine on the obs-websocket
            // default port.
            string host = Parameter(action, "host", "127.0.0.1");
            // A value that does not parse also falls back: "abc" gives 4455. A parsed number is
            // used as it is.
            int port = int.TryParse(Parameter(action, "port", ""), out int value) ? value : 4455;
            using var timeout = new CancellationTokenSource(Timeout);
            using var socket = new ClientWebSocket();
            // Asks for the JSON encoding of obs-websocket, which the JsonDocument parsing in
            // ReceiveAsync depends on.
            socket.Options.AddSubProtocol("obswebsocket.json");
            try
            {
                // Only a failure to connect gets the "not running" message. A WebSocketException
                // later in the exchange reaches the outer catch and is reported as a lost
                // connection.
                try
                {
                    await socket.ConnectAsync(new Uri($"ws://{host}:{port}"), timeout.Token);
                }
                catch (WebSocketException)
                {
                    throw new InvalidOperationException(LanguageManager.T(
                        $"O OBS não está aberto ou o servidor WebSocket do OBS está desligado ({host}:{port}).",
                        $"OBS is not running or its WebSocket server is off ({host}:{port})."));
                }

                // The password is used exactly as ObsActionWindow stored it (not trimmed).
                string password = action.Parameters?.GetValueOrDefault("password") ?? "";
                await IdentifyAsync(socket, password, timeout.Token);
                JsonElement response = await RequestAsync(socket, request.Type, request.Data, timeout.Token);
                // For show and hide, the first answer holds sceneItemId. For every other command
                // the answer is not used.
                if (command is "source_show" or "source_hide")
                {
                    // sceneItemEnabled is true for show and false for hide, so pressing show twice
                    // leaves the source shown rather than toggling it.
                    await RequestAsync(socket, "SetSceneItemEnabled", new
                    {
                        sceneName = scene,
                        sceneItemId = response.GetProperty("sceneItemId").GetInt32(),
                        sceneItemEnabled = command == "source_show"
                    }, timeout.Token);
                }
                // Sends only this side's close. The method does not wait for OBS's close frame,
                // and disposing the socket ends the connection.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            catch (OperationCanceledException ex)
            {
                throw new InvalidOperationException(LanguageManager.T(
                    "O OBS não respondeu a tempo.", "OBS did not answer in time."), ex);
            }
            catch (WebSocketException ex)
            {
                throw new InvalidOperationException(LanguageManager.T(
                    "A ligação ao OBS foi interrompida.", "The connection to OBS was lost."), ex);
            }
        }

        private static string Parameter(IntegrationAction action, string name, string fallback)
        {
            // Blank values count as missing and others are trimmed. For example, port "  " gives
            // the fallback "", which then becomes 4455.
            return action.Parameters != null && action.Parameters.TryGetValue(name, out string? value)
                   && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        private static async Task IdentifyAsync(ClientWebSocket socket, string password, CancellationToken token)
        {
            // Op 0 is Hello. Its d has an authentication object only when OBS requires a password.
            JsonElement hello = await ReceiveAsync(socket, 0, token);
            string? authentication = null;
            if (hello.TryGetProperty("authentication", out JsonElement challenge))
            {
                // Two rounds, each SHA-256 then Base64: secret = B64(SHA256(password + salt)),
                // then authentication = B64(SHA256(secret + challenge)). An empty password still
                // yields an answer, and a wrong one shows up as a close in ReceiveAsync.
                string secret = Sha256Base64(password + challenge.GetProperty("salt").GetString());
                authentication = Sha256Base64(secret + challenge.GetProperty("challenge").GetString());
            }
            // No events are subscribed: the only messages after Identified are the request answers.
            await SendAsync(socket, 1, new { rpcVersion = 1, authentication, eventSubscriptions = 0 }, token);
            // Waits for op 2, Identified. A close here, such as code 4009, becomes an exception in
            // ReceiveAsync.
            await ReceiveAsync(socket, 2, token);
        }

        private static async Task<JsonElement> RequestAsync(ClientWebSocket socket, string requestType, object? requestData, CancellationToken token)
        {
            // A fresh id for each request lets its answer be told apart from any other op 7
            // message.
            string requestId = Guid.NewGuid().ToString("N");
            await SendAsync(socket, 6, new { requestType, requestId, requestData }, token);
            JsonElement response;
            // Skips answers that carry another requestId. ReceiveAsync has already skipped
            // messages with other op codes.
            do
            {
                response = await ReceiveAsync(socket, 7, token);
            }
            while (response.GetProperty("requestId").GetString() != requestId);

            JsonElement status = response.GetProperty("requestStatus");
            if (!status.GetProperty("result").GetBoolean())
            {
                int code = status.GetProperty("code").GetInt32();
                // The comment is optional. For example, code 600 with a comment gives "OBS refused
                // the request SetCurrentProgramScene (code 600): <comment>", and without one the
                // message ends "(code 600)."
                string comment = status.TryGetProperty("comment", out JsonElement text) ? $": {text.GetString()}" : ".";
                throw new InvalidOperationException(LanguageManager.T(
                    $"O OBS recusou o pedido {requestType} (código {code}){comment}",
                    $"OBS refused the request {requestType} (code {code}){comment}"));
            }
            // A request without responseData returns a default JsonElement (ValueKind Undefined).
            // Only the GetSceneItemId answer is read by the caller.
            return response.TryGetProperty("responseData", out JsonElement data) ? data : default;
        }

        private static Task SendAsync(ClientWebSocket socket, int op, object d, CancellationToken token)
        {
            // Every message is the envelope {"op": op, "d": d}, sent as one complete text frame.
            byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { op, d }, Json);
            return socket.SendAsync(message, WebSocketMessageType.Text, true, token);
        }

        /// <summary>Returns the "d" of the next message with the given op code; other messages are skipped.</summary>
        private static async Task<JsonElement> ReceiveAsync(ClientWebSocket socket, int op, CancellationToken token)
        {
            // A message longer than the buffer arrives in several parts, which are gathered in the
            // stream until EndOfMessage.
            byte[] buffer = new byte[8192];
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // 4009 is obs-websocket's AuthenticationFailed, sent as the answer to Identify.
                        throw new InvalidOperationException(socket.CloseStatus == (WebSocketCloseStatus)4009
                            ? LanguageManager.T("O OBS recusou a palavra-passe do WebSocket.", "OBS refused the WebSocket password.")
                            : LanguageManager.T($"O OBS fechou a ligação ({(int?)socket.CloseStatus} {socket.CloseStatusDescription}).",
                                                $"OBS closed the connection ({(int?)socket.CloseStatus} {socket.CloseStatusDescription})."));
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                using JsonDocument document = JsonDocument.Parse(message.ToArray());
                // A message with a different op, such as an event, is discarded and the loop reads
                // the next one. The shared token still bounds the wait.
                if (document.RootElement.GetProperty("op").GetInt32() == op)
                {
                    // Cloned because the JsonDocument is disposed at the end of this iteration,
                    // which would invalidate the original element.
                    return document.RootElement.GetProperty("d").Clone();
                }
            }
        }

        private static string Sha256Base64(string text)
        {
            // UTF-8 bytes in, Base64 text out, which is the form both authentication rounds
            // expect.
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
