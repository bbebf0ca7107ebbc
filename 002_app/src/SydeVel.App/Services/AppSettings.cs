/*
 * Holds user preferences, window layout and export choices as one JSON-serialized object stored
 * under the roaming application data folder. Load builds an instance from app.json or falls back
 * to defaults, and Save writes the whole object back using the JSON options shared with
 * EditSettings.
 */
using System.IO;
using System.Text.Json;
using SydeVel.Core.Export;
using SydeVel.Core.Settings;

namespace SydeVel.App.Services;

/// <summary>App-wide settings persisted in the user's application data folder.</summary>
public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public bool SidecarNextToRaw { get; set; } = true;
    public string? LastFolder { get; set; }
    public bool ShowClipping { get; set; }

    // Window layout
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1600;
    public double WindowHeight { get; set; } = 950;
    public bool WindowMaximized { get; set; } = true;

    // Export
    public ExportSettings LastExport { get; set; } = ExportSettings.BuiltInPresets[0].Clone();
    public List<ExportSettings> ExportPresets { get; set; } = [];
    public Dictionary<string, string> LensAliases { get; set; } = [];
    public List<string> RecentLuts { get; set; } = [];
    public double FilmstripHeight { get; set; } = 150;
    public bool TypeValues { get; set; } = true;
    public bool AutoSync { get; set; }

    public static string FolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalbeTro");
    private static string FilePath => Path.Combine(FolderPath, "app.json");

    public static AppSettings Load()
    {
        try
        {
            // A missing file, a read or parse error, or a file containing JSON null all yield
            // default settings.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath),
                    EditSettings.JsonOptions) ?? new AppSettings();
        }
        catch { /* ignore */ }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder first so saving works when it does not exist yet; any failure is
            // swallowed, so the settings simply stay unsaved.
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, EditSettings.JsonOptions));
        }
        catch { /* ignore */ }
    }
}
