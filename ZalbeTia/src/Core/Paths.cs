/*
 * Resolves every location the shell relies on from one root, found once by walking up from the exe
 * folder until a folder holds system_core\cli.py. Released is fixed against that root once, and it
 * then decides whether the runtime and log folders sit under the install or beside the exe.
 * Session creates a folder named after this process whenever it is read, and DropSession removes
 * it. DropDeadSessions sweeps folders left by windows that died before their own cleanup. Full and
 * Short convert between root-relative and absolute paths.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace ZalbeTia.Core;

public static class Paths
{
    static string FindRoot()
    {
        var start = new DirectoryInfo(AppContext.BaseDirectory);
        for (var step = start; step != null; step = step.Parent)
        {
            if (File.Exists(Path.Combine(step.FullName, "system_core", "cli.py")))
            {
                return step.FullName;
            }
        }
        // When no folder has the marker, the exe folder's parent is taken, so an exe in <root>\App
        // still resolves to <root>. At a drive root, which has no parent, the exe folder itself is
        // used.
        return start.Parent?.FullName ?? start.FullName;
    }

    /// <summary>
    /// Computed once at type initialization and never recomputed; every path below, and Released,
    /// derive from it.
    /// </summary>
    public static string Root { get; } = FindRoot();
    public static string Config => Path.Combine(Root, "config");
    public static string DoorName => "media_cli.cmd";
    public static string Door => Path.Combine(Root, DoorName);
    public static string DoorScript => Path.Combine(Root, "system_core", "cli.py");
    public static string Ps
    {
        get
        {
            // Looks beside the running exe first, then in <root>\App. An empty string, not null,
            // means the file was not found, so callers must test for empty.
            foreach (var folder in new[] { AppContext.BaseDirectory, Path.Combine(Root, "App") })
            {
                var candidate = Path.Combine(folder, "BriterelPs.exe");
                if (File.Exists(candidate)) return candidate;
            }
            return "";
        }
    }

    public static string Python
    {
        get
        {
            // The flat runtime layout is tried before the nested one; the result is empty when
            // neither file exists.
            foreach (var part in new[] { @"runtime\python.exe", @"runtime\python\python.exe" })
            {
                var candidate = Path.Combine(Root, part);
                if (File.Exists(candidate)) return candidate;
            }
            return "";
        }
    }

    // True when the shell runs as `<root>\App\ZalbeTia.exe` -- the
    // released build -- and false when it runs from a checkout. The choice is
    // made once, so a checkout can never write through the install folder.
    public static bool Released { get; } =
        string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/'),
                      Path.Combine(Root, "App"), StringComparison.OrdinalIgnoreCase);

    // Where the shell keeps its own state: per-window sessions and the saved
    // window size. Under the install only when that copy is running -- the
    // installer writes this folder admin-only, so a checkout or an unpacked
    // test copy beside it must keep its state next to its own exe, where it
    // can write.
    public static string Runtime => Released
        ? Path.Combine(Root, "._runtime")
        : Path.Combine(AppContext.BaseDirectory, "._runtime");

    // Diagnostics the shell allocates for itself (its own logging); the
    // running tools keep their own under Data.Logs of the same install.
    public static string Logs => Released
        ? Path.Combine(Root, "logs")
        : Path.Combine(AppContext.BaseDirectory, "logs");

    // One folder per window, so a second copy cannot delete the state the
    // first one is waiting on. It goes when the window closes.
    public static string Session
    {
        get
        {
            // Reading the property creates the folder every time, so a caller always gets a
            // directory that exists. CreateDirectory does nothing when the folder is already
            // there.
            var path = Path.Combine(Runtime, "window-" + Environment.ProcessId);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static void DropSession()
    {
        // Every failure is swallowed, including a folder that is already gone or a file still held
        // open, so closing a window never throws here.
        try { Directory.Delete(Path.Combine(Runtime, "window-" + Environment.ProcessId), true); }
        catch { }
    }

    // A window killed from outside (the debug reload does exactly that) never
    // reaches its own cleanup, so its folder would otherwise stay forever and
    // fill the drive over a debugging session. Only folders whose process is
    // gone are taken.
    public static void DropDeadSessions()
    {
        try
        {
            if (!Directory.Exists(Runtime)) return;
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var folder in Directory.GetDirectories(Runtime, "window-*"))
            {
                // Names that do not parse as a number after the window- prefix are left alone, and
                // so is this process's own folder; window-4812 gives pid 4812.
                if (!int.TryParse(Path.GetFileName(folder).AsSpan("window-".Length), out var pid) || pid == Environment.ProcessId) continue;
                // A folder survives up to a week, so its number can belong to
                // someone else's program by now. Every live window is ours, so
                // taking anything that is not this program keeps the ones
                // still running and frees the rest.
                var alive = false;
                // GetProcessById throws ArgumentException when no process has that id, which marks
                // the folder dead. Any other failure, such as access denied, counts as alive, so a
                // folder whose state is uncertain is kept.
                try
                {
                    using var other = System.Diagnostics.Process.GetProcessById(pid);
                    alive = string.Equals(other.ProcessName, self.ProcessName, StringComparison.OrdinalIgnoreCase);
                }
                catch (ArgumentException) { alive = false; }
                catch { alive = true; }
                if (!alive)
                {
                    try { Directory.Delete(folder, true); } catch { }
                }
            }
        }
        catch { }
    }

    // The install's own log folder, in both copies, for fault reports.
    public static string ProgramLogs => Path.Combine(Root, "logs");

    // The version the sources move together at, read the same way cli.py does.
    // Nothing when version.json is unreadable or holds no valid version.
    public static string Version
    {
        get
        {
            try
            {
                // Takes the first "version": "..." pair from the file text without parsing the
                // JSON. A missing key gives an empty value, which the check below turns into null.
                var match = Regex.Match(File.ReadAllText(Path.Combine(Config, "version.json")), "\"version\"\\s*:\\s*\"([^\"]+)\"");
                var value = match.Success ? match.Groups[1].Value : "";
                // Accepts three dot-separated numbers with an optional -tag or +tag suffix; two
                // numbers or free text return null.
                return Regex.IsMatch(value, @"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z.-]+)?$") ? value : null;
            }
            catch { return null; }
        }
    }

    // Neighbouring tools and file names come as paths relative to the
    // portable root. Dropped or typed values may also be relative to the
    // process folder, a checkout, or Windows path syntax, so normalize them
    // before process start or atomic-replace targeting depend on the current
    // working directory.
    public static string Full(string path)
    {
        // Surrounding spaces and quote marks are stripped, so a pasted quoted path loses its
        // quotes; null and blank input both return empty.
        var value = (path ?? "").Trim().Trim('"').Trim();
        if (value.Length == 0) return "";
        // If variable expansion or GetFullPath throws on malformed input, the trimmed text comes
        // back unchanged instead of failing.
        try
        {
            value = Environment.ExpandEnvironmentVariables(value);
            // Relative input is anchored at Root, not at the working directory: tools\a.py becomes
            // <root>\tools\a.py.
            var full = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(Root, value));
            // A drive root keeps its own slash; removing it would make the path relative to that drive.
            return full.Length > (Path.GetPathRoot(full)?.Length ?? 0) ? full.TrimEnd('\\', '/') : full;
        }
        catch { return value; }
    }

    // Neighbouring tools and file names come as paths relative to the portable
    // root; showing `product\x.py` is enough and shorter, and drag and drop or
    // a pasted path still works because Args takes that form directly.
    public static string Short(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The trailing backslash stops a sibling folder such as <root>2 from matching.
            // <root>\product\x.py becomes product\x.py, while the root itself or anything outside
            // it comes back absolute.
            var prefix = Root.TrimEnd('\\') + "\\";
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full[prefix.Length..] : full;
        }
        catch { return path; }
    }
}
