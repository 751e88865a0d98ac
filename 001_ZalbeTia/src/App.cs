/*
 * The application: the Fluent theme, the program's own styles and the resources of the four looks.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace ZalbeTia;

public partial class App : Application
{
    public App() { Styles.Add(new FluentTheme()); }

    public static ThemeVariant Variant(string look) => ThemeVariant.Dark;
    public static void SetFonts(string uiFont, string logFont) { }
    public static void SetSizes(double uiShift, double logSize) { }
    public static double SizeOf(string key, double fallback) => fallback;
    public static IBrush? Ink(string key) => null;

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
