/*
 * The program's form server: `media_cli.cmd form-server`, started in the program's root on first
 * use and kept running. Ask writes one JSON request as a line on its standard input and reads one
 * JSON answer line back, waiting at most AnswerSeconds. An answer that says ok:false is still an
 * answer. A server that has died or hangs is ended and started again once, Restarted is raised
 * (the new one knows no page yet), and the request goes again; when that fails too, Ask gives null
 * and Trouble says why. One request at a time: the window and the self-test may share nothing but
 * the gate.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalbeTia.Core;

public sealed class FormServer : IDisposable
{
    /// How long one answer may take: reading a source folder's catalogue is the slowest.
    const int AnswerSeconds = 20;

    readonly object _gate = new();
    Process? _server;
    /// Whether a server ran before: starting another one is then a restart.
    bool _ran;
    /// The last line the server wrote on standard error, for Trouble.
    string _said = "";

    /// A dead or hung server was started again; it has forgotten every page.
    public event Action? Restarted;

    /// Why the last request failed, in words for the window.
    public string Trouble { get; private set; } = "";

    /// One request, one answer: null when the server cannot be had or says no JSON.
    public JsonElement? Ask(JsonObject request)
    {
        var line = request.ToJsonString();
        lock (_gate)
        {
            for (var attempt = 0; attempt < 2; attempt++)
            {
                if (_server is not { HasExited: false } && !Start()) return null;
                if (Exchange(line) is not { } answer)
                {
                    End();
                    continue;
                }
                try
                {
                    var root = JsonDocument.Parse(answer).RootElement.Clone();
                    if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                        Trouble = root.TryGetProperty("error", out var error) ? error.ToString() : answer;
                    return root;
                }
                catch (JsonException)
                {
                    Trouble = Lang.F("Сервер форм ответил не JSON: {0}", answer);
                    return null;
                }
            }
            return null;
        }
    }

    bool Start()
    {
        var info = Door.Command("form-server");
        info.RedirectStandardInput = info.RedirectStandardError = true;
        // No byte-order mark ahead of the first request.
        info.StandardInputEncoding = new UTF8Encoding(false);
        info.StandardErrorEncoding = Encoding.UTF8;
        try
        {
            var server = Process.Start(info) ?? throw new InvalidOperationException(Paths.Door);
            ChildJob.HoldApart(server);
            _said = "";
            server.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _said = e.Data; };
            server.BeginErrorReadLine();
            _server = server;
        }
        catch (Exception failure)
        {
            Trouble = Lang.F("Сервер форм не запустился: {0}", failure.Message);
            return false;
        }
        if (_ran) Restarted?.Invoke();
        _ran = true;
        return true;
    }

    /// The answer line, or null with Trouble set when the server is dead or silent.
    string? Exchange(string line)
    {
        try
        {
            _server!.StandardInput.WriteLine(line);
            _server.StandardInput.Flush();
            var read = _server.StandardOutput.ReadLineAsync();
            if (!read.Wait(TimeSpan.FromSeconds(AnswerSeconds)))
            {
                Trouble = Lang.F("Сервер форм не ответил за {0} с.", AnswerSeconds);
                return null;
            }
            if (read.Result is { } answer) return answer;
        }
        catch (Exception failure) when (failure is IOException or AggregateException or InvalidOperationException)
        {
        }
        Trouble = _said.Length > 0 ? Lang.F("Сервер форм завершился: {0}", _said) : Lang.T("Сервер форм завершился.");
        return null;
    }

    /// The server and whatever it started, ended.
    void End()
    {
        try { _server?.Kill(entireProcessTree: true); }
        catch (Exception failure) when (failure is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        _server?.Dispose();
        _server = null;
    }

    public void Dispose()
    {
        lock (_gate) End();
    }
}
