using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeVel.Core.Settings;

/// <summary>
/// Everything written next to (or instead of) a RAW: the recipe plus the edit state.
/// One small <c>.sydevel</c> JSON file, trivial to re-read.
/// </summary>
public sealed class SidecarData
{
    public int Version { get; set; } = 1;
    public string App { get; set; } = "SYDEVEL Converter";
    public EditSettings Settings { get; set; } = new();
    public int Rating { get; set; }
    public PickFlag Flag { get; set; }
    public string? ColorLabel { get; set; }
    /// <summary>
    /// Local time; Save overwrites it on every write.
    /// </summary>
    public DateTime Modified { get; set; } = DateTime.Now;
}

/// <summary>
/// Reads and writes sidecars, either next to the RAW or in a central folder.
///
/// Resolution order for reading  : configured location, then next-to-raw.
/// </summary>
public sealed class SidecarStore
{
    public const string Extension = ".sydevel";

    public bool StoreNextToRaw { get; set; } = true;
    public string CentralFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SydeVelConverter", "Sidecars");

    private static readonly JsonSerializerOptions Json = EditSettings.JsonOptions;

    public string GetPath(string rawPath)
    {
        if (StoreNextToRaw)
            return rawPath + Extension;

        // The first 16 hex characters are the first 8 bytes of SHA-1 over the full, lowercased
        // path. Same-named RAWs in different folders get separate sidecars, while paths differing
        // only in case share one. The file name stays in front so the sidecar is recognisable.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(rawPath).ToLowerInvariant())))[..16];
        return Path.Combine(CentralFolder, Path.GetFileName(rawPath) + "." + hash + Extension);
    }

    public SidecarData? Load(string rawPath)
    {
        // The central sidecar wins over one next to the RAW. With StoreNextToRaw both entries are
        // the same file.
        foreach (var p in new[] { GetPath(rawPath), rawPath + Extension })
        {
            try
            {
                if (File.Exists(p)) return JsonSerializer.Deserialize<SidecarData>(File.ReadAllText(p), Json);
            }
            catch { /* corrupt sidecar — treat as absent */ }
        }
        return null;
    }

    public void Save(string rawPath, SidecarData data)
    {
        var target = GetPath(rawPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // This also stamps the caller's object, not only the written copy.
        data.Modified = DateTime.Now;
        // Write-to-temp-then-move so a crash mid-write can never leave a truncated sidecar.
        var tmp = target + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
        // overwrite replaces an existing sidecar in one step.
        File.Move(tmp, target, overwrite: true);
    }

    public void Delete(string rawPath)
    {
        // Both places Load reads, or an older sidecar next to the RAW would bring the edits back.
        foreach (var p in new[] { GetPath(rawPath), rawPath + Extension })
            if (File.Exists(p)) File.Delete(p);
    }
}
