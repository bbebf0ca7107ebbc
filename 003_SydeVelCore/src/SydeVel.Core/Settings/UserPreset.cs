using System.IO;
using System.Text.Json;

namespace SydeVel.Core.Settings;

/// <summary>
/// A user-defined, named preset. A preset stores a chosen <see cref="SettingsSection"/>
/// subset of an <see cref="EditSettings"/> recipe.
/// </summary>
public sealed class UserPreset
{
    /// <summary>Display name, e.g. "Bright Landscape".</summary>
    public string Name { get; set; } = "Preset";

    /// <summary>Group name, e.g. "Landscape".</summary>
    public string Group { get; set; } = "User";

    /// <summary>Which parts of <see cref="Settings"/> this preset contributes when applied.</summary>
    public SettingsSection Sections { get; set; } = SettingsSection.AllButGeometry;

    /// <summary>The partial recipe itself — only <see cref="Sections"/> are relevant.</summary>
    public EditSettings Settings { get; set; } = new();
}

/// <summary>
/// Reads and writes user presets as individual JSON files under a root folder, so each
/// preset is a portable, shareable file:
/// <code>%APPDATA%\SydeVelConverter\Presets\&lt;Name&gt;.json</code>
/// </summary>
public sealed class PresetStore
{
    public string Folder { get; }

    /// <summary>
    /// With no folder given, presets live under the roaming ApplicationData folder.
    /// </summary>
    public PresetStore(string? folder = null)
        => Folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SydeVelConverter", "Presets");

    /// <summary>Every preset found directly in <see cref="Folder"/>.</summary>
    public List<UserPreset> LoadAll()
    {
        var list = new List<UserPreset>();
        // A missing folder yields an empty list and is not created here.
        if (!Directory.Exists(Folder)) return list;
        // Only top-level *.json files are read; subfolders are ignored.
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try
            {
                // A file containing only JSON null deserializes to null and is skipped.
                var p = JsonSerializer.Deserialize<UserPreset>(File.ReadAllText(file), EditSettings.JsonOptions);
                if (p != null) list.Add(p);
            }
            catch { /* a corrupt file should not hide the rest of the library */ }
        }
        // Sorting uses the default string comparer, which is culture-sensitive, so the order can
        // vary with the current culture.
        return list.OrderBy(p => p.Group).ThenBy(p => p.Name).ToList();
    }

    /// <summary>Write a preset into the folder, named after the preset. Re-saving with the
    /// same Name overwrites in place.</summary>
    public void Save(UserPreset preset)
    {
        Directory.CreateDirectory(Folder);
        // Each invalid file-name character becomes '_', so "a/b" and "a:b" both map to "a_b.json",
        // and the later save overwrites the earlier one.
        string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var file = Path.Combine(Folder, Safe(preset.Name) + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(preset, EditSettings.JsonOptions));
    }

    /// <summary>Remove the preset's file, if it still exists.</summary>
    public void Delete(UserPreset preset)
    {
        // This must map names exactly as Save does, or the file is not found. A preset file stored
        // under any other name is left in place.
        string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var file = Path.Combine(Folder, Safe(preset.Name) + ".json");
        if (File.Exists(file)) File.Delete(file);
    }
}
