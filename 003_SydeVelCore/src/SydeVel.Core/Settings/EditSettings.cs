/*
 * Gathers every per-image section into one object that is deep-copied, merged, serialised and
 * compared as a unit. Clone calls each section's own Clone, With starts from that copy and
 * replaces the sections chosen by flags, and ToJson/FromJson round-trip the whole tree through one
 * shared set of JSON options. ContentEquals builds on both: it normalises copies of the two
 * objects and compares their JSON text, so equality covers exactly what gets serialised.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeVel.Core.Settings;

/// <summary>The complete, render-relevant development state of one image.
/// JSON-serialisable; safe to store in project files, undo history, batch jobs.
/// View state (zoom/pan/before-after/active page) lives in the UI, not here.</summary>
public sealed class EditSettings
{
    /// <summary>
    /// Enums are written as names, null properties are left out, and NaN or infinity may be written
    /// as named literals instead of failing serialisation.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public int Version { get; set; } = 1;

    public RawSettings Raw { get; set; } = new();
    public WhiteBalanceSettings WhiteBalance { get; set; } = new();

    // ---- pixel page: tone ----
    public ToneSettings Tone { get; set; } = new();
    public ColorSettings Color { get; set; } = new();
    public LevelsSettings Levels { get; set; } = new();
    public CurveSettings Curves { get; set; } = new();

    // ---- pixel page: detail ----
    public DetailSettings Detail { get; set; } = new();

    // ---- other pages ----
    public LensSettings Lens { get; set; } = new();
    public GeometrySettings Geometry { get; set; } = new();
    public EffectsSettings Effects { get; set; } = new();
    public FilmSettings Film { get; set; } = new();
    public LutSettings Lut { get; set; } = new();
    public RetouchSettings Retouch { get; set; } = new();

    public static EditSettings CreateDefault() => new();

    public EditSettings Clone() => new()
    {
        Version = Version,
        Raw = Raw.Clone(), WhiteBalance = WhiteBalance.Clone(), Tone = Tone.Clone(),
        Color = Color.Clone(), Levels = Levels.Clone(), Curves = Curves.Clone(),
        Detail = Detail.Clone(), Lens = Lens.Clone(), Geometry = Geometry.Clone(),
        Effects = Effects.Clone(), Film = Film.Clone(), Lut = Lut.Clone(),
        Retouch = Retouch.Clone(),
    };

    /// <summary>Copy of this with the given sections taken from <paramref name="source"/>.
    /// Used when copying settings between images and applying to a batch.</summary>
    public EditSettings With(EditSettings source, SettingsSection sections)
    {
        // Starting from a clone leaves this instance untouched and gives every unselected section
        // its own copy rather than a shared reference.
        var s = Clone();
        if (sections.HasFlag(SettingsSection.Raw)) s.Raw = source.Raw.Clone();
        if (sections.HasFlag(SettingsSection.WhiteBalance)) s.WhiteBalance = source.WhiteBalance.Clone();
        if (sections.HasFlag(SettingsSection.Tone)) s.Tone = source.Tone.Clone();
        if (sections.HasFlag(SettingsSection.Color)) s.Color = source.Color.Clone();
        if (sections.HasFlag(SettingsSection.Levels)) s.Levels = source.Levels.Clone();
        if (sections.HasFlag(SettingsSection.Curves)) s.Curves = source.Curves.Clone();
        // Detail is split across two flags, so its fields are copied one by one: with only Detail
        // set, sharpening comes from source and noise reduction stays as it was.
        if (sections.HasFlag(SettingsSection.Detail))
        {
            s.Detail.SharpenAmount = source.Detail.SharpenAmount;
            s.Detail.SharpenRadius = source.Detail.SharpenRadius;
            s.Detail.SharpenThreshold = source.Detail.SharpenThreshold;
            s.Detail.SharpenMasking = source.Detail.SharpenMasking;
        }
        if (sections.HasFlag(SettingsSection.NoiseReduction))
        {
            s.Detail.NoiseMethod = source.Detail.NoiseMethod;
            s.Detail.LumaStrength = source.Detail.LumaStrength;
            s.Detail.LumaDetail = source.Detail.LumaDetail;
            s.Detail.ChromaStrength = source.Detail.ChromaStrength;
        }
        if (sections.HasFlag(SettingsSection.Lens)) s.Lens = source.Lens.Clone();
        // Geometry and Crop likewise share one object; field-wise copying lets Geometry move
        // rotation, flips, angle, perspective, scale and aspect while this image's crop is kept.
        if (sections.HasFlag(SettingsSection.Geometry))
        {
            var src = source.Geometry;
            s.Geometry.Rotation90 = src.Rotation90;
            s.Geometry.FlipHorizontal = src.FlipHorizontal;
            s.Geometry.FlipVertical = src.FlipVertical;
            s.Geometry.Angle = src.Angle;
            s.Geometry.PerspectiveVertical = src.PerspectiveVertical;
            s.Geometry.PerspectiveHorizontal = src.PerspectiveHorizontal;
            s.Geometry.Scale = src.Scale;
            s.Geometry.Aspect = src.Aspect;
        }
        if (sections.HasFlag(SettingsSection.Crop))
        {
            // CropRect is a record struct, so this assignment copies the value.
            s.Geometry.Crop = source.Geometry.Crop;
            s.Geometry.CropAspect = source.Geometry.CropAspect;
        }
        if (sections.HasFlag(SettingsSection.Effects)) s.Effects = source.Effects.Clone();
        if (sections.HasFlag(SettingsSection.Film)) s.Film = source.Film.Clone();
        if (sections.HasFlag(SettingsSection.Lut)) s.Lut = source.Lut.Clone();
        if (sections.HasFlag(SettingsSection.Retouch)) s.Retouch = source.Retouch.Clone();
        return s;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Input that deserialises to null, such as the JSON literal null, yields default settings
    /// instead of a null result.
    /// </summary>
    public static EditSettings FromJson(string json) =>
        JsonSerializer.Deserialize<EditSettings>(json, JsonOptions) ?? new EditSettings();

    /// <summary>Value equality over the serialized form (renders depend only on it).</summary>
    public bool ContentEquals(EditSettings other) =>
        Normalized().ToJson() == other.Normalized().ToJson();

    /// <summary>
    /// Temperature and Tint only matter in Custom mode, so outside it they are reset on a copy; two
    /// settings in another mode that differ only in those leftover values then compare equal.
    /// </summary>
    private EditSettings Normalized()
    {
        var c = Clone();
        if (c.WhiteBalance.Mode != WhiteBalanceMode.Custom)
        {
            c.WhiteBalance.Temperature = 5500;
            c.WhiteBalance.Tint = 0;
        }
        return c;
    }
}

public sealed class RawSettings
{
    public HighlightMode Highlights { get; set; } = HighlightMode.Blend;

    /// <summary>
    /// Backing field for Demosaic; its setter stores Rcd whenever Mhc is assigned, in code or while
    /// reading JSON, so Mhc is never read back.
    /// </summary>
    private DemosaicMethod _demosaic;
    /// <summary>The demosaic method. MHC values (e.g. from older projects) are
    /// read as RCD.</summary>
    public DemosaicMethod Demosaic { get => _demosaic; set => _demosaic = value == DemosaicMethod.Mhc ? DemosaicMethod.Rcd : value; }

    /// <summary>
    /// Both members are enums, so the memberwise copy is complete.
    /// </summary>
    public RawSettings Clone() => (RawSettings)MemberwiseClone();
}

public sealed class WhiteBalanceSettings
{
    /// <summary>
    /// Temperature and Tint below are ignored by ContentEquals unless this is Custom.
    /// </summary>
    public WhiteBalanceMode Mode { get; set; }
    /// <summary>Kelvin; used in Custom mode.</summary>
    public double Temperature { get; set; } = 5500;
    /// <summary>Green–magenta tint; used in Custom mode.</summary>
    public double Tint { get; set; }

    public WhiteBalanceSettings Clone() => (WhiteBalanceSettings)MemberwiseClone();
}
