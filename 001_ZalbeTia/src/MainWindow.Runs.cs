using Avalonia.Controls;

namespace ZalbeTia;

public partial class MainWindow
{
    void OnOutput(string line) { }
    void OnFinished(int code) { }
    void AppendLines(IEnumerable<string> lines, bool run) { }
    void OnClosing(object? sender, WindowClosingEventArgs e) { }
    void StopRun() => throw new NotImplementedException("issue 5");
    void CopyLog() => throw new NotImplementedException("issue 5");
    void ClearLog() => throw new NotImplementedException("issue 5");
    void ToggleWide() => throw new NotImplementedException("issue 5");
    void OpenFolder(string path) => throw new NotImplementedException("issue 5");
    void ShowClock() { }
    void RunNode(Core.Node node, bool bare) => throw new NotImplementedException("issue 5");
    void BuildService() { }
    void Recolour() { }
}
