/*
 * Lets the user pick a saved or built-in export preset, adjust every export setting through the
 * dialog's controls, and hand back the result as an ExportSettings object. Each combo box is
 * filled from a static enum array, so a combo's selected index is also the index into that array,
 * and Load and Read use this to move values between settings and controls. Load sets the controls
 * with the _loading flag up so the change handlers do nothing until it finishes. Ok_Click stores
 * the settings read from the controls in Result and closes the dialog unless the chosen format
 * cannot be written.
 */
using System.Windows;
using SydeVel.App.Localization;
using SydeVel.App.Services;
using SydeVel.Core.Color;
using SydeVel.Core.Export;
using Microsoft.Win32;
using ExportResizeMode = SydeVel.Core.Export.ResizeMode;

namespace SydeVel.App.Views;

public partial class ExportDialog : Window
{
    /// <summary>
    /// These arrays are in enum declaration order and feed both the ItemsSource lists and the index
    /// lookups, so combo position i always means array element i.
    /// </summary>
    static readonly ExportFormat[] Formats = Enum.GetValues<ExportFormat>();
    static readonly OutputColorSpace[] Spaces = Enum.GetValues<OutputColorSpace>();
    static readonly ExportResizeMode[] Resizes = Enum.GetValues<ExportResizeMode>();
    static readonly MetadataMode[] Metas = Enum.GetValues<MetadataMode>();
    static readonly ExistingFilePolicy[] Existing = Enum.GetValues<ExistingFilePolicy>();
    static readonly WatermarkPosition[] Positions = Enum.GetValues<WatermarkPosition>();

    readonly AppSettings _app;
    /// <summary>
    /// True while Load is setting controls, so UpdateEnabled and Resize_SelectionChanged skip work
    /// on a half-loaded state.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Holds a default ExportSettings until Ok_Click replaces it with the values read from the
    /// controls.
    /// </summary>
    public ExportSettings Result { get; private set; } = new();

    public ExportDialog(AppSettings app, int count)
    {
        InitializeComponent();
        _app = app;
        CountText.Text = Loc.F("Export.Count", count);
        FormatCombo.ItemsSource = Formats.Select(f =>
        {
            var s = Loc.T("Enum.ExportFormat." + f);
            // Jpeg, Png and Tiff are never marked unavailable; any other format gets the
            // unavailable suffix when ImageExporter does not report it as available.
            bool ok = ImageExporter.IsFormatAvailable(f) || f is ExportFormat.Jpeg or ExportFormat.Png
                or ExportFormat.Tiff;
            return s + (ok ? "" : " " + Loc.T("Export.Unavailable"));
        }).ToList();
        SpaceCombo.ItemsSource = Spaces.Select(s => ColorMath.Get(s).Name).ToList();
        ResizeCombo.ItemsSource = Resizes.Select(r => Loc.T("Enum.ResizeMode." + r)).ToList();
        MetaCombo.ItemsSource = Metas.Select(m => Loc.T("Enum.MetadataMode." + m)).ToList();
        ExistingCombo.ItemsSource = Existing.Select(m => Loc.T("Enum.ExistingFilePolicy." + m)).ToList();
        WatermarkPosCombo.ItemsSource = Positions.Select(p => Loc.T("Enum.WatermarkPosition." + p)).ToList();

        var presets = ExportSettings.BuiltInPresets.Concat(app.ExportPresets).ToList();
        // The preset list starts with a renamed copy of the last-used settings, so index 0 selects
        // them, followed by the built-ins and then the user's saved presets.
        presets.Insert(0, app.LastExport.Clone().Also(x => x.Name = Loc.T("Export.Last")));
        PresetCombo.ItemsSource = presets;
        PresetCombo.SelectedIndex = 0;
    }

