using ZalbeTia.Views;

namespace ZalbeTia;

public partial class MainWindow
{
    void ResetPage(PageView view) => throw new NotImplementedException("issue 4");
    void ForgetPages() { }
    void BuildSections() { }
    void OutdateAll() { }
}
