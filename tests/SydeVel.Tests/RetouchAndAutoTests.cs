// Tests of the spot-retouch tools (dust detection, source picking) and the auto tools (Upright, AutoAdjust) through
// the real render pipeline on synthetic DNGs.
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

public sealed class RetouchAndAutoTests : PipelineTest<RetouchAndAutoTests>
{
    // A camera-neutral grey (AsShotNeutral 0.5, 1, 0.6) with ±1 % pixel noise.
    private static (double, double, double) Grey(int x, int y, double v)
    {
        // The factor stays within 1 ± 0.01: the hash mod 1000 gives 0..0.999, minus 0.5, times
        // 0.02. It depends only on (x, y), so every render of the same scene sees the same noise.
        v *= 1 + 0.02 * ((uint)(x * 73856093 ^ y * 19349663) * 2654435761u % 1000 / 1000.0 - 0.5);
        return (0.5 * v, v, 0.6 * v);
    }

    // Scales the raw levels (above black) at (x, y), as the console's `dust --fakedust/--fakelens` paint.
    private static void Darken(RawImage raw, int x, int y, double k) =>
        raw.Bayer![y * raw.Width + x] = (ushort)Math.Clamp(raw.Black[0] + (raw.Bayer[y * raw.Width + x] - raw.Black[0]) * k, 0, 65535);

    // A soft sensor-dust speck of size r and depth drop (the console's --fakedust profile).
    private static void Speck(RawImage raw, double px, double py, double r, double drop)
    {
        // Covers a square of ±2r around the centre with no bounds check, so a speck must sit at
        // least 2r inside the frame. The drop is full at the centre and drop·e^−1.5 ≈ 0.22·drop at
        // distance r.
        for (int j = (int)(py - r * 2); j <= py + r * 2; j++)
            for (int i = (int)(px - r * 2); i <= px + r * 2; i++)
                Darken(raw, i, j, 1 - drop * Math.Exp(-((i - px) * (i - px) + (j - py) * (j - py)) / (r * r) * 1.5));
    }

    /// <summary>
    /// Spot coordinates are normalised to width and height separately, so each axis is scaled back
    /// to pixels before the distance is taken.
    /// </summary>
    private static double Dist(RawImage raw, double ax, double ay, double bx, double by) =>
        Math.Sqrt((ax - bx) * (ax - bx) * raw.Width * raw.Width + (ay - by) * (ay - by) * raw.Height * raw.Height);

    private static readonly (int X, int Y, double R, double Drop)[] Specks =
        [(250, 250, 8, 0.06), (600, 200, 12, 0.05), (950, 260, 20, 0.08), (300, 600, 15, 0.12), (650, 520, 10, 0.07), (500, 380, 18, 0.05)];

