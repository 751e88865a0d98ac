/*
 * Panels and a look the forms share. EvenRow lays the page tabs side by side, all as wide as the
 * widest, squeezed evenly when the row is short of room. EvenWrap lays a field's choice switches
 * in even columns that fill the line and wrap onto new lines. ChoiceTones dresses a switch in its
 * option's tone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace ZalbeTia.Views;

/// <summary>Page tabs of even width side by side, Spacing apart, from the left.</summary>
public sealed class EvenRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<EvenRow, double>(nameof(Spacing));

    static EvenRow() => AffectsMeasure<EvenRow>(SpacingProperty);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>The tab width: the widest tab's, or less, the same for all, when the row cannot hold them.</summary>
    double _cell;

    List<Control> Shown => Children.Where(child => child.IsVisible).ToList();

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Shown;
        if (shown.Count == 0) return default;
        foreach (var child in shown) child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        var gaps = Spacing * (shown.Count - 1);
        _cell = Math.Min(shown.Max(child => child.DesiredSize.Width), Math.Max(0, (availableSize.Width - gaps) / shown.Count));
        foreach (var child in shown) child.Measure(new Size(_cell, availableSize.Height));
        return new Size(_cell * shown.Count + gaps, shown.Max(child => child.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        foreach (var child in Shown)
        {
            child.Arrange(new Rect(x, 0, _cell, finalSize.Height));
            x += _cell + Spacing;
        }
        return finalSize;
    }
}

/// <summary>
/// Choice switches of even width: as many columns as the widest switch allows, the line shared out
/// evenly among them, the rest wrapping onto new lines in the same columns.
/// </summary>
public sealed class EvenWrap : Panel
{
    /// <summary>The widest switch at its own size, from the last measure.</summary>
    double _widest;

    /// <summary>Columns and their width, from the width the panel was measured or arranged at.</summary>
    (int Columns, double Cell) Split(double width, int count)
    {
        if (double.IsInfinity(width)) return (count, _widest);
        var columns = Math.Clamp((int)(width / Math.Max(1, _widest)), 1, count);
        return (columns, width / columns);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var shown = Children.Where(child => child.IsVisible).ToList();
        if (shown.Count == 0) return default;
        foreach (var child in shown) child.Measure(Size.Infinity);
        _widest = shown.Max(child => child.DesiredSize.Width);
        var (columns, cell) = Split(availableSize.Width, shown.Count);
        double height = 0;
        for (var at = 0; at < shown.Count; at += columns)
        {
            var line = shown.Skip(at).Take(columns).ToList();
            foreach (var child in line) child.Measure(new Size(cell, double.PositiveInfinity));
            height += line.Max(child => child.DesiredSize.Height);
        }
        return new Size(cell * columns, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var shown = Children.Where(child => child.IsVisible).ToList();
        if (shown.Count == 0) return finalSize;
        var (columns, cell) = Split(finalSize.Width, shown.Count);
        double y = 0;
        for (var at = 0; at < shown.Count; at += columns)
        {
            var line = shown.Skip(at).Take(columns).ToList();
            var height = line.Max(child => child.DesiredSize.Height);
            for (var column = 0; column < line.Count; column++)
                line[column].Arrange(new Rect(column * cell, y, cell, height));
            y += height;
        }
        return finalSize;
    }
}

/// <summary>A switch in its option's tone: rim and wash from Tones, brighter under the pointer and when on.</summary>
public static class ChoiceTones
{
    /// <summary>
    /// The tone's brushes go into the button's own resources under the Fluent keys its template
    /// reads, so each state (idle, pointed at, pressed, on) takes its brush without a style of its
    /// own. They are taken again when the theme changes, since a tone is mixed from the look. An
    /// empty tone leaves the button as the look dresses it.
    /// </summary>
    public static void Wear(ToggleButton button, string tone)
    {
        if (tone.Length == 0) return;
        void Dress()
        {
            var look = Tones.Of(tone);
            foreach (var (state, rim, wash) in new[] { ("", look.Rim, look.Wash), ("PointerOver", look.RimOver, look.WashOver),
                ("Pressed", look.RimOver, look.WashOver), ("Checked", look.RimOn, look.WashOn),
                ("CheckedPointerOver", look.RimOn, look.WashOn), ("CheckedPressed", look.RimOn, look.WashOn) })
            {
                button.Resources["ToggleButtonBorderBrush" + state] = rim;
                button.Resources["ToggleButtonBackground" + state] = wash;
            }
            foreach (var state in new[] { "Checked", "CheckedPointerOver", "CheckedPressed" })
                button.Resources["ToggleButtonForeground" + state] = look.Ink;
        }
        Dress();
        button.ActualThemeVariantChanged += (_, _) => Dress();
    }
}
