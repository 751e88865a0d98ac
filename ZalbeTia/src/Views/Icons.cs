/*
 * The program's icons: line drawings from the Lucide set (lucide-static, ISC), one path-data string
 * per name in Assets/icons.json, read once. Each is drawn in a 24 by 24 frame with round ends, in
 * the ink of whatever holds it (the icon style in App.axaml). Brand marks have no art here.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZalbeTia.Views;

public static class Icons
{
    /// <summary>Every icon's shape by its Lucide name.</summary>
    static readonly Lazy<Dictionary<string, Geometry>> Shapes = new(() =>
    {
        using var stream = AssetLoader.Open(new Uri("avares://ZalbeTia/Assets/icons.json"));
        // The two bare moves span the whole frame, so that stretched to its box every icon keeps
        // its place and size in the frame instead of filling the box with its own ink.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!
            .ToDictionary(pair => pair.Key, pair => Geometry.Parse("M0 0M24 24" + pair.Value));
    });

    /// <summary>The names there is a shape for.</summary>
    internal static IEnumerable<string> Names => Shapes.Value.Keys;

    /// <summary>The shape of a name; an unknown name draws nothing rather than fail.</summary>
    internal static Geometry? Shape(string name) => Shapes.Value.GetValueOrDefault(name);

    /// <summary>A brand's mark for a component badge. There is no brand art: the badge shows its caption.</summary>
    public static Path? Mark(string? name, double size) => null;

    /// <summary>The named icon drawn, at the icon size, in its holder's ink.</summary>
    public static Control Sign(string name) => new Path { Classes = { "icon" }, Tag = name, Data = Shape(name) };
}
