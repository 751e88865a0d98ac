using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Documents;

namespace ZalbeTia.Views
{
    /// <summary>
    /// Paints the live status line with its tokens lit in place: the download's percentage, its
    /// size, its speed and its ETA each stand out on their own, the rest of the line stays plain.
    /// </summary>
    public static class LiveLine
    {
        /// <summary>
        /// Matches, in order of preference: a "done / total" ratio (each side with an optional
        /// unit, so "0.7 GiB/1.2 GiB" lights the whole figure), a speed such as "5.12 KiB/s",
        /// a percentage, "ETA" followed by a time, a lone size, and the " · " separator.
        /// </summary>
        private static readonly Regex Parts = new Regex(
            @"(?<![\w.,])(?<done>\d+(?:[.,]\d+)?(?:\s*[KMGT]?i?B)?)(?<slash>\s*/\s*)(?<total>\d+(?:[.,]\d+)?(?:\s*[KMGT]?i?B)?)(?![\w/.,])" +
            @"|(?<![\w.,])(?<speed>\d+(?:[.,]\d+)?\s*[A-Za-z]+/s)(?!\w)" +
            @"|(?<![\w.,])(?<percent>\d{1,3}(?:[.,]\d+)?%)" +
            @"|(?<eta>ETA)(?<gap>\s+)(?<left>\d+(?::\d\d){1,2})(?![\d:])" +
            @"|(?<![\w.,])(?<size>\d+(?:[.,]\d+)?\s*[KMGT]?i?B)(?![\w/])" +
            @"|(?<dot> · )",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>The label a job names itself with up front: "Download: X", "Rendering: X".</summary>
        private static readonly Regex Label = new Regex(@"^[^:·]{1,40}:\s", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static void Paint(TextBlock block, string text)
        {
            var inlines = block.Inlines ??= new InlineCollection();
            inlines.Clear();

            // The leading label is painted quiet.
            var at = 0;
            var label = Label.Match(text);
            if (label.Success)
            {
                Append(label.Value, "LogMuted", inlines);
                at = label.Length;
            }

            foreach (Match part in Parts.Matches(text, at))
            {
                Append(text[at..part.Index], "LogPlain", inlines);
                if (part.Groups["total"].Success)
                {
                    Append(part.Groups["done"].Value, "LiveDone", inlines);
                    Append(part.Groups["slash"].Value, "LogMuted", inlines);
                    Append(part.Groups["total"].Value, "LiveTotal", inlines);
                }
                else if (part.Groups["speed"].Success)
                {
                    Append(part.Value, "LiveSpeed", inlines);
                }
                else if (part.Groups["percent"].Success)
                {
                    Append(part.Value, "LivePercent", inlines);
                }
                else if (part.Groups["left"].Success)
                {
                    // "ETA" goes into the same muted run as the gap, so the number is the whole run.
                    Append(part.Groups["eta"].Value + part.Groups["gap"].Value, "LogMuted", inlines);
                    Append(part.Groups["left"].Value, "LiveEta", inlines);
                }
                else if (part.Groups["size"].Success)
                {
                    Append(part.Value, "LiveDone", inlines);
                }
                else
                {
                    Append(part.Value, "LogMuted", inlines);
                }
                at = part.Index + part.Length;
            }
            Append(text[at..], "LogPlain", inlines);
        }

        /// <summary>A line that carries no statistics - a route taken, a phase - is quiet all over.</summary>
        public static void Quiet(TextBlock block, string text)
        {
            var inlines = block.Inlines ??= new InlineCollection();
            inlines.Clear();
            inlines.Add(new Run(text) { Foreground = App.Ink("LogMuted") });
        }

        private static void Append(string piece, string key, InlineCollection into)
        {
            if (piece.Length > 0)
            {
                into.Add(new Run(piece) { Foreground = App.Ink(key) });
            }
        }
    }
}
