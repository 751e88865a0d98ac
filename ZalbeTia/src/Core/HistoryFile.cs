/*
 * The file behind the window's histories: named lists of remembered texts, each kept newest first,
 * with pins. PathHistory keeps its source and target lists in one such file, CommandHistory the
 * earlier commands in another. Every change is written at once, through a temp file and a move as
 * Settings does, so a crash keeps the last whole file. A broken file is said through
 * PathHistory.Said and the history starts empty; the next change writes a good one over it.
 */
using System.IO;
using System.Text.Json;

namespace ZalbeTia.Core;

/// <summary>Named lists of remembered texts with pins, kept in one JSON file.</summary>
public sealed class HistoryFile
{
    /// <summary>Unpinned entries kept per list; older ones fall off. Pins never fall off.</summary>
    internal const int Cap = 30;

    /// <summary>One remembered text and whether it is pinned.</summary>
    public sealed class Entry
    {
        public string Text { get; set; } = "";
        public bool Pinned { get; set; }
    }

    readonly string _path;
    readonly StringComparer _same;
    readonly Dictionary<string, List<Entry>> _lists = new();

    /// <summary>Reads the file; <paramref name="same"/> decides when two texts are one entry.</summary>
    public HistoryFile(string path, StringComparer same)
    {
        _path = path;
        _same = same;
        try
        {
            if (File.Exists(path))
                // Null lists, null entries and empty texts a hand-edited file may hold are dropped.
                foreach (var (name, list) in JsonSerializer.Deserialize<Dictionary<string, List<Entry>?>>(File.ReadAllText(path)) ?? new())
                    _lists[name] = (list ?? new()).Where(entry => entry?.Text is { Length: > 0 }).ToList();
        }
        catch (Exception ex)
        {
            PathHistory.Said?.Invoke("[GUI] " + Lang.F("история не читается и начата заново: {0} - {1}", path, ex.Message));
        }
    }

    List<Entry> List(string name) => _lists.TryGetValue(name, out var list) ? list : _lists[name] = new();

    Entry? Find(string name, string text) => List(name).FirstOrDefault(entry => _same.Equals(entry.Text, text));

    /// <summary>The list's texts: with <paramref name="pinnedFirst"/> the pinned ones ahead, each part newest first.</summary>
    public IReadOnlyList<string> Items(string name, bool pinnedFirst = true) =>
        List(name).OrderBy(entry => pinnedFirst && !entry.Pinned).Select(entry => entry.Text).ToList();

    public bool IsPinned(string name, string text) => Find(name, text)?.Pinned == true;

    /// <summary>Puts the text first in its list, keeping its pin; the oldest unpinned fall off past Cap.</summary>
    public void Remember(string name, string text)
    {
        var list = List(name);
        var entry = Find(name, text) ?? new Entry { Text = text };
        list.Remove(entry);
        list.Insert(0, entry);
        var old = list.Where(item => !item.Pinned).Skip(Cap).ToList();
        list.RemoveAll(old.Contains);
        Save();
    }

    /// <summary>Pins or unpins the text; pinning a text not in the list adds it.</summary>
    public void Pin(string name, string text, bool on)
    {
        if (Find(name, text) is { } entry) entry.Pinned = on;
        else if (on) List(name).Insert(0, new Entry { Text = text, Pinned = true });
        Save();
    }

    public void Remove(string name, string text)
    {
        List(name).RemoveAll(entry => _same.Equals(entry.Text, text));
        Save();
    }

    /// <summary>Drops every unpinned entry of every list and returns how many pins remain.</summary>
    public int ClearKeepPins()
    {
        foreach (var list in _lists.Values) list.RemoveAll(entry => !entry.Pinned);
        Save();
        return _lists.Values.Sum(list => list.Count);
    }

    void Save()
    {
        var tmp = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(_lists, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            PathHistory.Said?.Invoke("[GUI] " + Lang.F("история не записана: {0} - {1}", _path, ex.Message));
        }
    }
}
