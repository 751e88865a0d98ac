/*
 * Measures how a font's ink actually lands on the pixel grid and uses that to keep text and small
 * markers on whole pixels. Apply publishes line heights whose pixel count has the same parity as
 * the measured ink band of capitals, so that band can sit exactly centred. Word, Adopt, Marker and
 * Field register controls in a weak per-control table. When a control joins the visual tree, it
 * gets a Watch bound to its button, pxbox border or hrow. On every layout pass of that host, the
 * Watch shifts the text by whole pixels to centre its ink, then sizes and centres the markers
 * against that ink band.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZalbeTia.Views;

public static class PixelGrid
{
    public static double Scale { get; private set; } = 1.0;

    public static long   Updates            { get; private set; }
    public static double UpdateMilliseconds { get; private set; }
    static readonly Stopwatch Clock = new ();

    /// <summary>
    /// Does nothing when scale is zero or negative. Otherwise it records the scale and rewrites
    /// five line-height resources in device-independent units, each built from the FontUi family
    /// and a font-size resource with a fallback size.
    /// </summary>
    public static void Apply (double scale)
    {
        var app = Application.Current!;

        double Size (string key, double fallback) =>
            app.TryGetResource (key, null, out var s) && s is double d ? d : fallback;

        if (app == null || scale <= 0) return;
        Scale = scale;

        var ui = (app.TryGetResource ("FontUi", null, out var f) ? f as FontFamily : null) ?? FontFamily.Default;

        app.Resources ["LineButton"] = Height (26,   new (ui, FontWeight.SemiBold, Size ("FontButton", 10.5)), scale);
        app.Resources ["LineSmall"]  = Height (24,   new (ui, FontWeight.SemiBold, Size ("FontSwitch", 10.5)), scale);
        app.Resources ["LineChip"]   = Height (24,   new (ui, FontWeight.Normal,   Size ("FontSwitch", 10.5)), scale);
        app.Resources ["LineField"]  = Height (24,   new (ui, FontWeight.Normal,   Size ("FontPanel",  12)),   scale);
        app.Resources ["LineKey"]    = Height (22,   new (ui, FontWeight.SemiBold, Size ("FontBase",   13)),   scale);
    }

    /// <summary>
    /// Rounds the wanted height to device pixels, then grows it by one pixel when it differs in
    /// parity from the capital ink band. Example: 26 points at scale 1.5 gives 39 pixels; with a
    /// 10-row band the gap 29 is odd, so 40 pixels are used and 40 / 1.5 ≈ 26.67 is returned.
    /// </summary>
    static double Height (double points, Font font, double scale)
    {
        var band   = Rows (font, scale, Band.Capitals);
        var target = (int) Math.Round (points * scale, MidpointRounding.AwayFromZero);
        // The != 0 test also catches a remainder of -1, which C# gives when the band is taller
        // than the target.
        if ((target - band.Count) % 2 != 0) target++;
        return target / scale;
    }

    /// <summary>
    /// Caches ink measurements per family name, weight, size, style, stretch, scale and band, so
    /// each combination is rendered once; failed probes are cached too.
    /// </summary>
    static readonly Dictionary<(string Family, FontWeight Weight, double Size, FontStyle Style, FontStretch Stretch, double Scale, Band Band), Span> Probes = new ();

    // Which glyphs a line is made of, not its size: text with any capital or
    // digit in it is measured by its capitals, text of lower case only by its
    // lower case.
    static Band BandOf (string text)
    {
        bool cap = false, small = false;
        foreach (char c in text ?? "")
        {
            if (char.IsUpper (c) || char.IsDigit (c)) cap = true;
            else if (char.IsLower (c)) small = true;
        }
        // Null or empty text, or text with no letters or digits, falls back to Capitals.
        return small && !cap ? Band.Small : Band.Capitals;
    }

    enum Band { Capitals, Small }

    /// <summary>
    /// Snapshot of one placement in device pixels, read through Report: host height, reference top
    /// and height, ink band top and row count, text top (-1 when there is no word), and each
    /// marker's top and height.
    /// </summary>
    public sealed record Placed (Control Host, Control Word, string Mode, int HostPixels, int RefTop, int RefPixels,
                   int BandTop, int BandCount, int TextTop, IReadOnlyList<(Control Item, int Top, int Height)> Markers);

    public static List<Placed> Report ()
    {
        var list = new List<Placed>();
        // Only Watches still alive and placed at least once are reported.
        foreach (var w in Live) if (w.TryGetTarget (out var p) && p.Last is { } last) list.Add (last);
        return list;
    }

    readonly record struct Span (int Top, int Bottom)
    {
        /// <summary>
        /// Top and Bottom are both inked rows, so the count is inclusive: rows 5 to 14 count 10.
        /// </summary>
        public int Count => Bottom - Top + 1;
    }

    readonly record struct Font (FontFamily Family, FontWeight Weight, double Size, FontStyle Style = FontStyle.Normal, FontStretch Stretch = FontStretch.Normal);

    /// <summary>
    /// Renders a two-character sample, white on black at the given scale, and returns the first and
    /// last pixel rows that hold ink, measured from the TextBlock's top. If no row is inked or
    /// rendering throws, the result is (0, 0), a one-row band.
    /// </summary>
    static Span Rows (Font font, double scale, Band band)
    {
        var probe = (font.Family.Name, font.Weight, font.Size, font.Style, font.Stretch, scale, band);
        if (Probes.TryGetValue (probe, out var measured)) return measured;
        measured = new Span (0, 0);

        try
        {
            // The sample is a capital pair for Band.Capitals and a lower-case pair for Band.Small.
            var tb  = new TextBlock { Text = band == Band.Capitals ? "НН" : "хх", FontFamily = font.Family, FontWeight = font.Weight, FontSize = font.Size, FontStyle = font.Style, FontStretch = font.Stretch, Foreground = Brushes.White };
            var box = new Border    { Background = Brushes.Black, Child = tb };

            box.Measure (Size.Infinity);
            box.Arrange (new (box.DesiredSize));

            var dpi  = new Vector (96 * scale, 96 * scale);
            // The bitmap is rounded up to whole pixels and is at least 1×1, so an empty measure
            // still gives a valid target.
            var w    = Math.Max (1, (int) Math.Ceiling (box.DesiredSize.Width  * scale));
            var h    = Math.Max (1, (int) Math.Ceiling (box.DesiredSize.Height * scale));

            using var bmp = new RenderTargetBitmap (new PixelSize (w, h), dpi);
            bmp.Render (box);

            const int Bpp = 4;
            var stride = w * Bpp;
            // Unmanaged buffer for CopyPixels, released in the finally block even when the copy
            // fails.
            var ptr    = Marshal.AllocHGlobal (stride * h);
            try
            {
                bmp.CopyPixels (new PixelRect (0, 0, w, h), ptr, stride * h, stride);
                var px = new byte [stride * h];
                Marshal.Copy (ptr, px, 0, px.Length);

                int first = -1, last = -1;
                for (var y = 0; y < h; y++)
                {
                    var lit = false;
                    for (var x = 0; x < w && !lit; x++)
                        lit = px [y * stride + x * Bpp + 1] >= 0x55;
                    if (!lit) continue;
                    if (first < 0) first = y;
                    last = y;
                }
                if (first >= 0) measured = new Span (first, last);
            }
            finally
            {
                Marshal.FreeHGlobal (ptr);
            }
        }
        catch { }
        return Probes [probe] = measured;
    }

    static Font FontOf (Control c) =>
        new (c.GetValue (TextBlock.FontFamilyProperty),
             c.GetValue (TextBlock.FontWeightProperty),
             c.GetValue (TextBlock.FontSizeProperty))
        { Style = c.GetValue (TextBlock.FontStyleProperty), Stretch = c.GetValue (TextBlock.FontStretchProperty) };

    /// <summary>
    /// Per-control registration: whether the control is a marker, its requested size in points, and
    /// the Watch that places it once one has been made.
    /// </summary>
    sealed class Item
    {
        public bool IsMarker;
        public double Points;
        public Watch? Owner;
    }

    /// <summary>
    /// ConditionalWeakTable ties each entry to its control's lifetime, so registration does not
    /// keep controls alive.
    /// </summary>
    static readonly ConditionalWeakTable<Control, Item> Items = new ();
    static readonly List<WeakReference<Watch>> Live = new ();

    enum Mode { Box, Row, Anchor }

    /// <summary>
    /// Places one word and its markers inside one host. The LayoutUpdated handler on the host holds
    /// the Watch, so it lives as long as the host or until Stop.
    /// </summary>
    sealed class Watch
    {
        public Placed? Last;
        public readonly List<Control> Markers = new ();
        readonly Control _host;
        readonly Control? _word;
        readonly Mode     _mode;
        readonly Func<Band> _band;
        readonly EventHandler _onLayout;

        public Watch (Control host, Control? word, Mode mode, Func<Band> band)
        {
            _host = host;
            _word = word;
            _mode = mode;
            _band = band;

            _onLayout = (_, _) => Update ();
            host.LayoutUpdated += _onLayout;

            lock (Live) Live.Add (new WeakReference<Watch> (this));
        }

        public void Kick () => Update ();

        /// <summary>Leaves the host's layout passes, for a part that its template no longer holds.</summary>
        public void Stop () => _host.LayoutUpdated -= _onLayout;

        void Update ()
        {
            // Hidden hosts are skipped, and those calls are not counted in Updates.
            if (!_host.IsEffectivelyVisible) return;

            Updates++;
            var t = Clock.Elapsed;
            // The stopwatch starts on the first counted update; each pass adds its own elapsed
            // time to UpdateMilliseconds.
            if (!Clock.IsRunning) Clock.Start ();

            try
            {
                Place ();
            }
            finally
            {
                UpdateMilliseconds += (Clock.Elapsed - t).TotalMilliseconds;
            }
        }

        void Place ()
        {
            var top = TopLevel.GetTopLevel (_host);
            if (top == null) return;

            var scale = top.RenderScaling;
            // Works in whole device pixels of the window's RenderScaling; a host with no height
            // yet is left alone.
            var hh = (int) Math.Round (_host.Bounds.Height * scale);
            if (hh <= 0) return;

            var rt = 0;
            var rh = hh;

            // In a row, the reference box is the first visible Button or TextBox, so row text
            // lines up with the controls next to it; without one, the whole row is used.
            if (_mode == Mode.Row)
            {
                if (FirstControl (_host) is { } first
                    && TopIn (first, _host) is var firstY && !double.IsNaN (firstY))
                {
                    rt = (int) Math.Round (firstY * scale);
                    rh = (int) Math.Round (first.Bounds.Height * scale);
                }
            }

            var bandTop   = rt;
            var bandCount = rh;
            var textTop = -1;

            if (_word != null)
            {
                if (!_word.IsVisible || _word.Bounds.Height <= 0) return;
                var wordY = TopIn (_word, _host);
                if (double.IsNaN (wordY)) return;
                var font = FontOf (_word);
                var band = Rows (font, scale, _band ());
                var wTop  = (int) Math.Round (wordY * scale);

                var centre = 0;
                // Only Box and Row centre the text; Anchor and wrapped text keep their layout
                // position, but their markers still follow the ink band.
                if ((_mode == Mode.Box || _mode == Mode.Row) && OneLine (_word, font))
                {
                    var above = wTop + band.Top - rt;
                    // Shifts the text so the empty rows above and below its ink differ by at most
                    // one. Example: reference 0..39, word top 8, band 5..14 gives ink at 13..22
                    // with 13 rows above and 17 below; centre = ceil((39 − 22 − 13) / 2) = 2,
                    // giving 15 and 15.
                    centre = (int) Math.Ceiling ((rt + rh - 1 - (wTop + band.Bottom) - above) / 2.0);
                }

                Shift (_word, centre, scale);

                bandTop   = wTop + band.Top + centre;
                bandCount = band.Count;
                textTop = wTop + centre;
            }

            var placed = new List<(Control Item, int Top, int Height)> ();

            foreach (var m in Markers)
            {
                if (!m.IsVisible) continue;
                if (!Items.TryGetValue (m, out var mi)) continue;

                var hpx = (int) Math.Round (mi.Points * scale);
                // Gives the marker the same pixel parity as the ink band, stepping toward the
                // unrounded size. Example: 12 points at scale 1.25 is exactly 15 pixels; against a
                // band of 10 it becomes 16, and 16 is centred as band top − 3.
                if ((hpx - bandCount) % 2 != 0) hpx += mi.Points * scale >= hpx ? 1 : -1;
                var h = hpx / scale;

                // The size is written only when it changed (an unset NaN size counts as changed),
                // so a settled marker is not resized again on each layout pass.
                if (!(Math.Abs (m.Width - h) <= 1e-6 && Math.Abs (m.Height - h) <= 1e-6))
                {
                    m.Width  = h;
                    m.Height = h;
                }

                if (double.IsNaN (TopIn (m, _host))) continue;
                var markerTop = bandTop + (bandCount - hpx) / 2;
                // The shift is taken from the marker's layout top, not its rendered one, so
                // repeated passes give the same offset.
                Shift (m, markerTop - (int) Math.Round (TopIn (m, _host) * scale), scale);
                placed.Add ((m, markerTop, hpx));
            }

            Last = new Placed (_host, _word, _mode.ToString (), hh, rt, rh, bandTop, bandCount, textTop, placed);
        }

        static Control FirstControl (Control row)
        {
            foreach (var c in row.GetVisualDescendants ())
                if ((c is Button or TextBox)
                    && c is Control k && c.IsVisible && k.Bounds.Height > 0)
                    return k;
            return null;
        }

        /// <summary>
        /// A control that is not a wrapping TextBlock counts as one line; a wrapping TextBlock
        /// counts only while it is shorter than twice its font size.
        /// </summary>
        static bool OneLine (Control word, Font font) =>
            word is not TextBlock { TextWrapping: not TextWrapping.NoWrap } tb
            || tb.Bounds.Height < font.Size * 2;

    /// <summary>
    /// Distance from c's top to host's, summed over the visual parents between them.
    /// </summary>
    static double TopIn (Control c, Control host)
    {
        double y = 0;
        // Returns NaN when a visual on the way is not a Control, or when the chain reaches the
        // root without meeting host.
        for (Visual v = c; v != null && v != host; v = v.GetVisualParent ())
        {
            if (v is not Control k) return double.NaN;
            y += k.Bounds.Y;
            if (v.GetVisualParent () == null) return double.NaN;
        }
        return y;
    }

        static void Shift (Control c, int pixels, double scale)
        {
            // Zero pixels clears the transform instead of storing a zero translation.
            if (pixels == 0)
            {
                if (c.RenderTransform != null) c.RenderTransform = null;
                return;
            }

            var dy = pixels / scale;
            // An equal vertical-only translation is kept, so an unchanged placement does not
            // replace the transform.
            if (c.RenderTransform is TranslateTransform t
                && Math.Abs (t.Y - dy) < 1e-6 && t.X == 0)
                return;

            c.RenderTransform = new TranslateTransform (0, dy);
        }
    }

    public static void Word (TextBlock word)
    {
        // Registering twice is ignored; the Watch is made when the TextBlock joins the visual
        // tree.
        if (Items.TryGetValue (word, out _)) return;
        Items.Add (word, new Item ());

        word.AttachedToVisualTree += (_, _) => AttachWord (word);
    }

    /// <summary>
    /// Registers every not-yet-known TextBlock under root that sits inside a Button or pxbox
    /// border, attaches it at once and places it right away.
    /// </summary>
    public static void Adopt (Visual root)
    {
        foreach (var v in root.GetVisualDescendants ())
        {
            if (v is not TextBlock word) continue;
            if (Items.TryGetValue (word, out _)) continue;

            if (ButtonOf (word) == null) continue;

            var item = new Item ();
            Items.Add (word, item);
            AttachWord (word);
            item.Owner?.Kick ();
        }
    }

    public static void Marker (Control marker, double points)
    {
        if (Items.TryGetValue (marker, out _)) return;
        Items.Add (marker, new Item { IsMarker = true, Points = points });

        marker.AttachedToVisualTree += (_, _) => AttachMarker (marker);
    }

    public static void Field (TextBox box)
    {
        // Watches the text presenter and the watermark part separately. The band comes from the
        // placeholder text, and an empty placeholder falls back to capitals. A template applied
        // again stops the Watches of the parts it replaced.
        var watches = new List<Watch> ();
        box.TemplateApplied += (_, e) =>
        {
            foreach (var old in watches) old.Stop ();
            watches.Clear ();
            foreach (var name in new[] { "PART_TextPresenter", "PART_Watermark" })
            {
                if (e.NameScope.Find<Control> (name) is { } part)
                    watches.Add (new Watch (box, part, Mode.Box,
                        () => string.IsNullOrEmpty (box.PlaceholderText) ? Band.Capitals : BandOf (box.PlaceholderText)));
            }
        };
    }

    /// <summary>
    /// Hosts marked section or twoline are given Anchor mode, which aligns markers but does not
    /// recentre the text.
    /// </summary>
    static bool TwoLine (Control host) => host.Classes.Contains ("section") || host.Classes.Contains ("twoline");

    static Panel RowOf (Control c)
    {
        var p = c.GetVisualParent () as Control;

        // hcell sits between the item and the row; cross it to reach the .hrow.
        if (p is Grid g && g.Classes.Contains ("hcell"))
            p = p.GetVisualParent () as Control;

        return p is Panel panel && panel.Classes.Contains ("hrow") ? panel : null;
    }

    // Window-grid section headers are a TextBlock nested inside one wrapper;
    // one parent is not where it stops.
    static Control ButtonOf (Control c)
    {
        for (var v = c.GetVisualParent (); v != null; v = v.GetVisualParent ())
        {
            if (v is Button) return v as Control;
            if (v is Border b && b.Classes.Contains ("pxbox")) return v as Control;
        }
        return null;
    }

    static StackPanel LineOf (Control c) =>
        c.GetVisualParent () is StackPanel { Orientation: Orientation.Horizontal } s
        && !s.Classes.Contains ("hrow") ? s : null;

    /// <summary>
    /// A word is handled once. Inside a button or pxbox it is placed in Box or Anchor mode against
    /// its own band; otherwise, in an hrow, it is placed in Row mode with capitals; anything else
    /// is ignored.
    /// </summary>
    static void AttachWord (TextBlock word)
    {
        if (!Items.TryGetValue (word, out var item) || item.Owner != null) return;

        if (ButtonOf (word) is { } b)
        {
            item.Owner = new Watch (b, word, TwoLine (b) ? Mode.Anchor : Mode.Box,
                () => BandOf (word.Text));
        }
        else if (RowOf (word) is { } row)
        {
            item.Owner = new Watch (row, word, Mode.Row, () => Band.Capitals);
        }
        else return;

        // Markers in the word's line that attached first are claimed by the word.
        if (LineOf (word) is { } line)
            foreach (var c in line.Children)
                if (!ReferenceEquals (c, word) && Items.TryGetValue (c, out var mi) && mi.IsMarker)
                {
                    mi.Owner = item.Owner;
                    item.Owner.Markers.Add (c);
                }
    }

    static void AttachMarker (Control marker)
    {
        if (!Items.TryGetValue (marker, out var item) || item.Owner != null) return;

        // A marker that shares a horizontal line with a registered word gets no Watch of its own;
        // it is left for that word to claim.
        if (LineOf (marker) is { } line && line.Children.OfType<Control> ().Any (c => c is TextBlock && Items.TryGetValue (c, out var wi) && !wi.IsMarker)) return;

        // A lone marker in a two-line button is not placed by a button Watch; it may still be
        // placed by an hrow.
        if (ButtonOf (marker) is { } b && !TwoLine (b))
            item.Owner = new Watch (b, null, Mode.Box, () => Band.Capitals);
        else if (RowOf (marker) is { } row)
        {
            item.Owner = new Watch (row, null, Mode.Row, () => Band.Capitals);
        }
        else
            return;

        // Without a word the band is the whole reference box, so the marker centres in the button
        // or in the row's first control.
        item.Owner.Markers.Add (marker);
    }
}
