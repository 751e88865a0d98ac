/*
 * The route card's own tools beside the typed, picked and dropped paths: the pins and the history
 * lists of earlier sources and targets, СПИСОК (the source's file names into the journal), and the
 * two buttons that empty folders into the Recycle Bin: ОЧИСТИТЬ for the chosen folder(s), and
 * В ИСТОЧНИК, which empties the source and then moves the target's content into it. Both ask
 * first and name the folders; while they work, _clearing makes IoBusy refuse path changes. The
 * folders themselves always stay. Results and failures go to the journal and the status line.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Path = System.IO.Path;

namespace ZalbeTia;

public partial class MainWindow
{
    // Кнопки закрепления горят, когда текущий путь закреплён
    void ShowPins()
    {
        SourcePinButton.Classes.Set("on", _history?.IsPinned(true, _source) == true);
        TargetPinButton.Classes.Set("on", _history?.IsPinned(false, _target) == true);
    }

    /// <summary>Pins the current path of the side, or unpins it when it is pinned.</summary>
    void TogglePin(bool source)
    {
        string path = source ? _source : _target;
        if (_history is null || path.Length == 0) return;
        bool pin = !_history.IsPinned(source, path);
        _history.Pin(source, path, pin);
        ShowPins();
        Tell(Lang.F(pin ? "закреплено: {0}" : "закрепление снято: {0}", Paths.Short(path)));
    }

    /// <summary>The history button's list of earlier paths of one side, pinned first.</summary>
    Control HistoryList(bool source, Flyout flyout) => Remembered(_history?.List(source) ?? [], flyout,
        path => _history!.IsPinned(source, path), Paths.Short,
        path => Take(source, path),
        (path, on) => { _history!.Pin(source, path, on); ShowPins(); },
        path => { _history!.Remove(source, path); ShowPins(); });

    /// <summary>
    /// A list of remembered texts, one row each: a pin, the text that takes it, a button that
    /// removes it. The path and command histories share it; any choice closes the flyout.
    /// </summary>
    static Control Remembered(IReadOnlyList<string> items, Flyout flyout, Func<string, bool> pinned, Func<string, string> shown,
        Action<string> take, Action<string, bool> pin, Action<string> remove)
    {
        var list = new StackPanel { Spacing = 2, MinWidth = 320, MaxWidth = 640 };
        if (items.Count == 0) list.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("список пуст") });
        foreach (string item in items)
        {
            bool on = pinned(item);
            var pinButton = new Button { Classes = { "tool" }, Content = Icons.Sign("pin"), Margin = new Thickness(0, 0, 4, 0) };
            pinButton.Classes.Set("on", on);
            ToolTip.SetTip(pinButton, Lang.T(on ? "Снять закрепление." : "Закрепить: стоит первым в списке."));
            pinButton.Click += (_, _) => { flyout.Hide(); pin(item, !on); };
            var takeButton = new Button
            {
                Classes = { "switch" },
                Content = new TextBlock { Text = shown(item), TextTrimming = TextTrimming.CharacterEllipsis },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            ToolTip.SetTip(takeButton, item);
            takeButton.Click += (_, _) => { flyout.Hide(); take(item); };
            var removeButton = new Button { Classes = { "tool" }, Content = Icons.Sign("x"), Margin = new Thickness(4, 0, 0, 0) };
            ToolTip.SetTip(removeButton, Lang.T("Убрать из списка."));
            removeButton.Click += (_, _) => { flyout.Hide(); remove(item); };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Children.Add(pinButton);
            row.Children.Add(takeButton);
            row.Children.Add(removeButton);
            Grid.SetColumn(takeButton, 1);
            Grid.SetColumn(removeButton, 2);
            list.Children.Add(row);
        }
        return new ScrollViewer { MaxHeight = 420, Content = list };
    }

    // Путь из истории проходит те же проверки, что и набранный
    async void Take(bool source, string path)
    {
        bool folder = await FolderExists(path);
        bool file = !folder && await FileExists(path);
        if (IoBusy) Tell("идёт операция: пути не меняются", refused: true);
        else if (source && !folder && !file) Tell(Lang.F("источника нет на диске: {0}", path), true);
        else if (!source && file) Tell(Lang.F("назначение - папка, а это файл: {0}", path), true);
        else Choose(source, path);
    }

    /// <summary>СПИСОК: the source's file names, subfolders included, at most ListedAtMost of them.</summary>
    async void ListSource()
    {
        string source = _source;
        // Walking a large or network tree happens on the pool; the journal gets the result at once.
        List<string>? names = await Task.Run<List<string>?>(() =>
        {
            if (File.Exists(source)) return [Path.GetFileName(source)];
            if (!Directory.Exists(source)) return null;
            var found = Directory.EnumerateFiles(source, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
                .Select(file => Path.GetRelativePath(source, file)).ToList();
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        });
        if (names is null)
        {
            Tell(Lang.F("источника нет на диске: {0}", source), true);
            return;
        }
        var lines = new List<string> { "===== " + Lang.F("СПИСОК: {0}", source) };
        lines.AddRange(names.Take(ListedAtMost));
        lines.Add("[GUI] " + Lang.F("файлов: {0}", names.Count));
        if (names.Count > ListedAtMost) lines.Add("[GUI] " + Lang.F("не показано: {0}", names.Count - ListedAtMost));
        AppendLines(lines, false);
        SetStatus(Lang.F("СПИСОК: файлов {0}", names.Count));
    }

    /// <summary>В ИСТОЧНИК: after a yes, the source goes to the Recycle Bin and the target's content moves into it.</summary>
    async void MoveToSource()
    {
        string source = _source, target = _target;
        if (!Clearable([source, target])) return;
        // Emptying a source that holds the target, or lies in it, would throw the result away.
        string Inside(string path) => path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Inside(source).StartsWith(Inside(target), StringComparison.OrdinalIgnoreCase) || Inside(target).StartsWith(Inside(source), StringComparison.OrdinalIgnoreCase))
        {
            Tell(Lang.F("источник и назначение - одна папка или одна в другой: {0}", source), true);
            return;
        }
        if (await AskDialog.Ask(this, Lang.T("В ИСТОЧНИК"), Lang.F("Содержимое источника уйдёт в Корзину, затем содержимое назначения перенесётся в источник.\nИсточник: {0}\nНазначение: {1}", source, target)))
            await Empty([source], target);
    }

    /// <summary>ОЧИСТИТЬ: after a yes, the contents of the chosen folder(s) go to the Recycle Bin.</summary>
    async void ClearFolders(bool source, bool target)
    {
        string[] folders = new[] { source ? _source : "", target ? _target : "" }.Where(folder => folder.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (!Clearable(folders)) return;
        if (await AskDialog.Ask(this, Lang.T("ОЧИСТИТЬ"), Lang.F("Удалить содержимое - в Корзину? Сами папки остаются.\n{0}", string.Join("\n", folders))))
            await Empty(folders, null);
    }

    // Очищать можно только существующие папки и только когда ничего не идёт
    bool Clearable(string[] folders)
    {
        if (IoBusy)
        {
            Tell("идёт операция: папки не трогаются", refused: true);
            return false;
        }
        // A source that is one file is no folder to empty.
        string? missing = folders.FirstOrDefault(folder => !Directory.Exists(folder));
        if (missing is not null) Tell(Lang.F("это не папка или её нет на диске: {0}", missing), true);
        return missing is null && folders.Length > 0;
    }

    /// <summary>
    /// Sends the folders' contents to the Recycle Bin and, when <paramref name="from"/> is given,
    /// then moves its content into the first folder. The work runs on the pool with _clearing
    /// set; a run started while the question was open refuses it.
    /// </summary>
    internal async Task Empty(string[] folders, string? from)
    {
        if (!Clearable(folders)) return;
        _clearing = true;
        var lines = new List<string>();
        try
        {
            await Task.Run(() =>
            {
                foreach (string folder in folders)
                {
                    string[] items = Directory.GetFileSystemEntries(folder);
                    if (items.Length == 0) continue;
                    int code = Recycle(items);
                    // The rest, and above all the move, waits for a folder that really emptied.
                    if (code != 0 || Directory.EnumerateFileSystemEntries(folder).Any())
                        throw new IOException(Lang.F("не всё ушло в Корзину: {0} (код {1})", folder, code));
                    lines.Add("[OK] " + Lang.F("в Корзину: {0} - {1} шт.", folder, items.Length));
                }
                if (from is null) return;
                int moved = Directory.GetFileSystemEntries(from).Length;
                MoveAll(from, folders[0]);
                lines.Add("[OK] " + Lang.F("перенесено в источник: {0} шт. из {1}", moved, from));
            });
            AppendLines(lines, false);
            SetStatus(from is null ? "Папки очищены." : "Результат стал источником.");
        }
        catch (Exception ex)
        {
            AppendLines(lines, false);
            Tell(Lang.F("очистка не удалась: {0}", ex.Message), true);
        }
        finally
        {
            _clearing = false;
        }
        // What lies in the folders has changed: the open page's catalogues are read again.
        TellFolders();
    }

    // Папка переносится переименованием; на другой диск - по файлам
    static void MoveAll(string from, string into)
    {
        foreach (string file in Directory.GetFiles(from)) File.Move(file, Path.Combine(into, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
        {
            string there = Path.Combine(into, Path.GetFileName(dir));
            try { Directory.Move(dir, there); }
            catch (IOException) when (!Directory.Exists(there))
            {
                Directory.CreateDirectory(there);
                MoveAll(dir, there);
                Directory.Delete(dir);
            }
        }
    }

    /// <summary>Sends the given files and folders to the Recycle Bin at one go; 0 when all went.</summary>
    static int Recycle(string[] items)
    {
        var op = new FileOperation
        {
            Func = FoDelete,
            // The list ends with an empty entry: the marshalled string's own terminator makes the second null.
            From = string.Join('\0', items) + '\0',
            Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi
        };
        int code = SHFileOperationW(ref op);
        return code == 0 && op.AnyAborted ? -1 : code;
    }

    const uint FoDelete = 3;
    const ushort FofSilent = 0x4, FofNoConfirmation = 0x10, FofAllowUndo = 0x40, FofNoErrorUi = 0x400;

    // SHFILEOPSTRUCTW as Windows lays it out for a 64-bit process: natural alignment.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileOperation
    {
        public IntPtr Window;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyAborted;
        public IntPtr NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperationW(ref FileOperation operation);
}
