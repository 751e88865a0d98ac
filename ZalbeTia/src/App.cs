/*
 * The application: the Fluent theme, the program's own styles and the resources of the four looks
 * (App.axaml). Here the looks get their names (Variant), the Fluent controls' brushes are pointed at
 * the palette of each look, every icon name gets its shape, and the fonts and type sizes the
 * settings choose are published as resources the window binds to.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using ZalbeTia.Views;

namespace ZalbeTia;

public partial class App : Application
{
    /// <summary>The looks beyond Fluent's own two (keys of App.axaml's palettes); each falls back on Dark for what it leaves out.</summary>
    public static ThemeVariant CodeDark { get; } = new("CodeDark", ThemeVariant.Dark);
    public static ThemeVariant Vault { get; } = new("Vault", ThemeVariant.Dark);

    /// <summary>The usual type sizes in points, before the settings' shift: the fallbacks the readers use.</summary>
    static readonly (string Key, double Size)[] Sizes =
        [("FontBase", 13), ("FontPanel", 12), ("FontCard", 11.5), ("FontButton", 10.5), ("FontSwitch", 10.5), ("FontTitle", 15)];

    /// <summary>
    /// Fluent's brush keys and the palette key each takes, so that every plain button, switch, box,
    /// menu and tip wears the look. A switch's checked keys are also the ones ChoiceTones overrides.
    /// </summary>
    static readonly string Aliases =
        "ButtonBackground=BtnBg ButtonBackgroundPointerOver=BtnOver ButtonBackgroundPressed=BtnPress ButtonBackgroundDisabled=BtnBg " +
        "ButtonForeground=TextMain ButtonForegroundPointerOver=TextMain ButtonForegroundPressed=TextMain ButtonForegroundDisabled=TextFaint " +
        "ButtonBorderBrush=Rim ButtonBorderBrushPointerOver=RimOver ButtonBorderBrushPressed=Quasar ButtonBorderBrushDisabled=Rim " +
        "ToggleButtonBackgroundChecked=SwitchOn ToggleButtonBackgroundCheckedPointerOver=SwitchOnOver ToggleButtonBackgroundCheckedPressed=SwitchOn " +
        "ToggleButtonBackgroundCheckedDisabled=BtnBg ToggleButtonForegroundChecked=SwitchOnInk ToggleButtonForegroundCheckedPointerOver=SwitchOnInk " +
        "ToggleButtonForegroundCheckedPressed=SwitchOnInk ToggleButtonBorderBrushChecked=Quasar ToggleButtonBorderBrushCheckedPointerOver=Quasar " +
        "ToggleButtonBorderBrushCheckedPressed=Quasar ToggleButtonBorderBrushCheckedDisabled=Rim " +
        "TextControlBackground=FieldBg TextControlBackgroundPointerOver=FieldBg TextControlBackgroundFocused=FieldBg " +
        "TextControlBorderBrush=Rim TextControlBorderBrushPointerOver=RimOver TextControlBorderBrushFocused=Quasar " +
        "TextControlForeground=TextMain TextControlForegroundPointerOver=TextMain TextControlForegroundFocused=TextMain " +
        "TextControlPlaceholderForeground=TextFaint TextControlPlaceholderForegroundPointerOver=TextFaint TextControlPlaceholderForegroundFocused=TextFaint " +
        "MenuFlyoutPresenterBackground=PanelBg MenuFlyoutPresenterBorderBrush=Rim MenuFlyoutItemForeground=TextMain " +
        "MenuFlyoutItemBackgroundPointerOver=BtnOver MenuFlyoutItemForegroundPointerOver=TextMain MenuFlyoutItemBackgroundPressed=BtnPress " +
        "FlyoutPresenterBackground=PanelBg FlyoutBorderThemeBrush=Rim ToolTipBackground=PanelBg ToolTipBorderBrush=Rim " +
        "SystemControlHighlightAccentBrush=Quasar";

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        foreach (var palette in Resources.ThemeDictionaries.Values.OfType<IResourceDictionary>())
            foreach (var pair in Aliases.Split(' '))
            {
                var (fluent, own) = (pair[..pair.IndexOf('=')], pair[(pair.IndexOf('=') + 1)..]);
                palette[fluent] = palette[own];
                // A toggle and a repeat button off and idle look like any button.
                if (fluent.StartsWith("Button")) palette["Toggle" + fluent] = palette["Repeat" + fluent] = palette[own];
            }
        // Each icon name its own style, so a bare Path of class icon whose Tag names it draws it.
        foreach (var name in Icons.Names)
            Styles.Add(new Style(x => x.OfType<Path>().Class("icon").PropertyEquals(Control.TagProperty, name))
                { Setters = { new Setter(Path.DataProperty, Icons.Shape(name)) } });
        RequestedThemeVariant = CodeDark;
        SetFonts("", "");
        SetSizes(0, Core.Settings.UsualLogSize);
    }

    /// <summary>The theme variant of a look by its settings name; anything unknown is the default look.</summary>
    public static ThemeVariant Variant(string look) => look switch
    {
        "vault" => Vault,
        "dark" => ThemeVariant.Dark,
        "light" => ThemeVariant.Light,
        _ => CodeDark,
    };

    /// <summary>
    /// The window's face (FontUi) and the journal's and grids' (FontGrid), each a font family name;
    /// empty gives the program's own: Inter and the embedded JetBrains Mono.
    /// </summary>
    public static void SetFonts(string uiFont, string logFont)
    {
        if (Current is not { } app) return;
        app.Resources["FontUi"] = new FontFamily(uiFont.Length > 0 ? uiFont : "fonts:Inter#Inter");
        app.Resources["FontGrid"] = new FontFamily(logFont.Length > 0 ? logFont : "fonts:JetBrainsMono#JetBrains Mono");
    }

    /// <summary>Every UI type size moved by the settings' shift (points, -1 to 2); the journal's size as it is.</summary>
    public static void SetSizes(double uiShift, double logSize)
    {
        if (Current is not { } app) return;
        foreach (var (key, size) in Sizes) app.Resources[key] = size + uiShift;
        app.Resources["FontLog"] = logSize;
    }

    /// <summary>A size resource (a type size) in points, or the fallback while there is none.</summary>
    public static double SizeOf(string key, double fallback) =>
        Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) && value is double size ? size : fallback;

    /// <summary>A brush of the current look by key, for text painted run by run (the live line).</summary>
    public static IBrush? Ink(string key) =>
        Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value as IBrush : null;

    public override void OnFrameworkInitializationCompleted()
    {
        Core.Guard.Install();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (Program.Picker is { } picker) picker.Open(desktop);
            else desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
