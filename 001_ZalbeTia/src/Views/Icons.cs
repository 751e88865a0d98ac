using Avalonia.Controls;

namespace ZalbeTia.Views;

public static class Icons
{
    public static Avalonia.Controls.Shapes.Path? Mark(string? name, double size) => null;
    public static Control Sign(string name) => new Avalonia.Controls.Shapes.Path { Tag = name, Classes = { "icon" } };
}
