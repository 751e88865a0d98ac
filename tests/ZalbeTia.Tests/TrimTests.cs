/*
 * The trim page's own rules and its player: the timecode rules of Views/Form.cs (Seconds, Timecode)
 * and Core/Player.cs driving the real mpv through the mpv.exe stand-in (stubs/engine/Tools/mpv) on
 * clips made with ffmpeg, headless when there is no display.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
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
