/*
 * Draws four 256-bin channels from Data as overlaid filled areas and adds two small lamps for mass
 * in the extreme bins. Data must hold at least 1024 counts. Bins 0–767 are read as the three
 * coloured channels and bins 768–1023 as the grey channel. Heights use square-root scaling against
 * the largest inner bin, and the grey channel's sum serves as the pixel total for the lamps.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace SydeVel.App.Controls;

/// <summary>Draws the RGB+L histogram as overlaid filled areas over 256 bins.</summary>
public sealed class HistogramControl : FrameworkElement
{
    public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
        nameof(Data), typeof(uint[]), typeof(HistogramControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public uint[]? Data { get { return (uint[]?)GetValue(DataProperty); } set { SetValue(DataProperty, value); } }

    private static readonly Brush Bg = Frozen(new SolidColorBrush(Color.FromRgb(32, 32, 36)));
    private static readonly Brush[] Fills =
    {
        Frozen(new SolidColorBrush(Color.FromArgb(120, 255, 60, 60))),
        Frozen(new SolidColorBrush(Color.FromArgb(120, 60, 220, 60))),
        Frozen(new SolidColorBrush(Color.FromArgb(120, 70, 120, 255))),
        Frozen(new SolidColorBrush(Color.FromArgb(70, 230, 230, 230))),
    };
    private static readonly Pen GridPen = new Pen(Frozen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))), 1);

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(Bg, null, new Rect(0, 0, w, h));
        for (int i = 1; i < 4; i++)
        {
            dc.DrawLine(GridPen, new Point(w * i / 4, 0), new Point(w * i / 4, h));
        }
        var d = Data;
        if (d == null || d.Length < 1024) { return; }

        double max = 1;
        for (int c = 0; c < 4; c++)
        {
            // Bins 0, 1, 254 and 255 are left out of the peak so clipped spikes do not flatten the
            // rest. The peak starts at 1 to rule out division by zero.
            for (int i = 2; i < 254; i++) { max = Math.Max(max, d[c * 256 + i]); }
        }
        // Square-root scaling, e.g. peak 10000 gives max 100, so a bin of 2500 draws at 50 / 100 =
        // half height.
        max = Math.Sqrt(max);

        // Reverse order paints the grey channel first and the red one last, on top.
        for (int c = 3; c >= 0; c--)
        {
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(new Point(0, h), true, true);
                for (int i = 0; i < 256; i++)
                {
                    // Excluded extreme bins can exceed the peak, so heights are capped at full.
                    double v = Math.Min(Math.Sqrt(d[c * 256 + i]) / max, 1);
                    // Bins 0 to 255 span the full width, and h - 2 leaves two pixels of headroom.
                    ctx.LineTo(new Point(w * i / 255.0, h - v * (h - 2)), true, false);
                }
                ctx.LineTo(new Point(w, h), true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(Fills[c], null, geo);
        }

        // indicator lamps: tint when extreme bins hold measurable mass
        long total = 0;
        for (int i = 0; i < 256; i++) { total += d[768 + i]; }
        // An empty grey channel gives no denominator, so no lamps are drawn.
        if (total <= 0) { return; }
        // This is the mean share of the top bin across the three colour channels. With total
        // 1,000,000 and top counts 3000, 0 and 0, it is exactly 0.001, which does not exceed the
        // threshold.
        double clip = (d[255] + d[511] + d[767]) / (3.0 * total);
        double shadow = (d[0] + d[256] + d[512]) / (3.0 * total);
        if (clip > 0.001) { dc.DrawRectangle(Brushes.OrangeRed, null, new Rect(w - 9, 2, 7, 7)); }
        if (shadow > 0.001) { dc.DrawRectangle(Brushes.DodgerBlue, null, new Rect(2, 2, 7, 7)); }
    }
}
