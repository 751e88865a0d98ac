/*
 * The history of sources and targets behind the route card: earlier paths of each side, newest
 * first, the pinned ones listed ahead. The window remembers every path it takes; СБРОСИТЬ clears
 * the history but keeps the pins, and pinned saved paths are what a restart brings back. Paths are
 * one entry whatever their letter case, as on Windows.
 */
namespace ZalbeTia.Core;

/// <summary>Earlier sources and targets with pins, kept in <c>path_history.json</c>.</summary>
public sealed class PathHistory
{
    /// <summary>Where the history's messages go (the window's journal); nothing is said while unset.</summary>
    public static Action<string>? Said;

    readonly HistoryFile _file;

    public PathHistory(string path) => _file = new HistoryFile(path, StringComparer.OrdinalIgnoreCase);

    static string Side(bool source) => source ? "source" : "target";

    /// <summary>The side's paths, pinned first.</summary>
    public IReadOnlyList<string> List(bool source) => _file.Items(Side(source));

    public bool IsPinned(bool source, string path) => _file.IsPinned(Side(source), path);

    /// <summary>A side with no history yet starts with the program's own folder.</summary>
    public void EnsureInitial(string defaultSource, string defaultTarget)
    {
        if (List(true).Count == 0) Remember(true, Paths.Full(defaultSource));
        if (List(false).Count == 0) Remember(false, Paths.Full(defaultTarget));
    }

    public void Remember(bool source, string path) => _file.Remember(Side(source), path);

    public void Pin(bool source, string path, bool on) => _file.Pin(Side(source), path, on);

    public void Remove(bool source, string path) => _file.Remove(Side(source), path);

    /// <summary>Forgets every unpinned path of both sides; returns how many pins remain.</summary>
    public int ClearKeepPins() => _file.ClearKeepPins();
}
