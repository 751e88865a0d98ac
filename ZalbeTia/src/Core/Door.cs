/*
 * The program's console command, media_cli.cmd in the root: whether it is there, the description
 * it gives of the program (`describe`), and the Launch of a run (`run --operation ...`) with the
 * line the journal shows for it. DoorEvent reads the machine lines (`@@{json}`) a run prints.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ZalbeTia.Core;

public static class Door
{
    /// How long `describe` may take before the window stops waiting for it.
    const int DescribeSeconds = 60;

    /// The console command is there to be asked.
    public static bool Ready => File.Exists(Paths.Door);

    /// What is missing when the console command is not ready; empty when it is.
    public static string Trouble => Ready ? "" : Lang.F("Не найдена консольная команда программы: {0}", Paths.Door);

    /// Asks the console command to describe the program. Either the description, or null and why
    /// (the exit code and what it said on stderr, no answer in time, or an answer that does not read).
    public static async Task<(Described? Told, string Trouble)> Describe()
    {
        try
        {
            ProcessStartInfo start = Command("describe");
            start.RedirectStandardInput = start.RedirectStandardError = true;
            start.StandardErrorEncoding = new UTF8Encoding(false);
            using Process process = Process.Start(start) ?? throw new InvalidOperationException(Paths.Door);
            process.StandardInput.Close();
            Task<string> answer = process.StandardOutput.ReadToEndAsync(), said = process.StandardError.ReadToEndAsync();

            using CancellationTokenSource limit = new(TimeSpan.FromSeconds(DescribeSeconds));
            try
            {
                await process.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                return (null, Lang.F("нет ответа за {0} с", DescribeSeconds));
            }

            string json = await answer, errors = (await said).Trim();
            if (process.ExitCode != 0)
                return (null, Lang.F("код выхода {0}", process.ExitCode) + (errors.Length > 0 ? ": " + errors : ""));
            return (Described.Parse(json), "");
        }
        catch (Exception failure)
        {
            return (null, failure.Message);
        }
    }

    /// The console command with its words, started in the root with no window of its own and its
    /// output read as UTF-8. Describe, the form server and the components check all start it so;
    /// a caller that talks to it or reads its errors redirects those as well.
    internal static ProcessStartInfo Command(params string[] words)
    {
        ProcessStartInfo start = new(Paths.Door)
        {
            WorkingDirectory = Paths.Root,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        foreach (string word in words)
            start.ArgumentList.Add(word);
        return start;
    }

    /// A run of an operation: the console command, its words and the root it runs in. A bare run
    /// (SERVICE, details, own, beside buttons) carries no route; a page's run carries the Source
    /// and Target as they were chosen.
    public static Launch Run(string operation, string source, string target, bool bare, IReadOnlyDictionary<string, string>? answers = null)
    {
        answers ??= new Dictionary<string, string>();
        return new Launch
        {
            Exe = Paths.Door,
            Args = Words(operation, source, target, answers, bare),
            Folder = Paths.Root,
            Line = RunLine(operation, source, target, answers, bare),
        };
    }

    /// The run as one command line for the journal: the route shortened against the root, every
    /// word quoted so that Windows (CommandLineToArgvW) reads it back as it was, and so that
    /// cmd's own signs (& | < > ^) stay text when the line is pasted into a console.
    public static string RunLine(string operation, string source, string target, IReadOnlyDictionary<string, string> answers, bool bare) =>
        string.Join(" ", new[] { Paths.DoorName }.Concat(Words(operation, Paths.Short(source), Paths.Short(target), answers, bare).Select(Quote)));

    static List<string> Words(string operation, string source, string target, IReadOnlyDictionary<string, string> answers, bool bare)
    {
        List<string> words = ["run", "--operation", operation];
        if (!bare)
            words.AddRange(["--source", source, "--target", target]);
        foreach (var (name, value) in answers)
            words.AddRange(["--set", name + "=" + value]);
        return words;
    }

    /// A word as Windows' rule reads it back: inside quotes, backslashes stay literal except
    /// before a quote, where they are doubled and the quote itself escaped; a closing quote after
    /// trailing backslashes needs them doubled too.
    static string Quote(string word)
    {
        if (word.Length > 0 && word.IndexOfAny([' ', '\t', '"', '&', '|', '<', '>', '^', '(', ')']) < 0)
            return word;

        StringBuilder quoted = new("\"");
        int slashes = 0;
        foreach (char sign in word)
        {
            if (sign == '\\')
            {
                slashes++;
                continue;
            }
            quoted.Append('\\', sign == '"' ? slashes * 2 + 1 : slashes).Append(sign);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }
}

/// <summary>
/// One machine line of a run, `@@{json}`: the live line ("live", its Text, Quiet when it carries
/// no figures), the progress ("progress", Percent) or the outcome ("finish", Ok and Text).
/// </summary>
public sealed class DoorEvent
{
    public string Kind { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Quiet { get; init; }
    public double? Percent { get; init; }
    public bool? Ok { get; init; }

    /// The event a line carries; null for a line that is not a machine line (or does not read).
    public static DoorEvent? Parse(string line)
    {
        if (!line.StartsWith("@@{", StringComparison.Ordinal))
            return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(line.AsMemory(2));
            JsonElement said = document.RootElement;
            JsonElement Get(string name) => said.TryGetProperty(name, out JsonElement value) ? value : default;
            return new DoorEvent
            {
                Kind = Get("event").ValueKind == JsonValueKind.String ? Get("event").GetString()! : "",
                Text = Get("text").ValueKind == JsonValueKind.String ? Get("text").GetString()! : "",
                Quiet = Get("quiet").ValueKind == JsonValueKind.True,
                Percent = Get("percent").ValueKind == JsonValueKind.Number ? Get("percent").GetDouble() : null,
                Ok = Get("ok").ValueKind is JsonValueKind.True or JsonValueKind.False ? Get("ok").GetBoolean() : null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
