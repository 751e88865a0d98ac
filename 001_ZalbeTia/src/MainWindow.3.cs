using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTia.Core;
using ZalbeTia.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalbeTia;

public partial class MainWindow : Window
{
    const string PsStart = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" +
        "$OutputEncoding = [System.Text.Encoding]::UTF8\n" +
        "try { $PSStyle.OutputRendering = 'ANSI' } catch {}\n";

    readonly Settings _settings;
    readonly Runner _runner = new();
    readonly FormServer _forms = new();
    Described _told;
    Section _section;
    Page _page;
    JsonElement? _components;
    string _source = "", _target = "";
    PathHistory _history;
    bool _clearing;
    DateTime _pathRefusedAt;
    string _pathRefused = "";
    MenuFlyout _clearMenu;
    const int ListedAtMost = 2000;

    readonly Dictionary<string, string> _lastPage = new();

    readonly Dictionary<string, PageView> _views = new();
    PageView _view;
    bool _reopen;
    bool _rebuildPosted;
    readonly HashSet<string> _toldUnknown = new();
    string _runName = "";
    DateTime _started;
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    // The whole journal is kept, up to LogAllLimit characters; only LogLimit characters
    // stay on screen. Showing every line at once is what makes a long run stop answering
    // while the text box remeasures itself. _pageLines counts the lines printed on each
    // screen page so that a page can be thrown away as a whole and rebuilt from _logAll.
    readonly StringBuilder _logAll = new();
    const int LogAllLimit = 16_000_000;
    const int LogLimit = 5_000;
    const int PageLines = 100;
    readonly List<int> _pageLines = new();
    readonly List<int> _pageRuns = new();
    readonly List<(Run Run, Hue Hue)> _logRuns = new();
    int _logShown;
    bool _scrollPosted;
    readonly Ansi _ansi = new();

    // The flow takes the window's minimum width from its content. The log side is the part
    // that grows with the content, so the divider stops at the smallest width that keeps the
    // buttons of the choice area intact.
    bool _wide;
    double _journalWidth = 560;

    CommandHistory _commands;
    int _recall = -1;
    string _typed = "";

    // Every line of the interface goes through this queue to the background shell, one
    // finished command after another.
    readonly Queue<(string Line, string Name, string Shell)> _queued = new();
    DoorEvent _finish;
    bool _stopAsked, _stopAgain, _asking;
    DispatcherTimer _killTimer, _againTimer;
    const int StopWaitSeconds = 60;

    // The node of the running part.
    Node _runNode;
    bool _bare;       // the last run is driven by one of the card's buttons, not a whole-part run
    string _activity = "";

    bool _closeAfterRun;
    bool _closeAsking;
    string _sheet = "";
    Panel _into;

    public MainWindow()
    {
        _settings = Settings.Load();
        Lang.Set(_settings.LanguageInUse);
        if (Application.Current is { } app) app.RequestedThemeVariant = App.Variant(_settings.Look);
        InitializeComponent();
        if (_settings.Width >= MinWidth && _settings.Height >= MinHeight)
        {
            Width = _settings.Width;
            Height = _settings.Height;
        }
        if (_settings.JournalWidth >= RightZone.MinWidth)
            ((ColumnDefinitions)Zones.ColumnDefinitions)[2].Width =
                new GridLength(Math.Min(_settings.JournalWidth,
                    Math.Max(RightZone.MinWidth, Width - LeftZone.MinWidth - 60)));
        Classes.Set("vault", _settings.Look == "vault");
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        // the larger elements of the interface and the log are resized from the settings
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);
        var ver = Paths.Version;
        Title = ver is null ? "ZalbeTia" : $"ZalbeTia v{ver}";
        VersionText.Text = (ver is null ? "version unknown" : "v" + ver) + " • " + DateTime.Now.Year;

