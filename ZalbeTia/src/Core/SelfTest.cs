using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using ZalbeTia.Views;

namespace ZalbeTia.Core;

public static class SelfTest
{
    /// The file a test run's lines are written to. Empty, nothing is saved.
    public static string ReportFile { get; set; } = "";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CommandLineToArgvW(string line, out int count);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);

    /// True right after a build: only then is the number the executable
    /// carries compared with the one config\version.json carries.
    public static bool JustBuilt { get; set; }

    /// Each check is its own, so that one broken sense neither hides the rest
    /// nor stops the process, and what it found is written where the process
    /// looked for it.
    public static bool Run()
    {
        Report report = new();

        foreach (var (sense, check) in new (string, Action<Report>)[]
        {
            ("version", Number),
            ("describe", Describe),
            ("forms", Forms),
            ("run line", RunLine),
            ("source", SourceOfARun),
            ("colours", Colours),
            ("error stream", ErrorStream),
            ("code pages", CodePages)
        })
        {
            try
            {
                check(report);
            }
            catch (Exception failure)
            {
                report.Failed.Add($"{sense}: {failure.GetType().Name}: {failure.Message}");
            }
        }

        foreach (string line in report.Passed)
            try
            {
                Console.Out.WriteLine("ok   " + line);
            }
            catch
            {
            }

        foreach (string line in report.Failed)
            try
            {
                Console.Error.WriteLine("FAIL " + line);
            }
            catch
            {
            }

        // a checking process that comes back with the answer out of reach
        // gets told nothing but that it failed, and then spends an afternoon
        // guessing which it was.
        if (ReportFile.Length > 0)
            try
            {
                File.WriteAllLines(ReportFile,
                    report.Passed.Select(line => "ok   " + line).Concat(report.Failed.Select(line => "FAIL " + line)),
                    new UTF8Encoding(false));
            }
            catch
            {
            }

        return report.Failed.Count == 0;
    }

    static Described? _told;

    /// The block the console command describes the program with: it answers
    /// and reads, every page has its operation and its name, no two pages
    /// share a key, and every operation of SERVICE is described.
    static void Describe(Report report)
    {
        var (told, found) = Task.Run(Door.Describe).GetAwaiter().GetResult();
        report.Check("describe: the console command answered and the answer reads", told != null, found);

        if (told == null)
            return;
        _told = told; List<Page> pages = told.Layout.Sections.SelectMany(section => section.Pages).ToList();
        List<string> unnamed = pages.Where(page => page.Name.Length == 0 || page.Node.Id.Length == 0).Select(page => page.Key).ToList();
        report.Check($"describe: {told.Layout.Sections.Count} sections, {pages.Count} pages, each with its operation and its name",
            told.Layout.Sections.Count > 0 && pages.Count > 0 && unnamed.Count == 0, string.Join(", ", unnamed));

        List<string> keys = pages.Select(page => page.Key).ToList();
        report.Check("describe: no two pages share a key", keys.Distinct().Count() == keys.Count,
            string.Join(", ", keys.GroupBy(key => key).Where(group => group.Count() > 1).Select(group => group.Key)));

        List<string> missing = told.Layout.Service.Where(id => told.Find(id) == null).ToList();
        report.Check("describe: every operation of SERVICE is described", missing.Count == 0, string.Join(", ", missing));
    }

    /// Every page form over the block the console command answered with, the
    /// way the screen builds them: each page opens on the form server, and
    /// every field in sight gets its control.
    static void Forms(Report report)
    {
        Described? told = _told;

        if (told == null)
        {
            report.Check("forms: the console command described the program", false, "no description");
            return;
        }

        using FormServer server = new();
        List<string> defects = [], broken = [];
        int pages = 0, fields = 0;

        foreach (Page page in told.Layout.Sections.SelectMany(section => section.Pages))
        {
            Values values = new(server, page);

            if (!values.Open(null))
            {
                broken.Add(page.Key + ": " + server.Trouble);
                continue;
            }

            pages++;
            ZalbeTia.Views.Form screen = new(values, () =>
            {
            });
            screen.Build(page.Node);
            fields += values.Blocks.Sum(block => block.Fields.Count);

            defects.AddRange(screen.Unknown.Where(kind => !Later.Contains(kind.Split(": ").Last()))
                .Select(kind => page.Key + " " + kind));
        }

        report.Check($"forms: the form server opened {pages} pages", broken.Count == 0 && pages > 0, string.Join("; ", broken));
        report.Check($"forms: every one of their {fields} fields in sight has its control", defects.Count == 0, string.Join(", ", defects));
    }

    /// A run carries the chosen Source and Target to the console command.
    static void SourceOfARun(Report report)
    {
        Launch launch = Door.Run("storage_run", @"D:\Chosen Source", @"E:\Results", false);
        bool carried = launch.Args.SkipWhile(word => word != "--source").Skip(1).FirstOrDefault() == @"D:\Chosen Source"
                    && launch.Args.SkipWhile(word => word != "--target").Skip(1).FirstOrDefault() == @"E:\Results";
        report.Check("source: a run names the Source and the Target to the console command", carried,
            string.Join(" ", launch.Args.Skip(5).Take(10)));
    }

    /// One number, two places: the executable carries one, config\version.json
    /// carries the other. Checked right after a build and on nothing else.
    static void Number(Report report)
    {
        if (!JustBuilt)
            return;

        Version? carried = typeof(SelfTest).Assembly.GetName().Version;
        string? written = Paths.Version;
        string? shown = carried is null ? "" : $"{carried.Major}.{carried.Minor}.{carried.Build}";
        report.Check("version: the executable carries the number of config\\version.json",
            written != null && shown == written.Split('-', '+')[0],
            "the executable " + shown + ", the file " + (written ?? "(unreadable)"));
    }

    /// The rule Windows reads a command line by, so that what is read back is
    /// what was written.
    static List<string> Words(string line)
    {
        List<string> words = [];
        IntPtr memory = CommandLineToArgvW(line, out int count);

        if (memory == IntPtr.Zero)
            return words;

        try
        {
            for (int index = 0; index < count; index++)
                words.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(memory, index * IntPtr.Size)) ?? "");
        }
        finally
        {
            LocalFree(memory);
        }

        return words;
    }

    static void RunLine(Report report)
    {
        Dictionary<string, string> answers = new()
        {
            ["plain"] = "word",
            ["space"] = "two words",
            ["quote"] = "say \"yes\" twice",
            ["slash_end"] = @"C:\Some Folder\",
            ["slash_quote"] = "a\\\"b",
            ["slashes_end"] = @"name\\",
            ["empty"] = "",
            ["signs"] = "a&b|c<d>e^f"
        };

        string target = @"D:\Down Loads\", source = @"E:\Some Source\";
        string line = Door.RunLine("storage_run", source, target, answers, false);

        // what is run is the console command's carrier, then the same minimum
        // every answer arrives with, then the pairs one after the other
        List<string> expected =
        [
            Paths.DoorName,
            "run",
            "--operation", "storage_run",
            "--source", Paths.Short(source),
            "--target", Paths.Short(target)
        ];

        foreach ((string name, string value) in answers)
        {
            expected.Add("--set");
            expected.Add(name + "=" + value);
        }

        List<string> read = Words(line);
        List<string> differences = Enumerable.Range(0, Math.Max(expected.Count, read.Count))
            .Where(i => i >= expected.Count || i >= read.Count || expected[i] != read[i])
            .Select(i => $"word {i}: wanted <{(i < expected.Count ? expected[i] : "")}> read <{(i < read.Count ? read[i] : "")}>")
            .ToList();
        report.Check("run line: read back word for word - a space, a quote, a backslash at the end of a value",
            differences.Count == 0, string.Join("; ", differences) + " | " + line);
    }

    /// Every line of a run's standard error is marked [ERR], once: a line its
    /// writer already marked [ERR] keeps that one mark.
    static void ErrorStream(Report report)
    {
        string[] marked = new[]
        {
            "a plain word",
            "[ERR] named an error by its writer",
            "",
            "[ERROR] another word of the writer"
        }.Select(Runner.ErrorLine).ToArray();

        string[] wanted =
        {
            "[ERR] a plain word",
            "[ERR] named an error by its writer",
            "[ERR] ",
            "[ERR] [ERROR] another word of the writer"
        };

        report.Check("error stream: a line is marked [ERR] once", marked.SequenceEqual(wanted), string.Join(" ~ ", marked));
    }

    /// What a run prints is read in the page it was written in: UTF-8,
    /// windows-1251, CP866 and windows-1252, UTF-16 with its mark or without
    /// it, and lines cut at CR, LF and CR LF.
    static void CodePages(Report report)
    {
        string[] Read(byte[] bytes)
        {
            using MemoryStream received = new(bytes);
            List<string> lines = [];
            OutputText.Read(received, lines.Add);
            return lines.ToArray();
        }

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        foreach ((int page, string[] written) in new (int, string[])[]
        {
            (65001, new[] { "Привет, мир — «кавычки» и ёлка", "ОШИБКА: ФАЙЛ НЕ НАЙДЕН", "Größe über Straße", "да" }),
            (1251, new[] { "Привет, мир — «кавычки» и ёлка", "ОШИБКА: ФАЙЛ НЕ НАЙДЕН", "Обработано файлов: 12 из 40", "да", "Файл C:\\Музыка\\track.mp3 не найден", "окно", "Traceback: ошибка в строке 5" }),
            (866, new[] { "Привет, мир и ёлка", "ОШИБКА: ФАЙЛ НЕ НАЙДЕН", "╔══════════╗", "║ Имя файла ║", "╚══════════╝", "Том в устройстве C имеет метку System", "да" }),
            (1252, new[] { "Größe über Straße", "Paramètres avancés", "Configuración del sistema", "Ångström", "naïve café" })
        })
        {
            Encoding encoding = Encoding.GetEncoding(page);
            string[] lines = Read(encoding.GetBytes(string.Join("\r\n", written) + "\r\n"));
            List<string> changed = written.Zip(lines).Where(pair => pair.First != pair.Second).Select(pair => pair.Second).ToList();
            report.Check($"code pages: {written.Length} lines of {encoding.WebName} come as they were written",
                lines.Length == written.Length && changed.Count == 0, lines.Length != written.Length ? $"{lines.Length} lines" : string.Join(" ~ ", changed));
        }

        // the mark of UTF-8 is not text, a wrong byte does not turn UTF-8 into
        // another page, and UTF-16 is read with its mark and without it
        string[] mark = Read(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("Первая строка\nвторая")).ToArray());
        report.Check("code pages: the mark of UTF-8 is not in the first line",
            mark.SequenceEqual(["Первая строка", "вторая"]), string.Join(" ~ ", mark));

        string[] spoiled = Read(Encoding.UTF8.GetBytes("Привет, мир").Concat(new byte[] { 0xFF }).Concat(Encoding.UTF8.GetBytes(" и ёлка")).ToArray());
        report.Check("code pages: UTF-8 with a wrong byte stays UTF-8", spoiled.SequenceEqual(["Привет, мир" + '\uFFFD' + " и ёлка"]), string.Join(" ~ ", spoiled));

        foreach ((string sense, byte[] preamble) in new (string, byte[])[] { ("UTF-16 with its mark", Encoding.Unicode.GetPreamble()), ("UTF-16 without a mark", []) })
        {
            string[] wmic = Read(preamble.Concat(Encoding.Unicode.GetBytes("Node,Name\r\nBRITEREL,Привет\r\n")).ToArray());
            report.Check("code pages: " + sense + " (wmic)", wmic.SequenceEqual(["Node,Name", "BRITEREL,Привет"]), string.Join(" ~ ", wmic));
        }

        string[] cut = Read(Encoding.ASCII.GetBytes("a\r\nb\rc\n\nd"));
        report.Check("code pages: lines are cut at CR, LF and CR LF", cut.SequenceEqual(["a", "b", "c", "", "d"]), string.Join(" ~ ", cut));
    }

    /// The coloured lines the consoles print, read piece by piece and tone by
    /// tone, and as text alone.
    static void Colours(Report report)
    {
        static string Piece((string Text, Hue Tone) part) =>
            part.Text + "|" +
            (part.Tone.Own is { } own ? $"#{own.R:x2}{own.G:x2}{own.B:x2}" + (own.A < 255 ? "/" + own.A : "") : part.Tone.Key) +
            (part.Tone.Bold ? "|bold" : "") + (part.Tone.Underline ? "|underline" : "") +
            (part.Tone.Faint ? "|faint" : "");

        string[][] wanted =
        [
            ["[WARN] yellow by its writer|LogWarn", " and plain after it|LogPlain"],
            [
                "Vivaldi|LogHead", " [|LogPlain", "Vivaldi.Vivaldi|LogHead", "] |LogPlain",
                "bold|LogPlain|bold", " |LogPlain", "dim|LogMuted", " |LogPlain",
                "underlined|LogPlain|underline", " |LogPlain", "the 208th|#ff8700",
                " |LogPlain", "24-bit|#87d75f"
            ],
            [
                "red |LogBad", "green |LogGood", "blue |LiveSpeed", "magenta |#d946ef",
                "grey |LogMuted", "white |LogPlain", "yellow|LogWarn"
            ],
            ["still yellow: the colour was left open|LogWarn"],
            ["[OK] a line nobody coloured|LogPlain"]
        ];

        string[] flat =
        [
            "[WARN] yellow by its writer and plain after it",
            "Vivaldi [Vivaldi.Vivaldi] bold dim underlined the 208th 24-bit",
            "red green blue magenta grey white yellow",
            "still yellow: the colour was left open",
            "[OK] a line nobody coloured"
        ];

        Ansi carried = new();

        for (int index = 0; index < ColouredLines.Length; index++)
        {
            string[] pieces = carried.Read(ColouredLines[index], out string text).Select(Piece).ToArray();

            report.Check($"colours: line {index + 1} is read into its pieces", pieces.SequenceEqual(wanted[index]), string.Join(" ~ ", pieces));
            report.Check($"colours: line {index + 1} as text alone", text == flat[index], text);
        }

        // a colour left open by one run does not colour the next once Reset
        carried.Read("\u001b[31mopen", out _);
        carried.Reset();
        string[] plain = carried.Read("next run", out _).Select(Piece).ToArray();
        report.Check("colours: a colour left open does not outlive Reset", plain.SequenceEqual(["next run|LogPlain"]), string.Join(" ~ ", plain));

        // a dimmed named colour keeps its tone and says it is dimmed; a dimmed
        // colour of its own is drawn fainter
        string[] shades = new Ansi().Read("\u001b[2;31mfaint\u001b[0m \u001b[2;38;5;208mfainter\u001b[0m", out _).Select(Piece).ToArray();
        report.Check("colours: a dimmed colour keeps its tone",
            shades.SequenceEqual(["faint|LogBad|faint", " |LogPlain", "fainter|#ff8700/184"]), string.Join(" ~ ", shades));
    }

    /// Sent as text, not as values: reading the constants here would check the
    /// writer against itself.
    public static readonly string[] ColouredLines =
    [
        "\u001b[33m[WARN] yellow by its writer\u001b[0m and plain after it",
        "\u001b[96mVivaldi\u001b[0m [\u001b[36mVivaldi.Vivaldi\u001b[0m] " +
            "\u001b[1mbold\u001b[0m \u001b[2mdim\u001b[0m \u001b[4munderlined\u001b[0m \u001b[38;5;208mthe 208th\u001b[0m " +
            "\u001b[38;2;120;200;80m24-bit\u001b[0m",
        "\u001b[31mred \u001b[32mgreen \u001b[34mblue \u001b[35mmagenta \u001b[90mgrey \u001b[97mwhite \u001b[93myellow",
        "still yellow: the colour was left open\u001b[0m",
        "[OK] a line nobody coloured"
    ];

    /// Kinds of field the screen does not draw yet that are not counted as
    /// defects; none are left.
    static readonly HashSet<string> Later = [];

    /// What the checks found: the names of those passed, and of those failed
    /// with what they found.
    private sealed class Report
    {
        public readonly List<string> Passed = [];
        public readonly List<string> Failed = [];

        public void Check(string name, bool good, string found = "")
        {
            if (good)
                Passed.Add(name);
            else
                Failed.Add(found.Length > 0 ? (name + ": " + found) : name);
        }
    }
}
