/*
 * Runs one Launch at a time: the process starts in the launch's folder with the window's session
 * folder in BRITEREL_SESSION and its input closed; stdout and stderr are read on their own threads
 * through OutputText (stderr lines marked [ERR]), and every line and the exit code are raised on
 * the UI thread - the exit code only once both streams are drained, so no line comes after it.
 * Stop asks softly (the session's `stop` file); Kill ends the whole process tree.
 */
using System.Diagnostics;
using Avalonia.Threading;

namespace ZalbeTia.Core;

public sealed class Runner
{
    Process? _process;

    /// One line of the run's output; a stderr line comes already marked by ErrorLine.
    public event Action<string>? Output;

    /// The run's exit code, after its last line.
    public event Action<int>? Finished;

    /// A run is going: from Start until Finished is raised.
    public bool Running => _process != null;

    static string StopFile => Path.Combine(Paths.Session, "stop");

    /// Starts the launch. Refuses, by throwing, while another run is going: the window queues
    /// instead of starting a second one. A start that fails throws and leaves nothing running.
    public void Start(Launch launch)
    {
        if (Running)
            throw new InvalidOperationException("a run is already going");

        // a stop file left by the last run would stop this one at its first safe point
        File.Delete(StopFile);

        ProcessStartInfo start = new(launch.Exe)
        {
            WorkingDirectory = launch.Folder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string word in launch.Args)
            start.ArgumentList.Add(word);
        start.Environment["BRITEREL_SESSION"] = Paths.Session;

        Process process = Process.Start(start) ?? throw new InvalidOperationException(launch.Exe);
        ChildJob.HoldApart(process);
        process.StandardInput.Close();
        _process = process;

        Task read = Task.WhenAll(
            Task.Run(() => Drain(process.StandardOutput.BaseStream, line => line)),
            Task.Run(() => Drain(process.StandardError.BaseStream, ErrorLine)));
        read.ContinueWith(_ =>
        {
            process.WaitForExit();
            int code = process.ExitCode;
            Dispatcher.UIThread.Post(() =>
            {
                _process = null;
                process.Dispose();
                Finished?.Invoke(code);
            });
        });
    }

    void Drain(Stream stream, Func<string, string> mark)
    {
        try
        {
            OutputText.Read(stream, line =>
            {
                string shown = mark(line);
                Dispatcher.UIThread.Post(() => Output?.Invoke(shown));
            });
        }
        catch (IOException)
        {
            // the pipe broke under a killed process: what was read is shown, the rest is gone
        }
    }

    /// Asks the run to stop at its next safe point: the console command watches for this file.
    public void Stop()
    {
        if (Running)
            File.WriteAllText(StopFile, "");
    }

    /// Ends the run and everything it started, at once.
    public void Kill()
    {
        try
        {
            _process?.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // it has already exited
        }
    }

    /// A stderr line marked [ERR] once: a line its writer already marked keeps that one mark.
    public static string ErrorLine(string line) => line.StartsWith("[ERR] ", StringComparison.Ordinal) ? line : "[ERR] " + line;
}
