/*
 * Runs and the journal through the window's own code: a page's run on the console command's
 * stand-in, the soft stop and the kill of a real process, and the journal's pages.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;
using ZalbeTia.Core;

namespace ZalbeTia.Tests;

public class RunsTests
{
    static void Set(MainWindow window, string field, object? value) =>
        typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, value);

    static T Get<T>(MainWindow window, string field) =>
        (T)typeof(MainWindow).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    /// Lets the UI thread work until the run is over (or the time is up).
    static void UntilEnd(MainWindow window, double seconds = 30)
    {
        var runner = Get<Runner>(window, "_runner");
        var until = DateTime.Now.AddSeconds(seconds);
        while ((runner.Running || window.FindControl<Button>("StopButton")!.IsVisible) && DateTime.Now < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    static string Outcome(MainWindow window) => window.FindControl<TextBlock>("OutcomeText")!.Text!;

    static string Journal(MainWindow window) => Get<System.Text.StringBuilder>(window, "_logAll").ToString();

    static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "runs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    [AvaloniaFact]
    public async Task APageRunCopiesAndTheJournalShowsItsLinesAndOutcome()
    {
        var (told, trouble) = await Door.Describe();
        Assert.True(told is not null, trouble);
        var window = new MainWindow();
        string source = Folder(), target = Folder();
        File.WriteAllBytes(Path.Combine(source, "clip.mp4"), new byte[300_000]);
        Set(window, "_told", told);
        Set(window, "_source", source);
        Set(window, "_target", target);

        window.RunNode(told!.Find("storage_run")!, false);
        Assert.True(window.FindControl<Button>("StopButton")!.IsVisible);
        UntilEnd(window);

        var journal = Journal(window);
        Assert.StartsWith(Door.Run("storage_run", source, target, false).Line + "\n", journal);
        Assert.Contains("===== OK:", journal);
        Assert.DoesNotContain("@@", journal);
        Assert.Equal(Lang.T("готово"), Outcome(window));
        Assert.True(File.Exists(Path.Combine(target, "clip.mp4")));

        // A missing source ends FAILED, the outcome naming the exit code.
        Set(window, "_source", Path.Combine(source, "gone"));
        window.RunNode(told.Find("storage_run")!, false);
        UntilEnd(window);
        Assert.Contains("===== FAILED:", Journal(window));
        Assert.Equal(Lang.F("ошибка, код {0}", 1), Outcome(window));
    }

    static Launch Shell(string script) => new() { Exe = "sh", Args = ["-c", script], Folder = Path.GetTempPath(), Line = "sh -c " + script };

    [AvaloniaFact]
    public async Task StopAsksTheRunToStopAndASecondPressKillsIt()
    {
        var window = new MainWindow();
        // The soft stop: the run hears the stop file at its safe point and says how it ended.
        window.StartRun(Shell("""while [ ! -f "$BRITEREL_SESSION/stop" ]; do sleep 0.05; done; echo '@@{"event":"finish","ok":false,"text":"asked"}'; exit 2"""), "soft", null, true);
        window.StopRun();
        UntilEnd(window);
        Assert.Equal(Lang.T("остановлено"), Outcome(window));
        Assert.Equal("asked", ToolTip.GetTip(window.FindControl<TextBlock>("OutcomeText")!));

        // A run that does not listen: a second press counts only after a few seconds, then kills.
        window.StartRun(Shell("trap '' TERM; while :; do sleep 0.05; done"), "deaf", null, true);
        window.StopRun();
        window.StopRun();
        Assert.True(Get<Runner>(window, "_runner").Running);
        var until = DateTime.Now.AddSeconds(10);
        while (!Get<bool>(window, "_stopAgain") && DateTime.Now < until) await Task.Delay(50);
        window.StopRun();
        UntilEnd(window, 10);
        Assert.Equal(Lang.T("прервано"), Outcome(window));
        Assert.False(window.FindControl<Button>("StopButton")!.IsVisible);
    }

    [AvaloniaFact]
    public void TheJournalShowsPagesOfAHundredLinesAndKeepsTheWholeText()
    {
        var window = new MainWindow();
        var pages = window.FindControl<StackPanel>("LogPages")!;
        window.AppendLines(Enumerable.Range(1, 250).Select(n => "line " + n), true);
        int Lines(Control page) => ((SelectableTextBlock)page).Inlines!.OfType<LineBreak>().Count() + 1;
        Assert.Equal([100, 100, 50], pages.Children.Select(Lines));

        // Coloured runs keep their tone; a line with none takes its prefix's; a machine line is never shown.
        window.AppendLines(["\u001b[31mred\u001b[0m plain", "[ERR] broken"], true);
        var runs = Get<List<(Run Run, Hue Hue)>>(window, "_logRuns");
        Assert.Equal(["LogBad", "LogPlain", "LogBad"], runs.TakeLast(3).Select(run => run.Hue.Key));
        var typeOnScreen = runs.Count;
        window.OnOutput("""@@{"event":"progress","percent":40}""");
        Assert.Equal(typeOnScreen, runs.Count);
        Assert.Equal(40, window.FindControl<ProgressBar>("ProgressBar")!.Value);

        // Long lines push whole pages off the screen; what stays still holds LogLimit characters.
        window.AppendLines(Enumerable.Range(1, 300).Select(n => new string('x', 60) + n), true);
        Assert.InRange(pages.Children.Count, 1, 2);
        var shown = pages.Children.Sum(page => ((SelectableTextBlock)page).Inlines!.OfType<Run>().Sum(run => run.Text!.Length) + Lines(page));
        Assert.InRange(shown, 5000, 5000 + 100 * 64);
        Assert.Equal(552, Journal(window).Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }
}
