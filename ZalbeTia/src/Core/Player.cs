/*
 * Owns a single mpv process and the named pipe to its JSON command server, exposed through Shared.
 * Open either starts mpv with the file and connects to a pipe named after this process, or, when
 * mpv is already running, replaces the file and clears the A-B loop. Every query and setting goes
 * through Send. Send runs one command at a time under a gate, tags it with a rising request_id,
 * and reads lines until the reply with that id arrives. Close asks mpv to quit over the pipe and
 * kills it only if it is still there after four seconds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeTia.Core;

// mpv shows what the other tools cannot: how a setting changes this very
// piece, not how it changed another one. It is the real mpv, driven over its
// own JSON channel, and the window is its own.
//
// One mpv window serves every media tool, and the program keeps it open once
// it has been opened. Choosing a new piece replaces what it plays instead of
// opening a second window.
//
// `Running` is the single test for whether that window is really there: the
// process has not exited and the channel is still connected.
public sealed class Player
{
    public static Player Shared { get; } = new Player();

    // Own name rather than the executable's, which is a generic word anywhere.
    static readonly string PipeName = $"zalbetia-mpv-{Environment.ProcessId}";
    /// <summary>
    /// Bounds how long Send waits for its own reply before returning null; StartTimeout bounds the
    /// whole connect loop in Start.
    /// </summary>
    static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(4);
    static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(12);

    // Every reply read from the pipe but not yet a whole line. The pipe is one
    // channel and any answer has to be told apart by its request_id, which a
    // reply to another request and mpv's own unasked messages both get
    // skipped past; keeping the read bytes means a line split over two reads
    // is still that line rather than broken in half.
    readonly List<byte> held = [];

    Process _process;
    NamedPipeClientStream _pipe;
    // Writing and waiting for that same answer is how one command finds its
    // number back, so two at once would read each other's.
    readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Incremented under the gate, so each command in this process gets an id that no earlier
    /// command used.
    /// </summary>
    int _request;
    /// <summary>
    /// The last file handed to mpv. Open compares against it to skip reloading the same piece, and
    /// Close empties it.
    /// </summary>
    string _media = "";

    public static string Binary =>
        Path.Combine(Paths.Root, "Tools", "mpv", "bin", "mpv.exe");

    // mpv's settings folder inside the portable install.
    static string ConfigFolder => Path.Combine(Paths.Root, "config", "mpv");

    public bool Installed => File.Exists(Binary);

    public bool Running
    {
        get
        {
            // Any exception from querying a disposed process or pipe counts as not running.
            try { return _process is { HasExited: false } && _pipe is { IsConnected: true }; }
            catch { return false; }
        }
    }

    public async Task Open(string media)
    {
        if (!Running) { await Start(media); return; }
        // Both sides are compared as full paths, ignoring case, so a relative and an absolute
        // spelling of one file match. In that case nothing is reloaded and the loop is kept.
        if (string.Equals(Path.GetFullPath(_media), Path.GetFullPath(media), StringComparison.OrdinalIgnoreCase)) return;
        await Send("loadfile", media, "replace");
        // The loop is cleared after the replace because its A and B points belong to the previous
        // piece.
        await ClearLoop();
        _media = media;
    }

    async Task Start(string media)
    {
        // Tears down any stale process or pipe first, because the new window reuses the same pipe
        // name.
        Close();
        var info = new ProcessStartInfo(Binary)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };
        // --pause opens the piece stopped, --keep-open holds the last frame at the end instead of
        // closing, and --hr-seek lands seeks on the exact time rather than on a keyframe.
        foreach (var arg in new[]
        {
            $@"--input-ipc-server=\\.\pipe\{PipeName}",
            "--config-dir=" + ConfigFolder,
            "--force-window=yes",
            "--keep-open=yes",
            "--pause",
            "--hr-seek=yes",
            "--no-resume-playback",
            "--osd-fractions",
            "--title=ZalbeTia - ${filename}",
            media,
        })
        {
            info.ArgumentList.Add(arg);
        }
        if (Program.Walk)
        {
            // Inserted at the front, ahead of the other options and the file.
            info.ArgumentList.Insert(0, "--window-minimized=yes");
            info.ArgumentList.Insert(0, "--focus-on=never");
        }
        var process = Process.Start(info) ?? throw new InvalidOperationException("mpv was not created");
        ChildJob.HoldApart(process);
        _process = process;
        _media = media;

        // Each attempt takes about 250 ms, a 200 ms connect try plus a 50 ms pause, until mpv has
        // created its pipe. The loop fails at once if mpv exits, and after twelve seconds with the
        // last connect error.
        var clock = Stopwatch.StartNew();
        Exception last = null;
        while (clock.Elapsed < StartTimeout)
        {
            if (process.HasExited) throw new InvalidOperationException("mpv ended before it opened its pipe");
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(200);
                _pipe = pipe;
                // Whatever a dead window left behind must not be taken for an
                // answer from this one, whose numbering starts again.
                held.Clear();
                return;
            }
            catch (Exception failure)
            {
                last = failure;
                await pipe.DisposeAsync();
                await Task.Delay(50);
            }
        }
        throw new InvalidOperationException("mpv did not open its pipe: " + last?.Message);
    }

    /// <summary>
    /// Polls duration every 100 ms. mpv reports it as a number only once a file is open, so a null
    /// or non-number reply keeps the loop waiting until within has passed; a single Send can still
    /// take up to four seconds.
    /// </summary>
    public async Task<bool> Loaded(TimeSpan within)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < within)
        {
            if ((await Send("get_property", "duration")) is { ValueKind: JsonValueKind.Number }) return true;
            await Task.Delay(100);
        }
        return false;
    }

    // The file that window is actually playing, so a check proves the one being
    // measured is the one on screen rather than whatever was open last.
    public async Task<string> Shown() =>
        (await Send("get_property", "path")) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? "" : "";

    public async Task<double?> Position() => Seconds(await Send("get_property", "time-pos"));

    /// <summary>
    /// The two ends are fetched by separate requests. An end reported as a non-number, such as the
    /// no that ClearLoop writes, comes back null through Seconds.
    /// </summary>
    public async Task<(double? A, double? B)> Loop()
    {
        var a = Seconds(await Send("get_property", "ab-loop-a"));
        var b = Seconds(await Send("get_property", "ab-loop-b"));
        return (a, b);
    }

    // Sets one end of the A-B loop, in seconds.
    public Task SetLoop(bool a, double seconds) =>
        Send("set_property", a ? "ab-loop-a" : "ab-loop-b", seconds);

    public async Task ClearLoop()
    {
        // Setting each end to the string no is how mpv removes that loop point.
        await Send("set_property", "ab-loop-a", "no");
        await Send("set_property", "ab-loop-b", "no");
    }

    static double? Seconds(JsonElement? value) =>
        value is { ValueKind: JsonValueKind.Number } number ? number.GetDouble() : null;

    public void Close()
    {
        // The fields are cleared before any slow step, so Running reads false at once and the next
        // Open starts fresh even if quitting below fails.
        var process = _process;
        var pipe = _pipe;
        _process = null;
        _pipe = null;
        _media = "";
        if (pipe is not null)
        {
            // This quit line carries no request_id, so no reply is awaited. Write errors on a pipe
            // that is already broken are ignored.
            try { pipe.Write(Encoding.UTF8.GetBytes("{\"command\":[\"quit\"]}\n")); pipe.Flush(); }
            catch { }
            try { pipe.Dispose(); } catch { }
        }
        if (process is null) return;
        // After the pipe above has asked mpv to leave on its own; only one
        // that has not left within four seconds is killed.
        try { if (!process.WaitForExit(4000)) process.Kill(); } catch { }
        process.Dispose();
    }

    async Task<JsonElement?> Send(params object[] command)
    {
        await _gate.WaitAsync();
        try
        {
            // Returns null without writing when the window is gone; every caller treats null as no
            // answer.
            if (!Running || _pipe is not { } pipe) return null;
            var id = ++_request;
            var message = new JsonArray();
            foreach (var part in command)
            {
                // Doubles and strings keep their JSON type; anything else is sent as its ToString
                // text.
                message.Add(part switch
                {
                    double number => JsonValue.Create(number),
                    string text => JsonValue.Create(text),
                    _ => JsonValue.Create(part.ToString()),
                });
            }
            // Send("get_property", "duration") with id 7 writes
            // {"command":["get_property","duration"],"request_id":7} followed by a newline.
            var line = new JsonObject { ["command"] = message, ["request_id"] = id }.ToJsonString() + "\n";
            // One token covers the write and every read, so a stream of unrelated events cannot
            // keep the gate held past four seconds.
            using var limit = new CancellationTokenSource(AnswerTimeout);
            try
            {
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), limit.Token);
                await pipe.FlushAsync(limit.Token);
                var buffer = new byte[4096];
                while (true)
                {
                    // Whole lines already held are used before more is read, so replies buffered
                    // during an earlier command are checked first.
                    var newline = held.IndexOf((byte)'\n');
                    if (newline >= 0)
                    {
                        var text = Encoding.UTF8.GetString(held.GetRange(0, newline).ToArray());
                        held.RemoveRange(0, newline + 1);
                        if (text.Trim().Length == 0) continue;
                        JsonElement reply;
                        try { reply = JsonDocument.Parse(text).RootElement.Clone(); }
                        catch (JsonException) { continue; }
                        // Events and replies to other ids are dropped here. For this id, an error
                        // other than success, or a success with no data, yields null.
                        if (!reply.TryGetProperty("request_id", out var tag) || tag.ValueKind != JsonValueKind.Number) continue;
                        if (tag.GetInt32() != id) continue;
                        if (!reply.TryGetProperty("error", out var status) || status.GetString() != "success") return null;
                        return reply.TryGetProperty("data", out var data) ? data.Clone() : null;
                    }
                    var read = await pipe.ReadAsync(buffer, limit.Token);
                    // Zero bytes means mpv closed its end of the pipe.
                    if (read == 0) return null;
                    held.AddRange(buffer.AsSpan(0, read).ToArray());
                }
            }
            catch (OperationCanceledException) { return null; }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }
        finally { _gate.Release(); }
    }
}
