/*
 * The earlier commands of the command line, newest first, the pinned ones listed ahead in the
 * history button's list. Up and Down walk them newest first, pins or not. A command is one entry
 * only when it is the same text letter for letter.
 */
namespace ZalbeTia.Core;

/// <summary>Earlier commands with pins, kept in a file beside the path history.</summary>
public sealed class CommandHistory
{
    const string Name = "commands";
    readonly HistoryFile _file;

    public CommandHistory(string path) => _file = new HistoryFile(path, StringComparer.Ordinal);

    /// <summary>The commands, pinned first: the history button's list.</summary>
    public IReadOnlyList<string> Items => _file.Items(Name);

    /// <summary>The commands newest first: what Up and Down recall.</summary>
    public IReadOnlyList<string> Recent => _file.Items(Name, pinnedFirst: false);

    public bool IsPinned(string line) => _file.IsPinned(Name, line);

    public void Remember(string line) => _file.Remember(Name, line);

    public void Pin(string line, bool on) => _file.Pin(Name, line, on);

    public void Remove(string line) => _file.Remove(Name, line);
}
