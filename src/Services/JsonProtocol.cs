/*
 * Exchanges one JSON object per line with a parent process over standard input and output.
 * Outgoing messages are built as string-keyed dictionaries by the Send helpers, stripped of null
 * values and written under a shared lock so that concurrent Send calls don't interleave their
 * lines. Incoming lines are read on a background thread and parsed. Each one carrying a string
 * "cmd" field is handed to the handler on the WPF dispatcher thread, and when stdin ends onEof
 * runs on that thread too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;

namespace CalroTra.Services;

[JsonSerializable(typeof(Dictionary<string, object>))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(bool))]
internal partial class JsonContext : JsonSerializerContext;

/// <summary>
/// JSON line protocol over stdin/stdout.
/// </summary>
internal static class JsonProtocol
{
    // ---- Sending ----

    private static readonly object WriteLock = new();

    public static void Send(Dictionary<string, object> dict)
    {
        // Any failure in serializing or writing is swallowed, so Send never throws to its caller.
        try
        {
            // Null values are filtered out first, so a key whose value is null is omitted rather
            // than sent as null.
            string json = JsonSerializer.Serialize(
                dict.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value),
                JsonContext.Default.DictionaryStringObject);
            // Writing and flushing under one lock lets a complete line reach the pipe before
            // another Send can start.
            lock (WriteLock)
            {
                Console.WriteLine(json);
                Console.Out.Flush();
            }
        }
        catch { /* ignore pipe errors */ }
    }

    /// <summary>Send a named event (e.g. "ready", "seek-completed").</summary>
    public static void SendEvent(string eventName)
        => Send(new Dictionary<string, object> { ["event"] = eventName });

    public static void SendEvent(string eventName, Dictionary<string, object> extra)
    {
        // This mutates the caller's dictionary, and an existing "event" key is overwritten.
        extra["event"] = eventName;
        Send(extra);
    }

    public static void SendError(string message)
        => Send(new Dictionary<string, object> { ["error"] = message });

    public static void SendDebug(string message, string? args = null)
    {
        var d = new Dictionary<string, object> { ["debug"] = message };
        if (args != null) d["args"] = args;
        Send(d);
    }

    public static void SendTime(double time, double duration)
        => Send(new Dictionary<string, object> { ["time"] = time, ["duration"] = duration });

    // ---- Receiving (stdin reader) ----

    /// <summary>
    /// Start the REPL loop: reads JSON lines from stdin, dispatches to handler.
    /// On EOF calls onEof() and returns.
    /// </summary>
    public static void StartStdinReader(
        Action<string, Dictionary<string, JsonElement>> handler,
        Action onEof)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                string? line = Console.ReadLine();
                // ReadLine returns null only at end of input.
                if (line == null) break;

                // Parse errors and exceptions thrown by the handler itself, which
                // Dispatcher.Invoke rethrows here, are caught, so one bad line doesn't end the
                // loop.
                try
                {
                    var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(line);
                    if (json == null || !json.ContainsKey("cmd")) continue;
                    // A JSON null cmd yields null and is skipped; a cmd of any other non-string
                    // kind makes GetString throw, and the catch skips it.
                    string? cmd = json["cmd"].GetString();
                    if (cmd == null) continue;
                    // Marshal to UI thread
                    Application.Current?.Dispatcher.Invoke(() => handler(cmd, json));
                }
                catch { /* malformed JSON: skip */ }
            }
            // stdin closed (parent process gone): clean shutdown
            Application.Current?.Dispatcher.Invoke(onEof);
        })
        { IsBackground = true, Name = "StdinReader" };
        thread.Start();
    }
}
