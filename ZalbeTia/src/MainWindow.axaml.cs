/*
 * Builds the whole main window in code rather than markup. InitializeComponent creates a root grid
 * with a headband row and a shell row. Each Build method constructs one region, stores its
 * controls in fields and returns the region for its caller to place. Every named control goes
 * through Register into one shared NameScope, which InitializeComponent attaches to the window and
 * completes only after all builders have run. Colours, fonts and sizes come from resource keys
 * through BindResource, while icons and button looks are left to style classes and tags. The
 * builders attach no event handlers; they fix only layout, initial visibility, tooltips and
 * automation ids.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using ZalbeTia.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZalbeTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fields hold the controls the builders create, and each is also registered in the
    /// window's NameScope under the same string. The field and a name lookup therefore reach the
    /// same instance. All of them stay null until InitializeComponent has run.
    /// </summary>
    private TextBlock VersionText;
    private StackPanel MachineRow;
    private FitRow ComponentRow;
    private StackPanel ServiceRow;
    private ToggleButton LangRu;
    private ToggleButton LangEn;
    private ToggleButton ThemeButton;
    private MenuItem ThemeCode;
    private MenuItem ThemeVault;
    private MenuItem ThemeDark;
    private MenuItem ThemeLight;
    private ToggleButton SheetSettings;
    private ToggleButton SheetAbout;
    private Grid Shell;
    private Grid SectionRow;
    private Grid Zones;
    private Border LeftZone;
    private Border ActionBar;
    private TextBlock ActionTitle;
    private WrapPanel ActionButtons;
    private Button ActionReset;
    private Border PageBar;
    private EvenRow PageRow;
    private Panel PageHost;
    private TextBlock CardsNote;
    private Grid RightZone;
    private TextBox SourceBox;
    private Button PickSourceButton;
    private Button PickFileButton;
    private Button SourceHistoryButton;
    private Button SourcePinButton;
    private Button OpenSourceButton;
    private TextBox TargetBox;
    private Button PickTargetButton;
    private Button TargetHistoryButton;
    private Button TargetPinButton;
    private Button OpenTargetButton;
    private StackPanel FolderTools;
    private Button ResetRouteButton;
    private Button ListButton;
    private Button DetailsButton;
    private Button ToSourceButton;
    private Button ClearFoldersButton;
    private Button LogsButton;
    private Button ReportButton;
    private Button ConfigButton;
    private Button CopyLogButton;
    private Button ClearLogButton;
    private Button WideLogButton;
    private TextBlock RunNameText;
    private TextBlock FactClockText;
    private TextBlock OutcomeText;
    private ScrollViewer LogScroll;
    private StackPanel LogPages;
    private Grid ActivityRow;
    private Ellipse ActivityDot;
    private TextBlock ActivityText;
    private ToggleButton ShellPs;
    private ToggleButton ShellCmd;
    private TextBox CommandBox;
    private Button CommandHistoryButton;
    private Button CommandFileButton;
    private Button CommandFolderButton;
    private Button CommandRunButton;
    private Border SheetHost;
    private ScrollViewer SheetScroll;
    private StackPanel SheetBody;
    private Button SheetClose;
    private Grid StateRow;
    private TextBlock StatusText;
    private Grid StateRight;
    private ProgressBar ProgressBar;
    private TextBlock ClockText;
    private Button StopButton;

    /// <summary>
    /// Builds the tree first and then publishes the scope. Complete must come last because a
    /// completed NameScope refuses further registrations, and every Register call in the builders
    /// adds to this same scope.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "ZalbeTia";
        Width = 1500;
        Height = 880;
        MinWidth = 1180;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BindResource(this, BackgroundProperty, "AppBg");
        BindResource(this, ForegroundProperty, "TextMain");
        BindResource(this, FontFamilyProperty, "FontUi");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalbeTia/Assets/app.ico")));
        BindResource(this, FontSizeProperty, "FontBase");

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;
        root.Children.Add(BuildHeadband(scope));
        root.Children.Add(BuildShell(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the top strip as a two-row grid whose first row has three columns. The brand sits on
    /// the left, ComponentRow in the stretching middle and the service controls on the right.
    /// </summary>
    private Border BuildHeadband(NameScope scope)
    {
        var headband = new Border();
        Grid.SetRow(headband, 0);
        headband.Classes.Add("headband");

        var rows = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        headband.Child = rows;

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetRow(top, 0);
        rows.Children.Add(top);

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(brand, 0);
        top.Children.Add(brand);

        // The product title is the only unregistered text in the brand panel, and its size and
        // weight are fixed here instead of coming from resources.
        brand.Children.Add(new TextBlock
        {
            Text = "ZALBETIA",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });

        // VersionText is created empty; none of the builders sets its text.
        VersionText = Register(scope, "VersionText", new TextBlock());
        VersionText.Classes.Add("caption");
        brand.Children.Add(VersionText);

        // MachineRow starts hidden and empty, so the brand shows only the title and version until
        // children are added and it is made visible.
        MachineRow = Register(scope, "MachineRow", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        });
        brand.Children.Add(MachineRow);

        // ComponentRow sits in the star column, so it gets whatever width the brand and service
        // columns leave. Its 16-pixel side margins keep it apart from both neighbours.
        ComponentRow = Register(scope, "ComponentRow", new FitRow
        {
            Spacing = 6,
            Margin = new Thickness(16, 0, 16, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(ComponentRow, 1);
        top.Children.Add(ComponentRow);

        var service = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(service, 2);
        top.Children.Add(service);

        // ServiceRow starts with no children and comes before the language and theme switches in
        // the service panel, so anything added to it appears to their left.
        ServiceRow = Register(scope, "ServiceRow", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        service.Children.Add(ServiceRow);

        // The two language switches are separate toggle buttons with no grouping set here. Keeping
        // exactly one of them checked is not handled by this builder.
        LangRu = SwitchButton(scope, "LangRu", "RU", new Thickness(0, 0, 4, 0), null, "Язык окна: русский.");
        service.Children.Add(LangRu);

        LangEn = SwitchButton(scope, "LangEn", "EN", new Thickness(0, 0, 8, 0), null, "Язык окна: английский.");
        service.Children.Add(LangEn);

        // The theme button shows only an icon, and its flyout opens below it, aligned to the
        // button's right edge.
        ThemeButton = SwitchButton(scope, "ThemeButton", IconPath("sun"), new Thickness(0), null,
            "Тема: Briterel Code Dark (по умолчанию), Briterel Vault Dark, Briterel Dark или Briterel Light.");
        ThemeButton.Classes.Add("icon");
        var themeMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // The four theme entries are radio-style menu items, and none is checked here. The mark
        // for the current theme has to be set wherever the theme is applied.
        ThemeCode = ThemeItem(scope, "ThemeCode", "Briterel Code Dark");
        themeMenu.Items.Add(ThemeCode);
        ThemeVault = ThemeItem(scope, "ThemeVault", "Briterel Vault Dark");
        themeMenu.Items.Add(ThemeVault);
        ThemeDark = ThemeItem(scope, "ThemeDark", "Briterel Dark");
        themeMenu.Items.Add(ThemeDark);
        ThemeLight = ThemeItem(scope, "ThemeLight", "Briterel Light");
        themeMenu.Items.Add(ThemeLight);
        ThemeButton.Flyout = themeMenu;
        service.Children.Add(ThemeButton);

        // Among the headband switches, only the settings switch gets an automation id,
        // "sheet_settings"; the others pass null.
        SheetSettings = SwitchButton(scope, "SheetSettings", "SETTINGS", new Thickness(8, 0, 4, 0), "sheet_settings",
            "Настройки окна: цвета, шрифты и размеры.");
        service.Children.Add(SheetSettings);

        SheetAbout = SwitchButton(scope, "SheetAbout", "ABOUT", new Thickness(0), null,
            "О программе: версия, папки, автор.");
        service.Children.Add(SheetAbout);

        return headband;
    }

    /// <summary>
    /// Lays out the area under the headband as five rows: SectionRow in row 1, the two zones in the
    /// stretching row 3 and the status row in row 4. SheetHost spans rows 1 to 3 and is added after
    /// the zones. When it is made visible, it therefore covers the section row and both zones,
    /// while the status row stays uncovered.
    /// </summary>
    private Grid BuildShell(NameScope scope)
    {
        Shell = Register(scope, "Shell", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(10, 8, 10, 10),
            Focusable = true
        });
        Grid.SetRow(Shell, 1);

        // SectionRow is created empty, with only a 6-pixel gap below it.
        SectionRow = Register(scope, "SectionRow", new Grid { Margin = new Thickness(0, 0, 0, 6) });
        Grid.SetRow(SectionRow, 1);
        Shell.Children.Add(SectionRow);

        // The left zone takes the remaining width, 9 pixels go to the splitter, and the right zone
        // starts at 560. Dragging the splitter resizes the left and right columns.
        Zones = Register(scope, "Zones", new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,560") });
        Grid.SetRow(Zones, 3);
        Shell.Children.Add(Zones);

        Zones.Children.Add(BuildLeftZone(scope));

        // The splitter sets only its direction; its width comes from the 9-pixel column it sits
        // in.
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        Zones.Children.Add(splitter);

        Zones.Children.Add(BuildRightZone(scope));

        Shell.Children.Add(BuildSheetHost(scope));
        Shell.Children.Add(BuildStateRow(scope));

        return Shell;
    }

    /// <summary>
    /// Builds the left frame as a four-row grid: an action bar, a page bar, and, in the stretching
    /// last row, PageHost with CardsNote over it. Both share row 3, and the note is added later, so
    /// it draws on top. The frame's MinWidth of 560 means it never lays out narrower than that.
    /// </summary>
    private Border BuildLeftZone(NameScope scope)
    {
        LeftZone = Register(scope, "LeftZone", new Border { MinWidth = 560 });
        Grid.SetColumn(LeftZone, 0);
        LeftZone.Classes.Add("frame");

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        LeftZone.Child = layout;

        // ActionBar starts hidden. Because its row is Auto, the page bar moves to the top until
        // the action bar is shown. Its only border is the one-pixel bottom edge given by the
        // 0,0,0,1 thickness.
        ActionBar = Register(scope, "ActionBar", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0),
            Padding = new Thickness(12, 8, 10, 8),
            IsVisible = false
        });
        Grid.SetRow(ActionBar, 0);
        ActionBar.Classes.Add("hsep");
        layout.Children.Add(ActionBar);

        // The title and reset button size to their content, and ActionButtons fills the middle.
        // Because ActionButtons is a WrapPanel, its buttons wrap onto more lines when they do not
        // fit.
        var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        ActionBar.Child = actionGrid;

        ActionTitle = Register(scope, "ActionTitle", new TextBlock());
        Grid.SetColumn(ActionTitle, 0);
        ActionTitle.Classes.Add("pagetitle");
        actionGrid.Children.Add(ActionTitle);

        ActionButtons = Register(scope, "ActionButtons", new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(ActionButtons, 1);
        actionGrid.Children.Add(ActionButtons);

        // The reset button sits in the last column, so it stays at the right edge however many
        // action buttons there are.
        ActionReset = MakeButton(scope, "ActionReset", "tool", new Thickness(6, 0, 0, 0), null,
            "К умолчаниям: вернуть поля этой страницы к значениям программы.", IconPath("undo-2"));
        ActionReset.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(ActionReset, 2);
        actionGrid.Children.Add(ActionReset);

        // PageBar sets no IsVisible, so unlike ActionBar it shows from the start, with the same
        // one-pixel bottom separator and "hsep" class.
        PageBar = Register(scope, "PageBar", new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0),
            Padding = new Thickness(10, 8, 10, 8)
        });
        Grid.SetRow(PageBar, 1);
        PageBar.Classes.Add("hsep");
        layout.Children.Add(PageBar);

        PageRow = Register(scope, "PageRow", new EvenRow { Spacing = 6 });
        PageBar.Child = PageRow;

        PageHost = Register(scope, "PageHost", new Panel());
        Grid.SetRow(PageHost, 3);
        layout.Children.Add(PageHost);

        // CardsNote shares row 3 with PageHost and starts hidden. When shown, it draws centred
        // over the page area, wrapped to at most 560 pixels wide.
        CardsNote = Register(scope, "CardsNote", new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            IsVisible = false
        });
        Grid.SetRow(CardsNote, 3);
        CardsNote.Classes.Add("note");
        layout.Children.Add(CardsNote);

        return LeftZone;
    }

    /// <summary>
    /// The right zone stacks the route card in row 0 and the log card in row 2. Row 2 is the star
    /// row, so the log card gets all the height the route card leaves. The MinWidth of 420 is 140
    /// below the column's starting 560.
    /// </summary>
    private Grid BuildRightZone(NameScope scope)
    {
        RightZone = Register(scope, "RightZone", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            MinWidth = 420
        });
        Grid.SetColumn(RightZone, 2);

        RightZone.Children.Add(BuildRouteCard(scope));
        RightZone.Children.Add(BuildLogCard(scope));

        return RightZone;
    }

    /// <summary>
    /// Builds the route card as a 3 by 3 grid. Source is on row 0 and target on row 1, each with a
    /// caption, a path box in the stretching middle column and a tool strip on the right. A row of
    /// route actions spans all three columns below them.
    /// </summary>
    private Border BuildRouteCard(NameScope scope)
    {
        var card = new Border
        {
            Padding = new Thickness(9, 7, 8, 7),
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(card, 0);
        card.Classes.Add("card");

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        var sourceTitle = new TextBlock
        {
            Text = "ИСТОЧНИК",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetRow(sourceTitle, 0);
        Grid.SetColumn(sourceTitle, 0);
        sourceTitle.Classes.Add("cardtitle");
        grid.Children.Add(sourceTitle);

        // The path box has a fixed 24-pixel height with zero vertical padding, so the text is
        // centred by VerticalContentAlignment rather than by padding. The automation id
        // "route_source" gives automation clients an id separate from the control name.
        SourceBox = Register(scope, "SourceBox", new TextBox
        {
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetRow(SourceBox, 0);
        Grid.SetColumn(SourceBox, 1);
        SourceBox.Classes.Add("masks");
        AutomationProperties.SetAutomationId(SourceBox, "route_source");
        ToolTip.SetTip(SourceBox, "Что обрабатывать: папка с видео и звуком или один файл. Путь можно вписать, выбрать, взять из истории или перетащить в окно. Путь внутри программы показан от её папки. Пустое поле - папка input программы.");
        grid.Children.Add(SourceBox);

        var sourceTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetRow(sourceTools, 0);
        Grid.SetColumn(sourceTools, 2);
        grid.Children.Add(sourceTools);

        // Icon-only buttons use the "tool" class with a bare IconPath as content. The labelled
        // route and log buttons use "small" with an IconLabel instead.
        PickSourceButton = MakeButton(scope, "PickSourceButton", "tool", new Thickness(0, 0, 4, 0), "route_pick_source",
            "Выбрать папку-источник.", IconPath("folder"));
        sourceTools.Children.Add(PickSourceButton);

        PickFileButton = MakeButton(scope, "PickFileButton", "tool", new Thickness(0, 0, 4, 0), "route_pick_file",
            "Один файл как источник: операция пройдёт только по нему. Файл никуда не копируется.", IconPath("file-image"));
        sourceTools.Children.Add(PickFileButton);

        SourceHistoryButton = MakeButton(scope, "SourceHistoryButton", "tool", new Thickness(0, 0, 4, 0), "route_history_source",
            "Прежние источники: закреплённые первыми. Путь можно взять, закрепить или убрать из списка.", IconPath("history"));
        sourceTools.Children.Add(SourceHistoryButton);

        SourcePinButton = MakeButton(scope, "SourcePinButton", "tool", new Thickness(0, 0, 4, 0), "route_pin_source",
            "Закрепить этот источник в списке прежних путей или снять закрепление.", IconPath("pin"));
        sourceTools.Children.Add(SourcePinButton);

        OpenSourceButton = MakeButton(scope, "OpenSourceButton", "tool", new Thickness(0), "route_open_source",
            "Открыть источник в Проводнике; один файл показывается выделенным в своей папке.", IconPath("folder-open"));
        sourceTools.Children.Add(OpenSourceButton);

        var targetTitle = new TextBlock
        {
            Text = "НАЗНАЧЕНИЕ",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 6, 10, 0)
        };
        Grid.SetRow(targetTitle, 1);
        Grid.SetColumn(targetTitle, 0);
        targetTitle.Classes.Add("cardtitle");
        grid.Children.Add(targetTitle);

        // TargetBox repeats SourceBox's settings with a 6-pixel top margin. The caption and tool
        // strip on row 1 carry the same top offset, so the three stay level.
        TargetBox = Register(scope, "TargetBox", new TextBox
        {
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            Margin = new Thickness(0, 6, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetRow(TargetBox, 1);
        Grid.SetColumn(TargetBox, 1);
        TargetBox.Classes.Add("masks");
        AutomationProperties.SetAutomationId(TargetBox, "route_target");
        ToolTip.SetTip(TargetBox, "Куда кладётся результат. Исходные файлы операции не меняют. Путь внутри программы показан от её папки. Пустое поле - папка output программы.");
        grid.Children.Add(TargetBox);

        // Right alignment matters because the Auto column is as wide as the wider of the two
        // strips. The source strip has five buttons, and this one has four plus FolderTools, so
        // without it the shorter strip would sit at the left of the column.
        var targetTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetRow(targetTools, 1);
        Grid.SetColumn(targetTools, 2);
        grid.Children.Add(targetTools);

        PickTargetButton = MakeButton(scope, "PickTargetButton", "tool", new Thickness(0, 0, 4, 0), "route_pick_target",
            "Выбрать папку для результата.", IconPath("folder"));
        targetTools.Children.Add(PickTargetButton);

        TargetHistoryButton = MakeButton(scope, "TargetHistoryButton", "tool", new Thickness(0, 0, 4, 0), "route_history_target",
            "Прежние папки назначения: закреплённые первыми. Путь можно взять, закрепить или убрать из списка.", IconPath("history"));
        targetTools.Children.Add(TargetHistoryButton);

        TargetPinButton = MakeButton(scope, "TargetPinButton", "tool", new Thickness(0, 0, 4, 0), "route_pin_target",
            "Закрепить эту папку назначения в списке прежних путей или снять закрепление.", IconPath("pin"));
        targetTools.Children.Add(TargetPinButton);

        OpenTargetButton = MakeButton(scope, "OpenTargetButton", "tool", new Thickness(0), "route_open_target",
            "Открыть папку результата в Проводнике. Если её ещё нет, она создаётся.", IconPath("folder-open"));
        targetTools.Children.Add(OpenTargetButton);

        // FolderTools starts empty and is appended after OpenTargetButton, so anything placed in
        // it appears at the end of the target strip.
        FolderTools = Register(scope, "FolderTools", new StackPanel { Orientation = Orientation.Horizontal });
        targetTools.Children.Add(FolderTools);

        // The action row wraps, so in a narrow right zone the five labelled buttons move onto
        // extra lines instead of being clipped.
        var routeActions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(routeActions, 2);
        Grid.SetColumn(routeActions, 0);
        Grid.SetColumnSpan(routeActions, 3);
        grid.Children.Add(routeActions);

        ResetRouteButton = MakeButton(scope, "ResetRouteButton", "small", new Thickness(0, 0, 4, 0), "route_reset",
            "Вернуть оба пути на папки программы: input и output. История путей очищается, закреплённые остаются. Файлы не трогаются.",
            IconLabel("undo-2", "СБРОСИТЬ"));
        routeActions.Children.Add(ResetRouteButton);

        ListButton = MakeButton(scope, "ListButton", "small", new Thickness(0, 0, 4, 0), "route_list",
            "Показать в журнале, что лежит в источнике: имена файлов, с вложенными папками.",
            IconLabel("list", "СПИСОК"));
        routeActions.Children.Add(ListButton);

        DetailsButton = MakeButton(scope, "DetailsButton", "small", new Thickness(0, 0, 4, 0), "route_details",
            "Сведения об источнике от ffprobe: таблица файлов или все звуковые потоки - в журнале.",
            IconLabel("scan-search", "СВЕДЕНИЯ"));
        routeActions.Children.Add(DetailsButton);

        ToSourceButton = MakeButton(scope, "ToSourceButton", "small", new Thickness(0, 0, 4, 0), "route_to_source",
            "Сделать результат источником следующей операции: источник очищается (в Корзину), затем содержимое назначения переносится в него. Назначение остаётся пустым. Перед этим окно спросит и назовёт обе папки.",
            IconLabel("corner-up-left", "В ИСТОЧНИК"));
        routeActions.Children.Add(ToSourceButton);

        // ClearFoldersButton is last in the row, hence its zero margin. It gets the extra "burn"
        // class, which the stop button also uses.
        ClearFoldersButton = MakeButton(scope, "ClearFoldersButton", "small", new Thickness(0), "route_clear",
            "Удалить содержимое источника, назначения или обоих - в Корзину. Сами папки остаются. Перед удалением окно спросит и назовёт пути.",
            IconLabel("eraser", "ОЧИСТИТЬ"));
        ClearFoldersButton.Classes.Add("burn");
        routeActions.Children.Add(ClearFoldersButton);

        return card;
    }

    /// <summary>
    /// Builds the log card as a five-row grid. From top to bottom it holds a header with the title
    /// and folder buttons, a hidden row of facts, the scrolling log in the stretching row, an
    /// activity line and the command line. A background border spans rows 2 and 3 and is added
    /// before the log and the activity row, so it draws behind both.
    /// </summary>
    private Border BuildLogCard(NameScope scope)
    {
        var card = new Border { Padding = new Thickness(9, 7, 8, 8) };
        Grid.SetRow(card, 2);
        card.Classes.Add("card");

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        card.Child = grid;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var logTitle = new TextBlock
        {
            Text = "ЖУРНАЛ",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(logTitle, 0);
        logTitle.Classes.Add("cardtitle");
        header.Children.Add(logTitle);

        var logTools = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(logTools, 2);
        header.Children.Add(logTools);

        LogsButton = MakeButton(scope, "LogsButton", "small", new Thickness(0, 0, 4, 0), null,
            "Открыть папку logs: журнал каждой операции.", IconLabel("file-text", "LOGS"));
        logTools.Children.Add(LogsButton);

        ReportButton = MakeButton(scope, "ReportButton", "small", new Thickness(0, 0, 4, 0), null,
            "Открыть папку report: отчёты операций.", IconLabel("file-stack", "REPORT"));
        logTools.Children.Add(ReportButton);

        ConfigButton = MakeButton(scope, "ConfigButton", "small", new Thickness(0, 0, 4, 0), null,
            "Открыть папку config: манифест операций, раскладка окна, его настройки и кэши.", IconLabel("settings", "CONFIG"));
        logTools.Children.Add(ConfigButton);

        CopyLogButton = MakeButton(scope, "CopyLogButton", "tool", new Thickness(0, 0, 4, 0), null,
            "Весь текст терминала - в буфер обмена.", IconPath("copy"));
        logTools.Children.Add(CopyLogButton);

        ClearLogButton = MakeButton(scope, "ClearLogButton", "tool", new Thickness(0, 0, 4, 0), null,
            "Очистить терминал. Файлы журналов в logs остаются.", IconPath("eraser"));
        logTools.Children.Add(ClearLogButton);

        WideLogButton = MakeButton(scope, "WideLogButton", "tool", new Thickness(0), null,
            "Развернуть терминал на всё окно и вернуть обратно.", IconPath("maximize-2"));
        logTools.Children.Add(WideLogButton);

        // The operation name gets the stretching first column, the time and result cells size to
        // content, and columns 1 and 3 are 6-pixel gaps. This grid is not registered in the scope
        // and starts hidden.
        var facts = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            IsVisible = false
        };
        Grid.SetRow(facts, 1);
        grid.Children.Add(facts);

        var runFact = new Border();
        Grid.SetColumn(runFact, 0);
        runFact.Classes.Add("fact");
        ToolTip.SetTip(runFact, "Операция, которая идёт сейчас или шла последней.");
        facts.Children.Add(runFact);

        var runGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        runFact.Child = runGrid;

        var runLabel = new TextBlock { Text = "Операция:", Margin = new Thickness(0, 0, 7, 0) };
        Grid.SetColumn(runLabel, 0);
        runLabel.Classes.Add("factname");
        runGrid.Children.Add(runLabel);

        // The operation name is the only fact placed in a grid cell rather than a stack panel, so
        // CharacterEllipsis can shorten it to the width its star column leaves.
        RunNameText = FactValue(scope, "RunNameText");
        RunNameText.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(RunNameText, 1);
        runGrid.Children.Add(RunNameText);

        var clockFact = new Border();
        Grid.SetColumn(clockFact, 2);
        clockFact.Classes.Add("fact");
        ToolTip.SetTip(clockFact, "Сколько идёт или шла операция.");
        facts.Children.Add(clockFact);

        var clockPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        clockFact.Child = clockPanel;
        clockPanel.Children.Add(FactName("Время:"));
        FactClockText = FactValue(scope, "FactClockText");
        clockPanel.Children.Add(FactClockText);

        var outcomeFact = new Border();
        Grid.SetColumn(outcomeFact, 4);
        outcomeFact.Classes.Add("fact");
        ToolTip.SetTip(outcomeFact, "Чем закончилась последняя операция.");
        facts.Children.Add(outcomeFact);

        var outcomePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        outcomeFact.Child = outcomePanel;
        outcomePanel.Children.Add(FactName("Итог:"));
        OutcomeText = FactValue(scope, "OutcomeText");
        outcomePanel.Children.Add(OutcomeText);

        var listBackground = new Border { CornerRadius = new CornerRadius(5) };
        Grid.SetRow(listBackground, 2);
        Grid.SetRowSpan(listBackground, 2);
        listBackground.Classes.Add("listbg");
        grid.Children.Add(listBackground);

        // With horizontal scrolling disabled, the log pages are measured to the viewport's width.
        // Lines cannot push the content sideways, and only vertical scrolling remains.
        LogScroll = Register(scope, "LogScroll", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Grid.SetRow(LogScroll, 2);
        grid.Children.Add(LogScroll);

        // Font, size and colour are set on LogPages through the TextElement attached properties,
        // which are inherited. Text blocks added to it later therefore take the "FontGrid",
        // "FontLog" and "LogPlain" values without setting them one by one.
        LogPages = Register(scope, "LogPages", new StackPanel { Margin = new Thickness(8, 6, 8, 6) });
        BindResource(LogPages, TextElement.FontFamilyProperty, "FontGrid");
        BindResource(LogPages, TextElement.FontSizeProperty, "FontLog");
        BindResource(LogPages, TextElement.ForegroundProperty, "LogPlain");
        LogScroll.Content = LogPages;

        // The activity row starts hidden in the Auto row under the log, so it takes no height
        // until shown. When visible, it lies on the same background border as the log.
        ActivityRow = Register(scope, "ActivityRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(9, 0, 8, 7),
            IsVisible = false
        });
        Grid.SetRow(ActivityRow, 3);
        grid.Children.Add(ActivityRow);

        ActivityDot = Register(scope, "ActivityDot", new Ellipse { Margin = new Thickness(0, 1, 8, 0) });
        Grid.SetColumn(ActivityDot, 0);
        ActivityDot.Classes.Add("livedot");
        ActivityRow.Children.Add(ActivityDot);

        ActivityText = Register(scope, "ActivityText", new TextBlock());
        Grid.SetColumn(ActivityText, 1);
        // ActivityText binds the same three resources as LogPages, but directly on the TextBlock.
        // It is not inside LogPages, so it would not inherit them.
        BindResource(ActivityText, TextBlock.FontFamilyProperty, "FontGrid");
        BindResource(ActivityText, TextBlock.FontSizeProperty, "FontLog");
        BindResource(ActivityText, TextBlock.ForegroundProperty, "LogPlain");
        ActivityText.TextTrimming = TextTrimming.CharacterEllipsis;
        ActivityText.VerticalAlignment = VerticalAlignment.Center;
        ActivityRow.Children.Add(ActivityText);

        // The command row has eight columns: the caption, the two shell switches, the command box
        // in the only star column, then four buttons sized to their content. Only the box grows or
        // shrinks with the card.
        var command = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 7, 0, 0)
        };
        Grid.SetRow(command, 4);
        grid.Children.Add(command);

        var commandTitle = new TextBlock
        {
            Text = "КОМАНДА",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(commandTitle, 0);
        commandTitle.Classes.Add("cardtitle");
        command.Children.Add(commandTitle);

        // The PS and CMD switches are independent toggle buttons, like the language pair. Keeping
        // one of them active is not handled in this builder.
        ShellPs = SwitchButton(scope, "ShellPs", "PS", new Thickness(0, 0, 4, 0), "command_shell_ps",
            "PowerShell 7 программы (App\\BriterelPs.exe): команда идёт в нём, а не в PowerShell системы.");
        Grid.SetColumn(ShellPs, 1);
        command.Children.Add(ShellPs);

        ShellCmd = SwitchButton(scope, "ShellCmd", "CMD", new Thickness(0, 0, 6, 0), "command_shell_cmd",
            "Командная строка Windows (cmd.exe) в кодировке UTF-8.");
        Grid.SetColumn(ShellCmd, 2);
        command.Children.Add(ShellCmd);

        CommandBox = Register(scope, "CommandBox", new TextBox
        {
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(CommandBox, 3);
        CommandBox.Classes.Add("masks");
        // CommandBox uses the "FontGrid" resource like the log, so typed commands appear in the
        // same face as the log text.
        BindResource(CommandBox, FontFamilyProperty, "FontGrid");
        AutomationProperties.SetAutomationId(CommandBox, "command_box");
        ToolTip.SetTip(CommandBox, "Команда: Enter запускает. Её строки идут в журнал, СТОП её завершает. Папка, в которой она идёт, - у кнопки с папкой.");
        command.Children.Add(CommandBox);

        CommandHistoryButton = MakeButton(scope, "CommandHistoryButton", "tool", new Thickness(4, 0, 0, 0), "command_history",
            "Прежние команды: закреплённые первыми. Команду можно взять, закрепить или убрать из списка.", IconPath("history"));
        Grid.SetColumn(CommandHistoryButton, 4);
        command.Children.Add(CommandHistoryButton);

        CommandFileButton = MakeButton(scope, "CommandFileButton", "tool", new Thickness(4, 0, 0, 0), "command_file",
            "Дописать в команду путь к файлу - в кавычках.", IconPath("file"));
        Grid.SetColumn(CommandFileButton, 5);
        command.Children.Add(CommandFileButton);

        // Passing null as the tip makes MakeButton skip ToolTip.SetTip, so this button starts
        // without a tooltip.
        CommandFolderButton = MakeButton(scope, "CommandFolderButton", "tool", new Thickness(4, 0, 0, 0), "command_folder",
            null, IconPath("folder"));
        Grid.SetColumn(CommandFolderButton, 6);
        command.Children.Add(CommandFolderButton);

        CommandRunButton = MakeButton(scope, "CommandRunButton", "tool", new Thickness(4, 0, 0, 0), "command_run",
            "Выполнить команду (Enter). Во время операции команда встаёт в очередь и идёт после неё.", IconPath("play"));
        Grid.SetColumn(CommandRunButton, 7);
        command.Children.Add(CommandRunButton);

        return card;
    }

    /// <summary>
    /// Builds the sheet overlay, which starts hidden. A single Panel layers a scrolling body and a
    /// close button. The button is added second, so it draws on top at the top-right corner, above
    /// the content as it scrolls.
    /// </summary>
    private Border BuildSheetHost(NameScope scope)
    {
        SheetHost = Register(scope, "SheetHost", new Border { IsVisible = false });
        Grid.SetRow(SheetHost, 1);
        Grid.SetRowSpan(SheetHost, 3);
        SheetHost.Classes.Add("frame");

        var layers = new Panel();
        SheetHost.Child = layers;

        // The 22- and 18-pixel margins inset the scroll area inside the frame. Horizontal
        // scrolling is off, so sheet content is measured to the available width.
        SheetScroll = Register(scope, "SheetScroll", new ScrollViewer
        {
            Margin = new Thickness(22, 18, 22, 18),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        layers.Children.Add(SheetScroll);

        // SheetBody is capped at 1120 pixels and centred, so on a wide window the sheet content
        // stays in one middle column. Its 24-pixel right margin keeps that content away from the
        // right edge of the scroll area.
        SheetBody = Register(scope, "SheetBody", new StackPanel
        {
            Spacing = 6,
            MaxWidth = 1120,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 24, 0)
        });
        SheetScroll.Content = SheetBody;

        SheetClose = MakeButton(scope, "SheetClose", "tool", new Thickness(0, 10, 12, 0), null,
            "Закрыть и вернуться к разделам (Esc).", IconPath("x"));
        SheetClose.HorizontalAlignment = HorizontalAlignment.Right;
        SheetClose.VerticalAlignment = VerticalAlignment.Top;
        layers.Children.Add(SheetClose);

        return SheetHost;
    }

    /// <summary>
    /// Builds the status row at the bottom of the shell. StatusText fills the stretching column,
    /// and StateRight has a fixed width of 560, the same as the right zone's starting column.
    /// Progress, clock and stop therefore line up under that zone until the splitter is moved.
    /// </summary>
    private Grid BuildStateRow(NameScope scope)
    {
        StateRow = Register(scope, "StateRow", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 7, 0, 0),
            MinHeight = 26
        });
        Grid.SetRow(StateRow, 4);

        // StatusText starts as "Готово." and takes the stretching column. It trims with an
        // ellipsis when the fixed-width StateRight leaves it too little room.
        StatusText = Register(scope, "StatusText", new TextBlock
        {
            Text = "Готово.",
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        });
        Grid.SetColumn(StatusText, 0);
        StatusText.Classes.Add("status");
        StateRow.Children.Add(StatusText);

        StateRight = Register(scope, "StateRight", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Width = 560
        });
        Grid.SetColumn(StateRight, 1);
        StateRow.Children.Add(StateRight);

        // The progress bar runs from 0 to 100, so its values read as percentages, and it starts
        // hidden. When shown, it stretches across whatever width StateRight leaves after the clock
        // and the stop button.
        ProgressBar = Register(scope, "ProgressBar", new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 6,
            Margin = new Thickness(10, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsVisible = false
        });
        Grid.SetColumn(ProgressBar, 0);
        StateRight.Children.Add(ProgressBar);

        // ClockText reuses FactValue for its name and classes, but its text is then blanked. The
        // status clock therefore starts empty, while the log facts start with a dash.
        ClockText = FactValue(scope, "ClockText");
        ClockText.Text = "";
        ClockText.Margin = new Thickness(0, 0, 12, 0);
        ClockText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(ClockText, 1);
        StateRight.Children.Add(ClockText);

        // The stop button starts hidden, and while it is hidden its Auto column collapses to
        // nothing, so the clock sits at the right edge.
        StopButton = MakeButton(scope, "StopButton", "small", new Thickness(0), null,
            "Остановить идущую операцию. Она останавливается сама в ближайшей безопасной точке; недокачанный файл остаётся для докачки. Повторное нажатие через несколько секунд завершает операцию сразу.",
            IconLabel("square", "СТОП"));
        StopButton.Classes.Add("burn");
        StopButton.IsVisible = false;
        Grid.SetColumn(StopButton, 2);
        StateRight.Children.Add(StopButton);

        return StateRow;
    }

    /// <summary>
    /// Gives the element its Name and records it in the shared scope under the same string. It
    /// returns the element, so a builder can create, register and assign in one expression. A
    /// NameScope rejects a second, different element under a taken name, and it rejects any
    /// registration once complete. Names must therefore stay unique, and every call must come
    /// before Complete.
    /// </summary>
    private static T Register<T>(NameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the target's place in the tree and emits again
    /// when the resolved resource changes. Binding to it keeps the property in step with theme or
    /// resource switches instead of copying a value once.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Creates an empty Path marked only by its tag string and the "icon" class. No geometry is set
    /// here, so the tag is the only thing that tells one icon from another.
    /// </summary>
    private static Path IconPath(string tag)
    {
        var path = new Path { Tag = tag };
        path.Classes.Add("icon");
        return path;
    }

    /// <summary>
    /// Puts an icon and a text 6 pixels apart in one horizontal panel. The labelled buttons use
    /// this as their content.
    /// </summary>
    private static StackPanel IconLabel(string icon, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(IconPath(icon));
        panel.Children.Add(new TextBlock { Text = text });
        return panel;
    }

    /// <summary>
    /// Creates a registered button with its margin, content and one style class. The automation id
    /// and tooltip are set only when not null. Content is an object, so the same helper takes a
    /// bare icon Path or an icon-and-label panel.
    /// </summary>
    private static Button MakeButton(NameScope scope, string name, string styleClass, Thickness margin,
        string automationId, string tip, object content)
    {
        var button = Register(scope, name, new Button { Margin = margin, Content = content });
        button.Classes.Add(styleClass);
        if (automationId != null)
            AutomationProperties.SetAutomationId(button, automationId);
        if (tip != null)
            ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Works like MakeButton but for toggle buttons, always adding the "switch" class. Here the
    /// tooltip is set even when tip is null, while the automation id stays optional. Its argument
    /// order differs from MakeButton: content comes before margin, and there is no class argument.
    /// </summary>
    private static ToggleButton SwitchButton(NameScope scope, string name, object content, Thickness margin,
        string automationId, string tip)
    {
        var button = Register(scope, name, new ToggleButton { Content = content, Margin = margin });
        if (automationId != null)
            AutomationProperties.SetAutomationId(button, automationId);
        button.Classes.Add("switch");
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Creates a registered menu item with radio toggle behaviour and the given header. It starts
    /// unchecked.
    /// </summary>
    private static MenuItem ThemeItem(NameScope scope, string name, string header)
    {
        return Register(scope, name, new MenuItem
        {
            Header = header,
            ToggleType = MenuItemToggleType.Radio
        });
    }

    /// <summary>
    /// Makes the unregistered caption that precedes a fact value, styled by the "factname" class.
    /// </summary>
    private static TextBlock FactName(string text)
    {
        var label = new TextBlock { Text = text };
        label.Classes.Add("factname");
        return label;
    }

    /// <summary>
    /// Makes a registered value text that starts as a dash and carries the "num", "fact" and "idle"
    /// classes. None of the builders here removes "idle" afterwards.
    /// </summary>
    private static TextBlock FactValue(NameScope scope, string name)
    {
        var value = Register(scope, name, new TextBlock { Text = "—" });
        value.Classes.Add("num");
        value.Classes.Add("fact");
        value.Classes.Add("idle");
        return value;
    }
}
