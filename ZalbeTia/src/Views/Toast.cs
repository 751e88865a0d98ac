/*
 * Shows a short message in a small window near the lower-right corner of an owner window, and
 * closes it after seven seconds. Show translates the message through Lang.T, then builds the
 * window with the private constructor. A local Place function converts the owner's size to pixels
 * and keeps the toast inside the owner's screen working area. Place runs when the window opens and
 * again whenever its bounds change while it is visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTia.Core;
using System;

namespace ZalbeTia.Views;

/// <summary>
/// A small borderless, non-activating window that shows a short message beside its owner.
/// </summary>
public sealed class Toast : Window
{
    /// <summary>
    /// Private, so toasts are only created through Show.
    /// </summary>
    Toast(string message)
    {
        WindowDecorations = WindowDecorations.None;
        CanResize = false;
        // With content sizing, Bounds are known only after layout, so Show places the toast again
        // when its bounds change.
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];

        Ui.Ink(this, FontFamilyProperty, "FontUi");
        
        Content = new Border
        {
            Classes = { "toast" }, Child = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 430 }
        };
    }

    /// <summary>
    /// shows one toast near the owner's lower-right corner and closes it on its own after a few seconds.
    /// </summary>
    public static void Show(Window owner, string message)
    {
        Toast toast = new Toast(Lang.T(message));
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        
        void Place()
        {
            double scale = owner.RenderScaling;
            
            // FrameSize can be null, and then the client size is used.
            Size frame = owner.FrameSize ?? owner.ClientSize;
            
            // Position is in pixels while sizes are device-independent, so the offset is scaled:
            // with a frame width of 800, a toast width of 200 and a scale of 1.5, the toast sits
            // (800 - 200 - 24) × 1.5 = 864 px right of the owner's left edge.
            int left = owner.Position.X + (int) Math.Round((frame.Width - toast.Bounds.Width - 24) * scale);
            int top = owner.Position.Y + (int) Math.Round((frame.Height - toast.Bounds.Height - 48) * scale),
                width = (int) Math.Ceiling(toast.Bounds.Width * scale), depth = (int) Math.Ceiling(toast.Bounds.Height * scale);

            // never hang off the screen the owner lives on.

            if (owner.Screens.ScreenFromWindow(owner)?.WorkingArea is { } screen)
            {
                // Math.Max keeps the upper bound at or above screen.X so Math.Clamp gets a valid
                // range; a toast wider than the working area sticks to its left edge.
                left = Math.Clamp(left, screen.X, Math.Max(screen.X, screen.Right - width));
                top = Math.Clamp(top, screen.Y, Math.Max(screen.Y, screen.Bottom - depth));
            }

            toast.Position = new PixelPoint(left, top);
        }
        
        toast.Opened += (_, _) => Place();
        toast.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty && toast.IsVisible) Place(); };
        // The timer is stopped before closing so that it fires only once.
        timer.Tick += (_, _) => { timer.Stop(); toast.Close(); };
        
        timer.Start(); toast.Show(owner);
    }
}
