/*
 * Checks GeometryModel, which relates points in the edited output frame to sensor positions on a
 * RawImage, using EditSettings and the default lens database. MapTToS takes an output point to the
 * sensor and MapSToT goes back; most tests probe the model only through these two calls,
 * CropPixels, FillScale and the chosen lens terms. The cases cover the raw flip code combined with
 * quarter turns and mirroring, round trips under distortion, rotation, perspective and crop, the
 * aspect term that offsets pitch correction, the auto-fill zoom after straightening, and lens
 * profile lookup from camera metadata.
 */
using SydeVel.Core.Color;
using SydeVel.Core.Lens;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

public class GeometryModelTests
{
    /// <summary>
    /// Sets only header fields on a 600×400 sensor and no pixel data; these tests use just its
    /// size, flip code and metadata.
    /// </summary>
    private static RawImage Raw(int flip = 0, RawMetadata? meta = null) =>
        new() { Path = "t.dng", Width = 600, Height = 400, Flip = flip, Metadata = meta ?? new RawMetadata() };

    // Canon 5D Mark III with the EF 16-35mm f/2.8L II at 16 mm: in Debian's lensfun data.
    private static RawImage Canon() => Raw(0, new RawMetadata
    {
        Make = "Canon", Model = "Canon EOS 5D Mark III", LensMake = "Canon", Lens = "EF16-35mm f/2.8L II USM",
        LensMinFocal = 16, LensMaxFocal = 35, FocalLength = 16, Aperture = 8,
    });

    /// <summary>
    /// Uses LensDatabase.Default, with crop and auto-fill on unless a test turns them off; the
    /// fourth argument is always true.
    /// </summary>
    private static GeometryModel Create(RawImage raw, EditSettings s, bool applyCrop = true, bool autoFill = true) =>
        GeometryModel.Create(raw, s, LensDatabase.Default, applyCrop, true, autoFill);

    /// <summary>
    /// Each row gives the raw flip code, Rotation90 quarter turns, the mirror flag, the expected
    /// output size, and where the first output pixel centre (0.5, 0.5) lands on the sensor; flip 6
    /// plus one quarter turn totals 180° and matches flip 3, and Rotation90 = 3 matches flip 5.
    /// </summary>
    [Theory]
    [InlineData(0, 0, false, 600, 400, 0.5, 0.5)]
    [InlineData(3, 0, false, 600, 400, 599.5, 399.5)]
    [InlineData(6, 0, false, 400, 600, 0.5, 399.5)]   // 90° clockwise
    [InlineData(5, 0, false, 400, 600, 599.5, 0.5)]   // 90° counter-clockwise
    [InlineData(6, 1, false, 600, 400, 599.5, 399.5)]
    [InlineData(0, 3, false, 400, 600, 599.5, 0.5)]
    [InlineData(0, 0, true, 600, 400, 599.5, 0.5)]
    public void IdentitySettingsMapTToTheOrientedSensor(int flip, int rot, bool flipH, int w, int h, double sx, double sy)
    {
        var s = new EditSettings();
        s.Geometry.Rotation90 = rot;
        s.Geometry.FlipHorizontal = flipH;
        var g = Create(Raw(flip), s);

        Assert.Equal((w, h), (g.Width, g.Height));
        // With no crop and no straightening the crop spans the whole oriented frame and no fill
        // zoom is applied.
        Assert.Equal((0.0, 0.0, (double)w, (double)h), g.CropPixels);
        Assert.Equal(1, g.FillScale);
        var (x, y) = g.MapTToS(0.5, 0.5);
        Assert.Equal(sx, x, 9);
        Assert.Equal(sy, y, 9);
        var (turns, mirrored) = GeometryModel.TotalOrientation(flip, s.Geometry);
        // An odd number of total quarter turns must go with swapped dimensions, which here means
        // an output width of 400.
        Assert.Equal(w == 400, turns % 2 == 1);
        Assert.Equal(flipH, mirrored);
    }

    [Fact]
    public void SensorToTInvertsTToSensorWithDistortionRotationPerspectiveAndCrop()
    {
        var s = new EditSettings();
        s.Lens.ManualDistortion = 40;
        s.Geometry.Rotation90 = 1;
        s.Geometry.Angle = 4;
        s.Geometry.PerspectiveVertical = 20;
        s.Geometry.PerspectiveHorizontal = -10;
        s.Geometry.Aspect = 15;
        s.Geometry.Crop = new CropRect(0.1, 0.2, 0.5, 0.6);
        var g = Create(Canon(), s);

        // The Canon metadata resolves to a profile whose distortion model is PtLens, even with
        // ManualDistortion also set.
        Assert.Equal(DistortionModel.PtLens, g.DistModel);
        // Crop fractions apply to the 400×600 frame after the quarter turn: 0.1·400 = 40, 0.2·600
        // = 120, 0.5·400 = 200 wide, 0.6·600 = 360 high.
        Assert.Equal((40.0, 120.0, 200.0, 360.0), g.CropPixels);   // crop in the rotated 400×600 frame
        // The points include the crop's top-left corner, the last pixel centre inside it and one
        // point outside the crop; each must survive the round trip to six decimals.
        foreach (var (x, y) in new[] { (40.0, 120.0), (200.0, 300.0), (239.5, 479.5), (3.0, 590.0) })
        {
            var (sx, sy) = g.MapTToS(x, y);
            var (tx, ty) = g.MapSToT(sx, sy);
            Assert.Equal(x, tx, 6);
            Assert.Equal(y, ty, 6);
        }
    }

