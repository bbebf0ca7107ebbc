/*
 * Defines a fixed, ordered table of 27 film-look recipes in four categories, plus a lookup by Id.
 * Each recipe is an object initializer that uses two private helpers to stay compact: C turns (x,
 * y) pairs into tone-curve point lists, and Mat packs nine numbers into a flat 3x3 colour matrix.
 * Other settings are set directly: tints, saturation, grain and grain size, halation, and a
 * monochrome flag with channel weights. Any property a recipe leaves out keeps whatever default
 * FilmLook gives it. The table is built once, when the class is first used, and is only read after
 * that.
 */
using SydeVel.Core.Raw;

namespace SydeVel.Core.Settings;

/// <summary>
/// Built-in "film look" recipes. Each one is a starting point that emulates a well
/// known emulsion.
/// </summary>
public static class FilmLooks
{
    /// <summary>
    /// Order matters: the list keeps the order written here, and Find returns the first entry whose
    /// Id matches, so two entries with the same Id would hide the later one. Every Matrix here has
    /// rows that each sum to 1; for example, the first recipe gives 1.010 - 0.005 - 0.005 = 1.000.
    /// Every MonoMix also sums to 1, for example 0.34 + 0.52 + 0.14. Each tone curve runs in rising
    /// x from 0 to 1. Grain values range from 3 to 45 and GrainSize from 12 to 55. Only the two
    /// Cinema entries with a HalationTint set Halation.
    /// </summary>
    public static readonly IReadOnlyList<FilmLook> All = new List<FilmLook>
    {
        // ---------------------------------------------------------- Color Negative --
        new()
        {
            // Worked through for this entry: Master maps x = 0 to .03 and x = 1 to .975, so it
            // lifts the bottom of the curve and lowers the top. Red is the straight line apart
            // from .5 to .51, and Blue goes from .02 at 0 to .97 at 1. No Green curve is given, so
            // Green keeps its FilmLook default. The Matrix rows come out as [1.010, -0.005,
            // -0.005], [.030, .960, .010] and [0, .030, .970]. Each tint array holds three values.
            Id = "portra160", Name = "Portra 160", Category = "Color Negative",
            Master = C((0, .03), (.25, .245), (.5, .51), (.75, .765), (1, .975)),
            Red = C((0, 0), (.5, .51), (1, 1)), Blue = C((0, .02), (.5, .49), (1, .97)),
            Matrix = Mat(1.010, -0.005, -0.005, .030, .960, .010, 0.000, .030, .970),
            ShadowTint = [-0.004, 0.000, 0.008], HighlightTint = [0.012, 0.006, -0.008],
            Saturation = 0.88, Grain = 8, GrainSize = 20,
        },
        new()
        {
            Id = "portra400", Name = "Portra 400", Category = "Color Negative",
            Master = C((0, .035), (.25, .24), (.5, .515), (.75, .775), (1, .97)),
            Red = C((0, 0), (.25, .255), (.5, .52), (.75, .765), (1, 1)),
            Blue = C((0, .03), (.5, .485), (1, .95)),
            Matrix = Mat(1.020, -0.010, -0.010, .040, .950, .010, 0.000, .040, .960),
            ShadowTint = [-0.004, 0.002, 0.010], HighlightTint = [0.015, 0.008, -0.010],
            Saturation = 0.92, Grain = 12, GrainSize = 25,
        },
        new()
        {
            Id = "portra800", Name = "Portra 800", Category = "Color Negative",
            Master = C((0, .03), (.25, .23), (.5, .515), (.75, .785), (1, .975)),
            Red = C((0, 0), (.5, .53), (1, 1)), Green = C((0, 0), (.5, .505), (1, 1)), Blue = C((0, .03), (.5, .47), (1, .94)),
            Matrix = Mat(1.040, -0.020, -0.020, .030, .960, .010, -.010, .030, .980),
            HighlightTint = [0.018, 0.008, -0.012],
            Saturation = 1.00, Grain = 20, GrainSize = 32,
        },
        new()
        {
            Id = "ektar100", Name = "Ektar 100", Category = "Color Negative",
            Master = C((0, 0), (.25, .20), (.5, .50), (.75, .80), (1, 1)),
            Red = C((0, 0), (.5, .515), (1, 1)), Blue = C((0, .01), (.5, .49), (1, .99)),
            Matrix = Mat(1.080, -0.050, -0.030, -.030, 1.060, -.030, -.020, -.060, 1.080),
            Saturation = 1.30, Grain = 5, GrainSize = 15,
        },
        new()
        {
            Id = "gold200", Name = "Gold 200", Category = "Color Negative",
            Master = C((0, .02), (.25, .23), (.5, .51), (.75, .78), (1, .98)),
            Red = C((0, 0), (.5, .53), (1, 1)), Green = C((0, 0), (.5, .51), (1, .99)), Blue = C((0, 0), (.5, .45), (1, .90)),
            Matrix = Mat(1.030, -0.010, -0.020, .030, .960, .010, 0.000, .020, .980),
            HighlightTint = [0.020, 0.012, -0.015],
            Saturation = 1.05, Grain = 14, GrainSize = 28,
        },
        new()
        {
            Id = "ultramax400", Name = "UltraMax 400", Category = "Color Negative",
            Master = C((0, .015), (.25, .215), (.5, .51), (.75, .79), (1, .985)),
            Red = C((0, 0), (.5, .525), (1, 1)), Blue = C((0, .01), (.5, .47), (1, .94)),
            Matrix = Mat(1.050, -0.030, -0.020, .000, 1.000, .000, -.010, .000, 1.010),
            HighlightTint = new[] { 0.012, 0.006, -0.010 },
            Saturation = 1.12, Grain = 16, GrainSize = 30,
        },
        new()
        {
            Id = "colorplus200", Name = "ColorPlus 200", Category = "Color Negative",
            Master = C((0, .04), (.25, .25), (.5, .515), (.75, .77), (1, .96)),
            Red = C((0, 0), (.5, .525), (1, 1)), Blue = C((0, .02), (.5, .46), (1, .90)),
            HighlightTint = new[] { 0.020, 0.014, -0.010 },
            Saturation = 0.95, Grain = 16, GrainSize = 30,
        },
        new()
        {
            Id = "pro400h", Name = "Pro 400H", Category = "Color Negative",
            Master = C((0, .045), (.25, .27), (.5, .54), (.75, .79), (1, .97)),
            Red = C((0, 0), (.5, .495), (1, .99)), Green = C((0, .01), (.5, .51), (1, 1)), Blue = C((0, .03), (.5, .51), (1, .98)),
            Matrix = Mat(0.980, 0.020, 0.000, .000, .980, .020, 0.000, .030, .970),
            ShadowTint = [-0.012, 0.008, 0.010], HighlightTint = [-0.004, 0.006, 0.006],
            Saturation = 0.85, Grain = 12, GrainSize = 25,
        },
        new()
        {
            Id = "superia400", Name = "Superia 400", Category = "Color Negative",
            Master = C((0, .02), (.25, .225), (.5, .50), (.75, .785), (1, .98)),
            Red = C((0, 0), (.5, .495), (1, .99)), Green = C((0, .012), (.5, .51), (1, 1)), Blue = C((0, .015), (.5, .50), (1, .98)),
            Matrix = Mat(1.020, -0.010, -0.010, -.020, 1.040, -.020, 0.000, -.020, 1.020),
            ShadowTint = new[] { -0.010, 0.012, 0.004 },
            Saturation = 1.05, Grain = 16, GrainSize = 30,
        },
        new()
        {
            Id = "c200", Name = "Fujicolor C200", Category = "Color Negative",
            Master = C((0, .03), (.25, .24), (.5, .51), (.75, .775), (1, .97)),
            Red = C((0, 0), (.5, .49), (1, .98)), Green = C((0, .01), (.5, .515), (1, 1)), Blue = C((0, .02), (.5, .505), (1, 1)),
            ShadowTint = new[] { -0.008, 0.010, 0.006 }, HighlightTint = new[] { -0.004, 0.004, 0.006 },
            Saturation = 0.95, Grain = 16, GrainSize = 28,
        },
        new()
        {
            Id = "vista200", Name = "Vista 200", Category = "Color Negative",
            Master = C((0, .015), (.25, .21), (.5, .505), (.75, .795), (1, .99)),
            Red = C((0, 0), (.5, .53), (1, 1)), Blue = C((0, 0), (.5, .48), (1, .96)),
            Matrix = Mat(1.100, -0.060, -0.040, -.010, 1.020, -.010, -.010, -.020, 1.030),
            Saturation = 1.15, Grain = 14, GrainSize = 28,
        },
        new()
        {
            Id = "lomo800", Name = "Lomography 800", Category = "Color Negative",
            Master = C((0, .01), (.25, .19), (.5, .50), (.75, .81), (1, .99)),
            Red = C((0, .02), (.5, .53), (1, 1)), Blue = C((0, 0), (.5, .47), (1, .95)),
            Matrix = Mat(1.080, -0.050, -0.030, -.030, 1.070, -.040, -.020, -.050, 1.070),
            ShadowTint = new[] { 0.010, 0.000, -0.006 },
            Saturation = 1.25, Grain = 22, GrainSize = 36,
        },

        // --------------------------------------------------------------- Slide ------
        new()
        {
            Id = "kodachrome64", Name = "Kodachrome 64", Category = "Slide",
            Master = C((0, 0), (.2, .14), (.5, .50), (.8, .86), (1, 1)),
            Red = C((0, 0), (.5, .515), (1, 1)), Blue = C((0, 0), (.5, .49), (1, .98)),
            Matrix = Mat(1.100, -0.060, -0.040, -.020, 1.030, -.010, -.030, -.040, 1.070),
            ShadowTint = new[] { 0.004, 0.000, -0.004 },
            Saturation = 1.20, Grain = 6, GrainSize = 18,
        },
        new()
        {
            Id = "e100", Name = "Ektachrome E100", Category = "Slide",
            Master = C((0, 0), (.25, .205), (.5, .50), (.75, .80), (1, 1)),
            Red = C((0, 0), (.5, .495), (1, .99)), Blue = C((0, .01), (.5, .51), (1, 1)),
            Matrix = Mat(1.050, -0.030, -0.020, -.020, 1.040, -.020, -.020, -.030, 1.050),
            Saturation = 1.15, Grain = 4, GrainSize = 15,
        },
        new()
        {
            Id = "velvia50", Name = "Velvia 50", Category = "Slide",
            Master = C((0, 0), (.25, .18), (.5, .50), (.75, .83), (1, 1)),
            Red = C((0, 0), (.5, .51), (1, 1)), Green = C((0, 0), (.5, .50), (1, 1)), Blue = C((0, .01), (.5, .50), (1, .99)),
            Matrix = Mat(1.120, -0.080, -0.040, -.060, 1.120, -.060, -.040, -.080, 1.120),
            ShadowTint = new[] { 0.006, -0.004, 0.006 },
            Saturation = 1.45, Grain = 3, GrainSize = 12,
        },
        new()
        {
            Id = "provia100f", Name = "Provia 100F", Category = "Slide",
            Master = C((0, 0), (.25, .21), (.5, .50), (.75, .795), (1, 1)),
            Matrix = Mat(1.040, -0.020, -0.020, -.020, 1.040, -.020, -.010, -.030, 1.040),
            Saturation = 1.12, Grain = 3, GrainSize = 12,
        },
        new()
        {
            Id = "astia100f", Name = "Astia 100F", Category = "Slide",
            Master = C((0, .01), (.25, .23), (.5, .505), (.75, .775), (1, .99)),
            Red = C((0, 0), (.5, .505), (1, 1)), Blue = C((0, .01), (.5, .50), (1, .99)),
            HighlightTint = new[] { 0.006, 0.000, 0.004 },
            Saturation = 1.00, Grain = 3, GrainSize = 12,
        },

        // --------------------------------------------------------------- Cinema -----
        new()
        {
            Id = "cinestill800t", Name = "CineStill 800T", Category = "Cinema",
            Master = C((0, .025), (.25, .22), (.5, .50), (.75, .79), (1, .98)),
            Red = C((0, 0), (.5, .48), (1, .97)), Green = C((0, .005), (.5, .50), (1, 1)), Blue = C((0, .03), (.5, .54), (1, 1)),
            Matrix = Mat(1.030, -0.020, -0.010, -.010, 1.020, -.010, -.020, 0.000, 1.020),
            ShadowTint = new[] { -0.012, 0.004, 0.014 }, HighlightTint = new[] { 0.006, 0.000, -0.004 },
            Saturation = 1.05, Grain = 18, GrainSize = 32, Halation = 0.60, HalationTint = new[] { 1.0, 0.22, 0.08 },
        },
        new()
        {
            Id = "cinestill50d", Name = "CineStill 50D", Category = "Cinema",
            Master = C((0, .02), (.25, .23), (.5, .505), (.75, .785), (1, .985)),
            Red = C((0, 0), (.5, .495), (1, .99)), Blue = C((0, .015), (.5, .51), (1, 1)),
            Saturation = 1.05, Grain = 6, GrainSize = 18, Halation = 0.20, HalationTint = new[] { 1.0, 0.30, 0.12 },
        },
        new()
        {
            Id = "instant", Name = "Instant Film", Category = "Cinema",
            Master = C((0, .08), (.25, .27), (.5, .52), (.75, .76), (1, .92)),
            Red = C((0, .02), (.5, .52), (1, 1)), Green = C((0, .02), (.5, .50), (1, .98)), Blue = C((0, .05), (.5, .47), (1, .90)),
            ShadowTint = new[] { -0.010, 0.006, 0.012 }, HighlightTint = new[] { 0.020, 0.012, -0.012 },
            Saturation = 0.85, Grain = 6, GrainSize = 20,
        },

        // --------------------------------------------------------- Black & White -----
        new()
        {
            Id = "trix400", Name = "Tri-X 400", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.34, 0.52, 0.14 },
            Master = C((0, .01), (.2, .15), (.5, .50), (.8, .85), (1, .99)),
            Grain = 30, GrainSize = 40,
        },
        new()
        {
            Id = "tmax100", Name = "T-Max 100", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.27, 0.62, 0.11 },
            Master = C((0, 0), (.25, .22), (.5, .50), (.75, .78), (1, 1)),
            Grain = 8, GrainSize = 15,
        },
        new()
        {
            Id = "hp5", Name = "HP5 Plus 400", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.30, 0.58, 0.12 },
            Master = C((0, .02), (.25, .22), (.5, .50), (.75, .79), (1, .98)),
            Grain = 26, GrainSize = 38,
        },
        new()
        {
            Id = "delta3200", Name = "Delta 3200", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.30, 0.57, 0.13 },
            Master = C((0, .06), (.25, .26), (.5, .51), (.75, .76), (1, .95)),
            Grain = 45, GrainSize = 55,
        },
        new()
        {
            Id = "fp4", Name = "FP4 Plus 125", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.29, 0.60, 0.11 },
            Master = C((0, .005), (.25, .21), (.5, .50), (.75, .80), (1, .995)),
            Grain = 10, GrainSize = 18,
        },
        new()
        {
            Id = "acros100", Name = "Acros 100", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.38, 0.52, 0.10 },
            Master = C((0, 0), (.25, .20), (.5, .49), (.75, .80), (1, 1)),
            Grain = 6, GrainSize = 14,
        },
        new()
        {
            Id = "panf50", Name = "Pan F Plus 50", Category = "Black & White", Monochrome = true,
            MonoMix = new[] { 0.32, 0.56, 0.12 },
            Master = C((0, 0), (.2, .13), (.5, .50), (.8, .87), (1, 1)),
            Grain = 4, GrainSize = 12,
        },
    };

    /// <summary>
    /// A null id returns null without searching. Any other id is compared to each Id in list order
    /// with string ==, which is ordinal and case-sensitive, so "Portra160" does not match
    /// "portra160". An id that matches nothing also returns null, so callers must handle null
    /// either way.
    /// </summary>
    public static FilmLook? Find(string? id) => id == null ? null : All.FirstOrDefault(f => f.Id == id);

    // --------------------------------------------------------------------------
    // Helpers so the table above stays readable.
    // --------------------------------------------------------------------------

    private static List<CurvePoint> C(params (double X, double Y)[] pts) =>
        pts.Select(p => new CurvePoint(p.X, p.Y)).ToList();

    /// <summary>
    /// The argument names give the matrix row by row: the first three values are the rr, rg and rb
    /// entries, then the g row, then the b row. For example, Mat(1.010, -0.005, -0.005, ...) gives
    /// an array whose index 0 is 1.010 and index 3 is the first value of the second row (gr). The
    /// nine values are copied in that order, with no checks and nothing normalised.
    /// </summary>
    private static double[] Mat(double rr, double rg, double rb, double gr, double gg, double gb, double br, double bg, double bb) =>
        new[] { rr, rg, rb, gr, gg, gb, br, bg, bb };
}
