using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace ZalbeTia.Views;

public sealed class EvenRow : StackPanel { public EvenRow() { Orientation = Avalonia.Layout.Orientation.Horizontal; } }
public sealed class EvenWrap : WrapPanel { }
public static class ChoiceTones { public static void Wear(ToggleButton button, string tone) { } }
