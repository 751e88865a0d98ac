/*
 * Sorts a log line into a tone by its leading text and names the resource that draws each tone. Of
 * checks the "===== " banners first, then the bracketed prefixes; Key maps the result to a
 * resource key and falls back to "LogPlain".
 */
using System.Text.RegularExpressions;

namespace ZalbeTia.Core;

/// <summary>
/// Какой тон у строки лога - по её стабильному префиксу.
/// </summary>
public static class LogTones
{
    /// <summary>
    /// The error prefix needs its trailing space, so "[ERR] disk" is Bad while "[ERR]disk" falls
    /// through to Plain.
    /// </summary>
    private static readonly Regex Bad = new(@"^\[ERR\] |^\[GUI ERROR\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Good = new(@"^\[OK\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The GUI's own lines: one step quieter than the text.
    private static readonly Regex Muted = new(@"^\[GUI\]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static LogTone Of(string line)
    {
        // Only the end is trimmed, so "[OK]\r" still matches, but "  [OK]" stays Plain because
        // every pattern is anchored at the start.
        var text = line.TrimEnd();
        if (text.Trim().Length == 0) return LogTone.Plain;
        if (text.StartsWith("===== ", StringComparison.Ordinal))
        {
            if (text.StartsWith("===== OK:", StringComparison.Ordinal)) return LogTone.Good;
            if (text.StartsWith("===== FAILED:", StringComparison.Ordinal)) return LogTone.Bad;
            if (text.StartsWith("===== STOPPED:", StringComparison.Ordinal)) return LogTone.Warn;
            // Any other banner, such as "===== build", is a heading.
            return LogTone.Head;
        }
        if (Bad.IsMatch(text)) return LogTone.Bad;
        if (Good.IsMatch(text)) return LogTone.Good;
        if (Muted.IsMatch(text)) return LogTone.Muted;
        return LogTone.Plain;
    }

    /// <summary>
    /// Какой ресурс отдавать строке с этим тоном.
    /// </summary>
    public static string Key(LogTone tone) => tone switch
    {
        LogTone.Muted => "LogMuted",
        LogTone.Head => "LogHead",
        LogTone.Good => "LogGood",
        LogTone.Warn => "LogWarn",
        LogTone.Bad => "LogBad",
        _ => "LogPlain",
    };
}
