/*
 * Holds UI strings loaded from JSON files in a Languages folder beside the executable, plus a XAML
 * extension that binds text to them. Load reads en.json as the fallback and the chosen language's
 * file as the main table. The indexer searches the main table, then the fallback, then returns the
 * key itself. After Load, an indexer change notification refreshes every bound string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Markup;

namespace SydeVel.App.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    public string Language { get; private set; } = "en";

    public static string Folder
    {
        get { return Path.Combine(AppContext.BaseDirectory, "Languages"); }
    }

    private Dictionary<string, string> _strings = new Dictionary<string, string>();
    private Dictionary<string, string> _fallback = new Dictionary<string, string>();

    public string this[string key]
    {
        get
        {
            string value;
            // Lookup order is the current language, then English, then the key itself.
            if (!_strings.TryGetValue(key, out value))
            {
                if (!_fallback.TryGetValue(key, out value)) { return key; }
                return value;
            }
            return value;
        }
    }

    public static string T(string key) { return Instance[key]; }

    /// <summary>
    /// Placeholders in the translated text must match args, or string.Format throws.
    /// </summary>
    public static string F(string key, params object[] args) { return string.Format(Instance[key], args); }

    public IReadOnlyList<LanguageInfo> Available()
    {
        var list = new List<LanguageInfo>();
        if (!Directory.Exists(Folder)) { return list; }
        // Each JSON file is one language whose code is the file name, and files that fail to read
        // or parse are skipped.
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            try
            {
                var map = Read(file);
                string name;
                list.Add(new LanguageInfo(Path.GetFileNameWithoutExtension(file), map.TryGetValue("_name", out name) ? name : Path.GetFileNameWithoutExtension(file)));
            }
            catch { }
        }
        // English is listed first, the rest by display name.
        return list.OrderBy(l => l.Code == "en" ? 0 : 1).ThenBy(l => l.Name).ToList();
    }

    private static Dictionary<string, string> Read(string file)
    {
        var json = File.ReadAllText(file);
        // Comments and trailing commas are accepted, and a JSON null yields an empty table.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json,
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            ?? new Dictionary<string, string>();
    }

    public void Load(string code)
    {
        try { _fallback = Read(Path.Combine(Folder, "en.json")); } catch { _fallback = new Dictionary<string, string>(); }
        var target = Path.Combine(Folder, code + ".json");
        // A missing or unreadable target makes the main table the same dictionary as the fallback.
        try { _strings = File.Exists(target) ? Read(target) : _fallback; } catch { _strings = _fallback; }
        // Language reports "en" only when the file is absent; a file that exists but fails to
        // parse keeps its code while the English strings are shown.
        Language = File.Exists(target) ? code : "en";
        // "Item[]" signals that the indexer changed, which refreshes every "[key]" binding at
        // once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Language"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; }
    public TrExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[Key]" goes through Loc's indexer, so the text updates whenever Load raises
        // its notification.
        var binding = new Binding("[" + Key + "]")
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
        };
        return binding.ProvideValue(serviceProvider);
    }
}
