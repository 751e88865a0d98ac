/*
 * The trim page's own rules and its player: the timecode rules of Views/Form.cs (Seconds, Timecode),
 * the IN/OUT boxes' mask and rows through Values on the stand-in's form server, the LUT list and its
 * gamma preview, and Core/Player.cs driving the real mpv through the mpv.exe stand-in
 * (stubs/engine/Tools/mpv) on clips made with ffmpeg, headless when there is no display.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Xunit;
using ZalbeTia.Core;
using ZalbeTia.Views;

namespace ZalbeTia.Tests;

public class TrimTests
{
    /// Timecodes as the window reads them: up to three parts, each a plain number, comma or point
    /// before the fraction, blanks ignored, empty text zero; anything else no time at all. (Form's
    /// statics parse geometry, hence Avalonia's headless platform.)
    [AvaloniaFact]
    public void SecondsReadTheWindowsTimecodes()
    {
        Assert.Equal(0, Form.Seconds(""));
        Assert.Equal(62.5, Form.Seconds("1:02.5"));
        Assert.Equal(3723.25, Form.Seconds(" 01:02:03,250 "));
        Assert.Null(Form.Seconds("1:2:3:4"));
        Assert.Null(Form.Seconds("1.2.3"));
        Assert.Null(Form.Seconds("-5"));
    }

    /// Seconds written as hh:mm:ss,mmm, rounded to the millisecond, never below zero.
    [AvaloniaFact]
    public void TimecodeWritesHoursToMilliseconds()
    {
        Assert.Equal("01:02:03,250", Form.Timecode(3723.25));
        Assert.Equal("00:01:00,000", Form.Timecode(59.9996));
        Assert.Equal("00:00:00,000", Form.Timecode(-3));
        Assert.Equal(3723.25, Form.Seconds(Form.Timecode(3723.25)));
    }

    /// Bare digits typed into IN are masked into hh:mm:ss,mmm, Enter sends them through Values to the
    /// form server as the first row, a spin steps and commits, the plus opens a second row, and in
    /// split mode the boxes hold split points instead.
    [AvaloniaFact]
    public async Task TrimRowsAreTypedMaskedSpunAndAdded()
    {
        var (told, trouble) = await Door.Describe();
        Assert.True(told is not null, trouble);
        var page = told.Layout.Sections.SelectMany(section => section.Pages).First(page => page.Node.Field("trim_rows") is not null);
        using FormServer server = new();
        // An empty source: no clip, so no frame length, whatever route an earlier test left.
        var empty = Directory.CreateTempSubdirectory().FullName;
        server.Ask(new JsonObject { ["do"] = "folders", ["source"] = empty, ["target"] = empty });
        PageView view = null!;
        view = new(server, page, () => view.Rebuild());
        Assert.True(view.Open(null), server.Trouble);
        Window window = new() { Content = view.Control };
        window.Show();
        // The spin buttons sit in the box's template, so the visual tree is searched too.
        T Find<T>(string id) where T : Control => window.GetLogicalDescendants().Concat(window.GetVisualDescendants()).OfType<T>()
            .First(control => AutomationProperties.GetAutomationId(control) == id);
        void Enter() => window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // One key at a time, as a keyboard types.
        void Type(string text) { foreach (var key in text) window.KeyTextInput(key.ToString()); }
        void Press(string id) => Find<Button>(id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var start = Find<TextBox>("trim_start_0");
        start.Focus();
        Type("0001234");
        Assert.Equal("00:01:23,4", start.Text);
        Enter();
        Assert.Equal("00:01:23,400", view.Values.Get("trim_start"));
        // A click on a spin steps the part the caret stands in (at the end: the milliseconds, no
        // frame length being known here) and commits when the button lets go.
        var up = Find<Control>("trim_start_0_up");
        var middle = up.TranslatePoint(new Point(up.Bounds.Width / 2, up.Bounds.Height / 2), window)!.Value;
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        Assert.Equal("00:01:23,401", view.Values.Get("trim_start"));

        Press("trim_add");
        var end = Find<TextBox>("trim_end_1");
        end.Focus();
        Type("0005");
        Assert.Equal("00:05:", end.Text);
        Enter();
        Assert.Equal("""[{"start":"","end":"00:05:00,000"}]""", view.Values.Raw("trim_rows")!.Value.GetRawText().Replace(" ", ""));

        view.Values.Set(page.Node.Field("trim_action")!, "split");
        var point = Find<TextBox>("trim_point_0");
        point.Focus();
        point.Text = "1,5";
        Enter();
        Press("trim_add");
        Assert.Equal("00:00:01,500\n", view.Values.Get("trim_points"));
        window.Close();
    }

    /// Two LUTs added through the form server: picking one unticks the other, a pin puts a LUT first,
    /// and the gamma preview follows pre_gamma.
    [AvaloniaFact]
    public async Task TheLutListPicksAndPinsAndThePreviewFollowsTheGamma()
    {
        var (told, _) = await Door.Describe();
        var page = told!.Layout.Sections.SelectMany(section => section.Pages).First(page => page.Node.Fields.Any(field => field.Kind == "lut_select"));
        var lut = page.Node.Fields.First(field => field.Kind == "lut_select");
        using FormServer server = new();
        PageView view = null!;
        view = new(server, page, () => view.Rebuild());
        Assert.True(view.Open(null), server.Trouble);
        Window window = new() { Content = view.Control };
        window.Show();
        T Find<T>(string id) where T : Control => window.GetLogicalDescendants().OfType<T>()
            .First(control => AutomationProperties.GetAutomationId(control) == id);
        void Press(string id) => Find<Button>(id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var folder = Directory.CreateTempSubdirectory("zalbetia-luts-").FullName;
        string[] names = ["zz-trim-a.cube", "zz-trim-b.cube"];
        foreach (var name in names)
            File.WriteAllText(Path.Combine(folder, name), "LUT_3D_SIZE 2\n" + string.Concat(Enumerable.Repeat("0 0 0\n", 8)));
        var added = view.Values.Request("lut_add", new JsonObject { ["field"] = lut.Id,
            ["files"] = new JsonArray(names.Select(name => (JsonNode)Path.Combine(folder, name)).ToArray()) });
        try
        {
            Assert.Equal(2, added!.Value.GetProperty("added").GetInt32());
            foreach (var name in names)
                Find<ToggleButton>("lut_" + name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal((false, true), (Find<ToggleButton>("lut_" + names[0]).IsChecked, Find<ToggleButton>("lut_" + names[1]).IsChecked));
            Press("lut_pin_" + names[1]);
            Assert.EndsWith(names[1], view.Values.ChoicesOf(lut)[0].Key);

            string Preview() => string.Join(" ", Find<StackPanel>("gamma_preview").GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Text));
            var before = Preview();
            var other = page.Node.Field("pre_gamma")!.Options.First(option => option.Key != view.Values.Get("pre_gamma"));
            Find<ToggleButton>($"field_pre_gamma_{other.Key}").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.NotEqual(before, Preview());
        }
        finally
        {
            foreach (var choice in view.Values.ChoicesOf(lut).Where(choice => names.Any(choice.Key.EndsWith)))
            {
                view.Values.Request("lut_pin", new JsonObject { ["value"] = choice.Key, ["pinned"] = false });
                File.Delete(choice.Key);
            }
            Directory.Delete(folder, true);
            window.Close();
        }
    }

    /// mpv opens the clip, answers for the file it shows, keeps an A-B loop, replaces the file in
    /// the same window (the loop goes with the old one) and leaves when closed.
    [Fact]
    public async Task PlayerDrivesMpv()
    {
        var folder = Directory.CreateTempSubdirectory("zalbetia-trim-").FullName;
        var player = new Player();
        try
        {
            var first = Clip(folder, "first.mp4");
            var second = Clip(folder, "second.mp4");
            Assert.True(player.Installed);
            await player.Open(first);
            Assert.True(player.Running);
            Assert.True(await player.Loaded(TimeSpan.FromSeconds(6)));
            Assert.Equal(first, await player.Shown());
            await player.SetLoop(true, 0.5);
            Assert.Equal(0.5, (await player.Loop()).A);
            await player.Open(second);
            var clock = Stopwatch.StartNew();
            while (await player.Shown() != second && clock.Elapsed < TimeSpan.FromSeconds(5))
                await Task.Delay(100);
            Assert.Equal(second, await player.Shown());
            Assert.Null((await player.Loop()).A);
        }
        finally
        {
            player.Close();
            Directory.Delete(folder, true);
        }
        Assert.False(player.Running);
    }

    /// A two-second test picture made with ffmpeg.
    static string Clip(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i",
            "testsrc=duration=2:size=160x120:rate=25", "-pix_fmt", "yuv420p", path])!;
        ffmpeg.WaitForExit();
        Assert.True(File.Exists(path), "ffmpeg made no clip");
        return path;
    }
}