    [Fact]
    public void DetectDust_FindsSpecks_AndLensDiscsOnlyWhenAsked()
    {
        // Sky gradient; a dark bar and a checkered band as structure that is not dust.
        var raw = Dng("dust", 1200, 900, (x, y) => Grey(x, y,
            (0.3 + 0.15 * y / 900 + 0.05 * x / 1200) * (x is > 60 and < 100 && y is > 100 and < 700 ? 0.4 : 1)
            * (y > 840 && (x / 24 + y / 24) % 2 == 0 ? 0.75 : 1)));
        foreach (var (x, y, r, drop) in Specks) Speck(raw, x, y, r, drop);
        // Lens dust (the console's --fakelens profile): flat 3 % disc of radius 80 with a soft edge.
        for (int j = 380; j <= 620; j++)
            for (int i = 780; i <= 1020; i++)
                Darken(raw, i, j, 1 - 0.03 * (1 - Math.Clamp((Math.Sqrt((i - 900) * (i - 900) + (j - 500) * (j - 500)) / 80 - 0.8) / 0.4, 0, 1)));
        var s = new EditSettings();

        var sensor = RetouchTools.DetectDust(_pipe, raw, s, 50, includeLens: false);
        foreach (var (x, y, r, _) in Specks)
        {
            // Exactly one detection must lie within 6 px of each painted speck.
            var sp = Assert.Single(sensor, sp => Dist(raw, sp.X, sp.Y, x / 1200.0, y / 900.0) < 6);
            Assert.True(sp.Auto && !sp.Lens);
            Assert.InRange(sp.Radius * raw.Width, r, 3 * r);
            // The source must lie more than a diameter away, so the patch it clones does not
            // overlap the spot.
            Assert.True(Dist(raw, sp.X, sp.Y, sp.SourceX, sp.SourceY) > 2 * sp.Radius * raw.Width);
        }
        // The range allows at most one extra detection.
        Assert.InRange(sensor.Count, Specks.Length, Specks.Length + 1); // not the bar, the checkers or the disc
        Assert.EndsWith("-> spot", RetouchTools.Diagnose(_pipe, raw, s, 300, 600));
        Assert.Contains("no spot", RetouchTools.Diagnose(_pipe, raw, s, 80, 400));

        var both = RetouchTools.DetectDust(_pipe, raw, s, 50);
        var lens = Assert.Single(both, sp => sp.Lens);
        // 0.75 is 900/1200, the disc centre in normalised x.
        Assert.True(Dist(raw, lens.X, lens.Y, 0.75, 500 / 900.0) < 20);
        Assert.InRange(lens.Radius * raw.Width, 80, 160);
        Assert.Equal(sensor.Count, both.Count(sp => !sp.Lens));
        Assert.EndsWith("-> spot", RetouchTools.DiagnoseLens(_pipe, raw, s, 900, 500));
        Assert.All(RetouchTools.DetectDust(_pipe, raw, s, 50, includeSensor: false), sp => Assert.True(sp.Lens));

        // Lower sensitivity keeps only the deeper specks; maxSpots caps the list (positional, as the app calls it).
        Assert.InRange(RetouchTools.DetectDust(_pipe, raw, s, 0, includeLens: false).Count, 1, Specks.Length - 1);
        Assert.Equal(2, RetouchTools.DetectDust(_pipe, raw, s, 50, 2, true, false).Count);
    }

    [Fact]
    public void FindSource_PicksCleanMatchingPatch_OffTheSpotAndTheOthers()
    {
        // Bright left half, dark right half; the spot sits 28 px left of the border.
        var raw = Dng("halves", 800, 600, (x, y) => Grey(x, y, x < 400 ? 0.5 : 0.1));
        // The speck is 29 px below the spot centre, where a source two radii (24 px) straight down
        // would overlap it.
        Speck(raw, 372, 329, 8, 0.3); // dust right below the spot, where the nearest candidate lies
        var s = new EditSettings();
        var spot = new RetouchSpot { X = 372 / 800.0, Y = 300 / 600.0, Radius = 12 / 800.0 };

        RetouchTools.FindSource(_pipe, raw, s, spot);
        double sx = spot.SourceX * 800, sy = spot.SourceY * 600;
        Assert.InRange(Dist(raw, spot.X, spot.Y, spot.SourceX, spot.SourceY), 24, 80);
        // The source disc, radius 12 px, must stay wholly left of the border at x = 400.
        Assert.True(sx + 12 < 400, $"source {sx:0},{sy:0} crosses into the dark half");
        // 12 + 8 is the spot radius plus the speck size, so the source disc must keep clear of the
        // speck.
        Assert.True(Math.Sqrt((sx - 372) * (sx - 372) + (sy - 329) * (sy - 329)) > 12 + 8, $"source {sx:0},{sy:0} takes the dust");

        var other = new RetouchSpot { X = spot.SourceX, Y = spot.SourceY, Radius = spot.Radius };
        // With the first source passed as another spot, the new source must move at least two
        // radii (24 px) away from it.
        RetouchTools.FindSource(_pipe, raw, s, spot, [other]);
        Assert.True(Dist(raw, spot.SourceX, spot.SourceY, other.X, other.Y) >= 24);
        Assert.True(spot.SourceX * 800 + 12 < 400);
    }

    // Soft dark lines every 100 px (one through the centre) and verticals at ±75, ±225 … px, rotated by `deg` about
    // the centre (soft, so that no staircase of level edges remains).
    private RawImage Lines(string name, double deg) => Dng(name, 1200, 800, (x, y) =>
    {
        double a = deg * Math.PI / 180, u = (x - 600) * Math.Cos(a) + (y - 400) * Math.Sin(a), v = -(x - 600) * Math.Sin(a) + (y - 400) * Math.Cos(a);
        // IEEERemainder gives the signed offset to the nearest multiple. d is therefore the
        // distance to the nearest line: horizontals every 100 px, verticals at 75 + 150k.
        double d = Math.Min(Math.Abs(Math.IEEERemainder(v, 100)), Math.Abs(Math.IEEERemainder(u - 75, 150)));
        // Lines dip to 10 % of the 0.3 level at their centre, with a Gaussian profile.
        return Grey(x, y, 0.3 * (1 - 0.9 * Math.Exp(-d * d / 18)));
    });

