/*
 * The command line under the journal. A line runs in the program's own PowerShell 7 (BriterelPs,
 * after the PsStart preamble, so its output is UTF-8 and coloured) or in cmd.exe switched to
 * UTF-8, in the folder chosen with the folder button, and its output fills the journal like a
 * run's. A line given while a run goes waits in _queued; RUNS calls RunQueued when a run has
 * finished. Up and Down walk the earlier commands, newest first; the history button lists them
 * pinned first. The shell choice and the folder hold while the window is open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTia.Core;
using Path = System.IO.Path;

namespace ZalbeTia;

public partial class MainWindow
{
    /// <summary>The folder the commands run in; the program's root until another is chosen.</summary>
    string _commandFolder = Paths.Root;

    /// <summary>Handlers are added with +=, so this runs once, from the constructor.</summary>
    void WireCommand()
    {
        // The command history lives beside the path history.
        _commands = new CommandHistory(Path.Combine(Paths.Released ? Paths.Config : Paths.Runtime, "command_history.json"));
        // Один из двух: нажатый включается, другой гаснет; повторное нажатие выбор не снимает
        ShellPs.IsChecked = true;
        ShellPs.Click += (_, _) => { ShellPs.IsChecked = true; ShellCmd.IsChecked = false; };
        ShellCmd.Click += (_, _) => { ShellCmd.IsChecked = true; ShellPs.IsChecked = false; };
        // The tunnel sees Enter, Up and Down before the box would move its caret with them.
        CommandBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) SubmitCommand();
            else if (e.Key == Key.Up) Recall(1);
            else if (e.Key == Key.Down) Recall(-1);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        CommandRunButton.Click += (_, _) => SubmitCommand();
        Flyout flyout = new() { Placement = PlacementMode.TopEdgeAlignedRight };
        // Rebuilt on every opening, like the path histories.
        flyout.Opening += (_, _) => flyout.Content = Remembered(_commands.Items, flyout, _commands.IsPinned, line => line,
            line => { CommandBox.Text = line; CommandBox.CaretIndex = line.Length; CommandBox.Focus(); },
            _commands.Pin, _commands.Remove);
        CommandHistoryButton.Flyout = flyout;
        CommandFileButton.Click += (_, _) => AddFilePath();
        CommandFolderButton.Click += (_, _) => PickCommandFolder();
        ShowCommandFolder();
    }

    /// <summary>Enter or the run button: the line is remembered and runs now, or after the run that goes.</summary>
    internal void SubmitCommand()
    {
        string line = (CommandBox.Text ?? "").Trim();
        if (line.Length == 0) return;
        CommandBox.Text = "";
        _recall = -1;
        _typed = "";
        _commands?.Remember(line);
        _queued.Enqueue((line, ShellPs.IsChecked == true ? "PS" : "CMD", _commandFolder));
        if (_runner.Running) Tell(Lang.F("команда ждёт конца операции: {0}", line), true);
        else RunQueued();
    }

    /// <summary>Starts the next waiting command unless a run goes; RUNS calls it when a run has finished.</summary>
    void RunQueued()
    {
        if (_runner.Running || !_queued.TryDequeue(out var next)) return;
        var (line, shell, folder) = next;
        if (shell == "PS" && Paths.Ps.Length == 0)
        {
            Tell(Lang.F("нет BriterelPs.exe: ни рядом с окном, ни в {0}", Path.Combine(Paths.Root, "App")), true);
            RunQueued();
            return;
        }
        // PowerShell gets the preamble before the line; cmd.exe is switched to UTF-8 first. The
        // journal's head line is the shell's own prompt; a command that cannot start ends as a
        // failed run, and the next one waiting follows.
        Launch launch = shell == "PS"
            ? new Launch { Exe = Paths.Ps, Args = ["-NoProfile", "-Command", PsStart + line], Folder = folder, Line = $"PS {folder}> {line}" }
            : new Launch { Exe = "cmd.exe", Args = ["/d", "/s", "/c", "chcp 65001>nul & " + line], Folder = folder, Line = $"{folder}>{line}" };
        StartRun(launch, line, null, true);
    }

    // Вверх - более ранняя команда, вниз - более поздняя, и наконец набранное до того
    void Recall(int step)
    {
        IReadOnlyList<string> earlier = _commands?.Recent ?? [];
        int next = Math.Clamp(_recall + step, -1, earlier.Count - 1);
        if (next == _recall) return;
        if (_recall == -1) _typed = CommandBox.Text ?? "";
        _recall = next;
        CommandBox.Text = next == -1 ? _typed : earlier[next];
        CommandBox.CaretIndex = CommandBox.Text.Length;
    }

    // Путь к файлу дописывается в команду в кавычках
    async void AddFilePath()
    {
        IStorageFolder? start = await PathPicker.StartFolder(StorageProvider, _commandFolder);
        try
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Lang.T("Путь к файлу - в команду"), AllowMultiple = false, SuggestedStartLocation = start });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } file) return;
            string text = (CommandBox.Text ?? "").TrimEnd();
            CommandBox.Text = (text.Length > 0 ? text + " " : "") + "\"" + file + "\"";
            CommandBox.CaretIndex = CommandBox.Text.Length;
            CommandBox.Focus();
        }
        finally
        {
            start?.Dispose();
        }
    }

    // Папка, в которой идут команды
    async void PickCommandFolder()
    {
        IStorageFolder? start = await PathPicker.StartFolder(StorageProvider, _commandFolder);
        try
        {
            IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Lang.T("Папка, в которой идут команды"), AllowMultiple = false, SuggestedStartLocation = start });
            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dir) return;
            _commandFolder = Paths.Full(dir);
            ShowCommandFolder();
            Tell(Lang.F("команды идут в папке: {0}", _commandFolder));
        }
        finally
        {
            start?.Dispose();
        }
    }

    void ShowCommandFolder() => ToolTip.SetTip(CommandFolderButton, Lang.F("Папка, в которой идут команды: {0}", _commandFolder));
}
