/*
 * Runs and the journal. RunNode starts one operation of the description through Door and Runner:
 * a page's run carries the route and the page's answers, a bare run (SERVICE, СВЕДЕНИЯ, the own
 * tools, a button beside a field) carries neither. While it goes the journal's facts name it and
 * count its time, the live line and the progress bar follow its machine lines, and STOP asks it to
 * stop at its next safe point, then kills it. Every line reaches the journal through AppendLines:
 * read for its ANSI colours, toned by its prefix when it has none, kept whole in _logAll and shown
 * in pages of PageLines lines, of which only about LogLimit characters stay on screen. The
 * journal's tools (copy, clear, wide, the LOGS, REPORT and CONFIG folders), the SERVICE row, the
 * СВЕДЕНИЯ button and the own tools live here too, and so does what closing the window does.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Path = System.IO.Path;

namespace ZalbeTia;

public partial class MainWindow
{
    /// <summary>
    /// Runs one operation: the open page's with the route and its answers, or a bare one. Refused
    /// while a run goes; a dangerous operation asks first.
    /// </summary>
    internal async void RunNode(Core.Node node, bool bare)
    {
        if (_asking) return;
        if (_runner.Running)
        {
            Tell("идёт операция: новая не запускается", true);
            return;
        }
        if (node.Dangerous)
        {
            _asking = true;
            bool yes;
            try
            {
                yes = await AskDialog.Ask(this, node.Name, (node.About.Length > 0 ? node.About + "\n\n" : "") + Lang.T("Запустить эту операцию?"));
            }
            finally { _asking = false; }
            // The question may have stood open while another run started.
            if (!yes || _runner.Running) return;
        }
        var answers = bare ? null : _view?.Values.Answers();
        StartRun(Door.Run(node.Id, _source, _target, bare, answers), node.Name, node, bare);
    }

    /// <summary>
    /// Starts a launch and sets the journal up for it: the command line as its head line, the
    /// facts, the clock and STOP. A launch that does not start ends at once as a failure.
    /// </summary>
    internal void StartRun(Launch launch, string name, Core.Node? node, bool bare)
    {
        _runName = name;
        _runNode = node;
        _bare = bare;
        _activity = "";
        _finish = null;
        _stopAsked = _stopAgain = false;
        _started = DateTime.Now;
        _ansi.Reset();
        AppendLines([launch.Line], false);
        // The facts row is not registered: it is the third parent of the run's name.
        if (RunNameText.Parent?.Parent?.Parent is Control facts) facts.IsVisible = true;
        RunNameText.Text = name;
        OutcomeText.Text = Lang.T("идёт");
        OutcomeText.Tag = null;
        OutcomeText.ClearValue(TextBlock.ForegroundProperty);
        foreach (var fact in new[] { RunNameText, FactClockText, ClockText }) fact.Classes.Set("idle", false);
        OutcomeText.Classes.Set("idle", true);
        ProgressBar.Value = 0;
        StopButton.IsVisible = true;
        ShowClock();
        _clock.Start();
        SetStatus(Lang.F("Идёт: {0}", name));
        try { _runner.Start(launch); }
        catch (Exception ex)
        {
            AppendLines(["[GUI ERROR] " + Lang.F("Операция не запустилась: {0}", ex.Message)], false);
            OnFinished(-1);
        }
    }

    /// <summary>How long the run goes or went, in the facts and the state row.</summary>
    void ShowClock()
    {
        var spent = DateTime.Now - _started;
        var text = spent.ToString(spent.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        FactClockText.Text = text;
        ClockText.Text = text;
    }

    /// <summary>
    /// One line of the run: a machine line moves the live line, the progress bar or the outcome
    /// and is never shown; any other line goes to the journal.
    /// </summary>
    internal void OnOutput(string line)
    {
        if (DoorEvent.Parse(line) is not { } said)
        {
            AppendLines([line], true);
            return;
        }
        switch (said.Kind)
        {
            case "live":
                _activity = said.Text;
                // The tag keeps the quiet mark, so Recolour paints the line the same way again.
                ActivityText.Tag = said.Quiet;
                if (said.Quiet) LiveLine.Quiet(ActivityText, said.Text);
                else LiveLine.Paint(ActivityText, said.Text);
                ActivityRow.IsVisible = said.Text.Length > 0;
                break;
            case "progress" when said.Percent is { } percent:
                ProgressBar.Value = Math.Clamp(percent, 0, 100);
                ProgressBar.IsVisible = true;
                break;
            case "finish":
                _finish = said;
                break;
        }
    }

    /// <summary>
    /// The run ended: its outcome from the finish event and the exit code, the timers off, then
    /// what waits for the end (closing the window, the badges after a components check, a queued
    /// command).
    /// </summary>
    void OnFinished(int code)
    {
        _clock.Stop();
        ShowClock();
        _killTimer?.Stop();
        _againTimer?.Stop();
        _killTimer = _againTimer = null;
        StopButton.IsVisible = false;
        ProgressBar.IsVisible = false;
        ActivityRow.IsVisible = false;
        bool ok = _finish?.Ok ?? code == 0;
        // A stop the run answered ends with its finish event; without one the process was killed.
        var (word, key) = ok ? (Lang.T("готово"), "LogGood")
            : _stopAsked ? (Lang.T(_finish is null ? "прервано" : "остановлено"), "LogWarn")
            : (Lang.F("ошибка, код {0}", code), "LogBad");
        // The fact stays one word, so the run's name keeps its room; the finish text goes to the
        // fact's tip and the status line.
        var text = _finish?.Text ?? "";
        OutcomeText.Text = word;
        ToolTip.SetTip(OutcomeText, text.Length > 0 ? text : null);
        OutcomeText.Tag = key;
        OutcomeText.Foreground = App.Ink(key);
        OutcomeText.Classes.Set("idle", false);
        ClockText.Classes.Set("idle", true);
        SetStatus(Lang.F("{0}: {1}", _runName, text.Length > 0 ? word + " · " + text : word));
        _ansi.Reset();
        _stopAsked = _stopAgain = false;
        if (_closeAfterRun)
        {
            Close();
            return;
        }
        // A fresh components check changes what the headband's badges say.
        if (_bare && _runNode is { } node && _told?.Layout.Service.Contains(node.Id) == true && node.Id.Contains("components"))
            LoadComponents(true);
        RunQueued();
    }

    /// <summary>
    /// The first press asks the run to stop at its next safe point; a press again after a few
    /// seconds, or StopWaitSeconds without an end, kills it.
    /// </summary>
    internal void StopRun()
    {
        if (!_runner.Running) return;
        // A command line reads no stop file, so STOP ends it at once, as its box's tip says.
        if (_stopAgain || _runNode is null)
        {
            _stopAsked = true;
            _runner.Kill();
            AppendLines(["[GUI] " + Lang.T("Операция прервана: её процесс завершён.")], false);
            return;
        }
        // A second press before the few seconds are up counts for nothing.
        if (_stopAsked) return;
        _stopAsked = true;
        _runner.Stop();
        AppendLines(["[GUI] " + Lang.T("СТОП: операция остановится в ближайшей безопасной точке. Повторное нажатие через несколько секунд прервёт её сразу.")], false);
        SetStatus("Операция останавливается…");
        _againTimer = Once(TimeSpan.FromSeconds(3), () => _stopAgain = true);
        _killTimer = Once(TimeSpan.FromSeconds(StopWaitSeconds), () =>
        {
            _stopAgain = true;
            StopRun();
        });
    }

    /// <summary>A timer that does one thing once, after the given time.</summary>
    static DispatcherTimer Once(TimeSpan after, Action then)
    {
        var timer = new DispatcherTimer { Interval = after };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            then();
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// While a run goes, closing asks first. Otherwise the window's size, the journal's width and
    /// the settings are kept, the form server ends and the session folder goes.
    /// </summary>
    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_runner.Running)
        {
            e.Cancel = true;
            AskClose();
            return;
        }
        if (WindowState == WindowState.Normal)
        {
            _settings.Width = Width;
            _settings.Height = Height;
        }
        _settings.JournalWidth = _wide ? _journalWidth : Zones.ColumnDefinitions[2].ActualWidth;
        _settings.Save();
        _forms.Dispose();
        Paths.DropSession();
    }

    /// <summary>
    /// Asks whether to stop the run and close after it; once asked, further closings wait.
    /// </summary>
    async void AskClose()
    {
        if (_closeAsking || _closeAfterRun) return;
        _closeAsking = true;
        bool yes;
        try
        {
            yes = await AskDialog.Ask(this, Lang.T("Идёт операция"), Lang.F("Идёт «{0}». Остановить её и закрыть окно, когда она остановится?", _runName));
        }
        finally { _closeAsking = false; }
        if (!yes) return;
        if (!_runner.Running)
        {
            Close();
            return;
        }
        _closeAfterRun = true;
        StopRun();
    }

    /// <summary>
    /// Lines into the journal: each read for its colours (a run's lines by the run's reader, which
    /// carries a colour left open into the next line; the window's own lines each on their own),
    /// kept in _logAll and shown in the last page.
    /// </summary>
    internal void AppendLines(IEnumerable<string> lines, bool run)
    {
        // A line that carries line ends (an answer of several lines in a command line, an
        // error's message) is shown and counted as the lines it holds.
        foreach (var line in lines.SelectMany(line => line.Split('\n')))
        {
            var pieces = (run ? _ansi : new Core.Ansi()).Read(line, out var text);
            _logAll.Append(text).Append('\n');
            if (_pageLines.Count == 0 || _pageLines[^1] >= PageLines)
            {
                LogPages.Children.Add(new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() });
                _pageLines.Add(0);
                _pageRuns.Add(0);
            }
            var page = ((SelectableTextBlock)LogPages.Children[^1]).Inlines!;
            if (_pageLines[^1] > 0) page.Add(new LineBreak());
            // A line without colours of its own takes its tone from its prefix.
            bool plain = pieces.All(piece => piece.Tone.Own is null && piece.Tone.Key == "LogPlain" && !piece.Tone.Faint);
            var tone = LogTones.Key(LogTones.Of(text));
            foreach (var (piece, found) in pieces)
            {
                if (piece.Length == 0) continue;
                var hue = plain ? found with { Key = tone } : found;
                var shown = new Run(piece);
                Paint(shown, hue);
                page.Add(shown);
                _logRuns.Add((shown, hue));
                _pageRuns[^1]++;
                _logShown += piece.Length;
            }
            _pageLines[^1]++;
            _logShown++;
        }
        // Whole pages leave the screen from the top while the pages after them still hold
        // LogLimit characters. The whole text stays in _logAll; past LogAllLimit its oldest tenth
        // goes at once, cut at a line's end, so the cut is not paid again for every new line.
        while (_pageLines.Count > 1 && _logShown - PageSize(0) >= LogLimit)
        {
            _logShown -= PageSize(0);
            _logRuns.RemoveRange(0, _pageRuns[0]);
            _pageRuns.RemoveAt(0);
            _pageLines.RemoveAt(0);
            LogPages.Children.RemoveAt(0);
        }
        if (_logAll.Length > LogAllLimit)
        {
            var cut = _logAll.Length - LogAllLimit / 10 * 9;
            while (cut < _logAll.Length && _logAll[cut - 1] != '\n') cut++;
            _logAll.Remove(0, cut);
        }
        if (_scrollPosted) return;
        _scrollPosted = true;
        // Posted behind the layout, so the end is the end of the lines just added.
        Dispatcher.UIThread.Post(() =>
        {
            _scrollPosted = false;
            LogScroll.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    /// <summary>The characters the first shown pages' lines hold, one more per line for its end.</summary>
    int PageSize(int page) => _logRuns.Take(_pageRuns[page]).Sum(run => run.Item1.Text?.Length ?? 0) + _pageLines[page];

    /// <summary>
    /// A run's brush and type from its hue: its own colour or the theme's colour of its key,
    /// fainter when faint (an own colour carries its faintness in its alpha).
    /// </summary>
    static void Paint(Run run, Core.Hue hue)
    {
        var brush = hue.Own is { } own ? new SolidColorBrush(own) : App.Ink(hue.Key);
        if (hue.Faint && hue.Own is null && brush is ISolidColorBrush solid) brush = new SolidColorBrush(solid.Color, Core.Ansi.FaintAlpha / 255d);
        run.Foreground = brush;
        run.FontWeight = hue.Bold ? FontWeight.Bold : FontWeight.Normal;
        run.TextDecorations = hue.Underline ? TextDecorations.Underline : null;
    }

    /// <summary>The journal's runs, the outcome and the live line take the new theme's colours.</summary>
    void Recolour()
    {
        foreach (var (run, hue) in _logRuns) Paint(run, hue);
        if (OutcomeText.Tag is string key) OutcomeText.Foreground = App.Ink(key);
        if (ActivityRow.IsVisible && ActivityText.Tag is bool quiet)
        {
            if (quiet) LiveLine.Quiet(ActivityText, _activity);
            else LiveLine.Paint(ActivityText, _activity);
        }
    }

    /// <summary>All the journal's text, the part off screen too, to the clipboard.</summary>
    async void CopyLog()
    {
        if (_logAll.Length == 0)
        {
            Toast.Show(this, "Журнал пуст: копировать нечего.");
            return;
        }
        if (Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(_logAll.ToString());
        Toast.Show(this, "Журнал скопирован в буфер обмена.");
    }

    /// <summary>Empties the journal on screen and its kept text; the log files stay.</summary>
    void ClearLog()
    {
        LogPages.Children.Clear();
        _pageLines.Clear();
        _pageRuns.Clear();
        _logRuns.Clear();
        _logShown = 0;
        _logAll.Clear();
    }

    /// <summary>
    /// The journal over the whole window and back: the left zone and the splitter go, and the
    /// journal's width is kept to come back to.
    /// </summary>
    void ToggleWide()
    {
        var columns = Zones.ColumnDefinitions;
        _wide = !_wide;
        if (_wide)
        {
            _journalWidth = columns[2].ActualWidth;
            columns[0].Width = new GridLength(0);
            columns[1].Width = new GridLength(0);
            columns[2].Width = GridLength.Star;
        }
        else
        {
            columns[0].Width = GridLength.Star;
            columns[1].Width = new GridLength(9);
            columns[2].Width = new GridLength(_journalWidth);
        }
        LeftZone.IsVisible = !_wide;
        foreach (var splitter in Zones.Children.OfType<GridSplitter>()) splitter.IsVisible = !_wide;
    }

    /// <summary>Opens a folder in Explorer, made first when missing; a failure goes to the journal.</summary>
    void OpenFolder(string path)
    {
        try { Directory.CreateDirectory(path); }
        catch (Exception ex)
        {
            Tell(Lang.F("папка не создана: {0} - {1}", path, ex.Message), true);
            return;
        }
        try { Process.Start(new ProcessStartInfo("explorer.exe") { Arguments = "\"" + path + "\"", UseShellExecute = false })?.Dispose(); }
        catch (Exception ex) { Tell(Lang.F("Папка не открылась: {0}", ex.Message), true); }
    }

    /// <summary>
    /// The description's bare operations: SERVICE in the headband (a button, or a menu when there
    /// are several), the СВЕДЕНИЯ button (a menu when there are several), the own operations as
    /// tools beside the target. Built again on a language change.
    /// </summary>
    void BuildService()
    {
        ServiceRow.Children.Clear();
        FolderTools.Children.Clear();
        DetailsButton.Flyout = null;
        DetailsButton.Click -= RunDetails;
        if (_told is null) return;
        var service = Nodes(_told.Layout.Service);
        if (service.Count == 1)
            ServiceRow.Children.Add(Bare(new Button { Classes = { "small" }, Content = Upper(service[0].Name) }, service[0], "service_"));
        else if (service.Count > 1)
        {
            var button = new Button { Classes = { "small" }, Content = Lang.T("СЕРВИС"), Flyout = Menu(service) };
            AutomationProperties.SetAutomationId(button, "service");
            ServiceRow.Children.Add(button);
        }
        var details = Nodes(_told.Layout.Details);
        DetailsButton.IsEnabled = details.Count > 0;
        if (details.Count > 1) DetailsButton.Flyout = Menu(details);
        else DetailsButton.Click += RunDetails;
        foreach (var node in Nodes(_told.Layout.Own))
            FolderTools.Children.Add(Bare(new Button { Classes = { "tool" }, Content = Icons.Sign("play"), Margin = new Thickness(4, 0, 0, 0) }, node, "own_"));
    }

    /// <summary>The one СВЕДЕНИЯ operation, when there is just one.</summary>
    void RunDetails(object? sender, RoutedEventArgs e)
    {
        if (_told is not null && Nodes(_told.Layout.Details) is [var node]) RunNode(node, true);
    }

    /// <summary>The described operations of a list, in its order; an unknown id is passed over.</summary>
    List<Core.Node> Nodes(List<string> ids) => ids.Select(id => _told?.Find(id)).OfType<Core.Node>().ToList();

    /// <summary>A button that runs its node bare, named and explained by its tooltip.</summary>
    Button Bare(Button button, Core.Node node, string automation)
    {
        AutomationProperties.SetAutomationId(button, automation + node.Id);
        ToolTip.SetTip(button, node.About.Length > 0 ? node.Name + "\n" + node.About : node.Name);
        button.Click += (_, _) => RunNode(node, true);
        return button;
    }

    /// <summary>A menu of bare runs, one item a node.</summary>
    MenuFlyout Menu(List<Core.Node> nodes)
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var node in nodes)
        {
            var item = new MenuItem { Header = node.Name };
            if (node.About.Length > 0) ToolTip.SetTip(item, node.About);
            AutomationProperties.SetAutomationId(item, "run_" + node.Id);
            item.Click += (_, _) => RunNode(node, true);
            menu.Items.Add(item);
        }
        return menu;
    }
}
