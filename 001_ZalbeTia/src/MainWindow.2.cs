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

namespace ZalbeTia;

public partial class MainWindow : Window
{
    private void BuildLayout()
    {
        var scope = new NameScope();
        Title = "ZalbeTia";
        Width = 1500;
        Height = 880;
        MinWidth = 1180;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DynamicResource(this, BackgroundProperty, "AppBg");
        DynamicResource(this, ForegroundProperty, "TextMain");
        DynamicResource(this, FontFamilyProperty, "FontUi");
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalbeTia/Assets/app.ico")));
        DynamicResource(this, FontSizeProperty, "FontBase");

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;

        // Header band: name, version, components, services, language, theme and sheets.
        var headband = Classed(new Border(), "headband");
        root.Children.Add(headband);
        var headGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        headband.Child = headGrid;
        var headRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        headGrid.Children.Add(headRow);

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        headRow.Children.Add(brand);
        brand.Children.Add(new TextBlock { Text = "ZALBETIA", FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        brand.Children.Add(Classed(Register(scope, "VersionText", new TextBlock()), "caption"));
        brand.Children.Add(Register(scope, "MachineRow", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsVisible = false }));

        var componentRow = Register(scope, "ComponentRow", new FitRow { Spacing = 6, Margin = new Thickness(16, 0, 16, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(componentRow, 1);
        headRow.Children.Add(componentRow);

        var switches = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(switches, 2);
        headRow.Children.Add(switches);
        switches.Children.Add(Register(scope, "ServiceRow", new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }));
        switches.Children.Add(Switch(scope, "LangRu", "RU", new Thickness(0, 0, 4, 0), "Язык окна: русский."));
        switches.Children.Add(Switch(scope, "LangEn", "EN", new Thickness(0, 0, 8, 0), "Язык окна: английский."));
        var themeButton = Classed(Switch(scope, "ThemeButton", null, new Thickness(0), "Тема: Briterel Code Dark (по умолчанию), Briterel Vault Dark, Briterel Dark или Briterel Light."), "icon");
        var themeMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        themeMenu.Items.Add(Register(scope, "ThemeCode", new MenuItem { Header = "Briterel Code Dark", ToggleType = MenuItemToggleType.Radio }));
        themeMenu.Items.Add(Register(scope, "ThemeVault", new MenuItem { Header = "Briterel Vault Dark", ToggleType = MenuItemToggleType.Radio }));
        themeMenu.Items.Add(Register(scope, "ThemeDark", new MenuItem { Header = "Briterel Dark", ToggleType = MenuItemToggleType.Radio }));
        themeMenu.Items.Add(Register(scope, "ThemeLight", new MenuItem { Header = "Briterel Light", ToggleType = MenuItemToggleType.Radio }));
        themeButton.Flyout = themeMenu;
        themeButton.Content = IconPath("sun");
        switches.Children.Add(themeButton);
        switches.Children.Add(Switch(scope, "SheetSettings", "SETTINGS", new Thickness(8, 0, 4, 0), "Настройки окна: цвета, шрифты и размеры."));
        switches.Children.Add(Switch(scope, "SheetAbout", "ABOUT", new Thickness(0), "О программе: версия, папки, автор."));

        // Shell: sections, the two zones, the sheet overlay and the state row.
        var shell = Register(scope, "Shell", new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"), Margin = new Thickness(10, 8, 10, 10), Focusable = true });
        Grid.SetRow(shell, 1);
        root.Children.Add(shell);

        var sectionRow = Register(scope, "SectionRow", new Grid { Margin = new Thickness(0, 0, 0, 6) });
        Grid.SetRow(sectionRow, 1);
        shell.Children.Add(sectionRow);

        var zones = Register(scope, "Zones", new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,560") });
        Grid.SetRow(zones, 3);
        shell.Children.Add(zones);

        // Left zone: action bar, page tabs and the page host.
        var leftZone = Classed(Register(scope, "LeftZone", new Border { MinWidth = 560 }), "frame");
        zones.Children.Add(leftZone);
        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };
        leftZone.Child = leftGrid;

        var actionBar = Classed(Register(scope, "ActionBar", new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0), Padding = new Thickness(12, 8, 10, 8), IsVisible = false }), "hsep");
        leftGrid.Children.Add(actionBar);
        var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        actionBar.Child = actionGrid;
        actionGrid.Children.Add(Classed(Register(scope, "ActionTitle", new TextBlock()), "pagetitle"));
        var actionButtons = Register(scope, "ActionButtons", new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(actionButtons, 1);
        actionGrid.Children.Add(actionButtons);
        var actionReset = ToolButton(scope, "ActionReset", "tool", new Thickness(6, 0, 0, 0), IconPath("undo-2"), "К умолчаниям: вернуть поля этой страницы к значениям программы.");
        actionReset.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actionReset, 2);
        actionGrid.Children.Add(actionReset);

        var pageBar = Classed(Register(scope, "PageBar", new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0), Padding = new Thickness(10, 8, 10, 8) }), "hsep");
        Grid.SetRow(pageBar, 1);
        leftGrid.Children.Add(pageBar);
        pageBar.Child = Register(scope, "PageRow", new EvenRow { Spacing = 6 });

        var pageHost = Register(scope, "PageHost", new Panel());
        Grid.SetRow(pageHost, 3);
        leftGrid.Children.Add(pageHost);

        var cardsNote = Classed(Register(scope, "CardsNote", new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 560, IsVisible = false }), "note");
        Grid.SetRow(cardsNote, 3);
        leftGrid.Children.Add(cardsNote);

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        zones.Children.Add(splitter);

