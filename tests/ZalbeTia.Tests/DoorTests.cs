/*
 * The door's side of the window: the run line read back by Windows' rule (through the shell32
 * stand-in), the code pages of a run's output, the colour codes, the stderr mark, the machine
 * lines, the description on the stand-in engine, and a real process through the Runner.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Xunit;
using ZalbeTia.Core;

namespace ZalbeTia.Tests;

public class DoorTests
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CommandLineToArgvW(string line, out int count);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);

    static List<string> Words(string line)
    {
        IntPtr memory = CommandLineToArgvW(line, out int count);
        try
        {
            return Enumerable.Range(0, count).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(memory, i * IntPtr.Size))!).ToList();
        }
        finally
        {
            LocalFree(memory);
        }
    }

    [Fact]
    public void RunLineReadsBackAsTheLaunchsWords()
    {
        Dictionary<string, string> answers = new()
        {
            ["inner"] = @"C:\a\b",            // backslashes not before a quote stay single
            ["ends"] = @"x\\",                // two at the end, doubled before the closing quote
            ["slash_quote_end"] = "a b\\\"",  // a backslash and a quote at the end
            ["tab"] = "a\tb",
            ["list"] = "one\ntwo",
        };
        // an empty route word must still be a word
        Launch launch = Door.Run("storage_run", "", "", false, answers);
        Assert.Equal(new[] { Paths.DoorName }.Concat(launch.Args), Words(launch.Line));
        Assert.Equal(Paths.Door, launch.Exe);
        Assert.Equal(Paths.Root, launch.Folder);

        Launch bare = Door.Run("hardware_check", "/src", "/dst", true);
        Assert.Equal(["run", "--operation", "hardware_check"], bare.Args);
        Assert.Equal([Paths.DoorName, "run", "--operation", "hardware_check"], Words(bare.Line));
    }

    /// Hands out one byte a read, so that every line end, mark and UTF-16 unit is split.
    sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
    }

    static string[] Read(byte[] bytes, bool trickle = true)
    {
        List<string> lines = [];
        OutputText.Read(trickle ? new Trickle(bytes) : new MemoryStream(bytes), lines.Add);
        return lines.ToArray();
    }

    static byte[] In(int page, string text) => CodePagesEncodingProvider.Instance.GetEncoding(page) is { } encoding
        ? encoding.GetBytes(text) : Encoding.UTF8.GetBytes(text);

    [Fact]
    public void EachLineIsReadInItsOwnPage()
    {
        // one stream, three pages: a console tool (866), a Windows one (1251), a Python one (UTF-8)
        byte[] mixed = [.. In(866, "Копирование файлов\r\n"), .. In(1251, "Готово: 3 файла\r\n"), .. Encoding.UTF8.GetBytes("ёлка — «да»\n"), .. In(1252, "Größe\r")];
        Assert.Equal(["Копирование файлов", "Готово: 3 файла", "ёлка — «да»", "Größe"], Read(mixed));

        // the last line without its end still comes; CR CR is an empty line between
        Assert.Equal(["a", "", "b"], Read(Encoding.ASCII.GetBytes("a\r\rb")));
        Assert.Empty(Read([]));
    }

    [Fact]
    public void Utf16IsToldFromItsStart()
    {
        // a first line of Cyrillic alone shows its zero byte only after the CR
        Assert.Equal(["Имя", "", "x"], Read(Encoding.Unicode.GetBytes("Имя\r\n\r\nx")));
        // a UTF-16 unit holding 0x0A or 0x0D is a letter, not a line end
        Assert.Equal(["Ċč", "b"], Read([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("Ċč\nb\n")]));
        Assert.Equal(["one", "two"], Read([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("one\r\ntwo\r\n")], false));
    }

    static string[] Pieces(Ansi ansi, string line) => ansi.Read(line, out _)
        .Select(p => p.Text + "|" + (p.Tone.Own is { } own ? own.ToString() : p.Tone.Key) + (p.Tone.Bold ? "|bold" : "")).ToArray();

    [Fact]
    public void ColoursCarryUntilAResetAndOtherCodesAreDropped()
    {
        Ansi ansi = new();
        // \e[m resets as \e[0m does; 39 drops the colour and keeps bold; cursor codes and titles are not text
        Assert.Equal(["a|LogGood|bold", "b|LogPlain|bold", "c|LogPlain"],
            Pieces(ansi, "\u001b]0;title\u0007\u001b[1;32ma\u001b[2K\u001b[39mb\u001b[mc"));
        // a background's numbers are skipped, not read as colours; the 16 base colours keep their tones
        Assert.Equal(["x|LogBad"], Pieces(ansi, "\u001b[48;5;208;31mx"));
        Assert.Equal(["y|LogBad"], Pieces(ansi, "y"));
        Assert.Equal(["z|LogGood"], Pieces(ansi, "\u001b[38;5;10mz"));
        ansi.Reset();
        Assert.Equal(["w|LogPlain"], Pieces(ansi, "w"));
        Assert.Empty(ansi.Read("\u001b[31m", out string text));
        Assert.Equal("", text);
    }

    [Fact]
    public void ErrorLinesAreMarkedOnce()
    {
        Assert.Equal("[ERR] [ERR]glued", Runner.ErrorLine("[ERR]glued"));
        Assert.Equal("[ERR]  [ERR] later", Runner.ErrorLine(" [ERR] later"));
    }

    [Fact]
    public void MachineLinesAndFieldTexts()
    {
        DoorEvent live = DoorEvent.Parse("""@@{"event":"live","text":"Copy: a · 40%","quiet":true}""")!;
        Assert.Equal(("live", "Copy: a · 40%", true, (double?)null), (live.Kind, live.Text, live.Quiet, live.Percent));
        Assert.Equal(12.5, DoorEvent.Parse("""@@{"event":"progress","percent":12.5}""")!.Percent);
        Assert.False(DoorEvent.Parse("""@@{"event":"finish","ok":false,"text":"1 file"}""")!.Ok);
        Assert.Null(DoorEvent.Parse("@@{broken"));
        Assert.Null(DoorEvent.Parse(""" @@{"event":"live"}"""));

        using JsonDocument values = JsonDocument.Parse("""[1.50, "s", true, ["a", 2], null, {"k": 1}]""");
        Assert.Equal(["1.50", "s", "true", "a\n2", "", """{"k": 1}"""], values.RootElement.EnumerateArray().Select(FieldKinds.Text));
    }

    static Launch Shell(string script) => new() { Exe = "/bin/sh", Args = ["-c", script], Folder = Path.GetTempPath() };

    static async Task<(List<string> Lines, int Code)> Run(Runner runner, Launch launch, Action? then = null)
    {
        List<string> lines = [];
        TaskCompletionSource<int> done = new();
        Action<string> add = lines.Add;
        Action<int> finished = done.SetResult;
        runner.Output += add;
        runner.Finished += finished;
        runner.Start(launch);
        then?.Invoke();
        int code = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        runner.Output -= add;
        runner.Finished -= finished;
        return (lines, code);
    }

    [AvaloniaFact]
    public async Task RunnerRunsOneProcessToItsLastLine()
    {
        Runner runner = new();
        File.WriteAllText(Path.Combine(Paths.Session, "stop"), "");
        var (lines, code) = await Run(runner, Shell(
            "[ -f \"$BRITEREL_SESSION/stop\" ] && echo stale; pwd; echo oops >&2; seq 1 3000; printf end; exit 3"), () =>
            Assert.Throws<InvalidOperationException>(() => runner.Start(Shell("true"))));
        Assert.Equal(3, code);
        Assert.False(runner.Running);
        // the two streams come on their own threads: stdout keeps its order, stderr is marked
        List<string> output = lines.Where(line => line != "[ERR] oops").ToList();
        Assert.Equal(3002, output.Count);
        Assert.Equal(Path.GetTempPath().TrimEnd('/'), output[0]);
        Assert.Equal("end", output[^1]);

        // Stop asks through the session's file, and the run ends itself
        (lines, code) = await Run(runner, Shell("while [ ! -f \"$BRITEREL_SESSION/stop\" ]; do sleep 0.05; done; echo stopped"), runner.Stop);
        Assert.Equal(["stopped"], lines);
        Assert.Equal(0, code);
    }

    [AvaloniaFact]
    public async Task KillEndsTheWholeTree()
    {
        Runner runner = new();
        // the child left behind holds the output open: only a tree kill lets Finished come
        var started = DateTime.UtcNow;
        var (_, code) = await Run(runner, Shell("sleep 60 & sleep 60"), runner.Kill);
        Assert.NotEqual(0, code);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task DescribeReadsTheStandInsAnswer()
    {
        var (told, trouble) = await Door.Describe();
        Assert.True(told != null, trouble);
        Assert.NotNull(told.Find("storage_run"));
    }
}
