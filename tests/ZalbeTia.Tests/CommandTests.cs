/*
 * The command line (issue 7): CommandHistory's rules, and a PS line and a CMD line typed during it
 * running through the window's own code into the journal.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ZalbeTia.Core;
using Xunit;

namespace ZalbeTia.Tests;

[Collection("route")]
public class CommandTests
{
    [Fact]
    public void HistoryRecallsNewestFirstListsPinsFirstAndDropsTheOldest()
    {
        var file = Path.Combine(RouteTests.Temp("c"), "command_history.json");
        var commands = new CommandHistory(file);
        commands.Remember("kept");
        commands.Pin("kept", true);
        for (int i = 0; i < 40; i++) commands.Remember("c" + i);
        commands.Remember("c20");
        var again = new CommandHistory(file);
        Assert.Equal(["c20", "c39", "c38"], again.Recent.Take(3));
        Assert.Equal(["kept", "c20", "c39"], again.Items.Take(3));
        Assert.Equal(HistoryFile.Cap + 1, again.Items.Count);
        Assert.DoesNotContain("c9", again.Items);
        again.Pin("kept", false);
        again.Remove("c20");
        Assert.Equal(["c39", "c38"], new CommandHistory(file).Items.Take(2));
    }

    static string Journal(Window window) => string.Join("\n", window.FindControl<StackPanel>("LogPages")!.Children
        .OfType<SelectableTextBlock>().Select(page => string.Concat(page.Inlines!.Select(piece => piece is Run run ? run.Text : "\n"))));

    [AvaloniaFact]
    public async Task PsLineAndCmdLineQueuedBehindItPrintIntoTheJournal()
    {
        Assert.NotEqual("", Paths.Ps);
        var window = new MainWindow();
        var box = window.FindControl<TextBox>("CommandBox")!;
        box.Text = "Get-ChildItem -Name; Write-Output 'пс: привет'";
        window.SubmitCommand();
        window.FindControl<ToggleButton>("ShellCmd")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        box.Text = "echo кмд: привет";
        window.SubmitCommand();
        // The head lines hold the commands too: the outputs are whole lines of their own.
        for (var waited = 0; waited < 600 && !Journal(window).Split('\n').Contains("кмд: привет"); waited++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(100);
        }
        var lines = Journal(window).Split('\n').ToList();
        Assert.Contains("system_core", lines);
        Assert.InRange(lines.IndexOf("пс: привет"), 0, lines.IndexOf("кмд: привет"));
    }
}