        _runner.Output += OnOutput;
        _runner.Finished += OnFinished;
        Guard.Told = message =>
        {
            AppendLines(new[] { "[GUI ERROR] " + message }, false);
            SetStatus("Ошибка окна записана в logs.");
        };
        Wire();
        WireIo();
        WireCommand();
        _forms.Restarted += () => _reopen = true;
        RightZone.SizeChanged += (_, e) => StateRight.Width = Math.Max(0, e.NewSize.Width);

        // The offscreen walk shows no window.
        bool offScreen = Program.Walk;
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
            if (offScreen) Position = OffScreen;
            await StartUp();
        };
    }

    // ---------- look and language ----------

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
        ActionReset.Click += (_, _) => { if (_view is { } view) ResetPage(view); };
        LogsButton.Click += (_, _) => OpenFolder(Paths.ProgramLogs);
        ReportButton.Click += (_, _) => OpenFolder(_told?.Paths.Report is { Length: > 0 } p ? p :
            Path.Combine(Paths.Root, "report"));
        ConfigButton.Click += (_, _) => OpenFolder(Paths.Config);
        _clock.Tick += (_, _) => ShowClock();
        // the side sheets: Settings holds the user settings and the language; About holds
        // the program number and the other information
        SheetSettings.Click += (_, _) => ToggleSheet("settings");
        SheetAbout.Click += (_, _) => ToggleSheet("about");
        SheetClose.Click += (_, _) => ToggleSheet(_sheet);
        // Escape closes the open sheet
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _sheet.Length == 0) return;
            ToggleSheet(_sheet);
            e.Handled = true;
        };
    }

    void MarkLanguage()
    {
        LangRu.IsChecked = Lang.Code == "ru";
        LangEn.IsChecked = Lang.Code != "ru";
    }

    void SetLanguage(string code)
    {
        if (Lang.Code != code)
        {
            Lang.Set(code);
            // the choice is kept at once; otherwise a direct exit right after the change,
            // like the offscreen walk, loses it
            _settings.Lang = code;
            _settings.Save();
            ForgetPages();
            BuildService();
            BuildSections();
            ShowComponents();   // the component row is filled by the engine and is factical data
            Lang.Walk(this);    // the strings the markup creates follow the new language
            FillSheet();        // the open sheet follows the new language
        }
        MarkLanguage();
    }

    // The chosen theme is kept in the settings and applied at once.
    void SetTheme(string look)
    {
        _settings.Look = look;
        _settings.Save();
        if (Application.Current is { } app)
            app.RequestedThemeVariant = App.Variant(look);
        // the vault class follows the theme
        Classes.Set("vault", look == "vault");
        MarkTheme();
        // colours given as a literal (the vault explanation, the log lines) are repainted
        // once the theme's shapes and colours have taken hold
        Dispatcher.UIThread.Post(Recolour, DispatcherPriority.Background);
        // the outdated tags carry their colours as literals too, so they are redrawn with
        // the new theme
        OutdateAll();
        // the component lamps are traffic and their colours stay literal on purpose; the
        // factical row is drawn again with the new theme's colours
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
    /// Uppercase by the rules of the current culture.
    /// </summary>
    static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    void SetStatus(string text) => StatusText.Text = Lang.T(text);

    // ---------- startup ----------

    async Task StartUp()
    {
        if (!Door.Ready)
        {
            ShowNote(Door.Trouble);
            SetStatus("Движок программы недоступен.");
            return;
        }
        SetStatus("Читаю состав программы…");
        var (told, error) = await Door.Describe();
        if (told is null)
        {
            ShowNote(Lang.F("Консольная команда программы не ответила: {0}", error));
            SetStatus("Состав программы не прочитан.");
            return;
        }
        _told = told;
        StartIo();
        BuildService();
        BuildSections();
        SetStatus("Готово.");
        LoadComponents(false);
    }

    void ShowNote(string text)
    {
        CardsNote.Text = text;
        CardsNote.IsVisible = true;
    }
}
