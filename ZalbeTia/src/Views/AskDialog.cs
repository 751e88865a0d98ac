/*
 * The window's two small modal boxes: Ok shows a text until it is closed (a table, so in the grid
 * font, its columns lined up), and Ask puts a yes/no question before something that cannot be
 * undone: clearing folders, moving the result into the source, a dangerous run, closing while a
 * run goes. Title and text are shown as the caller gives them, already in the window's language.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalbeTia.Core;

namespace ZalbeTia.Views;

public static class AskDialog
{
    /// <summary>
    /// A yes/no question over the owner; true only for Да. Escape or closing the box is Нет, and Enter
    /// answers nothing: the question comes before what cannot be undone.
    /// </summary>
    public static async Task<bool> Ask(Window owner, string title, string text)
    {
        var box = Box(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 },
            Choice("Да", true, enter: false, escape: false), Choice("Нет", false, enter: false, escape: true));
        return await box.ShowDialog<bool?>(owner) == true;
    }

    /// <summary>A text to read, in the grid font so a table keeps its columns, until it is closed.</summary>
    public static Task Ok(Window owner, string title, string text)
    {
        var body = new ScrollViewer
        {
            MaxHeight = 560,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new SelectableTextBlock { Text = text }.Ink(TextBlock.FontFamilyProperty, "FontGrid"),
        };
        return Box(title, body, Choice("OK", true, enter: true, escape: true)).ShowDialog(owner);
    }

    /// <summary>The box: the look's ground and type, the body, then the buttons at the right.</summary>
    static Window Box(string title, Control body, params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        row.Children.AddRange(buttons);
        var box = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 980,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Thickness(20, 18), Children = { body, row } },
        };
        box.Ink(Window.BackgroundProperty, "PanelBg").Ink(Window.ForegroundProperty, "TextMain")
            .Ink(Window.FontFamilyProperty, "FontUi").Ink(Window.FontSizeProperty, "FontBase");
        foreach (var button in buttons) button.Click += (_, _) => box.Close(button.Tag);
        return box;
    }

    /// <summary>A button that closes the box with its answer, pressed also by Enter or Escape when told.</summary>
    static Button Choice(string word, bool answer, bool enter, bool escape) =>
        new() { Content = Lang.T(word), Tag = answer, MinWidth = 84, IsDefault = enter, IsCancel = escape,
            HorizontalContentAlignment = HorizontalAlignment.Center };
}
