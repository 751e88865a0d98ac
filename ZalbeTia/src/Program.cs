/*
 * Chooses one of three start modes from the command line. A leading "--pick-path" runs the picker
 * mode, which stores a PathPicker in Picker and starts the app with no arguments. Otherwise the
 * flags are scanned: a self-test sets up the app without starting it and reports through
 * Core.SelfTest. A normal start requires OneWindow.Claim to succeed, then restores the session and
 * language and runs the app. All modes share BuildAvaloniaApp.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using ZalbeTia.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalbeTia
{
    internal class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && Is(args[0], "--pick-path"))
            {
                // Any mismatch returns 2 before setup: not exactly five arguments, an unsupported
                // args[1], or args[3] not a fully qualified .json path. Unlike Is, the language
                // pattern is case-sensitive, so "EN" fails.
                if (args.Length != 5
                    || !PathPicker.Supports(args[1])
                    || !Path.IsPathFullyQualified(args[3])
                    || !Is(Path.GetExtension(args[3]), ".json")
                    || args[4] is not ("ru" or "en"))
                    return 2;

                Lang.Set(args[4]);
                Picker = new PathPicker(args[1], args[2], args[3]);

                try
                {
                    // Passes an empty array so the picker arguments never reach the application
                    // lifetime.
                    return BuildAvaloniaApp().StartWithClassicDesktopLifetime(Array.Empty<string>());
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine(error.Message);
                    return 1;
                }
            }

            bool selfTest = false;

            // Unknown arguments are ignored. "--to" takes the next argument, trimmed of spaces and
            // quotes, so ` "r.txt" ` becomes r.txt. A final "--to" with no value is skipped.
            for (int i = 0; i < args.Length; i++)
            {
                if (Is(args[i], "--self-test"))
                {
                    selfTest = true;
                }
                else if (Is(args[i], "--to") && i + 1 < args.Length)
                {
                    Core.SelfTest.ReportFile = args[++i].Trim().Trim('"');
                }
                else if (Is(args[i], "--just-built"))
                {
                    Core.SelfTest.JustBuilt = true;
                }
            }

            if (selfTest)
                return SelfTest();

            // A failed claim ends this process quietly with exit code 0.
            if (!OneWindow.Claim("ZalbeTia"))
                return 0;

            Paths.DropDeadSessions();
            // If the settings cannot be loaded, the error is swallowed and the current language
            // stays.
            try { Lang.Set(Settings.Load().LanguageInUse); } catch { }

            // Errors are swallowed, including DllNotFoundException where shell32 is absent.
            try { SetCurrentProcessExplicitAppUserModelID("Briterel.MediaTools"); } catch { }

            try
            {
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
                // Returns whatever Environment.ExitCode the app set before shutdown.
                return Environment.ExitCode;
            }
            catch (Exception error)
            {
                Guard.StartFailed(error);
                return 1;
            }
        }

        private static bool Is(string arg, string word)
            => string.Equals(arg, word, StringComparison.OrdinalIgnoreCase);

        internal static PathPicker? Picker { get; private set; }

        /// <summary>
        /// Read once; true only for exactly "1".
        /// </summary>
        public static bool Walk { get; } = Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";

        /// <summary>
        /// Every exception becomes exit code 2, and DropSession runs on every path.
        /// </summary>
        private static int SelfTest()
        {
            try
            {
                BuildAvaloniaApp().SetupWithoutStarting();
                _ = new MainWindow();
                return Core.SelfTest.Run() ? 0 : 2;
            }
            catch (Exception error)
            {
                try { Console.Error.WriteLine(error); } catch { }
                return 2;
            }
            finally
            {
                Paths.DropSession();
            }
        }

        /// <summary>
        /// Registers the embedded JetBrainsMono fonts under the "fonts:JetBrainsMono" key and logs
        /// warnings and above to trace.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFontCollection(new EmbeddedFontCollection(
                        new Uri("fonts:JetBrainsMono"),
                        new Uri("avares://ZalbeTia/Assets/Fonts/JetBrainsMono")));
                })
                .With(new Win32PlatformOptions { OverlayPopups = true })
                .LogToTrace(LogEventLevel.Warning);
    }
}
