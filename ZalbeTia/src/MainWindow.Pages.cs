/*
 * Sections and pages from the description. The section row holds one switch per section (its name,
 * its line in the tip); the page row one switch per page of the open section, shown when there is
 * more than one. A page opens on the form server with the answers Settings.Forms kept for it, and
 * every change is kept there again. Opened pages stay cached by key and ask the server again
 * when shown (the folders may have changed meanwhile). The action bar names the page and carries
 * its run button. A reshaped page, a restarted form server or a new theme draws the open page
 * again, posted once.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Page = ZalbeTia.Core.Page;

namespace ZalbeTia;

public partial class MainWindow
{
    /// The section row from the description, then the section last open (the first at start).
    void BuildSections()
    {
        SectionRow.Children.Clear();
        SectionRow.ColumnDefinitions.Clear();
        if (_told is null) return;
        var sections = _told.Layout.Sections;
        for (var at = 0; at < sections.Count; at++)
        {
            var section = sections[at];
            var button = Switch(section.Icon, Upper(section.Name), "section_" + section.Id, section.Line, section);
            button.Classes.Add("section");
            button.Margin = new Avalonia.Thickness(0, 0, at < sections.Count - 1 ? 6 : 0, 0);
            button.Click += (_, _) => ShowSection(section);
            SectionRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, at);
            SectionRow.Children.Add(button);
        }
        if ((_section is { } held && sections.Contains(held) ? held : sections.FirstOrDefault()) is { } shown)
            ShowSection(shown);
    }

    /// A stretched switch with an icon (when named) and a caption; Tag is what it stands for.
    static ToggleButton Switch(string icon, string caption, string id, string tip, object tag)
    {
        var button = new ToggleButton
        {
            Content = icon.Length > 0 ? IconLabel(icon, caption) : new TextBlock { Text = caption },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Tag = tag,
        };
        button.Classes.Add("switch");
        AutomationProperties.SetAutomationId(button, id);
        if (tip.Length > 0) ToolTip.SetTip(button, tip);
        return button;
    }

    /// One section: its pages in the page row, and the page last open in it.
    void ShowSection(Section section)
    {
        _section = section;
        foreach (var button in SectionRow.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag == section;
        PageRow.Children.Clear();
        foreach (var page in section.Pages)
        {
            var button = Switch(page.Icon, Upper(page.Name), "page_" + page.Id, page.Node.About, page);
            button.Click += (_, _) => ShowPage(page);
            PageRow.Children.Add(button);
        }
        PageBar.IsVisible = section.Pages.Count > 1;
        var last = _lastPage.GetValueOrDefault(section.Id);
        if ((section.Pages.FirstOrDefault(page => page.Id == last) ?? section.Pages.FirstOrDefault()) is { } shown)
            ShowPage(shown);
        else
        {
            _page = null;
            _view = null;
            ActionBar.IsVisible = false;
            PageHost.Children.Clear();
        }
    }

    /// One page: its title and run button, its form opened (or taken from the cache and asked
    /// again), or the form server's trouble in the note.
    void ShowPage(Page page)
    {
        // A restarted form server no longer knows the folders.
        if (_reopen)
        {
            _reopen = false;
            TellFolders();
        }
        _page = page;
        _lastPage[page.Section?.Id ?? ""] = page.Id;
        foreach (var button in PageRow.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag == page;
        ActionBar.IsVisible = true;
        ActionTitle.Text = page.Name;
        ToolTip.SetTip(ActionTitle, page.Node.About.Length > 0 ? page.Node.About : null);
        ActionButtons.Children.Clear();
        PageHost.Children.Clear();
        CardsNote.IsVisible = false;
        if (_views.TryGetValue(page.Key, out var view))
            view.Values.Refresh();
        else
        {
            view = NewView(page);
            if (!view.Open(_settings.Forms.GetValueOrDefault(page.Key)))
            {
                _view = null;
                ShowNote(Lang.F("Страница «{0}» не открылась: {1}", page.Name, _forms.Trouble));
                return;
            }
            _views[page.Key] = view;
        }
        _view = view;
        if (page.Node.Runs)
        {
            var run = new Button { Content = IconLabel("play", Upper(page.Node.Name)), VerticalAlignment = VerticalAlignment.Center };
            run.Classes.Add("small");
            run.Classes.Set("burn", page.Node.Dangerous);
            AutomationProperties.SetAutomationId(run, "run_" + page.Node.Id);
            if (page.Node.About.Length > 0) ToolTip.SetTip(run, page.Node.About);
            run.Click += (_, _) => RunNode(page.Node, false);
            ActionButtons.Children.Add(run);
        }
        PageHost.Children.Add(view.Control);
        SayUnknown(view);
    }

    /// A page's view with the buttons beside its fields, its paste buttons and its words for the
    /// window; every change of its answers is kept in the settings.
    PageView NewView(Page page)
    {
        var view = new PageView(_forms, page, PostRebuild);
        foreach (var button in _told!.Layout.Buttons)
            if (_told.Find(button.Op) is { } node)
                view.Form.Beside[button.Beside] = (node, button.Icon, button.Words);
        view.Form.Paste = _told.Layout.Paste.ToHashSet();
        view.Form.RunBeside = node => RunNode(node, true);
        view.Form.Tell = Tell;
        view.Values.Kept += answers =>
        {
            _settings.Forms[page.Key] = answers;
            _settings.Save();
        };
        return view;
    }

    /// A field kind the form does not draw is said in the journal once.
    void SayUnknown(PageView view)
    {
        var fresh = view.Form.Unknown.Where(entry => _toldUnknown.Add(entry.Split(": ").Last())).ToList();
        if (fresh.Count > 0)
            AppendLines(fresh.Select(entry => "[GUI] " + Lang.F("окно не рисует такое поле: {0}", entry)), false);
    }

    /// The open page drawn again, once for however many calls come before it runs.
    void PostRebuild()
    {
        if (_rebuildPosted) return;
        _rebuildPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            // A restarted form server is told the folders again; the open page asks anew.
            if (_reopen)
            {
                _reopen = false;
                TellFolders();
            }
            _rebuildPosted = false;
            if (_view is not { } view) return;
            view.Rebuild();
            SayUnknown(view);
        }, DispatcherPriority.Background);
    }

    /// Every field of the page back to the program's value.
    void ResetPage(PageView view)
    {
        if (view.Values.Request("reset", new JsonObject()) is { } answer
            && answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            Tell("Поля страницы возвращены к значениям программы.");
        else
            Tell(Lang.F("Страница не вернулась к умолчаниям: {0}", _forms.Trouble), true);
    }

    /// Cached pages dropped: they are opened anew when next shown.
    void ForgetPages()
    {
        foreach (var view in _views.Values)
            view.Detach();
        _views.Clear();
        _view = null;
        PageHost.Children.Clear();
    }

    /// The pages carry theme colours as literals: the open one is drawn again once the theme has
    /// taken hold, the others when next opened.
    void OutdateAll()
    {
        foreach (var (key, view) in _views.Where(pair => pair.Value != _view).ToList())
        {
            view.Detach();
            _views.Remove(key);
        }
        PostRebuild();
    }
}
