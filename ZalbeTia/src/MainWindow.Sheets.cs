/*
 * The two sheets over the work area and the headband's facts about this machine. SETTINGS holds
 * the window's own settings (fonts, sizes, theme, language): each choice is applied at once and
 * saved. ABOUT holds the version, the program's folders and the coders the hardware check found.
 * The components badges come from the console command's `components`, asked in the background so
 * that a slow check never holds the window; walk mode parks the window at OffScreen.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Paths = ZalbeTia.Core.Paths;

namespace ZalbeTia;

public partial class MainWindow
{
    /// <summary>
    /// Far outside every screen, in the negative corner no monitor layout reaches: the walk's
    /// window is there and works, but nobody sees it.
    /// </summary>
    static PixelPoint OffScreen => new(-32000, -32000);

    /// <summary>The console command's components check may look things up; past this it is given up.</summary>
    static readonly TimeSpan ComponentsWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Opens the named sheet over the work area, or closes it when it is the one open; the headband
    /// switches mark the sheet that is open.
    /// </summary>
    void ToggleSheet(string sheet)
    {
        _sheet = _sheet == sheet ? "" : sheet;
        SheetHost.IsVisible = _sheet.Length > 0;
        SheetSettings.IsChecked = _sheet == "settings";
        SheetAbout.IsChecked = _sheet == "about";
        FillSheet();
    }

    /// <summary>
    /// Builds the open sheet's body again, so it follows the language, the theme and the values of
    /// the moment; with no sheet open the body stays empty.
    /// </summary>
    void FillSheet()
    {
        SheetBody.Children.Clear();
        if (_sheet == "settings")
        {
            SheetBody.Children.Add(SheetCard("ШРИФТЫ",
                SheetRow("Шрифт окна", FontBox(_settings.UiFont, font => _settings.UiFont = font)),
                SheetRow("Шрифт журнала", FontBox(_settings.LogFont, font => _settings.LogFont = font))));
            SheetBody.Children.Add(SheetCard("РАЗМЕРЫ",
                SheetRow("Размер интерфейса", Switches(Enumerable.Range(-2, 7).Select(step => step / 2.0)
                    .Select(shift => (shift.ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture), shift)), _settings.UiShift,
                    shift => { _settings.UiShift = shift; ApplyLook(); })),
                SheetRow("Шрифт журнала, пт", Switches(Enumerable.Range(18, 11).Select(half => half / 2.0)
                    .Select(size => (size.ToString("0.#", CultureInfo.InvariantCulture), size)), _settings.LogSize,
                    size => { _settings.LogSize = size; ApplyLook(); }))));
            SheetBody.Children.Add(SheetCard("ВИД",
                SheetRow("Тема", Switches(new[] { ("Briterel Code Dark", "codedark"), ("Briterel Vault Dark", "vault"),
                    ("Briterel Dark", "dark"), ("Briterel Light", "light") }, _settings.Look, SetTheme)),
                SheetRow("Язык", Switches(new[] { ("RU", "ru"), ("EN", "en") }, Lang.Code, SetLanguage))));
        }
        else if (_sheet == "about")
        {
            // The description's folders when it came, the portable root's otherwise.
            string Told(string? told, string fallback) => told is { Length: > 0 } ? told : fallback;
            SheetBody.Children.Add(SheetCard("О ПРОГРАММЕ",
                SheetRow("Версия", SheetText(Paths.Version ?? "—")),
                SheetRow("Кодеры", SheetText(Coders()))));
            SheetBody.Children.Add(SheetCard("ПАПКИ",
                SheetRow("Программа", SheetText(Told(_told?.Paths.Root, Paths.Root))),
                SheetRow("input", SheetText(DefaultSource)),
                SheetRow("output", SheetText(DefaultTarget)),
                SheetRow("logs", SheetText(Told(_told?.Paths.Logs, Paths.ProgramLogs))),
                SheetRow("report", SheetText(Told(_told?.Paths.Report, System.IO.Path.Combine(Paths.Root, "report")))),
                SheetRow("config", SheetText(Told(_told?.Paths.Config, Paths.Config)))));
        }
    }

    /// <summary>Fonts and sizes go to the App's resources, the pixel grid follows them, and the choice is kept.</summary>
    void ApplyLook()
    {
        App.SetFonts(_settings.UiFont, _settings.LogFont);
        App.SetSizes(_settings.UiShift, _settings.LogSize);
        PixelGrid.Apply(RenderScaling);
        _settings.Save();
    }

    /// <summary>A titled card of the sheet; the title is translated here, as the body is built after Lang.Walk.</summary>
    static Border SheetCard(string title, params Control[] rows)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Classes = { "cardtitle" }, Text = Lang.T(title) });
        foreach (var row in rows) body.Children.Add(row);
        return new Border { Classes = { "card" }, Padding = new Thickness(12, 9, 12, 10), Margin = new Thickness(0, 0, 0, 8), Child = body };
    }

    /// <summary>One setting or fact: its name in a fixed column, then its value.</summary>
    static Grid SheetRow(string name, Control value)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("180,*") };
        row.Children.Add(new TextBlock { Classes = { "factname" }, Text = Lang.T(name), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        return row;
    }

    /// <summary>A value that is data, not wording (a path, a version): never translated.</summary>
    static TextBlock SheetText(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// One switch per choice, the current one checked; a click moves the mark and applies the
    /// choice at once.
    /// </summary>
    static WrapPanel Switches<T>(IEnumerable<(string Text, T Value)> choices, T current, Action<T> apply)
    {
        var row = new WrapPanel();
        foreach (var (text, value) in choices)
        {
            var button = new ToggleButton { Classes = { "switch" }, Content = text, IsChecked = Equals(value, current), Margin = new Thickness(0, 0, 4, 4) };
            button.Click += (_, _) =>
            {
                foreach (var other in row.Children.OfType<ToggleButton>()) other.IsChecked = other == button;
                apply(value);
            };
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// The system's font families behind the default (""); a saved family the system no longer
    /// has stays listed, so the box still shows what is kept.
    /// </summary>
    ComboBox FontBox(string current, Action<string> keep)
    {
        var fonts = FontManager.Current.SystemFonts.Select(family => family.Name).Distinct()
            .Order(StringComparer.OrdinalIgnoreCase).Prepend("").ToList();
        if (!fonts.Contains(current)) fonts.Add(current);
        var box = new ComboBox { MinWidth = 280, ItemsSource = fonts.Select(font => font.Length > 0 ? font : Lang.T("по умолчанию")).ToList(),
            SelectedIndex = fonts.IndexOf(current) };
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex < 0) return;
            keep(fonts[box.SelectedIndex]);
            ApplyLook();
        };
        return box;
    }

    /// <summary>
    /// Asks the console command for the components of this machine (a fresh check when asked) off
    /// the UI thread, keeps the answer and shows it. A failure or a late answer leaves the
    /// headband as it was: the badges are information, never a reason to trouble the user.
    /// </summary>
    void LoadComponents(bool fresh)
    {
        Task.Run(() =>
        {
            try
            {
                using var process = Process.Start(Door.Command(fresh ? ["components", "--fresh"] : ["components"]))!;
                var output = process.StandardOutput.ReadToEndAsync();
                if (!output.Wait(ComponentsWait))
                {
                    try { process.Kill(true); } catch { }
                    return;
                }
                using var answer = JsonDocument.Parse(output.Result);
                var components = answer.RootElement.Clone();
                Dispatcher.UIThread.Post(() =>
                {
                    _components = components;
                    ShowComponents();
                    ShowMachine();
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Beside the version: the graphics card the components name for this machine (its badge shows
    /// only "GPU" and the driver); hidden while nothing names one.
    /// </summary>
    void ShowMachine()
    {
        MachineRow.Children.Clear();
        if (_components is { } compo && compo.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
            foreach (var component in components.EnumerateArray())
                if (component.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == "gpu"
                    && component.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String && name.GetString() is { Length: > 0 } card)
                    MachineRow.Children.Add(new TextBlock { Classes = { "caption" }, Text = "• " + card });
        MachineRow.IsVisible = MachineRow.Children.Count > 0;
    }

    /// <summary>The brand mark's name: a graphics card by its maker ("gpu-nvidia"), anything else by its id.</summary>
    static string? MarkOf(string id, string brand) => id == "gpu" ? "gpu-" + brand : id;
}