    [Fact]
    public void UprightAspectCancelsThePitchStretchAtTheLensCentre()
    {
        // Upright.Solve/Apply: PerspectiveVertical = pitch / 0.3 and Aspect = −100·log2(cos pitch).
        double pitch = 15, cos = Math.Cos(pitch * Math.PI / 180);
        // Measures the vertical-to-horizontal scale of MapTToS at the output point that the sensor
        // centre (300, 200) maps to, using central differences with a 0.01 step.
        double Ratio(double aspect)
        {
            var s = new EditSettings();
            s.Geometry.PerspectiveVertical = pitch / 0.3;
            s.Geometry.Aspect = aspect;
            var g = Create(Raw(), s);
            var (cx, cy) = g.MapSToT(300, 200);
            const double e = 0.01;
            double dx = g.MapTToS(cx + e, cy).X - g.MapTToS(cx - e, cy).X;
            double dy = g.MapTToS(cx, cy + e).Y - g.MapTToS(cx, cy - e).Y;
            return dy / dx;
        }

        // Solve's pitch = atan2(−z, y) of the vertical vanishing direction, which the rotation brings to z = 0.
        var vp = GeometryModel.CameraRotation(0, pitch, 0).Mul(new Vec3(0, cos, -Math.Sin(pitch * Math.PI / 180)));
        Assert.Equal(0, vp.Z, 12);
        // Without the aspect term the vertical scale is cos 15° ≈ 0.966 of the horizontal; an
        // Aspect of −100·log2(0.966) ≈ 5.0 brings the ratio back to 1.
        Assert.Equal(cos, Ratio(0), 4);
        Assert.Equal(1, Ratio(-100 * Math.Log2(cos)), 4);
    }

    [Fact]
    public void StraighteningFillsTheFrameFromInsideTheSensor()
    {
        var s = new EditSettings();
        s.Geometry.Angle = 5;
        var filled = Create(Raw(), s);
        var bare = Create(Raw(), s, autoFill: false);

        // A 5° turn of a 600×400 frame must zoom in by more than 10% so that every output corner
        // stays on the sensor, within a 1e-3 tolerance.
        Assert.True(filled.FillScale > 1.1);
        Assert.Equal(1, bare.FillScale);
        var corners = new[] { (0.0, 0.0), (600.0, 0.0), (0.0, 400.0), (600.0, 400.0) };
        Assert.All(corners.Select(c => filled.MapTToS(c.Item1, c.Item2)),
            p => Assert.True(p.X >= -1e-3 && p.Y >= -1e-3 && p.X <= 600.001 && p.Y <= 400.001));
        // Without auto-fill at least one corner maps to a negative sensor coordinate.
        Assert.Contains(corners.Select(c => bare.MapTToS(c.Item1, c.Item2)), p => p.X < 0 || p.Y < 0);
    }

    [Fact]
    public void LensfunProfileFoundByAutoDetectGivesItsDistortionTerms()
    {
        var s = new EditSettings();
        s.Lens.DistortionAmount = 50;
        var g = Create(Canon(), s);

        Assert.Equal("Canon EF 16-35mm f/2.8L II USM", g.Lens?.DisplayName);
        Assert.Equal(DistortionModel.PtLens, g.DistModel);
        // With DistortionAmount at 50 the expected terms are half of (0.0065, −0.01669, −0.01549),
        // compared after rounding to six places.
        Assert.Equal([0.0065 / 2, -0.01669 / 2, -0.01549 / 2], g.DistTerms.Select(t => Math.Round(t, 6)));
        Assert.Equal(TcaModel.Poly3, g.TcaModel);
        Assert.NotNull(g.VigTerms);

        // Disabling the profile drops the distortion model and the vignetting terms, even though
        // the same lens is still matched.
        s.Lens.ProfileEnabled = false;
        var off = Create(Canon(), s);
        Assert.Equal(DistortionModel.None, off.DistModel);
        Assert.Null(off.VigTerms);

        // A mount prefix ending in F is no aperture; a company name as make and an empty make still match.
        Assert.Equal((24.0, 105.0, 4.0), LensDatabase.ParseLensName("EF24-105mm f/4L IS USM"));
        Assert.Equal((18.0, 55.0, 2.8), LensDatabase.ParseLensName("XF18-55mmF2.8-4 R LM OIS"));
        var db = LensDatabase.Default;
        Assert.Equal("Nikon D750", db.FindCamera("NIKON CORPORATION", "NIKON D750")?.Model);
        // A lens name alone, with an empty camera make and model, is enough for auto-detect to
        // find the lens.
        Assert.Equal("Canon EF 24-105mm f/4L IS USM", db.AutoDetect("EF24-105mm f/4L IS USM", null, "", "", 24, 105, 0)?.DisplayName);
        // Without a lens name the focal range alone is too weak a hint to pick a lens.
        Assert.Null(db.AutoDetect(null, null, "Canon", "Canon EOS 5D Mark III", 17, 40, 4));
    }
}
