using ZalbeTia.Core;

namespace ZalbeTia.Views;

public sealed class PageView
{
    public bool Opened { get; }
    public Values Values { get; } = null!;
}
