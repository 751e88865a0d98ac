/*
 * Gives toolbar boxes their accent brushes for a tone name, caching them per tone. Of clears the
 * cache when the application's theme variant object differs from the one the cache was built for,
 * and Make fills one entry. Make blends the tone's accent with theme resource colors, and each
 * resource falls back to a fixed hex color when it is missing or is not a solid brush.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using System.Collections.Generic;

namespace ZalbeTia.Views;

/// <summary>
/// Accent tones for toolbar boxes, keyed by tone name. The brushes of each tone are built once and rebuilt when the theme variant changes.
/// </summary>
public static class Tones
{
    /// <summary>
    /// Rim and Wash come in normal, pointer-over and on states.
    /// </summary>
    public sealed record Look(IBrush Rim, IBrush RimOver, IBrush RimOn, IBrush Wash, IBrush WashOver, IBrush WashOn, IBrush BoxRim, IBrush Box, IBrush Fill, IBrush FillRim, IBrush Ink);

    static readonly Dictionary<string, string> Accents = new() { ["utility"] = "#9fa36e", ["default"] = "#7f91a5", ["plain"] = "#7f91a5", ["copy"] = "#22c55e", ["uncompressed"] = "#22c55e", ["lossless"] = "#38bdf8", ["lossy"] = "#f97316" };
    /// <summary>
    /// Outer key is the tone name, inner key the brush name that Of reads back.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, IBrush>> Made = [];

    static Avalonia.Styling.ThemeVariant _madeFor;

    /// <summary>
    /// Linear per-channel blend that gives share of a and the rest of b, truncated to a byte:
    /// channels 200 and 100 with share 0.2 give 40 + 80 = 120. Alpha is dropped, so the result is
    /// opaque.
    /// </summary>
    static Color Mix(Color a, double share, Color b) => Color.FromRgb((byte) (a.R * share + b.R * (1 - share)), (byte) (a.G * share + b.G * (1 - share)), (byte) (a.B * share + b.B * (1 - share)));
    /// <summary>
    /// Composites a translucent color onto a ground by its alpha: alpha 255 gives the veil itself,
    /// and alpha 0 gives the ground.
    /// </summary>
    static Color Over(Color veil, Color ground) =>
        Mix(veil, veil.A / 255.0, ground);
    static Color Theme(string key, string fallback)
    {
        Application app = Application.Current;

        if (app is not null && app.TryGetResource(key, app.ActualThemeVariant, out object value) && value is ISolidColorBrush b) return b.Color;
        
        return Color.Parse(fallback);
    }

    public static Look Of(string tone)
    {
        ThemeVariant key = Application.Current?.ActualThemeVariant;

        // Compared by reference; with no application, a null key matches the initial null, so the
        // cache is kept.
        if (!ReferenceEquals(key, _madeFor)) { Made.Clear(); _madeFor = key; }
        
        if (!Made.TryGetValue(tone, out Dictionary<string, IBrush> have)) Made[tone] = have = Make(tone);
        
        // Each call returns a new Look, but its brushes are the cached ones shared by every caller
        // for this tone and theme.
        return new Look(have["ToneRim"], have["ToneRimOver"], have["ToneRimOn"], have["ToneWash"], have["ToneWashOver"], have["ToneWashOn"], have["ToneBoxRim"], have["ToneBox"], have["ToneFill"], have["ToneFillRim"], have["ToneInk"]);
    }

    /// <summary>
    /// Builds the brushes of one tone from its accent and the current theme's colors.
    /// </summary>
    static Dictionary<string, IBrush> Make(string tone)
    {
        Dictionary<string, IBrush> all = [];
 
        // Unknown tone names take the default accent.
        Color accent = Color.Parse(Accents.TryGetValue(tone, out string a) ? a : Accents["default"]);

        // Ink is the separator color composited onto the panel, then blended 20% with 80% panel,
        // giving a faint line color.
        Color paper = Theme("PanelBg", "#0e1114"), ink = Mix(Over(Theme("SepInk", "#2a343a"), paper), 0.2, paper);
        // Only "plain" takes the steel branch; "default" has the same accent but goes through the
        // accent formulas.
        bool defaultTone = tone == "plain";
        Color steel = Theme("Quasar", "#58a6ff");
        all["ToneRim"] = new SolidColorBrush(defaultTone ? ink : Mix(accent, 0.07, ink));
        all["ToneRimOver"] = new SolidColorBrush(defaultTone ? Mix(steel, 0.30, ink) : Mix(accent, 0.32, ink));
        all["ToneRimOn"] = new SolidColorBrush(defaultTone ? Mix(steel, 0.92, Colors.White) : Mix(accent, 0.70, ink));
        all["ToneWash"] = new SolidColorBrush(defaultTone ? paper : Mix(accent, 0.045, paper));
        all["ToneWashOver"] = new SolidColorBrush(defaultTone ? paper : Mix(accent, 0.10, paper));
        all["ToneWashOn"] = new SolidColorBrush(defaultTone ? Mix(steel, 0.38, paper) : Mix(accent, 0.13, paper));
        // The box and fill brushes use the same blend for all tones; only the tint differs.
        Color tint = defaultTone ? steel : accent;
        all["ToneBoxRim"] = new SolidColorBrush(Mix(tint, 0.80, ink));
        all["ToneBox"] = new SolidColorBrush(Mix(tint, 0.12, paper));
        all["ToneFill"] = new SolidColorBrush(Mix(tint, 0.74, paper));
        all["ToneFillRim"] = new SolidColorBrush(Mix(tint, 0.88, Colors.White));
        // The same for every tone.
        all["ToneInk"] = new SolidColorBrush(Theme("TextMain", "#edf2f4"));
        
        return all;
    }
}
