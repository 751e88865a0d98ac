/*
 * Reads the hardware-check cache and the component poll to build the header badges, then manages
 * the source and target paths. Typed, picked and dropped paths all pass through existence checks
 * and the IoBusy guard before they reach Choose. Choose normalises the path, records it in the
 * history, saves the settings and tells the core through TellFolders. Handlers that await re-check
 * IoBusy after the wait, so a run that starts meanwhile cancels the change. A refused typed path
 * leaves a short-lived mark that the clear menu reads, so clearing is not applied to the old
 * folder.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalbeTia.Core;
using ZalbeTia.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace ZalbeTia;

public partial class MainWindow
{
    // Кодеры, прошедшие проверку, из кэша проверки возможностей оборудования
    private string Coders()
    {
        // Any failure inside falls to the catch, whether a read error, bad JSON, a missing
        // property or a non-string value. The caller then sees one fixed message and never an
        // exception.
        try
        {
            string path = Path.Combine(Paths.Config, "hardware_capabilities_cache.json");
            // A missing cache gets its own message, separate from an unreadable one, so the user
            // is told to run the check rather than repair the file.
            if (!File.Exists(path)) return Lang.T("не проверялись: СЕРВИС → Возможности оборудования");
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            // Only entries whose status is exactly "OK" count. A null label becomes an empty
            // string and is still counted. For example, statuses A:"OK", B:"FAIL" and C:"OK" give
            // "A, C".
            List<string> working = doc.RootElement.GetProperty("statuses").EnumerateArray()
                .Where(status => status.GetProperty("status").GetString() == "OK")
                .Select(status => status.GetProperty("label").GetString() ?? "")
                .ToList();
            // An empty list means the cache was read but every coder failed.
            return working.Count > 0 ? string.Join(", ", working) : Lang.T("ни один не прошёл проверку");
        }
        catch { return Lang.T("кэш проверки не читается"); }
    }

    // Строка компонентов с локального опроса
    private void ShowComponents()
    {
        // The row is cleared first so repeated calls rebuild it without duplicates. If there is no
        // poll result or no "components" array, the row stays empty.
        ComponentRow.Children.Clear();
        if (_components is not { } compo || !compo.TryGetProperty("components", out JsonElement components))
            return;
        // The "checked" time is parsed with the invariant culture and shown as day.month.year
        // hours:minutes. If it is absent or unparsable it is an empty string, and Badge then
        // leaves out the "checked" line.
        string checkedAt = compo.TryGetProperty("checked", out JsonElement at) && DateTime.TryParse(at.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when)
            ? when.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : "";
        foreach (JsonElement component in components.EnumerateArray())
        {
            // A missing or non-string property reads as an empty string, so a number or null in
            // the poll never throws here.
            string Text(string name) => component.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            string id = Text("id");
            // 7-Zip и .NET в шапке не показываются
            if (id is "7zip" or "dotnet") continue;
            ComponentRow.Children.Add(Badge(id, Text("name"), Text("version"), Text("detail"), Text("latest"), Text("state"), Text("source"), Text("brand"), Text("driver"), checkedAt));
        }
    }

    // Один значок: кружок состояния, логотип или подпись, версия; подробности - в подсказке
    private static Control Badge(string id, string name, string version, string detail, string latest, string state, string source, string brand, string driver, string checkedAt)
    {
        // Each state switches on at most one class: fresh or own gives ok, limited gives warn, old
        // or missing gives bad. Any other state, including an empty one, leaves a plain dot.
        var dot = new Ellipse();
        dot.Classes.Add("dot");
        dot.Classes.Set("ok", state is "fresh" or "own");
        dot.Classes.Set("warn", state == "limited");
        dot.Classes.Set("bad", state is "old" or "missing");
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        label.Children.Add(dot);
        // When no mark comes back for the id and brand, a text caption is used instead. The gpu
        // entry shows a fixed "GPU" caption rather than its name.
        Avalonia.Controls.Shapes.Path? mark = Icons.Mark(MarkOf(id, brand), 12);
        if (mark is not null) label.Children.Add(mark);
        else label.Children.Add(new TextBlock { Classes = { "caption" }, Text = id == "gpu" ? Lang.T("GPU") : name });
        // An empty version is still shown, as the translated word for "none", so every badge keeps
        // the same layout.
        label.Children.Add(new TextBlock { Classes = { "caption", "version" }, Text = version.Length > 0 ? version : Lang.T("нет") });
        var tip = new StringBuilder(name + (version.Length > 0 ? " " + version : ""));
        // Detail is added only when it says more than the version already shown in the first line.
        if (detail.Length > 0 && detail != version) tip.Append('\n').Append(detail);
        // The default arm covers every state not listed, including an empty one, and reports that
        // freshness was not checked.
        tip.Append('\n').Append(state switch
        {
            "fresh" => Lang.T("Это свежий выпуск."),
            "old" => Lang.F("Вышел более новый выпуск: {0}. Обновить - в SETTINGS.", latest),
            "limited" => Lang.F("Драйвер NVIDIA {0} ниже 610.88 - LTS-драйвера, под который собраны программы: стоит FFmpeg {1}, при которой работает NVENC, и доступны не все операции.", driver, version),
            "own" => id == "cineraw" ? Lang.T("Собран из исходников libcraw при сборке программы; СЕРВИС - Установить проявку ProRes RAW собирает его заново. Версия - коммит libcraw, свежесть не сравнивается.") : Lang.T("Драйвер видеокарты ставите вы: программа его не сравнивает, только показывает. От него зависит сборка FFmpeg с NVENC."),
            "missing" => Lang.T("Не установлен: установить - в меню СЕРВИС или в SETTINGS."),
            _ => Lang.T("Свежесть не проверена: GitHub не ответил.")
        });
        if (source.Length > 0) tip.Append('\n').Append(Lang.F("Свежий выпуск смотрится в {0}", source));
        // The check time is shown only together with a source, since it refers to that freshness
        // lookup.
        if (source.Length > 0 && checkedAt.Length > 0) tip.Append('\n').Append(Lang.F("Проверено: {0}", checkedAt));
        var badge = new Border { Classes = { "verbadge" }, Child = label };
        ToolTip.SetTip(badge, tip.ToString());
        // GPU badges carry the brand so that each brand has its own id. For example, brand "x"
        // gives component_gpu_x, while other ids give component_ plus the id.
        AutomationProperties.SetAutomationId(badge, "component_" + (id == "gpu" ? "gpu_" + brand : id));
        return badge;
    }

    // Папки по умолчанию: из настроек программы, иначе input и output рядом с ней
    private string DefaultSource => _told?.Paths.Input is { Length: > 0 } input ? input : Path.Combine(Paths.Root, "input");
    private string DefaultTarget => _told?.Paths.Output is { Length: > 0 } output ? output : Path.Combine(Paths.Root, "output");
    private string[] WorkingFolders => [DefaultSource, DefaultTarget];
    // Пути не меняются, пока идёт запуск или очистка папок
    private bool IoBusy => _runner.Running || _clearing;

    // Папку или файл проверяют на пуле: сетевой путь может отвечать медленно
    private static Task<bool> FolderExists(string path) => Task.Run(() =>
    {
        try { return Directory.Exists(path); }
        catch { return false; }
    });

    private static Task<bool> FileExists(string path) => Task.Run(() =>
    {
        try { return File.Exists(path); }
        catch { return false; }
    });

    // Ответ в строку состояния, а при отказе ещё и в журнал
    private void Tell(string text, bool refused = false)
    {
        // The status line always gets the text. Refusals are also logged with a "[GUI] " prefix
        // after passing through Lang.T.
        SetStatus(text);
        if (refused) AppendLines(["[GUI] " + Lang.T(text)], false);
    }

    /// <summary>
    /// Handlers are added with +=, so this must run once; a second call would double every click,
    /// drop and key action.
    /// </summary>
    private void WireIo()
    {
        // Messages raised inside PathHistory go to the log through this hook.
        PathHistory.Said = line => AppendLines([line], false);
        PixelGrid.Field(TargetBox);
        PixelGrid.Field(SourceBox);
        PickSourceButton.Click += (_, _) => PickFolder(true);
        PickFileButton.Click += (_, _) => PickFile();
        PickTargetButton.Click += (_, _) => PickFolder(false);
        OpenSourceButton.Click += (_, _) => Reveal(_source, false);
        OpenTargetButton.Click += (_, _) => Reveal(_target, true);
        SourcePinButton.Click += (_, _) => TogglePin(true);
        TargetPinButton.Click += (_, _) => TogglePin(false);
        WireHistory(SourceHistoryButton, true);
        WireHistory(TargetHistoryButton, false);
        ResetRouteButton.Click += (_, _) => ResetPaths();
        ListButton.Click += (_, _) => ListSource();
        ToSourceButton.Click += (_, _) => MoveToSource();
        // Очистка по меню: источник, назначение или оба
        MenuFlyout clear = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
        clear.Items.Add(ClearItem("clear_source", "ИСТОЧНИК: удалить содержимое", true, false));
        clear.Items.Add(ClearItem("clear_target", "НАЗНАЧЕНИЕ: удалить содержимое", false, true));
        clear.Items.Add(ClearItem("clear_both", "ИСТОЧНИК и НАЗНАЧЕНИЕ: удалить содержимое обоих", true, true));
        // Headers are re-translated from the untranslated text kept in Tag each time the menu
        // opens, so a language switch shows up without rebuilding the menu.
        clear.Opening += (_, _) => { foreach (MenuItem item in clear.Items.OfType<MenuItem>()) item.Header = Lang.T(item.Tag as string ?? ""); };
        clear.Opened += (_, _) =>
        {
            // If a typed path was refused moments before the menu opened, the menu closes so no
            // clearing runs against the previous folder.
            if (!PathJustRefused()) return;
            clear.Hide();
            Tell(Lang.F("очистка отменена - введённый путь не принят: {0}", _pathRefused), true);
        };
        // The menu is also kept in _clearMenu so its items can hide it before they clear.
        ClearFoldersButton.Flyout = _clearMenu = clear;
        // Уход с поля - как Enter
        SourceBox.LostFocus += (_, _) => TakeTyped(true);
        TargetBox.LostFocus += (_, _) => TakeTyped(false);
        // Moving focus to Shell raises LostFocus, which calls TakeTyped a second time. That call
        // finds the box equal to the held path and only redisplays it. Handling the key stops
        // Enter from going further.
        SourceBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { TakeTyped(true); Shell.Focus(); e.Handled = true; } };
        TargetBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { TakeTyped(false); Shell.Focus(); e.Handled = true; } };
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Link is offered only for file data while nothing is busy. Otherwise the effect is
            // None, which shows the drop will be refused.
            e.DragEffects = !IoBusy && e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Link : DragDropEffects.None;
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (IoBusy) return;
            // Only the first item with a local path is used and the rest are ignored. A null file
            // list counts as empty.
            string? path = (e.DataTransfer.TryGetFiles() ?? Array.Empty<Avalonia.Platform.Storage.IStorageItem>()).Select(item => item.TryGetLocalPath()).FirstOrDefault(item => item is not null);
            if (path is null) return;
            e.Handled = true;
            Dropped(path);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
    }

    // Брошенный на окно путь становится источником, если он есть на диске
    private async void Dropped(string path)
    {
        // A folder is tried first and a file second, since a source may be either. IoBusy is
        // checked after both awaits, so a drop made just before a run starts is dropped silently.
        bool exists = await FolderExists(path);
        if (!exists) exists = await FileExists(path);
        if (IoBusy) return;
        if (!exists)
        {
            Tell(Lang.F("источника нет на диске: {0}", path), true);
            return;
        }
        Choose(true, path);
    }

    // Пункт меню очистки; в Tag - исходный текст, заново переводимый при открытии меню
    private MenuItem ClearItem(string id, string text, bool source, bool target)
    {
        // Tag holds the untranslated text that the Opening handler translates again.
        MenuItem item = new() { Header = Lang.T(text), Tag = text };
        AutomationProperties.SetAutomationId(item, id);
        item.Click += (_, _) =>
        {
            _clearMenu?.Hide();
            ClearFolders(source, target);
        };
        return item;
    }

    // Был ли введённый путь только что отклонён: тогда очистка не берёт прежнюю папку
    private bool PathJustRefused()
    {
        // The mark lasts two seconds and is reset on the first hit, so one refusal cancels at most
        // one clearing. For example, a refusal at t and an opening at t+1.5 s returns true. A
        // second opening then returns false.
        if (DateTime.UtcNow - _pathRefusedAt >= TimeSpan.FromSeconds(2)) return false;
        _pathRefusedAt = default;
        return true;
    }

    // Подготовка путей: папки программы создаются, история читается, закреплённые пути восстанавливаются
    private void StartIo()
    {
        // Pins are matched on the full form of the path. An empty saved path is never pinned.
        bool Pinned(string path, bool source) => path.Length > 0 && _history.IsPinned(source, Paths.Full(path));
        // Without program settings nothing is prepared, and _history is not created here.
        if (_told is null) return;
        foreach (string folder in new[] { _told.Paths.Input, _told.Paths.Output, _told.Paths.Logs, _told.Paths.Report })
        {
            // Empty entries are skipped. A folder that cannot be created is logged and startup
            // continues.
            if (string.IsNullOrEmpty(folder)) continue;
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                AppendLines(["[GUI] " + Lang.F("папка не создана: {0} - {1}", folder, ex.Message)], false);
            }
        }
        // The history file lives in Config for a released build and in Runtime otherwise.
        string historyPath = Path.Combine(Paths.Released ? Paths.Config : Paths.Runtime, "path_history.json");
        _history = new PathHistory(historyPath);
        _history.EnsureInitial(DefaultSource, DefaultTarget);
        // A saved source is restored only if it is pinned and still exists as a folder or file. A
        // saved target only needs a pin, since Reveal creates a missing target. For example, a
        // pinned source that has been deleted falls back to DefaultSource.
        string source = Pinned(_settings.SourceFolder, true) && (Directory.Exists(_settings.SourceFolder) || File.Exists(_settings.SourceFolder)) ? _settings.SourceFolder : DefaultSource;
        string target = Pinned(_settings.TargetFolder, false) ? _settings.TargetFolder : DefaultTarget;
        // If _target is still empty when the source is set, TellFolders stops at its guard. The
        // core then learns of the pair only after SetTarget.
        SetSource(source);
        SetTarget(target);
    }

    // Смена пути обновляет поле, закрепления и опись папок
    private void SetSource(string path) { _source = Paths.Full(path); ShowPath(SourceBox, _source); ShowPins(); TellFolders(); }
    private void SetTarget(string path) { _target = Paths.Full(path); ShowPath(TargetBox, _target); ShowPins(); TellFolders(); }

    // Выбранные папки сообщаются ядру; открытая панель обновляется
    private void TellFolders()
    {
        // The core is told only when settings exist and both paths are set.
        if (_told is null || _source.Length == 0 || _target.Length == 0) return;
        // A null answer skips the refresh. An answer refreshes the values of the page only while
        // it is open.
        if (_forms.Ask(new JsonObject { ["do"] = "folders", ["source"] = _source, ["target"] = _target }) is null) return;
        PageView? current = _view;
        if (current is { Opened: true }) current.Values.Refresh();
    }

    // Путь показывается в короткой форме, курсор - в конце
    private static void ShowPath(TextBox box, string full)
    {
        box.Text = Paths.Short(full);
        // The caret goes to the end of the short form. Null text gives position 0.
        box.CaretIndex = box.Text?.Length ?? 0;
    }

    // Свои пути запоминаются в настройках; пути по умолчанию - пустой строкой
    private void KeepPaths()
    {
        // The comparison ignores case. A path equal to the default is saved as an empty string, so
        // later changes to the default folders are followed. For example, _source equal to
        // Root/input is saved as "".
        _settings.SourceFolder = string.Equals(_source, DefaultSource, StringComparison.OrdinalIgnoreCase) ? "" : _source;
        _settings.TargetFolder = string.Equals(_target, DefaultTarget, StringComparison.OrdinalIgnoreCase) ? "" : _target;
        _settings.Save();
    }

    // Принятый путь: показать, запомнить в истории и настройках
    private void Choose(bool source, string path)
    {
        if (source) SetSource(path); else SetTarget(path);
        // _history may be null if StartIo returned early, in which case nothing is recorded. Pins
        // are shown again after Remember because the history may have changed.
        _history?.Remember(source, source ? _source : _target);
        ShowPins();
        KeepPaths();
        Tell(Lang.F(source ? "источник: {0}" : "назначение: {0}", Paths.Short(source ? _source : _target)));
    }

    // Сброс на input и output программы; закреплённые пункты истории остаются
    private void ResetPaths()
    {
        // A reset is refused while a run or clearing is under way, the same as other path changes.
        if (IoBusy)
        {
            Tell("идёт операция: пути не меняются", refused: true);
            return;
        }
        SetSource(DefaultSource);
        SetTarget(DefaultTarget);
        KeepPaths();
        // The count from ClearKeepPins fills the message. Without a history it is 0.
        int pinsLeft = _history?.ClearKeepPins() ?? 0;
        ShowPins();
        Tell(Lang.F("источник и назначение - input и output программы · закреплений осталось {0}", pinsLeft));
    }

    // Путь, набранный вручную, берётся по Enter или уходу с поля; неподходящий отклоняется
    private void TakeTyped(bool source)
    {
        TextBox box = source ? SourceBox : TargetBox;
        // An empty box resolves to the default path, so clearing the field resets that side.
        string typed = Paths.Full(box.Text ?? "");
        string held = source ? _source : _target;
        // A refusal puts the held path back in the box. It also records the typed path and the
        // time, which the clear menu reads within two seconds.
        void Refuse(string why)
        {
            ShowPath(box, held);
            _pathRefused = typed;
            _pathRefusedAt = DateTime.UtcNow;
            Tell(why, refused: true);
        }
        if (typed.Length == 0) typed = source ? DefaultSource : DefaultTarget;
        // Retyping the held path, in any case, only redisplays it. It does not touch the history,
        // the settings or the core.
        if (string.Equals(typed, held, StringComparison.OrdinalIgnoreCase))
        {
            ShowPath(box, held);
            return;
        }
        if (IoBusy)
        {
            Refuse(Lang.T("идёт операция: пути не меняются"));
            return;
        }
        // Источник: папка или один файл; назначение - папка
        if (source && !Directory.Exists(typed) && !File.Exists(typed))
        {
            Refuse(Lang.F("источника нет на диске: {0}", typed));
            return;
        }
        // A target may not exist yet, but it must not be an existing file. For example, typing the
        // path of a video file as the target is refused and the box reverts.
        if (!source && File.Exists(typed))
        {
            Refuse(Lang.F("назначение - папка, а это файл: {0}", typed));
            return;
        }
        Choose(source, typed);
    }

    // Выбор папки в диалоге, начиная с текущего пути
    private async void PickFolder(bool source)
    {
        if (IoBusy)
        {
            Tell("идёт операция: пути не меняются", refused: true);
            return;
        }
        // The dialog opens at the current path. The start folder is disposed in finally even when
        // the dialog is cancelled or throws.
        IStorageFolder? start = await PathPicker.StartFolder(StorageProvider, source ? _source : _target);
        try
        {
            IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Lang.T(source ? "Папка-источник" : "Папка назначения"), AllowMultiple = false, SuggestedStartLocation = start });
            // The dialog can stay open while a run starts, so IoBusy is checked again. Cancelling
            // returns no folders. A folder without a local path is ignored.
            if (IoBusy) return;
            if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } dir) return;
            Choose(source, dir);
        }
        finally
        {
            start?.Dispose();
        }
    }

    // Один файл как источник
    private async void PickFile()
    {
        if (IoBusy)
        {
            Tell("идёт операция: пути не меняются", refused: true);
            return;
        }
        IStorageFolder? start = await PathPicker.StartFolder(StorageProvider, _source);
        try
        {
            // The picker starts from the current source, and a picked file replaces it as the
            // source. The same busy re-check and local-path rule apply as for folders.
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Lang.T("Один файл как источник"), AllowMultiple = false, SuggestedStartLocation = start });
            if (IoBusy) return;
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } one) return;
            Choose(true, one);
        }
        finally
        {
            start?.Dispose();
        }
    }

    // Показ пути в проводнике: файл выделяется, недостающая папка назначения создаётся
    private async void Reveal(string path, bool make)
    {
        // The folder is checked only when the path is not a file.
        bool file = await FileExists(path);
        bool folder = !file && await FolderExists(path);
        if (!file && !folder)
        {
            // A missing source is reported. A missing target is created, which is why the target
            // may be saved even though it does not exist.
            if (!make)
            {
                Tell(Lang.F("источника нет на диске: {0}", path), true);
                return;
            }
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Tell(Lang.F("папка не создана: {0} - {1}", path, ex.Message), true);
                return;
            }
        }
        try
        {
            // explorer.exe is started directly. A file path p becomes /select,"p" so the file is
            // highlighted; a folder path is passed in quotes and opened. A failure to start is
            // reported in the status line and the log.
            Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = file ? "/select,\"" + path + "\"" : "\"" + path + "\"", UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            Tell(Lang.F("Папка не открылась: {0}", ex.Message), true);
        }
    }

    // Кнопка истории путей: список строится при каждом открытии
    private void WireHistory(Avalonia.Controls.Button button, bool source)
    {
        Flyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        // The list is rebuilt on every opening so it shows the current history and pins. The
        // flyout is passed in so the list can close it.
        flyout.Opening += (_, _) => flyout.Content = HistoryList(source, flyout);
        button.Flyout = flyout;
    }
}
