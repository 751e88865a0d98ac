using Avalonia;

namespace ZalbeTia;

public partial class MainWindow
{
    static PixelPoint OffScreen => new(-32000, -32000);
    void ToggleSheet(string sheet) => throw new NotImplementedException("issue 8");
    void FillSheet() { }
    void LoadComponents(bool fresh) { }
    static string? MarkOf(string id, string brand) => null;
}
