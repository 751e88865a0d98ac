/*
 * The headless application the window tests run in: the program's own App, with no display.
 */
using Avalonia;
using Avalonia.Fonts.Inter;
using Avalonia.Headless;
using Avalonia.Media.Fonts;

[assembly: AvaloniaTestApplication(typeof(ZalbeTia.Tests.TestApp))]

namespace ZalbeTia.Tests;

public static class TestApp
{
    /// <summary>With the program's own fonts, which its looks name (Program.BuildAvaloniaApp registers the same).</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .WithInterFont()
        .ConfigureFonts(fonts => fonts.AddFontCollection(new EmbeddedFontCollection(
            new Uri("fonts:JetBrainsMono"), new Uri("avares://ZalbeTia/Assets/Fonts/JetBrainsMono"))));
}