    void Load(ExportSettings s)
    {
        _loading = true;
        FormatCombo.SelectedIndex = Array.IndexOf(Formats, s.Format);
        QualitySlider.Value = s.Quality;
        DepthCombo.SelectedIndex = s.BitDepth == 16 ? 1 : 0;
        SpaceCombo.SelectedIndex = Array.IndexOf(Spaces, s.ColorSpace);
        ResizeCombo.SelectedIndex = Array.IndexOf(Resizes, s.Resize);
        // One text box serves three modes: the width for Fit, an invariant-culture decimal for
        // Megapixels (12.5 shows as "12.5"), and ResizeValue otherwise.
        ResizeValueBox.Text = s.Resize == ExportResizeMode.Fit ? s.ResizeWidth.ToString()
                              : s.Resize == ExportResizeMode.Megapixels
                                  ? s.ResizeMegapixels.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                  : s.ResizeValue.ToString();
        ResizeHeightBox.Text = s.ResizeHeight.ToString();
        DontEnlargeBox.IsChecked = s.DontEnlarge;
        FolderBox.Text = s.OutputFolder ?? "";
        TemplateBox.Text = s.FileNameTemplate;
        ExistingCombo.SelectedIndex = Array.IndexOf(Existing, s.ExistingFiles);
        MetaCombo.SelectedIndex = Array.IndexOf(Metas, s.Metadata);
        CopyrightBox.Text = s.Copyright ?? "";
        WatermarkBox.Text = s.WatermarkText ?? "";
        WatermarkPosCombo.SelectedIndex = Array.IndexOf(Positions, s.WatermarkPosition);
        HeadroomSlider.Value = s.HdrHeadroom;
        _loading = false;
        // Called once after the flag drops, so enabled states match the fully loaded settings.
        UpdateEnabled();
    }