        // Right zone: route card and log card.
        var rightZone = Register(scope, "RightZone", new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), MinWidth = 420 });
        Grid.SetColumn(rightZone, 2);
        zones.Children.Add(rightZone);

        var routeCard = Classed(new Border { Padding = new Thickness(9, 7, 8, 7), Margin = new Thickness(0, 0, 0, 8) }, "card");
        rightZone.Children.Add(routeCard);
        var routeGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        routeCard.Child = routeGrid;

        routeGrid.Children.Add(Classed(new TextBlock { Text = "ИСТОЧНИК", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) }, "cardtitle"));
        var sourceBox = Described(Classed(Register(scope, "SourceBox", new TextBox { Height = 24, MinHeight = 24, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }), "masks"),
            "Что обрабатывать: папка с видео и звуком или один файл. Путь можно вписать, выбрать, взять из истории или перетащить в окно. Путь внутри программы показан от её папки. Пустое поле - папка input программы.", "route_source");
        Grid.SetColumn(sourceBox, 1);
        routeGrid.Children.Add(sourceBox);

        var sourceTools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(sourceTools, 2);
        routeGrid.Children.Add(sourceTools);
        sourceTools.Children.Add(ToolButton(scope, "PickSourceButton", "tool", new Thickness(0, 0, 4, 0), IconPath("folder"), "Выбрать папку-источник.", "route_pick_source"));
        sourceTools.Children.Add(ToolButton(scope, "PickFileButton", "tool", new Thickness(0, 0, 4, 0), IconPath("file-image"), "Один файл как источник: операция пройдёт только по нему. Файл никуда не копируется.", "route_pick_file"));
        sourceTools.Children.Add(ToolButton(scope, "SourceHistoryButton", "tool", new Thickness(0, 0, 4, 0), IconPath("history"), "Прежние источники: закреплённые первыми. Путь можно взять, закрепить или убрать из списка.", "route_history_source"));
        sourceTools.Children.Add(ToolButton(scope, "SourcePinButton", "tool", new Thickness(0, 0, 4, 0), IconPath("pin"), "Закрепить этот источник в списке прежних путей или снять закрепление.", "route_pin_source"));
        sourceTools.Children.Add(ToolButton(scope, "OpenSourceButton", "tool", new Thickness(0), IconPath("folder-open"), "Открыть источник в Проводнике; один файл показывается выделенным в своей папке.", "route_open_source"));

        var targetTitle = Classed(new TextBlock { Text = "НАЗНАЧЕНИЕ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 10, 0) }, "cardtitle");
        Grid.SetRow(targetTitle, 1);
        routeGrid.Children.Add(targetTitle);
        var targetBox = Described(Classed(Register(scope, "TargetBox", new TextBox { Height = 24, MinHeight = 24, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 6, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }), "masks"),
            "Куда кладётся результат. Исходные файлы операции не меняют. Путь внутри программы показан от её папки. Пустое поле - папка output программы.", "route_target");
        Grid.SetRow(targetBox, 1);
        Grid.SetColumn(targetBox, 1);
        routeGrid.Children.Add(targetBox);

        var targetTools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetRow(targetTools, 1);
        Grid.SetColumn(targetTools, 2);
        routeGrid.Children.Add(targetTools);
        targetTools.Children.Add(ToolButton(scope, "PickTargetButton", "tool", new Thickness(0, 0, 4, 0), IconPath("folder"), "Выбрать папку для результата.", "route_pick_target"));
        targetTools.Children.Add(ToolButton(scope, "TargetHistoryButton", "tool", new Thickness(0, 0, 4, 0), IconPath("history"), "Прежние папки назначения: закреплённые первыми. Путь можно взять, закрепить или убрать из списка.", "route_history_target"));
        targetTools.Children.Add(ToolButton(scope, "TargetPinButton", "tool", new Thickness(0, 0, 4, 0), IconPath("pin"), "Закрепить эту папку назначения в списке прежних путей или снять закрепление.", "route_pin_target"));
        targetTools.Children.Add(ToolButton(scope, "OpenTargetButton", "tool", new Thickness(0), IconPath("folder-open"), "Открыть папку результата в Проводнике. Если её ещё нет, она создаётся.", "route_open_target"));
        targetTools.Children.Add(Register(scope, "FolderTools", new StackPanel { Orientation = Orientation.Horizontal }));

        var routeActions = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(routeActions, 2);
        Grid.SetColumnSpan(routeActions, 3);
        routeGrid.Children.Add(routeActions);
        routeActions.Children.Add(ToolButton(scope, "ResetRouteButton", "small", new Thickness(0, 0, 4, 0), IconText("undo-2", "СБРОСИТЬ"), "Вернуть оба пути на папки программы: input и output. История путей очищается, закреплённые остаются. Файлы не трогаются.", "route_reset"));
        routeActions.Children.Add(ToolButton(scope, "ListButton", "small", new Thickness(0, 0, 4, 0), IconText("list", "СПИСОК"), "Показать в журнале, что лежит в источнике: имена файлов, с вложенными папками.", "route_list"));
        routeActions.Children.Add(ToolButton(scope, "DetailsButton", "small", new Thickness(0, 0, 4, 0), IconText("scan-search", "СВЕДЕНИЯ"), "Сведения об источнике от ffprobe: таблица файлов или все звуковые потоки - в журнале.", "route_details"));
        routeActions.Children.Add(ToolButton(scope, "ToSourceButton", "small", new Thickness(0, 0, 4, 0), IconText("corner-up-left", "В ИСТОЧНИК"), "Сделать результат источником следующей операции: источник очищается (в Корзину), затем содержимое назначения переносится в него. Назначение остаётся пустым. Перед этим окно спросит и назовёт обе папки.", "route_to_source"));
        routeActions.Children.Add(Classed(ToolButton(scope, "ClearFoldersButton", "small", new Thickness(0), IconText("eraser", "ОЧИСТИТЬ"), "Удалить содержимое источника, назначения или обоих - в Корзину. Сами папки остаются. Перед удалением окно спросит и назовёт пути.", "route_clear"), "burn"));

        // Log card: tools, facts, log pages, activity and the command line.
        var logCard = Classed(new Border { Padding = new Thickness(9, 7, 8, 8) }, "card");
        Grid.SetRow(logCard, 2);
        rightZone.Children.Add(logCard);
        var logGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        logCard.Child = logGrid;

        var logHead = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
        logGrid.Children.Add(logHead);
        logHead.Children.Add(Classed(new TextBlock { Text = "ЖУРНАЛ", VerticalAlignment = VerticalAlignment.Center }, "cardtitle"));
        var logTools = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(logTools, 2);
        logHead.Children.Add(logTools);
        logTools.Children.Add(ToolButton(scope, "LogsButton", "small", new Thickness(0, 0, 4, 0), IconText("file-text", "LOGS"), "Открыть папку logs: журнал каждой операции."));
        logTools.Children.Add(ToolButton(scope, "ReportButton", "small", new Thickness(0, 0, 4, 0), IconText("file-stack", "REPORT"), "Открыть папку report: отчёты операций."));
        logTools.Children.Add(ToolButton(scope, "ConfigButton", "small", new Thickness(0, 0, 4, 0), IconText("settings", "CONFIG"), "Открыть папку config: манифест операций, раскладка окна, его настройки и кэши."));
        logTools.Children.Add(ToolButton(scope, "CopyLogButton", "tool", new Thickness(0, 0, 4, 0), IconPath("copy"), "Весь текст терминала - в буфер обмена."));
        logTools.Children.Add(ToolButton(scope, "ClearLogButton", "tool", new Thickness(0, 0, 4, 0), IconPath("eraser"), "Очистить терминал. Файлы журналов в logs остаются."));
        logTools.Children.Add(ToolButton(scope, "WideLogButton", "tool", new Thickness(0), IconPath("maximize-2"), "Развернуть терминал на всё окно и вернуть обратно."));

        var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"), Margin = new Thickness(0, 0, 0, 6), IsVisible = false };
        Grid.SetRow(facts, 1);
        logGrid.Children.Add(facts);

        var runFact = Described(Classed(new Border(), "fact"), "Операция, которая идёт сейчас или шла последней.");
        facts.Children.Add(runFact);
        var runGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        runFact.Child = runGrid;
        runGrid.Children.Add(Classed(new TextBlock { Text = "Операция:", Margin = new Thickness(0, 0, 7, 0) }, "factname"));
        var runName = Classed(Register(scope, "RunNameText", new TextBlock { Text = "—", TextTrimming = TextTrimming.CharacterEllipsis }), "num", "fact", "idle");
        Grid.SetColumn(runName, 1);
        runGrid.Children.Add(runName);

        var clockFact = Described(Classed(new Border(), "fact"), "Сколько идёт или шла операция.");
        Grid.SetColumn(clockFact, 2);
        facts.Children.Add(clockFact);
        var clockPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        clockFact.Child = clockPanel;
        clockPanel.Children.Add(Classed(new TextBlock { Text = "Время:" }, "factname"));
        clockPanel.Children.Add(Classed(Register(scope, "FactClockText", new TextBlock { Text = "—" }), "num", "fact", "idle"));

        var outcomeFact = Described(Classed(new Border(), "fact"), "Чем закончилась последняя операция.");
        Grid.SetColumn(outcomeFact, 4);
        facts.Children.Add(outcomeFact);
        var outcomePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        outcomeFact.Child = outcomePanel;
        outcomePanel.Children.Add(Classed(new TextBlock { Text = "Итог:" }, "factname"));
        outcomePanel.Children.Add(Classed(Register(scope, "OutcomeText", new TextBlock { Text = "—" }), "num", "fact", "idle"));

        var listBack = Classed(new Border { CornerRadius = new CornerRadius(5) }, "listbg");
        Grid.SetRow(listBack, 2);
        Grid.SetRowSpan(listBack, 2);
        logGrid.Children.Add(listBack);

        var logScroll = Register(scope, "LogScroll", new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetRow(logScroll, 2);
        logGrid.Children.Add(logScroll);
        var logPages = Register(scope, "LogPages", new StackPanel { Margin = new Thickness(8, 6, 8, 6) });
        DynamicResource(logPages, TextElement.FontFamilyProperty, "FontGrid");
        DynamicResource(logPages, TextElement.FontSizeProperty, "FontLog");
        DynamicResource(logPages, TextElement.ForegroundProperty, "LogPlain");
        logScroll.Content = logPages;

        var activityRow = Register(scope, "ActivityRow", new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(9, 0, 8, 7), IsVisible = false });
        Grid.SetRow(activityRow, 3);
        logGrid.Children.Add(activityRow);
        activityRow.Children.Add(Classed(Register(scope, "ActivityDot", new Ellipse { Margin = new Thickness(0, 1, 8, 0) }), "livedot"));
        var activityText = Register(scope, "ActivityText", new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        DynamicResource(activityText, TextBlock.FontFamilyProperty, "FontGrid");
        DynamicResource(activityText, TextBlock.FontSizeProperty, "FontLog");
        DynamicResource(activityText, TextBlock.ForegroundProperty, "LogPlain");
        Grid.SetColumn(activityText, 1);
        activityRow.Children.Add(activityText);

        var commandRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto"), Margin = new Thickness(0, 7, 0, 0) };
        Grid.SetRow(commandRow, 4);
        logGrid.Children.Add(commandRow);
        commandRow.Children.Add(Classed(new TextBlock { Text = "КОМАНДА", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, "cardtitle"));
        var shellPs = Switch(scope, "ShellPs", "PS", new Thickness(0, 0, 4, 0), "PowerShell 7 программы (App\\BriterelPs.exe): команда идёт в нём, а не в PowerShell системы.", "command_shell_ps");
        Grid.SetColumn(shellPs, 1);
        commandRow.Children.Add(shellPs);
        var shellCmd = Switch(scope, "ShellCmd", "CMD", new Thickness(0, 0, 6, 0), "Командная строка Windows (cmd.exe) в кодировке UTF-8.", "command_shell_cmd");
        Grid.SetColumn(shellCmd, 2);
        commandRow.Children.Add(shellCmd);
        var commandBox = Described(Classed(Register(scope, "CommandBox", new TextBox { Height = 24, MinHeight = 24, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center }), "masks"),
            "Команда: Enter запускает. Её строки идут в журнал, СТОП её завершает. Папка, в которой она идёт, - у кнопки с папкой.", "command_box");
        DynamicResource(commandBox, TemplatedControl.FontFamilyProperty, "FontGrid");
        Grid.SetColumn(commandBox, 3);
        commandRow.Children.Add(commandBox);
        var commandHistory = ToolButton(scope, "CommandHistoryButton", "tool", new Thickness(4, 0, 0, 0), IconPath("history"), "Прежние команды: закреплённые первыми. Команду можно взять, закрепить или убрать из списка.", "command_history");
        Grid.SetColumn(commandHistory, 4);
        commandRow.Children.Add(commandHistory);
        var commandFile = ToolButton(scope, "CommandFileButton", "tool", new Thickness(4, 0, 0, 0), IconPath("file"), "Дописать в команду путь к файлу - в кавычках.", "command_file");
        Grid.SetColumn(commandFile, 5);
        commandRow.Children.Add(commandFile);
        var commandFolder = ToolButton(scope, "CommandFolderButton", "tool", new Thickness(4, 0, 0, 0), IconPath("folder"), null, "command_folder");
        Grid.SetColumn(commandFolder, 6);
        commandRow.Children.Add(commandFolder);
        var commandRun = ToolButton(scope, "CommandRunButton", "tool", new Thickness(4, 0, 0, 0), IconPath("play"), "Выполнить команду (Enter). Во время операции команда встаёт в очередь и идёт после неё.", "command_run");
        Grid.SetColumn(commandRun, 7);
        commandRow.Children.Add(commandRun);

        // Sheet overlay for settings and about.
        var sheetHost = Classed(Register(scope, "SheetHost", new Border { IsVisible = false }), "frame");
        Grid.SetRow(sheetHost, 1);
        Grid.SetRowSpan(sheetHost, 3);
        shell.Children.Add(sheetHost);
        var sheetPanel = new Panel();
        sheetHost.Child = sheetPanel;
        var sheetScroll = Register(scope, "SheetScroll", new ScrollViewer { Margin = new Thickness(22, 18, 22, 18), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        sheetPanel.Children.Add(sheetScroll);
        sheetScroll.Content = Register(scope, "SheetBody", new StackPanel { Spacing = 6, MaxWidth = 1120, HorizontalAlignment = HorizontalAlignment.Center });
        var sheetClose = ToolButton(scope, "SheetClose", "tool", new Thickness(0, 10, 12, 0), IconPath("x"), "Закрыть и вернуться к разделам (Esc).");
        sheetClose.HorizontalAlignment = HorizontalAlignment.Right;
        sheetClose.VerticalAlignment = VerticalAlignment.Top;
        sheetPanel.Children.Add(sheetClose);

        // State row: status, progress, clock and stop.
        var stateRow = Register(scope, "StateRow", new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 7, 0, 0), MinHeight = 26 });
        Grid.SetRow(stateRow, 4);
        shell.Children.Add(stateRow);
        stateRow.Children.Add(Classed(Register(scope, "StatusText", new TextBlock { Text = "Готово.", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) }), "status"));
        var stateRight = Register(scope, "StateRight", new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Width = 560 });
        Grid.SetColumn(stateRight, 1);
        stateRow.Children.Add(stateRight);
        stateRight.Children.Add(Register(scope, "ProgressBar", new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, Margin = new Thickness(10, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, IsVisible = false }));
        var clockText = Classed(Register(scope, "ClockText", new TextBlock { Text = "", Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }), "num", "fact", "idle");
        Grid.SetColumn(clockText, 1);
        stateRight.Children.Add(clockText);
        var stopButton = Classed(ToolButton(scope, "StopButton", "small", new Thickness(0), IconText("square", "СТОП"), "Остановить идущую операцию. Она останавливается сама в ближайшей безопасной точке; недокачанный файл остаётся для докачки. Повторное нажатие через несколько секунд завершает операцию сразу."), "burn");
        stopButton.IsVisible = false;
        Grid.SetColumn(stopButton, 2);
        stateRight.Children.Add(stopButton);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private static void DynamicResource(Control control, AvaloniaProperty property, string key) => control.Bind(property, control.GetResourceObservable(key));

    private static T Register<T>(NameScope scope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    private static T Classed<T>(T control, params string[] classes) where T : StyledElement
    {
        foreach (var one in classes) control.Classes.Add(one);
        return control;
    }

    private static T Described<T>(T control, string? tip, string? automation = null) where T : Control
    {
        if (tip is not null) ToolTip.SetTip(control, tip);
        if (automation is not null) AutomationProperties.SetAutomationId(control, automation);
        return control;
    }

    private static Path IconPath(string name) => Classed(new Path { Tag = name }, "icon");

    private static StackPanel IconText(string icon, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(IconPath(icon));
        panel.Children.Add(new TextBlock { Text = text });
        return panel;
    }

    private static ToggleButton Switch(NameScope scope, string name, string? text, Thickness margin, string tip, string? automation = null)
    {
        var button = Classed(Register(scope, name, new ToggleButton { Margin = margin }), "switch");
        if (text is not null) button.Content = text;
        return Described(button, tip, automation);
    }

    private static Button ToolButton(NameScope scope, string name, string style, Thickness margin, object content, string? tip, string? automation = null)
        => Described(Classed(Register(scope, name, new Button { Margin = margin, Content = content }), style), tip, automation);
}
