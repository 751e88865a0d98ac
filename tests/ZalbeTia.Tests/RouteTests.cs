/*
 * The route card (issue 6): PathHistory's rules, and В ИСТОЧНИК and ОЧИСТИТЬ emptying folders into
 * the trash through the window's own code (shell32's SHFileOperationW, here stubs/win32's).
 */
using Avalonia.Headless.XUnit;
using ZalbeTia.Core;
using Xunit;

namespace ZalbeTia.Tests;

// PathHistory.Said is one hook for the process, and every window sets it: these tests take turns.
[Collection("route")]
public class RouteTests
{
    internal static string Temp(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N")[..8], name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void HistoryListsPinnedFirstAndKeepsPinsThroughResetAndRestart()
    {
        var file = Path.Combine(Temp("h"), "path_history.json");
        var history = new PathHistory(file);
        history.EnsureInitial("/m/input", "/m/output");
        history.Remember(true, "/m/a");
        history.Remember(true, "/m/b");
        Assert.Equal(["/m/b", "/m/a", "/m/input"], history.List(true));
        history.Pin(true, "/m/a", true);
        history.Pin(false, "/m/t", true);
        Assert.Equal(["/m/a", "/m/b", "/m/input"], history.List(true));
        Assert.Equal(["/m/t", "/m/output"], history.List(false));
        Assert.Equal(2, history.ClearKeepPins());

        var again = new PathHistory(file);
        Assert.Equal(["/m/a"], again.List(true));
        Assert.True(again.IsPinned(false, "/M/T"));
        again.Remove(false, "/m/t");
        Assert.Empty(new PathHistory(file).List(false));
    }

    [Fact]
    public void BrokenHistoryIsSaidAndStartsEmpty()
    {
        var file = Path.Combine(Temp("h"), "path_history.json");
        File.WriteAllText(file, "{ \"source\": [ broken");
        var said = new List<string>();
        PathHistory.Said = said.Add;
        try
        {
            var history = new PathHistory(file);
            Assert.Contains(said, line => line.Contains(file));
            Assert.Empty(history.List(true));
            history.Remember(true, "/m/a");
            Assert.Equal(["/m/a"], new PathHistory(file).List(true));
        }
        finally { PathHistory.Said = null; }
    }

    [AvaloniaFact]
    public async Task ToSourceThenClearEmptyIntoTheTrashAndKeepTheFolders()
    {
        var root = Temp("route");
        string source = Path.Combine(root, "источник"), target = Path.Combine(root, "out");
        var old = "old-" + Guid.NewGuid().ToString("N") + ".txt";
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, old), "x");
        File.WriteAllText(Path.Combine(source, "sub", "x.txt"), "x");
        Directory.CreateDirectory(Path.Combine(target, "кадры"));
        File.WriteAllText(Path.Combine(target, "кадры", "r.mp4"), "r");
        File.WriteAllText(Path.Combine(target, "r2.mp4"), "r");
        var window = new MainWindow();

        await window.Empty([source], target);
        Assert.Equal(["r2.mp4", "кадры"], Directory.GetFileSystemEntries(source).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(source, "кадры", "r.mp4")));
        Assert.Empty(Directory.GetFileSystemEntries(target));
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".local", "share");
        Assert.True(File.Exists(Path.Combine(data, "Trash", "files", old)));

        File.WriteAllText(Path.Combine(target, "r3.mp4"), "r");
        await window.Empty([source, target], null);
        Assert.Empty(Directory.GetFileSystemEntries(source));
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }
}
