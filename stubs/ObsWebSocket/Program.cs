/*
 * Parses paired options into a port, optional password, scenes with their items and inputs,
 * registers them on an ObsWebSocketServer, starts it and then blocks forever. A lone trailing
 * option or an unknown or malformed one prints usage and returns 2.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObsWebSocket
{
    public static class Program
    {
        /// <summary>
        /// Usage: ObsWebSocket [--port 4455] [--password SECRET] [--scene NAME]... [--item SCENE/SOURCE]...
        /// [--input NAME]... Runs until the process is stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 4455;
            string? password = null;
            var scenes = new Dictionary<string, List<string>>();
            var inputs = new List<string>();
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (i + 1 < args.Length ? args[i] : "")
                {
                    case "--port" when int.TryParse(value, out int number): port = number; break;
                    case "--password": password = value; break;
                    case "--scene": scenes.TryAdd(value, new List<string>()); break;
                    case "--item" when value.Contains('/'):
                        string scene = value[..value.IndexOf('/')];
                        scenes.TryAdd(scene, new List<string>());
                        scenes[scene].Add(value[(value.IndexOf('/') + 1)..]);
                        break;
                    case "--input": inputs.Add(value); break;
                    default:
                        Console.Error.WriteLine("Usage: ObsWebSocket [--port 4455] [--password SECRET] [--scene NAME]... " +
                                                "[--item SCENE/SOURCE]... [--input NAME]...");
                        return 2;
                }
            }
            using var server = new ObsWebSocketServer(port, password);
            foreach (var scene in scenes) server.AddScene(scene.Key, scene.Value.ToArray());
            foreach (string input in inputs) server.AddInput(input);
            server.Start();
            Console.WriteLine($"OBS websocket stand-in at ws://127.0.0.1:{server.Port} " +
                              $"({(password == null ? "no password" : "password required")}); " +
                              $"scenes: {string.Join(", ", scenes.Keys)}; inputs: {string.Join(", ", inputs)}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
