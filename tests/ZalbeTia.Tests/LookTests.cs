/*
 * The looks and the parts every screen uses: the four palettes follow the theme variant, icons
 * draw, the even panels share out their width, a switch wears its tone, the one-window claim and
 * the yes/no question, markers on the pixel grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZalbeTia.Core;
using ZalbeTia.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace ZalbeTia.Tests;

public class LookTests
{
    /// <summary>
    /// The four look names passed to App.Variant; the first test expects each of them to give a
    /// different AppBg colour.
    /// </summary>
    static readonly string[] Looks = ["codedark", "vault", "dark", "light"];

    /// <summary>The brush keys the code asks for by name (GAPS list (a)).</summary>
    static readonly string[] Inks = ["AppBg", "TextMain", "PanelBg", "SepInk", "Quasar", "BorderSoft", "LogPlain", "LogMuted",
        "LogHead", "LogGood", "LogWarn", "LogBad", "LiveDone", "LiveTotal", "LiveSpeed", "LivePercent", "LiveEta"];

    [AvaloniaFact]
    public void Each_look_has_every_ink_of_its_own_and_dresses_the_fluent_controls()
    {
        var app = Application.Current!;
        var grounds = new HashSet<Color>();
        foreach (var look in Looks)
        {
            // Setting the requested variant switches the palette that App.Ink reads from.
            app.RequestedThemeVariant = App.Variant(look);
            foreach (var key in Inks) Assert.True(App.Ink(key) is ISolidColorBrush, $"{look}: {key}");
            // grounds collects each look's AppBg colour, and the count of 4 at the end proves that
            // no two looks share a background.
            grounds.Add(((ISolidColorBrush)App.Ink("AppBg")!).Color);
            // A plain button takes the look's button ground, and what the look leaves out comes from Fluent.
            Assert.True(app.TryGetResource("ButtonBackground", app.ActualThemeVariant, out var button) && button == App.Ink("BtnBg"), look);
            Assert.True(app.TryGetResource("SystemControlForegroundBaseHighBrush", app.ActualThemeVariant, out _), look);
        }
        Assert.Equal(4, grounds.Count);
        app.RequestedThemeVariant = App.Variant("codedark");
        // SetSizes(1, 12) must give a card font of 12.5 and a log font of 12.
        App.SetSizes(1, 12);
        Assert.Equal((12.5, 12d), (App.SizeOf("FontCard", 0), App.SizeOf("FontLog", 0)));
        // Sizes go back to 0 and the usual log size so that later tests start from the defaults.
        App.SetSizes(0, Settings.UsualLogSize);
    }

    [AvaloniaFact]
    public void Icons_draw_by_tag_and_by_sign_in_the_whole_frame()
    {
        // A Path that carries an icon name in Tag and the icon class must get Data and Stroke once
        // it is shown, with no call to Icons.
        var tagged = new Path { Tag = "folder-open", Classes = { "icon" } };
        var window = new Window { Content = new Button { Content = new StackPanel { Children = { tagged, Icons.Sign("chevron-up") } } } };
        window.Show();
        Assert.NotNull(tagged.Data);
        Assert.NotNull(tagged.Stroke);
        // Every listed name must give geometry whose bounds are exactly 0,0,24,24, so each shape
        // fills the whole frame.
        foreach (var name in new[] { "sun", "undo-2", "folder", "file-image", "history", "pin", "folder-open", "copy", "eraser",
            "maximize-2", "file", "play", "x", "list", "scan-search", "corner-up-left", "file-text", "file-stack", "settings",
            "square", "clipboard-paste", "chevron-left", "chevron-right", "audio-lines", "film", "plus", "chevron-up", "chevron-down" })
            Assert.Equal(new Rect(0, 0, 24, 24), Icons.Shape(name)?.Bounds);
        window.Close();
    }

    [AvaloniaFact]
    public void EvenRow_gives_every_tab_the_widest_width_and_squeezes_them_evenly()
    {
        // The widest child is 100, so unconstrained the row is 3 × 100 + 2 × 6 = 312; at 150 each
        // tab gets (150 − 12) / 3 = 46 and the third starts at 2 × (46 + 6) = 104.
        var row = new EvenRow { Spacing = 6 };
        foreach (var width in new[] { 40, 100, 60 }) row.Children.Add(new Border { Child = new Border { Width = width, Height = 20 } });
        row.Measure(Size.Infinity);
        Assert.Equal(312, row.DesiredSize.Width);
        row.Measure(new Size(150, 30));
        row.Arrange(new Rect(0, 0, 150, 30));
        Assert.All(row.Children, tab => Assert.Equal(46, tab.Bounds.Width));
        Assert.Equal(104, row.Children[2].Bounds.X);
    }

    [AvaloniaFact]
    public void EvenWrap_shares_the_line_in_even_columns_and_wraps_the_rest()
    {
        // The widest MinWidth is 80, so 270 fits 3 columns of 90; the five cells take two rows of
        // 20, which makes a height of 40, and the fifth lands at column 1 of row 1, at (90, 20).
        var wrap = new EvenWrap();
        foreach (var width in new[] { 50, 80, 60, 70, 55 })
            wrap.Children.Add(new Border { MinWidth = width, Height = 20, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch });
        wrap.Measure(new Size(270, 500));
        wrap.Arrange(new Rect(0, 0, 270, 500));
        Assert.Equal(40, wrap.DesiredSize.Height);
        Assert.All(wrap.Children, cell => Assert.Equal(90, cell.Bounds.Width));
        Assert.Equal(new Point(90, 20), wrap.Children[4].Bounds.Position);
    }

    [AvaloniaFact]
    public void A_checked_switch_wears_its_tone_and_no_tone_leaves_it_alone()
    {
        var toned = new ToggleButton { Content = "a" };
        var plain = new ToggleButton { Content = "b" };
        // An empty tone must leave the button's Resources untouched.
        ChoiceTones.Wear(toned, "lossy");
        ChoiceTones.Wear(plain, "");
        var window = new Window { Content = new StackPanel { Children = { toned, plain } } };
        window.Show();
        toned.IsChecked = true;
        // RunJobs lets the checked state reach the template before the presenter's Background is
        // read; it must be the same brush that Tones.Of gives for lossy.
        Dispatcher.UIThread.RunJobs();
        var presenter = toned.GetVisualDescendants().OfType<ContentPresenter>().First();
        Assert.Same(Tones.Of("lossy").WashOn, presenter.Background);
        Assert.Empty(plain.Resources);
        window.Close();
    }

    [Fact]
    public void A_second_claim_steps_aside()
    {
        // A random name keeps this claim from meeting any other; the second claim on the same name
        // must fail.
        var name = "ZalbeTiaTest" + Guid.NewGuid().ToString("N");
        Assert.True(OneWindow.Claim(name));
        Assert.False(OneWindow.Claim(name));
    }

    [AvaloniaFact]
    public void Only_yes_answers_yes()
    {
        var owner = new Window();
        owner.Show();
        foreach (var yes in new[] { true, false })
        {
            // Each answer is tried in turn: the dialog is the owner's newest owned window, its
            // buttons carry true or false in Tag, and the task must end with the Tag of the button
            // pressed.
            var asked = AskDialog.Ask(owner, "t", "q");
            Dispatcher.UIThread.RunJobs();
            Assert.False(asked.IsFaulted, asked.Exception?.ToString());
            var box = owner.OwnedWindows.Last();
            var button = box.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, yes));
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(yes, asked.Result);
        }
        owner.Close();
    }

    /// <summary>A marker alone in its line is sized and placed; one beside a word is left to the word's Watch alone.</summary>
    [AvaloniaFact]
    public void PixelGrid_places_a_lone_marker_and_leaves_a_worded_one_to_its_word()
    {
        Border lone = new(), worded = new();
        var word = new TextBlock { Text = "Ок" };
        // lone is alone in its button's row, while worded shares a row with a word registered
        // through PixelGrid.Word.
        PixelGrid.Marker(lone, 12);
        PixelGrid.Marker(worded, 12);
        PixelGrid.Word(word);
        var window = new Window { Content = new StackPanel { Children = {
            new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { lone } } },
            new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { worded, word } } } } } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The report must list lone with a square, positive size, and must list worded exactly
        // once, with word as its Word.
        Assert.Contains(PixelGrid.Report(), placed => placed.Markers.Any(m => m.Item == lone));
        Assert.True(lone.Width > 0 && lone.Height == lone.Width, $"{lone.Width} x {lone.Height}");
        Assert.Same(word, Assert.Single(PixelGrid.Report(), placed => placed.Markers.Any(m => m.Item == worded)).Word);
        window.Close();
    }
}
