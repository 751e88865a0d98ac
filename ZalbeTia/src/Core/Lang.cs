using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace ZalbeTia.Core;

/// <summary>
/// The Russian→translation table. All visible text of the program is in Russian
/// in the source; a switch to English or German translates it as it is drawn on
/// screen. Text without a table entry stays as it is.
/// </summary>
public static class Lang
{
    /// <summary>Какой язык сейчас.</summary>
    public static string Code { get; private set; } = "ru";

    public static event Action? Changed;

    private static readonly Dictionary<string, (string En, string De)> Exact = new();
    private static readonly List<Template> Templates = new();
    private static bool _loaded;

    // Run the GUI with BRITEREL_I18N_MISSES set to a path: every Russian text
    // without a translation is appended to that file.
    private static readonly string? Misses = Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Source, string Translated)>> Seen = new();

    private sealed record Template(System.Text.RegularExpressions.Regex Pattern, string En, string De);

    public static void Set(string code)
    {
        Code = code is "en" or "de" ? code : "ru";
        Changed?.Invoke();
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;

        var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
        if (!File.Exists(path)) return;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                var en = property.Value.TryGetProperty("en", out var e) ? e.GetString() ?? property.Name : property.Name;
                var de = property.Value.TryGetProperty("de", out var d) ? d.GetString() ?? en : en;

                // A key with {N} in it is a template that carries runtime values.
                if (System.Text.RegularExpressions.Regex.IsMatch(property.Name, @"\{\d+\}"))
                {
                    var parts = System.Text.RegularExpressions.Regex.Split(property.Name, @"\{\d+\}")
                        .Select(System.Text.RegularExpressions.Regex.Escape).ToArray();
                    var pattern = "^" + parts[0];
                    for (var i = 1; i < parts.Length; i++)
                        pattern += (i == 1 ? "(.+)" : "(.+?)") + parts[i];
                    pattern += "$";

                    // Singleline + anchored: a long text spanning several lines
                    // still matches as one template.
                    Templates.Add(new Template(new System.Text.RegularExpressions.Regex(
                        pattern, System.Text.RegularExpressions.RegexOptions.Singleline), en, de));
                }
                else
                {
                    Exact[property.Name] = (en, de);
                }
            }
            // Longest first, so the bare `{0}`, which would match anything, comes last.
            Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch { }
    }

    /// <summary>
    /// The one order everything is translated in: the exact entry, then the
    /// templates, longest first, then line by line.
    /// </summary>
    public static string T(string? text) => T(text, 0);

    private static string T(string? text, int depth)
    {
        if (string.IsNullOrEmpty(text) || Code is "ru") return text ?? "";
        Load();

        if (Exact.TryGetValue(text, out var pair)) return Code is "de" ? pair.De : pair.En;

        // Values and lines inside a text are translated only a few levels deep.
        if (depth < 4)
        {
            foreach (var template in Templates)
            {
                var match = template.Pattern.Match(text);
                if (match.Success)
                {
                    var values = match.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => T(g.Value, depth + 1)).ToArray();
                    try { return string.Format(Code is "de" ? template.De : template.En, values); } catch { return text; }
                }
            }

            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
        }

        // Only what IS Russian, and only the whole text, goes to the worklist.
        if (depth == 0 && Misses is not null && text.Any(IsCyrillic))
            try { File.AppendAllText(Misses, text.Replace("\n", "⏎") + Environment.NewLine); } catch { }
        return text;
    }

    public static string F(string format, params object[] args)
        => string.Format(T(format), args);

    /// <summary>
    /// Переводит одно свойство, запоминая, откуда пришёл текст и что
    /// получилось, чтобы повторный проход не переводил уже переведённое.
    /// </summary>
    private static string? Translate(AvaloniaObject owner, string property, string current)
    {
        var remembered = Seen.GetOrCreateValue(owner);
        // Если свойство всё ещё держит наш перевод, источник - запомненный текст.
        var source = remembered.TryGetValue(property, out var seen) && seen.Translated == current ? seen.Source : current;

        // Текст без кириллицы, которого мы ещё не трогали, переводить нечего.
        if (!remembered.ContainsKey(property) && !source.Any(IsCyrillic)) return null;

        var translated = T(source);
        remembered[property] = (source, translated);
        return translated;
    }

    private static bool IsCyrillic(char ch) => ch is >= 'А' and <= 'я' or 'Ё' or 'ё';

    /// <summary>
    /// Walks the whole window and translates everything that's visible: the
    /// text of TextBlocks, menu headers, string contents, placeholders and tooltips.
    /// </summary>
    public static void Walk(ILogical root)
    {
        foreach (var node in root.GetSelfAndLogicalDescendants())
        {
            if (node is not Control control) continue;
            // Combo box items and everything inside them are left alone.
            if (control.FindLogicalAncestorOfType<ComboBoxItem>() is not null || control is ComboBoxItem) continue;
            switch (control)
            {
                case TextBlock block when block.Text is { } text:
                    {
                        var translated = Translate(block, "Text", text);
                        if (translated is not null && translated != text) block.Text = translated;
                        break;
                    }
                case MenuItem item when item.Header is string header:
                    {
                        var translated = Translate(item, "Header", header);
                        if (translated is not null && translated != header) item.Header = translated;
                        break;
                    }
                case ContentControl labelled when labelled.Content is string content:
                    {
                        var translated = Translate(labelled, "Content", content);
                        if (translated is not null && translated != content) labelled.Content = translated;
                        break;
                    }
            }

            if (control is TextBox box && box.PlaceholderText is { } placeholder)
            {
                var translated = Translate(box, "Placeholder", placeholder);
                if (translated is not null) box.PlaceholderText = translated;
            }

            if (control is ComboBox list && list.PlaceholderText is { } listPlaceholder)
            {
                var translated = Translate(list, "Placeholder", listPlaceholder);
                if (translated is not null) list.PlaceholderText = translated;
            }

            if (ToolTip.GetTip(control) is string tip)
            {
                var translated = Translate(control, "Tip", tip);
                if (translated is not null) ToolTip.SetTip(control, translated);
            }
        }
    }
}
