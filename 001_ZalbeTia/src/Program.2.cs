using Avalonia;
using ZalbeTia.Core;
using System.Runtime.InteropServices;
using System;
using System.Text.Json;


namespace ZalbeTia;

internal class Program
{
    public static bool Walk { get; } = Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    public static int Main(string[] args)
    {
        bool selfTest = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (Is(args[i], "--self-test")) selfTest = true;
            else if (Is(args[i], "--to") && i + 1 < args.Length)
                Core.SelfTest.ReportFile = args[++i].Trim().Trim('"');
            else if (Is(args[i], "--just-built")) Core.SelfTest.JustBuilt = true;
        }

        if (selfTest) return SelfTest();

        // A second copy steps aside.
        if (!OneWindow.Claim("ZalbeTia")) return 0;

        // Clear session folders left behind by processes that are gone.
        Paths.DropDeadSessions();

        // The language is read before anything of ours draws.
        try { Lang.Set(Settings.Load().LanguageInUse); } catch { }

        try { SetCurrentProcessExplicitAppUserModelID("Briterel.MediaTools"); } catch { }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return Environment.ExitCode;
        }
        catch (Exception ex)
        {
            Guard.StartFailed(ex);
            return 1;
        }
    }

    private static bool Is(string arg, string word)
        => string.Equals(arg, word, StringComparison.OrdinalIgnoreCase);

    // Sets up the application and constructs the main window *without*
    // showing it, then runs the core self-test. So this runs on a machine
    // with no screen and still catches a window that does not build.
    //
    // Exit code: 0 = all passed, 2 = something failed.
    private static int SelfTest()
    {
        try
        {
            BuildAvaloniaApp().SetupWithoutStarting();
            _ = new MainWindow();
            return Core.SelfTest.Run() ? 0 : 2;
        }
        catch (Exception ex)
        {
            try { Console.Error.WriteLine(ex); }
            catch { }
            return 2;
        }
        finally
        {
            Paths.DropSession();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            // JetBrains Mono as an embedded font, so FontFamily="JetBrains Mono"
            // renders without depending on what is installed.
            .ConfigureFonts(fonts => fonts.AddFontCollection(
                new global::Avalonia.Media.Fonts.EmbeddedFontCollection(
                    new Uri("fonts:JetBrainsMono"),
                    new Uri("avares://ZalbeTia/Assets/Fonts/JetBrainsMono"))))
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace();
}