    /// <summary>
    /// Math.Max(0, ...) turns a missing selection (-1) into the first enum member. Only the resize
    /// field for the current mode is parsed from the shared box; the others become 0, and
    /// unparseable text falls back to 2048, 1080 or 12.
    /// </summary>
    ExportSettings Read() => new()
    {
        Name = (PresetCombo.SelectedItem as ExportSettings)?.Name ?? "Custom",
        Format = Formats[Math.Max(0, FormatCombo.SelectedIndex)],
        Quality = (int)QualitySlider.Value,
        BitDepth = DepthCombo.SelectedIndex == 1 ? 16 : 8,
        ColorSpace = Spaces[Math.Max(0, SpaceCombo.SelectedIndex)],
        Resize = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)],
        ResizeValue = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)] == ExportResizeMode.Megapixels
            ? 0 : (int.TryParse(ResizeValueBox.Text, out int size) ? size : 2048),
        ResizeWidth = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)] == ExportResizeMode.Fit
            ? (int.TryParse(ResizeValueBox.Text, out int rw) ? rw : 1080) : 0,
        ResizeHeight = int.TryParse(ResizeHeightBox.Text, out int rh) ? rh : 1350,
        ResizeMegapixels = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)] == ExportResizeMode.Megapixels
            ? (double.TryParse(ResizeValueBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double mpx) ? mpx : 12) : 0,
        DontEnlarge = DontEnlargeBox.IsChecked == true,
        OutputFolder = string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim(),
        FileNameTemplate = string.IsNullOrWhiteSpace(TemplateBox.Text) ? "{name}" : TemplateBox.Text.Trim(),
        ExistingFiles = Existing[Math.Max(0, ExistingCombo.SelectedIndex)],
        Metadata = Metas[Math.Max(0, MetaCombo.SelectedIndex)],
        Copyright = string.IsNullOrWhiteSpace(CopyrightBox.Text) ? null : CopyrightBox.Text.Trim(),
        WatermarkText = string.IsNullOrWhiteSpace(WatermarkBox.Text) ? null : WatermarkBox.Text,
        WatermarkPosition = Positions[Math.Max(0, WatermarkPosCombo.SelectedIndex)],
        HdrHeadroom = HeadroomSlider.Value,
    };

    void UpdateEnabled()
    {
        if (_loading) return;
        var fmt = Formats[Math.Max(0, FormatCombo.SelectedIndex)];
        DepthCombo.IsEnabled = fmt is ExportFormat.Tiff;
        // Tiff disables quality; Heic and Avif allow it only when
        // ImageExporter.HeicQualityAdjustable is set.
        QualitySlider.IsEnabled = !(fmt is ExportFormat.Tiff)
                                  && (fmt is not (ExportFormat.Heic or ExportFormat.Avif) || ImageExporter.HeicQualityAdjustable);
        HeadroomSlider.IsEnabled = fmt is ExportFormat.JpegUltraHdr or ExportFormat.HeicGainMap;
        HdrHint.Opacity = HeadroomSlider.IsEnabled ? 1.0 : 0.5;
        var rm = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)];
        ResizeValueBox.IsEnabled = rm != ExportResizeMode.None;
        // The height box and its separator appear only in Fit mode, where the value box holds the
        // width.
        ResizeHeightBox.Visibility = ResizeX.Visibility =
            rm == ExportResizeMode.Fit ? Visibility.Visible : Visibility.Collapsed;
    }

    void Preset_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is ExportSettings p) Load(p);
    }

    void Format_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateEnabled();

    void Resize_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var rm = Resizes[Math.Max(0, ResizeCombo.SelectedIndex)];
        // Switching modes resets the box to that mode's default. A pixel mode keeps whole-number
        // text, but text like "12.5" left from Megapixels fails int parsing and becomes "2048".
        if (rm == ExportResizeMode.Fit) { ResizeValueBox.Text = "1080"; ResizeHeightBox.Text = "1350"; }
        else if (rm == ExportResizeMode.Megapixels) ResizeValueBox.Text = "12";
        else if (rm == ExportResizeMode.Percent) ResizeValueBox.Text = "50";
        else if (rm != ExportResizeMode.None && !int.TryParse(ResizeValueBox.Text, out _)) ResizeValueBox.Text = "2048";
        UpdateEnabled();
    }

    void Browse_Click(object s, RoutedEventArgs e)
    {
        // The folder box only changes when the user confirms the picker.
        var d = new OpenFolderDialog { InitialDirectory = FolderBox.Text };
        if (d.ShowDialog(this) == true) FolderBox.Text = d.FolderName;
    }

    void SavePreset_Click(object s, RoutedEventArgs e)
    {
        // The current preset's name is offered as the suggestion; the settings are read again
        // below for the preset itself.
        string? name = TextInputDialog.Ask(this, Title, Loc.T("Export.PresetName"), Read().Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        var p = Read();
        p.Name = name.Trim();
        // A saved preset replaces any preset of the same name, both in the settings and in the
        // combo list, where a built-in entry of that name is also dropped.
        _app.ExportPresets.RemoveAll(x => x.Name == p.Name);
        _app.ExportPresets.Add(p);
        _app.Save();
        // refresh list
        var list = (List<ExportSettings>)PresetCombo.ItemsSource;
        list.RemoveAll(x => x.Name == p.Name);
        list.Add(p);
        // The list is a plain List, so the combo has to be told to refresh after it changes.
        PresetCombo.Items.Refresh();
        PresetCombo.SelectedItem = p;
    }

    void Ok_Click(object s, RoutedEventArgs e)
    {
        Result = Read();
        // Only these five formats are checked here; when one is unavailable a warning is shown and
        // the dialog stays open.
        if (Result.Format is ExportFormat.Heic or ExportFormat.Avif or ExportFormat.HeicGainMap or ExportFormat.Jxl
            or ExportFormat.WebP && !ImageExporter.IsFormatAvailable(Result.Format))
        {
            MessageBox.Show(this, Loc.T("Export.FormatUnavailable"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Setting DialogResult closes the dialog, and the caller then reads Result.
        DialogResult = true;
    }
}

static class ObjectExtensions
{
    /// <summary>
    /// Runs the action on the object and returns that same object, so it can be changed inline
    /// inside an expression, as with the renamed copy of the last-used settings.
    /// </summary>
    public static T Also<T>(this T obj, Action<T> action)
    {
        action(obj);
        return obj;
    }
}
