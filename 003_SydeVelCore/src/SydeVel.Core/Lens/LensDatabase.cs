/*
 * Loads lens and camera calibration data from lensfun-style XML files, matches EXIF camera and
 * lens descriptions against it, and builds per-shot correction coefficients. Load fills the lens,
 * camera and mount-compatibility tables once. FindLenses scores every mount-compatible lens
 * against the EXIF strings and focal range, and AutoDetect checks user aliases before accepting
 * the top score only when it is high enough and clearly ahead. Interpolate then picks a
 * calibration set by crop factor and blends distortion, TCA and vignetting terms for the shot.
 * Camera lookups and auto-detections are memoized in concurrent caches, and SetAlias clears the
 * auto-detection cache.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SydeVel.Core.Lens;

/// <summary>Calibration database loaded from lensfun XML files.</summary>
public sealed class LensDatabase
{
    /// <summary>
    /// Built lazily on first access to Default and reused after that. Gate guards both the check
    /// and the load.
    /// </summary>
    private static LensDatabase? _default;
    private static readonly object Gate = new();

    public static LensDatabase Default
    {
        get
        {
            // The lock makes the first caller do the load while concurrent callers wait, so every
            // caller receives the same instance.
            lock (Gate)
            {
                if (_default != null)
                {
                    return _default;
                }

                string dir = Path.Combine(AppContext.BaseDirectory, "Data", "lensfun");
                // When the data folder is absent, an empty database is used, so lookups on it find
                // nothing and Interpolate is never reached through auto-detection.
                _default = Directory.Exists(dir) ? Load(dir) : new LensDatabase();
                return _default;
            }
        }
    }

    public List<LensProfile> Lenses { get; } = new();
    public List<CameraProfile> Cameras { get; } = new();
    /// <summary>
    /// Maps a camera mount name to the lens mounts it accepts. Both the keys and the sets ignore
    /// case, and entries for the same mount from several files merge into one set.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _mountCompat =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "make|model". A null result is cached as well, so a failed lookup is not repeated.
    /// </summary>
    private readonly ConcurrentDictionary<string, CameraProfile?> _cameraCache = new();
    /// <summary>
    /// Keyed by every AutoDetect argument joined with "|". It also holds null results, which is why
    /// SetAlias must clear it.
    /// </summary>
    private readonly ConcurrentDictionary<string, LensProfile?> _autoCache = new();

    /// <summary>user-stored "maker|exif lens|focal range" stamp → lens id</summary>
    public ConcurrentDictionary<string, string> UserAliases { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Captures a focal length or range written before "mm": "24-105mm" gives groups 24 and 105,
    /// and "50 mm" gives 50 with group 2 empty.
    /// </summary>
    private static readonly Regex FocalRx = new(@"(\d+(?:\.\d+)?)\s*(?:-\s*(\d+(?:\.\d+)?))?\s*mm", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // A number that runs on into "mm" is the focal length after a mount prefix ending in F ("EF24-105mm"), not an aperture.
    private static readonly Regex ApertureRx = new(@"(?:f\s*/?\s*|1\s*:\s*)(\d+(?:\.\d+)?)(?![\d.]*\s*(?:-\s*[\d.]+\s*)?mm)(?:\s*-\s*(\d+(?:\.\d+)?))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads an attribute as an invariant-culture double. A missing or unparsable attribute yields
    /// def instead of throwing.
    /// </summary>
    private static double D(XElement e, string attr, double def = 0)
    {
        return double.TryParse((string?)e.Attribute(attr), NumberStyles.Float, Inv, out double v) ? v : def;
    }

    /// <summary>
    /// Accepts either a ratio or a plain number: "3:2" gives 1.5 and "1.5" gives 1.5. "3:0" fails
    /// the d &gt; 0 check, and the whole-string parse also fails, so it returns def.
    /// </summary>
    private static double ParseAspect(string? s, double def)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return def;
        }

        var parts = s.Split(':');
        return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, Inv, out double n)
            && double.TryParse(parts[1], NumberStyles.Float, Inv, out double d) && d > 0
            ? n / d
            : double.TryParse(s, NumberStyles.Float, Inv, out double r) ? r : def;
    }

    private static string Text(XElement parent, string name)
    {
        var all = parent.Elements(name).ToList();
        // Prefers the child element without a lang attribute and otherwise takes the first one.
        // Returns "" when there is no such child, so callers test Length instead of null.
        return (all.FirstOrDefault(x => x.Attribute("lang") == null) ?? all.FirstOrDefault())?.Value.Trim() ?? "";
    }

    // ────────────────────────────────────────────────────────────── load

    public static LensDatabase Load(string directory)
    {
        var db = new LensDatabase();
        // A file that cannot be read or parsed is skipped silently, and loading continues with the
        // next one.
        foreach (string file in Directory.EnumerateFiles(directory, "*.xml"))
        {
            XDocument doc;
            try { doc = XDocument.Load(file); } catch { continue; }
            var root = doc.Root;
            if (root is null)
            {
                continue;
            }

            // mount-compatibility table: <mount><name>X</name><compat>Y</compat>...</mount>
            foreach (var mEl in root.Elements("mount"))
            {
                string mName = Text(mEl, "name");
                if (mName.Length == 0)
                {
                    continue;
                }
                // The set is created on the first sighting of a mount name and then shared by
                // later files, so compat lists accumulate.
                if (!db._mountCompat.TryGetValue(mName, out var set))
                {
                    db._mountCompat[mName] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                foreach (var c in mEl.Elements("compat"))
                {
                    set.Add(c.Value.Trim());
                }
            }

            foreach (var cEl in root.Elements("camera"))
            {
                // Cameras are added without de-duplication. A missing or unparsable crop factor
                // becomes 1.0.
                db.Cameras.Add(new CameraProfile
                {
                    Maker = Text(cEl, "maker"),
                    Model = Text(cEl, "model"),
                    Mount = Text(cEl, "mount"),
                    CropFactor = double.TryParse(Text(cEl, "cropfactor"), NumberStyles.Float, Inv, out double crop) ? crop : 1.0,
                });
            }

            foreach (var lEl in root.Elements("lens"))
            {
                // Lens-level defaults are a crop factor of 1.0 and an aspect of 1.5 (3:2).
                // Calibrations without their own attributes inherit these values.
                double lensCrop = double.TryParse(Text(lEl, "cropfactor"), NumberStyles.Float, Inv, out double lc) ? lc : 1.0;
                double aspect = ParseAspect(Text(lEl, "aspect-ratio"), 1.5);
                var lens = new LensProfile
                {
                    Maker = Text(lEl, "maker"),
                    Model = Text(lEl, "model"),
                    CropFactor = lensCrop,
                    AspectRatio = aspect,
                };

                foreach (var m in lEl.Elements("mount"))
                {
                    lens.Mounts.Add(m.Value.Trim());
                }

                foreach (var cal in lEl.Elements("calibration"))
                {
                    var set = new CalibrationSet
                    {
                        CropFactor = cal.Attribute("cropfactor") != null ? D(cal, "cropfactor", lensCrop) : lensCrop,
                        AspectRatio = cal.Attribute("aspect-ratio") != null ? ParseAspect((string?)cal.Attribute("aspect-ratio"), aspect) : aspect,
                    };

                    // Maps a nominal focal length to a real focal length, used by distortion rows
                    // that do not carry their own real-focal attribute.
                    var realFocalMap = cal.Elements("real-focal-length")
                        .ToDictionary(e => D(e, "focal"), e => D(e, "real-focal"));

                    foreach (var dEl in cal.Elements("distortion"))
                    {
                        string model = (string?)dEl.Attribute("model") ?? "";
                        double focal = D(dEl, "focal");
                        // Precedence is the row's own real-focal, then the calibration's
                        // real-focal-length map, then the nominal focal itself.
                        double real = dEl.Attribute("real-focal") != null
                            ? D(dEl, "real-focal")
                            : realFocalMap.TryGetValue(focal, out double rf) ? rf : focal;

                        // Every distortion entry stores exactly three terms: poly3 keeps only k1,
                        // poly5 keeps k1 and k2, and ptlens keeps a, b and c. Any other model is
                        // ignored.
                        switch (model)
                        {
                            case "poly3":
                                set.Distortion.Add(new DistortionCalib(focal, DistortionModel.Poly3,
                                    new[] { D(dEl, "k1"), 0, 0 }, real));
                                break;
                            case "poly5":
                                set.Distortion.Add(new DistortionCalib(focal, DistortionModel.Poly5,
                                    new[] { D(dEl, "k1"), D(dEl, "k2"), 0 }, real));
                                break;
                            case "ptlens":
                                set.Distortion.Add(new DistortionCalib(focal, DistortionModel.PtLens,
                                    new[] { D(dEl, "a"), D(dEl, "b"), D(dEl, "c") }, real));
                                break;
                        }
                    }

                    foreach (var tEl in cal.Elements("tca"))
                    {
                        string model = (string?)tEl.Attribute("model") ?? "";
                        double focal = D(tEl, "focal");
                        // TCA entries always hold six terms. Linear fills only kr and kb (default
                        // 1, meaning no scaling) and zeroes the rest; poly3 defaults the vr and vb
                        // scale terms to 1 and the others to 0.
                        if (model == "linear")
                        {
                            set.Tca.Add(new TcaCalib(focal, TcaModel.Linear,
                                new[] { D(tEl, "kr", 1), D(tEl, "kb", 1), 0.0, 0, 0, 0 }));
                        }
                        else if (model == "poly3")
                        {
                            set.Tca.Add(new TcaCalib(focal, TcaModel.Poly3,
                                new[] { D(tEl, "vr", 1), D(tEl, "vb", 1), D(tEl, "cr"), D(tEl, "cb"), D(tEl, "br"), D(tEl, "bb") }));
                        }
                    }

                    foreach (var vEl in cal.Elements("vignetting"))
                    {
                        // Only the "pa" vignetting model is kept. A row without a distance is
                        // treated as calibrated at 1000.
                        if (((string?)vEl.Attribute("model") ?? "") != "pa")
                        {
                            continue;
                        }
                        set.Vignetting.Add(new VignettingCalib(D(vEl, "focal"), D(vEl, "aperture"),
                            D(vEl, "distance", 1000.0),
                            new[] { D(vEl, "k1"), D(vEl, "k2"), D(vEl, "k3") }));
                    }

                    // A calibration element that yielded no usable distortion, TCA or vignetting
                    // row is dropped entirely.
                    if (set.Distortion.Count + set.Tca.Count + set.Vignetting.Count > 0)
                    {
                        lens.Calibrations.Add(set);
                    }
                }

                // The focal range and aperture come from the model name when present;
                // otherwise the range falls back to the calibrated focal lengths.
                var (rangeMin, rangeMax, rangeAp) = ParseLensName(lens.Model);
                // For a model such as "EF 24-105mm f/4L" the range is 24–105 from the name. A
                // model without "mm" takes the minimum and maximum over all calibrated focal
                // lengths, or 0 when there are none.
                double minFocal = rangeMin > 0 ? rangeMin
                    : lens.Calibrations.SelectMany(c =>
                        c.Distortion.Select(d => d.Focal)
                        .Concat(c.Tca.Select(t => t.Focal))
                        .Concat(c.Vignetting.Select(v => v.Focal)))
                        .DefaultIfEmpty(0)
                        .Min();
                double maxFocal = rangeMax > 0 ? rangeMax
                    : lens.Calibrations.SelectMany(c =>
                        c.Distortion.Select(d => d.Focal)
                        .Concat(c.Tca.Select(t => t.Focal))
                        .Concat(c.Vignetting.Select(v => v.Focal)))
                        .DefaultIfEmpty(0)
                        .Max();
                lens.MinFocal = minFocal;
                lens.MaxFocal = maxFocal;
                // This is the first aperture number in the name, so "f/4-5.6" gives 4. It is 0
                // when the name has none, which turns off aperture scoring in FindLenses.
                lens.MaxAperture = rangeAp;

                // lensfun version 1 repeats a lens once per calibration crop factor: one profile, several sets.
                var same = lens.Calibrations.Count > 0 ? db.Lenses.Find(x => x.Id == lens.Id) : null;
                // A lens with an Id already present is merged into the existing profile. Lenses
                // without any calibration set are never added.
                if (same != null)
                {
                    same.Calibrations.AddRange(lens.Calibrations);
                    // Only mounts not yet listed are appended, so repeated entries do not
                    // duplicate mounts.
                    same.Mounts.AddRange(lens.Mounts.Except(same.Mounts));
                }
                else if (lens.Calibrations.Count > 0)
                {
                    db.Lenses.Add(lens);
                }
            }
        }

        // Lenses are sorted case-insensitively by DisplayName, independent of file order.
        db.Lenses.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
        return db;
    }

    /// <summary>Parses "… 100-400mm … f/5-6.3 …" style EXIF/lens model names.</summary>
    public static (double min, double max, double minAperture) ParseLensName(string name)
    {
        // A zero in any returned field means that part was not found. For "100-400mm f/5-6.3" the
        // result is (100, 400, 5).
        double minF = 0, maxF = 0, minAp = 0;
        var fm = FocalRx.Match(name);
        if (fm.Success)
        {
            minF = double.Parse(fm.Groups[1].Value, Inv);
            // A single focal length such as "50mm" gives min = max = 50.
            maxF = fm.Groups[2].Success ? double.Parse(fm.Groups[2].Value, Inv) : minF;
        }
        var am = ApertureRx.Match(name);
        if (am.Success)
        {
            minAp = double.Parse(am.Groups[1].Value, Inv);
        }
        return (minF, maxF, minAp);
    }

    /// <summary>Lowercases a lens name, joins focal ranges and replaces other characters with spaces for fuzzy matching.</summary>
    private static string Normalize(string s)
    {
        s = s.ToLowerInvariant();
        // Collapses spaced ranges so "EF 24 - 105 mm F4L" becomes "ef 24-105mm f4l" after the next
        // replacement turns other runs of characters into single spaces.
        s = Regex.Replace(s, @"(\d+(?:\.\d+)?)\s*-\s*(\d+(?:\.\d+)?)\s*mm", "$1-$2mm");
        s = Regex.Replace(s, @"[^a-z0-9\.\-]+", " ");
        return s;
    }

    private static HashSet<string> Tokens(string s)
    {
        // Drops stop words, focal tokens and bare numbers or f-numbers such as "f4" or "4-5.6".
        // "EF 24-105mm f/4L IS USM" yields {ef, 4l, is, usm}.
        var stop = new HashSet<string> { "mm", "lens", "f", "and" };
        return Normalize(s).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !stop.Contains(t) && !FocalRx.IsMatch(t) && !Regex.IsMatch(t, @"^f?\d+(\.\d+)?(-\d+(\.\d+)?)?$"))
            .ToHashSet();
    }

    // ──────────────────────────────────────────────────────────────── matching

    /// <summary>
    /// Finds the camera profile for the EXIF make and model; an exact normalized model match wins over one that
    /// only matches with spaces ignored.
    /// </summary>
    public CameraProfile? FindCamera(string make, string model)
    {
        // The cache key is built from the raw make and model, so the same camera written
        // differently is looked up and cached separately.
        return _cameraCache.GetOrAdd(make + "|" + model, _ => FindCameraCore(make, model));
    }

    private CameraProfile? FindCameraCore(string make, string model)
    {
        // Removes the first word of the make from the model: make "Canon" with model "Canon EOS
        // 5D" leaves "eos 5d". The same stripping is applied to each candidate below.
        string brand = Normalize(make.Split(' ')[0]);
        string m = (brand.Length > 0 ? Normalize(model).Replace(brand, "") : Normalize(model)).Trim();
        CameraProfile? best = null;
        foreach (var c in Cameras)
        {
            // Keeps a camera when the first word of either maker string appears in the other,
            // ignoring case.
            if (!c.Maker.Contains(make.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
                && !make.Contains(c.Maker.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string cm = Normalize(c.Model).Replace(Normalize(c.Maker.Split(' ')[0]), "").Trim();
            // An exact match returns at once. A match that only holds with spaces removed is
            // remembered only for the first such camera and is returned when no exact match
            // follows.
            if (cm == m)
            {
                return c;
            }
            if (best == null && cm.Replace(" ", "") == m.Replace(" ", ""))
            {
                best = c;
            }
        }
        return best;
    }

    private bool MountAccepts(string cameraMount, LensProfile lens)
    {
        // An unknown camera mount, or a lens that declares no mounts, is accepted rather than
        // filtered out.
        if (string.IsNullOrEmpty(cameraMount) || lens.Mounts.Count == 0)
        {
            return true;
        }
        foreach (string lm in lens.Mounts)
        {
            if (lm.Equals(cameraMount, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // mounts declared compatible in the mount table
            if (_mountCompat.TryGetValue(cameraMount, out var compat) && compat.Contains(lm))
            {
                // Here the camera mount's compat list names this lens mount.
                return true;
            }
            // universal lenses
            if (lm.Equals("Generic", StringComparison.OrdinalIgnoreCase))
            {
                // A lens with a "Generic" mount fits any camera.
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds lenses whose focal range and EXIF lens string match. If minFocal &gt; 0 the range is required; otherwise
    /// falls back to name token matching only.
    /// </summary>
    public List<(LensProfile lens, double score)> FindLenses(string? exifLens, string? lensMake, string cameraMake,
        string cameraModel, double minFocal = 0, double maxFocal = 0, double maxAperture = 0, double shotAperture = 0)
    {
        // Scores each lens additively: focal range +10, aperture +4/−6 or −8, name tokens +2 each
        // and −1.5 for each unmatched one, brand +3/+3/+1, and model substring +5.
        var result = new List<(LensProfile, double)>();
        CameraProfile? camera = FindCamera(cameraMake, cameraModel);
        var (nameMin, nameMax, nameAp) = ParseLensName(exifLens ?? "");
        // A focal range parsed from the EXIF lens string replaces the caller's values, and
        // likewise for the aperture below.
        if (nameMin > 0)
        {
            minFocal = nameMin;
            maxFocal = nameMax;
        }
        if (nameAp > 0)
        {
            maxAperture = nameAp;
        }
        var exifTokens = exifLens != null ? Tokens(exifLens) : new HashSet<string>();
        string exifNorm = Normalize(exifLens ?? "");

        foreach (var lens in Lenses)
        {
            if (camera != null && !MountAccepts(camera.Mount, lens))
            {
                continue;
            }

            double score = 0;
            // With a known range, a lens whose ends differ by more than 0.6 mm at either end is
            // excluded, so 24–105 does not match 24–70.
            if (minFocal > 0)
            {
                if (Math.Abs(lens.MinFocal - minFocal) > 0.6
                    || Math.Abs(lens.MaxFocal - maxFocal) > 0.6)
                {
                    continue;
                }
                score += 10;
            }
            else if (exifTokens.Count == 0)
            {
                // With no focal range and no usable tokens, nothing could distinguish the lenses,
                // so each one is skipped and the list ends up empty.
                continue;
            }

            // A widest-aperture mismatch above 0.25 stops (f/4 against f/4.5) costs 6 points, and
            // a match earns 4.
            if (maxAperture > 0 && lens.MaxAperture > 0)
            {
                double d = Math.Abs(lens.MaxAperture - maxAperture);
                if (d > 0.25)
                {
                    score -= 6;
                }
                else
                {
                    score += 4;
                }
            }
            else if (shotAperture > 0 && lens.MaxAperture > 0 && lens.MaxAperture > shotAperture + 0.15)
            {
                // Used without a known widest aperture: a shot taken at a wider aperture than the
                // lens can reach, such as f/2.8 on an f/4 lens, costs 8 points.
                score -= 8;
            }

            // Maker words are removed from the model tokens so they are not counted twice. For
            // example, 3 shared tokens and 1 unmatched token give 3·2 − 1.5 = 4.5.
            var modelTokens = Tokens(lens.Model);
            modelTokens.ExceptWith(Tokens(lens.Maker));
            int overlap = modelTokens.Count(t => exifTokens.Contains(t));
            int mismatch = modelTokens.Count - overlap;
            score += overlap * 2 - mismatch * 1.5;

            // Reward a brand match from the lens make and from the EXIF lens string.
            string brand = lens.Maker.ToLowerInvariant();
            if (!string.IsNullOrEmpty(lensMake)
                && lensMake.Contains(lens.Maker.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            {
                score += 3;
            }
            if (exifNorm.Contains(brand.Split(' ')[0]))
            {
                score += 3;
            }
            // weak cross-maker hint when EXIF lens string is absent
            if (string.IsNullOrEmpty(lensMake) && !exifNorm.Contains(brand.Split(' ')[0])
                && cameraMake.Contains(lens.Maker.Split(' ')[0], StringComparison.OrdinalIgnoreCase))
            {
                score += 1;
            }

            // Spaces are removed on both sides, so "ef 24-105mm" also matches a model that
            // normalizes to "ef24-105mm…".
            if (!string.IsNullOrWhiteSpace(exifNorm) && Normalize(lens.Model).Replace(" ", "").Contains(exifNorm.Replace(" ", "")))
            {
                score += 5;
            }

            result.Add((lens, score));
        }

        // Highest score first. Equal scores can come out in either order, because List.Sort is not
        // stable.
        result.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        return result;
    }

    /// <summary>Returns the best match only when it's clearly the winner (no ambiguity).</summary>
    public LensProfile? AutoDetect(string? exifLens, string? lensMake, string cameraMake, string cameraModel,
        double minFocal, double maxFocal, double maxAperture, double shotAperture = 0)
    {
        // The shot aperture is rounded to 0.1 in the key, so 5.63 and 5.6 share one cache entry.
        return _autoCache.GetOrAdd(
            string.Join("|", exifLens, lensMake, cameraMake, cameraModel, minFocal, maxFocal,
                maxAperture, Math.Round(shotAperture, 1)),
            _ => AutoDetectCore(exifLens, lensMake, cameraMake, cameraModel,
                minFocal, maxFocal, maxAperture, shotAperture));
    }

    /// <summary>Stamp key for a user alias: maker|exif lens|focal range.</summary>
    public static string AliasKey(string cameraMake, string? exifLens, double minFocal, double maxFocal)
        => $"{cameraMake}|{exifLens}|{minFocal:0}-{maxFocal:0}".ToLowerInvariant();

    public void SetAlias(string cameraMake, string? exifLens, double minFocal, double maxFocal, string? lensId)
    {
        // Focal lengths are formatted with no decimals, so AliasKey("Canon", "EF 24-105mm", 24,
        // 105) is "canon|ef 24-105mm|24-105", and 23.6 also maps to 24.
        string key = AliasKey(cameraMake, exifLens, minFocal, maxFocal);
        if (lensId == null)
        {
            UserAliases.TryRemove(key, out _);
        }
        else
        {
            UserAliases[key] = lensId;
        }

        // Cached auto-detections, including cached nulls, would otherwise hide the alias change.
        _autoCache.Clear();
    }

    private LensProfile? AutoDetectCore(string? exifLens, string? lensMake, string cameraMake, string cameraModel,
        double minFocal, double maxFocal, double maxAperture, double shotAperture)
    {
        // A user alias wins over scoring. An alias whose id no longer exists falls through to
        // normal matching.
        if (UserAliases.TryGetValue(AliasKey(cameraMake, exifLens, minFocal, maxFocal), out string? id))
        {
            var aliased = FindById(id);
            if (aliased != null)
            {
                return aliased;
            }
        }

        // with no lens hints at all, only an alias can possibly match
        if (string.IsNullOrWhiteSpace(exifLens) && minFocal <= 0)
        {
            return null;
        }

        var matches = FindLenses(exifLens, lensMake, cameraMake, cameraModel, minFocal, maxFocal, maxAperture, shotAperture);
        if (matches.Count == 0)
        {
            return null;
        }

        // Requires at least 12 points, for example a focal range match (10) plus one shared name
        // token (2).
        if (matches[0].score < 12)
        {
            return null;
        }

        // If the runner-up is within 1.5 points of the winner, the result is treated as ambiguous
        // and no lens is returned.
        if (matches.Count > 1 && matches[1].score >= matches[0].score - 1.5)
        {
            return null;
        } // ambiguous

        return matches[0].lens;
    }

    /// <summary>
    /// Linear scan that returns the first lens with this id, or null.
    /// </summary>
    public LensProfile? FindById(string id)
    {
        foreach (var l in Lenses)
        {
            if (l.Id == id)
            {
                return l;
            }
        }

        return null;
    }

    // ──────────────────────────────────────────────────────── interpolation

    /// <summary>Calibration set whose crop factor best matches the shooting camera (smaller is better).</summary>
    private static CalibrationSet? PickSet(LensProfile lens, double crop, Func<CalibrationSet, bool> has)
    {
        // Only sets with crop ≤ camera crop·1.04 qualify, and the smallest ratio wins. A camera at
        // 1.5 with sets at 1.0 and 1.5 gives ratios 1.5 and 1.0, so the 1.5 set is chosen; a 1.0
        // camera rejects a 1.5 set (ratio 0.67).
        CalibrationSet? best = null;
        double bestRatio = 1e6;
        foreach (var set in lens.Calibrations)
        {
            double ratio = crop / set.CropFactor;
            if (has(set) && ratio >= 0.96 && ratio < bestRatio)
            {
                bestRatio = ratio;
                best = set;
            }
        }
        return best;
    }

    /// <summary>Cubic Hermite (Catmull-Rom) between y2 and y3; uses one-sided slopes at the ends.</summary>
    private static double Hermite(double y1, double y2, double y3, double y4, double t, bool has1, bool has4)
    {
        // Without a neighbour beyond an end, the slope falls back to the chord y3 − y2.
        double m1 = has1 ? (y3 - y1) * 0.5 : (y3 - y2);
        double m2 = has4 ? (y4 - y2) * 0.5 : (y3 - y2);
        double t2 = t * t, t3 = t2 * t;
        return (2 * t3 - 3 * t2 + 1) * y2 + (t3 - 2 * t2 + t) * m1
             + (-2 * t3 + 3 * t2) * y3 + (t3 - t2) * m2;
    }

    /// <summary>Interpolates a coefficient set at the shot focal length.</summary>
    private static (double[] terms, double realFocal) InterpolateFocal<T>(List<T> items,
        Func<T, double> focal, Func<T, double[]> terms, Func<T, double> realFocal, double f,
        Func<int, double, double> scale)
    {
        // Callers pass only non-empty lists, since sorted[0] is read unconditionally.
        var sorted = items.OrderBy(focal).ToList();
        int n = terms(sorted[0]).Length;
        // A row at the requested focal (within 1e-6) is returned as a copy, so the caller can
        // modify the terms without altering the profile.
        T? exact = sorted.FirstOrDefault(x => Math.Abs(focal(x) - f) < 1e-6);
        if (exact != null)
        {
            return ((double[])terms(exact).Clone(), realFocal(exact));
        }

        // Outside the calibrated range the nearest row is used unchanged: idx 0 means f lies below
        // all rows, and −1 means above. Only the real focal is scaled, so a single 24 mm row with
        // real focal 24.5 at f = 20 gives 24.5·20/24 ≈ 20.42.
        int idx = sorted.FindIndex(x => focal(x) > f);
        if (idx <= 0)
        {
            var only = idx == 0 ? sorted[0] : sorted[^1];
            return ((double[])terms(only).Clone(), realFocal(only) * f / focal(only));
        }

        T a = sorted[idx - 1], b = sorted[idx];
        bool hasA = idx - 2 >= 0, hasB = idx + 1 < sorted.Count;
        T p0 = hasA ? sorted[idx - 2] : a, p3 = hasB ? sorted[idx + 1] : b;
        // The position between the bracketing rows: rows at 24 and 35 with f = 28 give t = 4/11 ≈
        // 0.36.
        double t = (f - focal(a)) / (focal(b) - focal(a));
        var outTerms = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Each term is multiplied by scale at its own focal before blending and divided by
            // scale at f afterwards. Distortion blends k·f, and TCA scales only the terms from
            // index 2 on.
            double v0 = terms(p0)[i] * scale(i, focal(p0));
            double v1 = terms(a)[i] * scale(i, focal(a));
            double v2 = terms(b)[i] * scale(i, focal(b));
            double v3 = terms(p3)[i] * scale(i, focal(p3));
            outTerms[i] = Hermite(v0, v1, v2, v3, t, hasA, hasB) / scale(i, f);
        }
        double rf = Hermite(realFocal(p0), realFocal(a), realFocal(b), realFocal(p3), t, hasA, hasB);
        return (outTerms, rf);
    }

    /// <summary>Interpolate a full calibration (distortion + TCA + vignetting) for the shot context.</summary>
    public static LensCorrection? Interpolate(LensProfile lens, double crop, double focal, double aperture,
        double distance = 1000)
    {
        if (focal <= 0)
        {
            // An unknown focal length falls back to the lens minimum, or to 50 when that is
            // unknown too.
            focal = lens.MinFocal > 0 ? lens.MinFocal : 50;
        }
        if (aperture <= 0)
        {
            // An unknown aperture is treated as f/8.
            aperture = 8;
        }

        double realFocal = focal;
        var dModel = DistortionModel.None;
        var dParams = new double[3];
        double calCrop = lens.CropFactor, calAspect = lens.AspectRatio;

        var dSet = PickSet(lens, crop, c => c.Distortion.Count > 0);
        if (dSet != null)
        {
            // Only rows of the first row's model are blended, because terms from different models
            // cannot be mixed.
            var model = dSet.Distortion[0].Model;
            var list = dSet.Distortion.Where(d => d.Model == model).ToList();
            var (p, rf) = InterpolateFocal(list, d => d.Focal, d => d.Terms, d => d.RealFocal, focal, (_, f) => f);
            dModel = model;
            dParams = p;
            // A non-positive interpolated real focal falls back to the shot focal.
            realFocal = rf > 0 ? rf : focal;
            calCrop = dSet.CropFactor;
            calAspect = dSet.AspectRatio;
        }

        var tcaModel = TcaModel.None;
        var tcaParams = new double[6];
        var tSet = PickSet(lens, crop, c => c.Tca.Count > 0);
        if (tSet != null)
        {
            var model = tSet.Tca[0].Model;
            var list = tSet.Tca.Where(x => x.Model == model).ToList();
            // The real-focal result is discarded here; the real focal length comes only from
            // distortion.
            var (p, _) = InterpolateFocal(list, x => x.Focal, x => x.Terms, x => x.Focal, focal,
                (i, f) => i < 2 ? 1.0 : f);
            tcaModel = model;
            tcaParams = p;
            // The distortion set's crop and aspect take precedence; TCA supplies them only when
            // there is no distortion set.
            if (dSet == null)
            {
                calCrop = tSet.CropFactor;
                calAspect = tSet.AspectRatio;
            }
        }

        // Vignetting: inverse-distance blend of calibration rows over normalized focal, aperture and distance.
        double[]? vig = null;
        double vigCrop = lens.CropFactor;
        var vSet = PickSet(lens, crop, c => c.Vignetting.Count > 0);
        if (vSet != null)
        {
            vigCrop = vSet.CropFactor;
            double sum = 0;
            double[] acc = new double[3];
            double bestDist = double.MaxValue;
            // The focal axis is normalized to 0–1 across the lens range. A prime lens (range 0)
            // keeps raw millimetre differences.
            double zRange = lens.MaxFocal - lens.MinFocal;
            foreach (var v in vSet.Vignetting)
            {
                double x1 = focal - lens.MinFocal, x2 = v.Focal - lens.MinFocal;
                if (zRange != 0)
                {
                    x1 /= zRange; x2 /= zRange;
                }
                // Aperture and distance are mapped to 4/N and 0.1/d, so f/4 → 1, f/8 → 0.5, and
                // far distances approach 0.
                double y1 = 4.0 / aperture, y2 = 4.0 / v.Aperture;
                double z1 = 0.1 / distance, z2 = 0.1 / v.Distance;
                double dist = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1) + (z2 - z1) * (z2 - z1));
                // A row practically at the shot point is copied outright, skipping the weighted
                // blend.
                if (dist < 1e-4)
                {
                    acc = (double[])v.Terms.Clone();
                    sum = 1;
                    bestDist = 0;
                    break;
                }
                bestDist = Math.Min(bestDist, dist);
                // Inverse-distance weighting with exponent 3.5, so the nearest rows dominate:
                // halving the distance multiplies the weight by about 11.
                double w = Math.Abs(1.0 / Math.Pow(dist, 3.5));
                for (int i = 0; i < 3; i++)
                {
                    acc[i] += w * v.Terms[i];
                }
                sum += w;
            }
            // Vignetting is produced only when some row lies within 1.0 of the shot in the
            // normalized space; otherwise it is left out.
            if (bestDist <= 1.0 && sum > 0)
            {
                // When bestDist is 0, acc already holds an exact row with sum 1, so no division is
                // needed.
                if (bestDist > 0)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        acc[i] /= sum;
                    }
                }
                vig = acc;
            }
        }

        // With no distortion, TCA or vignetting available there is nothing to correct, and null is
        // returned instead of an empty correction.
        if (dModel == DistortionModel.None && tcaModel == TcaModel.None && vig == null)
        {
            return null;
        }

        return new LensCorrection
        {
            RealFocal = realFocal,
            CalibCrop = calCrop,
            CalibAspect = calAspect,
            DistortionModel = dModel,
            DistortionTerms = dParams,
            TcaModel = tcaModel,
            TcaTerms = tcaParams,
            VignettingTerms = vig,
            VignettingCalibCrop = vigCrop,
        };
    }
}
