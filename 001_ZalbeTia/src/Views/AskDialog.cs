using Avalonia.Controls;

namespace ZalbeTia.Views;

public static class AskDialog
{
    public static Task<bool> Ask(Window owner, string title, string text) => throw new NotImplementedException("issue 2");
    public static Task Ok(Window owner, string title, string text) => throw new NotImplementedException("issue 2");
}
