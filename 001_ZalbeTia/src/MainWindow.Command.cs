namespace ZalbeTia;

public partial class MainWindow
{
    void WireCommand() { }
    void RunQueued() { }
}
