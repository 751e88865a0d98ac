using System.Text;
using Avalonia.Threading;

namespace ZalbeTia.Core;

/// <summary>
/// The GUI's safety net. Errors raised on the UI thread or in unobserved
/// tasks are written to a log file instead of taking the process down.
/// </summary>
public static class Guard
{
    private static readonly object Gate = new();

    private static string EventLog => Path.Combine(Paths.Logs, "gui-event-errors.log");

    /// <summary>
    /// Where a caught error goes as one readable line. The window sets this to
    /// its log; until it does, a caught error is only written to the event log.
    /// </summary>
    public static Action<string>? Told;

    public static void Install()
    {
        try { Directory.CreateDirectory(Paths.Logs); } catch { }
        // An exception in a UI event handler is filed and shown, not fatal.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Caught(e.Exception);
            e.Handled = true;
        };
        // Faults of tasks nobody awaited are only filed.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try { e.SetObserved(); Write(e.Exception); } catch { }
        };
    }

    /// <summary>
    /// Files the error and, when the window has set <see cref="Told"/>, shows
    /// its message there.
    /// </summary>
    public static void Caught(Exception error)
    {
        try { Write(error); } catch { }
        try { Told?.Invoke(error.Message); } catch { }
    }

    private static void Write(Exception error)
    {
        var line = $"[{DateTime.Now:s}]\r\n{error}\r\n";
        lock (Gate) File.AppendAllText(EventLog, line, new UTF8Encoding(false));
    }

    /// <summary>
    /// The window never appeared. The error is written to its own startup log
    /// and reported in a message box, the only surface certain to be on screen.
    /// </summary>
    public static void StartFailed(Exception error)
    {
        var log = Path.Combine(Paths.Logs, $"gui-startup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        try
        {
            Directory.CreateDirectory(Paths.Logs);
            File.WriteAllText(log, error.ToString(), new UTF8Encoding(true));
        }
        catch { }

        try
        {
            MessageBoxW(0, Lang.T("GUI не запустился.") + "\n" + error.Message + "\n\n" + Lang.F("Лог: {0}", log),
                "ZalbeTia", 0x10 /* MB_ICONERROR */);
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);
}
