/*
 * The pages' answers on the console command's stand-in: Values against its form server (open, a
 * preset filling fields, kept answers opening the page again, reset, a refused open, a server that
 * died), and a page drawn through PageView whose controls answer through the values.
 */
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Xunit;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Page = ZalbeTia.Core.Page;

namespace ZalbeTia.Tests;

public class FormsTests
{
    static async Task<Page> PageOf(string key)
    {
        var (told, trouble) = await Door.Describe();
        Assert.True(told is not null, trouble);
        return told.Layout.Sections.SelectMany(section => section.Pages).Single(page => page.Key == key);
    }

    [Fact]
    public async Task APresetFillsItsFieldsAndTheKeptAnswersComeBackUntilReset()
    {
        var page = await PageOf("convert/audio");
        using FormServer server = new();
        Values values = new(server, page);
        Assert.True(values.Open(null), server.Trouble);
        // A mode page opens with its mode value set.
        Assert.Equal("audio", values.Get("convert_mode"));
        List<string> changed = [];
        JsonObject? kept = null;
        values.Changed += changed.Add;
        values.Kept += answers => kept = answers;
        var profile = page.Node.Field("audio_profile")!;
        values.Set(profile, "podcast");
        Assert.Equal(("mp3", "128", "podcast"), (values.Get("audio_codec"), values.Get("audio_bitrate"), values.PresetOf(profile)));
        Assert.Contains("audio_codec", changed);
        Assert.Equal("128", values.Answers()["audio_bitrate"]);

        // What was kept opens the page as it was left, on a server of its own.
        using FormServer later = new();
        Values again = new(later, page);
        Assert.True(again.Open(kept));
        Assert.Equal(("mp3", "podcast"), (again.Get("audio_codec"), again.PresetOf(profile)));

        again.Request("reset", new JsonObject());
        Assert.Equal(("aac", "music"), (again.Get("audio_codec"), again.PresetOf(profile)));
    }

    [Fact]
    public async Task AnOpenTheServerRefusesSaysWhy()
    {
        var page = await PageOf("convert/audio");
        page.Node = new Node { Id = "no_such_operation" };
        using FormServer server = new();
        Assert.False(new Values(server, page).Open(null));
        Assert.Contains("no_such_operation", server.Trouble);
    }

    [Fact]
    public async Task ADeadServerIsStartedAgainAndThePageOpenedOnItAgain()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "the server is found through /proc");
        var page = await PageOf("storage/storage_run");
        using FormServer server = new();
        Values values = new(server, page);
        Assert.True(values.Open(null));
        var restarted = 0;
        var reshaped = 0;
        server.Restarted += () => restarted++;
        values.Reshaped += () => reshaped++;
        // The form server is this process's child whose command line names form-server.
        foreach (var dir in Directory.GetDirectories("/proc").Where(dir => int.TryParse(Path.GetFileName(dir), out _)))
            try
            {
                if (File.ReadAllText(dir + "/cmdline").Contains("form-server")
                    && File.ReadAllText(dir + "/stat").Split(' ')[3] == Environment.ProcessId.ToString())
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
            }
            catch (IOException) { }
        Thread.Sleep(300);
        var overwrite = page.Node.Field("overwrite")!;
        var was = values.IsOn(overwrite);
        values.Set(overwrite, was ? "false" : "true");
        Assert.Equal((1, 1, !was), (restarted, reshaped, values.IsOn(overwrite)));
    }

    [AvaloniaFact]
    public async Task APageIsDrawnThroughPageViewAndItsControlsAnswer()
    {
        var page = await PageOf("storage/storage_run");
        using FormServer server = new();
        PageView view = new(server, page, () => { });
        Assert.True(view.Open(null), server.Trouble);
        Window window = new() { Content = view.Control };
        window.Show();
        Assert.Empty(view.Form.Unknown);
        T Find<T>(string id) where T : Control => window.GetLogicalDescendants().OfType<T>()
            .Single(control => AutomationProperties.GetAutomationId(control) == id);

        var flag = Find<ToggleButton>("field_overwrite");
        var was = view.Values.IsOn(page.Node.Field("overwrite")!);
        flag.IsChecked = !was;
        flag.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(!was, view.Values.IsOn(page.Node.Field("overwrite")!));

        // A number is clamped to the field's range and follows the value.
        var number = Find<TextBox>("field_chunk_mib");
        number.Focus();
        number.Text = "999999";
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        var chunk = page.Node.Field("chunk_mib")!;
        Assert.Equal(chunk.Max?.ToString(System.Globalization.CultureInfo.InvariantCulture), view.Values.Get(chunk));
        Assert.Equal(view.Values.Get(chunk), number.Text);
        window.Close();
    }
}
