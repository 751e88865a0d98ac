/*
 * Measuring scans the children in order, measures each with unlimited width, and stops at the
 * first one that would overflow, so narrower children after it are dropped as well. The count of
 * fitted children is kept in _fits, and arranging relies on it, so each arrange must follow a
 * measure of the same children.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ZalbeTia.Views
{
    /// <summary>
    /// A one-line row for the mode controls: lays out its children left to
    /// right, and any child that doesn't fit is dropped entirely — controls
    /// never overlap or get squeezed.
    /// </summary>
    public sealed class FitRow : Panel
    {
        public static readonly StyledProperty<double> SpacingProperty =
            AvaloniaProperty.Register<FitRow, double>(nameof(Spacing), 6);

        static FitRow()
        {
            // Changing Spacing re-runs measure, which recounts how many children fit.
            AffectsMeasure<FitRow>(SpacingProperty);
        }

        public double Spacing
        {
            get => GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        private int _fits;

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            _fits = 0;
            foreach (var child in Children)
            {
                child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                // Spacing is added only before the second and later children. With widths 40 and
                // 30, spacing 6 and 75 available: 40 fits, then 76 exceeds 75.5, so one child
                // fits.
                var next = width + (_fits > 0 ? Spacing : 0) + child.DesiredSize.Width;
                // The half-pixel tolerance keeps rounding in layout sizes from dropping a child
                // that fits.
                if (next > availableSize.Width + 0.5)
                    break;
                width = next;
                height = Math.Max(height, child.DesiredSize.Height);
                _fits++;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double x = 0;
            int i = 0;
            foreach (var child in Children)
            {
                if (i++ >= _fits)
                {
                    // Every child still gets arranged, and a zero rectangle leaves nothing visible
                    // of the dropped ones.
                    child.Arrange(new Rect(0, 0, 0, 0));   // doesn't fit → dropped
                    continue;
                }
                // Each fitted child is centred vertically in the final height.
                child.Arrange(new Rect(x, (finalSize.Height - child.DesiredSize.Height) / 2,
                                       child.DesiredSize.Width, child.DesiredSize.Height));
                x += child.DesiredSize.Width + Spacing;
            }
            return finalSize;
        }
    }
}
