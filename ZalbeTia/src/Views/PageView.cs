/*
 * One page as the window shows it: its Values on the form server and the Form drawn from them,
 * in a scroller of its own that the window puts into PageHost. A page that did not open on the
 * server has nothing to show. Rebuild draws the form again from the values (after Reshaped, a
 * language or a theme); the scroller stays, so the window keeps the same control.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using ZalbeTia.Core;
using Page = ZalbeTia.Core.Page;

namespace ZalbeTia.Views;

public sealed class PageView
{
    readonly ScrollViewer _scroll = new()
    {
        Padding = new Thickness(12, 10, 14, 12),
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// rebuild: what the window does when the values change shape (it posts a Rebuild).
    public PageView(FormServer server, Page page, Action rebuild)
    {
        Values = new Values(server, page);
        Form = new Form(Values, rebuild);
    }

    /// Whether the page opened on the form server.
    public bool Opened { get; private set; }

    public Values Values { get; }

    public Form Form { get; }

    /// What PageHost shows.
    public Control Control => _scroll;

    /// Open the page with the answers stored for it and draw it.
    public bool Open(JsonObject? stored)
    {
        Opened = Values.Open(stored);
        if (Opened) Rebuild();
        return Opened;
    }

    /// Draw the form again from the values.
    public void Rebuild()
    {
        Form.Forget();
        _scroll.Content = Form.Build(Values.Page.Node);
    }

    /// Let the page go.
    public void Detach() => Form.Detach();
}
