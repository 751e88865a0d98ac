using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalbeTia.Core;

/// <summary> The app's stored settings, kept as JSON. JSON numbers are doubles. </summary>
public sealed class Settings
{
    /// <summary> The usual size of a log's type, in points. </summary>
    public const double UsualLogSize = 10.5;

    public string Look { get; set; } = "codedark";
    public string Lang { get; set; } = "";
    public string UiFont { get; set; } = "";
    public string LogFont { get; set; } = "";
    /// <summary> Size of a log's type, in points. </summary>
    public double LogSize { get; set; } = UsualLogSize;

    /// <summary> UI zoom, steps of 0.5: -1 smaller, 0 usual, 2 larger. </summary>
    public double UiShift { get; set; }
    public string TargetFolder { get; set; } = "";
    public string SourceFolder { get; set; } = "";
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary> Width of the Journal pane. </summary>
    public double JournalWidth { get; set; }
    /// <summary>Stored state of each form, by name.</summary>
    public Dictionary<string, JsonObject> Forms { get; set; } = new();

    /// <summary>"ru" or "en": the chosen language, or the system's when none is chosen; any other language is English.</summary>
    [JsonIgnore]
    public string LanguageInUse => Lang switch
    {
        "ru" => "ru",
        "en" => "en",
        _ when string.Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) => "ru",
        _ => "en",
    };

    public static string FilePath => Paths.Released
        ? System.IO.Path.Combine(Paths.Config, "window_settings.json")
        : System.IO.Path.Combine(AppContext.BaseDirectory, "window_settings.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Read the stored settings. A broken or unreadable file gives the defaults rather than an error; unknown or out-of-range values are reset.</summary>
    public static Settings Load()
    {
        Settings? s = null;
        try { if (System.IO.File.Exists(FilePath)) s = JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(FilePath, System.Text.Encoding.UTF8), Json); }
        catch { }
        s ??= new Settings();
        if (s.Look is not ("vault" or "dark" or "codedark" or "light")) s.Look = "codedark";
        s.Lang ??= ""; s.UiFont ??= ""; s.LogFont ??= ""; s.TargetFolder ??= ""; s.SourceFolder ??= ""; s.Forms ??= new Dictionary<string, JsonObject>();
        s.UiShift = Math.Clamp(Math.Round(s.UiShift * 2) / 2, -1, 2);  // off-grid or corrupt file: back to the nearest step, inside the range
        if (!(s.LogSize >= 9 && s.LogSize <= 14)) s.LogSize = UsualLogSize;
        return s;
    }

    /// <summary>Write to a temp file then move it over the real one: a crash mid-write must not leave an empty or half file behind.</summary>
    public void Save()
    {
        var tmp = FilePath + ".tmp";
        try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!); System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false)); System.IO.File.Move(tmp, FilePath, overwrite: true); }
        catch { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } }
    }
}
