using Avalonia.Controls;

namespace ZalbeTia;

public partial class MainWindow
{
    void TogglePin(bool source) => throw new NotImplementedException("issue 6");
    void ListSource() => throw new NotImplementedException("issue 6");
    void MoveToSource() => throw new NotImplementedException("issue 6");
    void ClearFolders(bool source, bool target) => throw new NotImplementedException("issue 6");
    void ShowPins() { }
    Control HistoryList(bool source, Flyout flyout) => throw new NotImplementedException("issue 6");
}
