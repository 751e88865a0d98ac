/*
 * Builds the main window from a description of the console program and runs its tasks. The
 * constructor applies saved settings and wires events. After the window opens, StartUp asks Door
 * for the description. Only when that succeeds does it store the result and build the service
 * area, sections and components. Runner output and finish events feed the journal. Language and
 * theme changes save the settings and then rebuild or restyle the parts that depend on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Styling;
using Avalonia.Threading;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Paths = ZalbeTia.Core.Paths;

namespace ZalbeTia;

/// <summary>
/// The front end. <see cref="Core.Door"/> describes the program once at start-up and the window
/// is built from that description. Runs are spawned console processes (<see cref="Core.Runner"/>).
/// </summary>
public partial class MainWindow : Window
{
    readonly Core.Settings _settings;
    readonly Core.Runner _runner = new();
    readonly Core.FormServer _forms = new();
    Core.Described? _told;
    Core.Section? _section;
    Core.Page? _page;
    readonly Dictionary<string, string> _lastPage = new();
    readonly StringBuilder _logAll = new();
    const int LogAllLimit = 16000000;
    const int LogLimit = 5000;
    const int PageLines = 100;
    readonly List<int> _pageLines = new();
    readonly List<int> _pageRuns = new();
    readonly List<(Avalonia.Controls.Documents.Run, Core.Hue)> _logRuns = new();
    int _logShown;
    bool _scrollPosted;
    readonly Core.Ansi _ansi = new();
    bool _wide;
    double _journalWidth = 560;
    Core.CommandHistory? _commands;
    readonly Queue<(string, string, string)> _queued = new();
    int _recall = -1;
    string _typed = "";
    /// <summary>
    /// PowerShell preamble that switches console and pipeline output to UTF-8 and asks for ANSI
    /// rendering; the try/catch keeps hosts without $PSStyle from failing on that line.
    /// </summary>
    const string PsStart = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n$OutputEncoding = [System.Text.Encoding]::UTF8\ntry { $PSStyle.OutputRendering = 'ANSI' } catch {}\n";
    JsonElement? _components;
    string _source = "";
    string _target = "";
    Core.PathHistory? _history;
    bool _clearing;
    DateTime _pathRefusedAt;
    string _pathRefused = "";
    MenuFlyout? _clearMenu;
    const int ListedAtMost = 2000;
    readonly Dictionary<string, PageView> _views = new();
    PageView? _view;
    bool _reopen;
    bool _rebuildPosted;
    readonly HashSet<string> _toldUnknown = new();
    string _runName = "";
    DateTime _started;
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    Core.DoorEvent? _finish;
    bool _stopAsked;
    bool _stopAgain;
    bool _asking;
    DispatcherTimer? _killTimer;
    DispatcherTimer? _againTimer;
    const int StopWaitSeconds = 60;
    Core.Node? _runNode;
    bool _bare;
    string _activity = "";
    bool _closeAfterRun;
    bool _closeAsking;
    string _sheet = "";
    Panel? _into;

    public MainWindow()
    {
        // Settings are read before anything else because language, theme, sizes, fonts and journal
        // width below all come from them.
        _settings = Core.Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        if (Application.Current is { } app) app.RequestedThemeVariant = App.Variant(_settings.Look);

        InitializeComponent();
        // A saved size is used only when both dimensions reach the window minimum; otherwise the
        // designed size stays.
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        // The saved journal width is capped so the left zone keeps its minimum plus 60: with Width
        // 1200 and LeftZone.MinWidth 400 the cap is 740, so a saved 900 becomes 740, but never
        // below RightZone.MinWidth.
        if (_settings.JournalWidth >= RightZone.MinWidth)
            Zones.ColumnDefinitions[2].Width = new GridLength(Math.Min(_settings.JournalWidth, Math.Max(RightZone.MinWidth, Width - LeftZone.MinWidth - 60)));
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        // Pixel snapping is reapplied whenever the render scaling changes, for example on a move
        // to another monitor.
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);
        var version = Paths.Version;
        Title = version is null ? "ZalbeTia" : $"ZalbeTia v{version}";
        VersionText.Text = $"{(version is null ? "version unknown" : $"v{version}")} • {DateTime.Now.Year}";

        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        // Window errors caught by Guard are shown as journal lines with a fixed prefix and also
        // reported in the status bar.
        Guard.Told = message =>
        {
            AppendLines(new[] { "[GUI ERROR] " + message }, false);
            SetStatus("Ошибка окна записана в logs.");
        };
        Wire();
        WireIo();
        WireCommand();
        // A restart of the form server only raises the _reopen flag; it does not rebuild anything
        // at this point.
        _forms.Restarted += () => _reopen = true;
        // StateRight follows the journal column's width, clamped at zero.
        RightZone.SizeChanged += (_, e) => StateRight.Width = Math.Max(0, e.NewSize.Width);
        var offScreen = Program.Walk;
        // In walk mode the window is kept out of the taskbar, is not activated and is placed at
        // OffScreen by hand.
        if (offScreen)
        {
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = OffScreen;
        }
        MarkTheme();
        MarkLanguage();
        Lang.Walk(this);
        Closing += OnClosing;
        Opened += async (_, _) =>
        {
            // The position is set again once the window is open, so it ends up at OffScreen
            // whatever position it received while opening.
            if (offScreen) Position = OffScreen;
            await StartUp();
        };
    }

    void Wire()
    {
        LangRu.Click += (_, _) => SetLanguage("ru");
        LangEn.Click += (_, _) => SetLanguage("en");
        ThemeVault.Click += (_, _) => SetTheme("vault");
        ThemeDark.Click += (_, _) => SetTheme("dark");
        ThemeCode.Click += (_, _) => SetTheme("codedark");
        ThemeLight.Click += (_, _) => SetTheme("light");
        StopButton.Click += (_, _) => StopRun();
        CopyLogButton.Click += (_, _) => CopyLog();
        ClearLogButton.Click += (_, _) => ClearLog();
        WideLogButton.Click += (_, _) => ToggleWide();
        // Reset does nothing when no page view is current.
        ActionReset.Click += (_, _) => { if (_view is { } view) ResetPage(view); };
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        ReportButton.Click += (_, _) =>
        {
            // Uses the report folder from the description when it is non-empty, and otherwise
            // Root/report, which also covers the time before the description has arrived.
            var dir = _told?.Paths.Report;
            OpenFolder(dir is { Length: > 0 } ? dir : Path.Combine(Paths.Root, "report"));
        };
        ConfigButton.Click += (_, _) => OpenFolder(Paths.Config);
        _clock.Tick += (_, _) => ShowClock();
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        // Toggling the sheet that is open closes it.
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        KeyDown += (_, e) =>
        {
            // Escape is handled only while a sheet is open; otherwise the key passes on untouched.
            if (e.Key != Avalonia.Input.Key.Escape || _sheet.Length == 0) return;
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        // Any code other than ru checks the English item, so exactly one item is always marked.
        LangEn.IsChecked = Lang.Code != "ru";
    }

    void SetLanguage(string code)
    {
        // Choosing the language already in use skips the rebuild, but MarkLanguage still runs so
        // the menu marks are re-synced.
        if (Lang.Code != code)
        {
            Lang.Set(code);
            _settings.Lang = code;
            _settings.Save();
            // Cached pages are dropped before the service area and sections are rebuilt, so
            // nothing built under the old language is reused.
            ForgetPages();
            BuildService();
            BuildSections();
            ShowComponents();
            Lang.Walk(this);
            FillSheet();
        }
        MarkLanguage();
    }

    void SetTheme(string look)
    {
        _settings.Look = look;
        _settings.Save();
        if (Application.Current is { } app) app.RequestedThemeVariant = App.Variant(look);
        Classes.Set("vault", look == "vault");
        MarkTheme();
        // Recolouring is posted at Background priority, so it runs after this handler returns and
        // after the dispatcher's higher-priority work.
        Dispatcher.UIThread.Post(() => { Recolour(); }, DispatcherPriority.Background);
        OutdateAll();
        ShowComponents();
        FillSheet();
    }

    void MarkTheme()
    {
        ThemeVault.IsChecked = _settings.Look == "vault";
        ThemeDark.IsChecked = _settings.Look == "dark";
        ThemeCode.IsChecked = _settings.Look == "codedark";
        ThemeLight.IsChecked = _settings.Look == "light";
        ThemeButton.IsChecked = false;
    }

    /// <summary>
    /// Upper-cases by the current culture's casing rules.
    /// </summary>
    static string Upper(string text) => text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    void SetStatus(string text) => StatusText.Text = Lang.T(text);

    /// <summary>Read the program's own structure from the console, then build from it.</summary>
    async Task StartUp()
    {
        // If the engine is not ready, the reason is shown in the cards note and start-up stops,
        // leaving _told null.
        if (!Door.Ready)
        {
            ShowNote(Door.Trouble);
            SetStatus("Движок программы недоступен.");
            return;
        }
        SetStatus("Читаю состав программы…");
        // Describe returns either a description or a trouble text; a null description stops
        // start-up with that text shown.
        var (told, trouble) = await Door.Describe();
        if (told is null)
        {
            ShowNote(Lang.F("Консольная команда программы не ответила: {0}", trouble));
            SetStatus("Состав программы не прочитан.");
            return;
        }
        // The description is stored first, and the IO, service area, sections and components are
        // set up only after a successful read.
        _told = told;
        StartIo();
        BuildService();
        BuildSections();
        SetStatus("Готово.");
        LoadComponents(false);
    }

    void ShowNote(string text)
    {
        // The note is made visible every time it is set; this method never hides it again.
        CardsNote.Text = text;
        CardsNote.IsVisible = true;
    }
}