    // Tilt (degrees, clockwise positive) of the line through the centre in the cropped analysis render.
    private double Tilt(RawImage raw, EditSettings s)
    {
        var (w, h, px) = _pipe.RenderAnalysis(raw, s);
        // px is RGBA, so +1 reads green. The darkest row in a 33-row window about the middle is
        // taken as the line through the centre.
        int Row(int x) => Enumerable.Range(h / 2 - 16, 33).MinBy(y => px[(y * w + x) * 4 + 1]);
        // Image y grows downward, so a positive angle means clockwise.
        return Math.Atan2(Row(3 * w / 4) - Row(w / 4), w / 2.0) * 180 / Math.PI;
    }

    [Fact]
    public void AutoStraighten_MeasuresAKnownTilt()
    {
        var raw = Lines("tilt", 2.5);
        var s = new EditSettings();
        Assert.Equal(2.5, Tilt(raw, s), 0.3);
        s.Geometry.Angle = AutoAdjust.AutoStraighten(_pipe, raw, s);
        // Only the magnitude is checked. The last assert shows that the applied angle cancels the
        // tilt.
        Assert.Equal(2.5, Math.Abs(s.Geometry.Angle), 0.2);
        Assert.Equal(0, Tilt(raw, s), 0.3);
    }

    [X64Fact]
    public void UprightSolve_LevelsTiltedLines_AndNeedsLines()
    {
        var raw = Lines("upright", -3);
        var s = new EditSettings();
        var r = Upright.Solve(_pipe, raw, s, UprightMode.Level);
        Assert.NotNull(r);
        Upright.Apply(s.Geometry, r);
        Assert.Equal(3, Math.Abs(s.Geometry.Angle), 0.3);
        Assert.Equal(0, Tilt(raw, s), 0.3);

        // Smooth gradients with no lines, for which Solve must return null.
        var flat = Dng("flat", 600, 400, (x, y) => (0.1 + 0.2 * x / 600, 0.2 + 0.2 * y / 400, 0.15));
        Assert.Null(Upright.Solve(_pipe, flat, new EditSettings(), UprightMode.Auto));
    }

    [Fact]
    public void AutoTone_LiftsAnUnderexposedScene()
    {
        double Ev(string name, double gain) => AutoAdjust.AutoTone(_pipe, Dng(name, 400, 300, (x, y) => Grey(x, y, gain * (0.02 + 0.3 * x / 400))),
            new EditSettings()).Exposure;
        double dim = Ev("dim", 0.25), normal = Ev("normal", 1);
        Assert.True(dim > 1, $"dim scene exposure {dim}");
        // A gain of 0.25 is two stops down, so the exposures should differ by log2(4) = 2 EV.
        Assert.Equal(2, dim - normal, 0.25);
    }

    [Fact]
    public void PickWhiteBalance_OnAGreyPatch_GivesANeutralCustomBalance()
    {
        // Left: a grey card under a bluish-green cast; right: saturated red.
        var raw = Dng("card", 400, 300, (x, _) => x < 200 ? (0.15, 0.4, 0.35) : (0.6, 0.1, 0.05));
        var s = new EditSettings();
        var geo = _pipe.CreateGeometry(raw, s, false);
        // A quarter of the width and half the height, in output-geometry coordinates, lands in the
        // grey half.
        var picked = AutoAdjust.PickWhiteBalance(_pipe, raw, s, geo.Width / 4.0, geo.Height / 2.0);
        Assert.NotNull(picked);

        (s.WhiteBalance.Mode, s.WhiteBalance.Temperature, s.WhiteBalance.Tint) = (WhiteBalanceMode.Custom, picked.Value.Temp, picked.Value.Tint);
        var (w, h, px) = _pipe.RenderAnalysis(raw, s, true);
        // RGBA index of the same point in the analysis render.
        int i = (h / 2 * w + w / 4) * 4;
        Assert.Equal(1, px[i] / px[i + 1], 0.03);
        Assert.Equal(1, px[i + 2] / px[i + 1], 0.03);
    }
}
