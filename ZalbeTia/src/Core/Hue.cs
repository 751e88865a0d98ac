using Avalonia.Media;

namespace ZalbeTia.Core;

/// <summary>
/// A key's display tone: its own color, if it has one, and its bold, underline and faint flags.
/// </summary>
public readonly record struct Hue(string Key, Color? Own, bool Bold, bool Underline, bool Faint = false);
