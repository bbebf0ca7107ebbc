/*
 * View-model state for one image in the folder: file identity, thumbnails, sensor geometry, rating
 * and flags, current edit settings with their history, and change notifications for the UI.
 * Sidecar data is copied in and out through ToSidecar and ApplySidecar.
 */
using System.Windows.Media.Imaging;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SydeVel.App.ViewModels;

public sealed partial class PhotoItem : ObservableObject
{
    public PhotoItem(string path)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
    }

    public string Path { get; }
    public string FileName { get; }
    public bool ThumbnailRequested { get; set; }
    public bool SidecarLoaded { get; set; }
    public int SensorWidth { get; set; }
    public int SensorHeight { get; set; }
    public int SensorFlip { get; set; }
    /// <summary>
    /// ObservableProperty fields get generated properties that raise PropertyChanged, e.g.
    /// Thumbnail for _thumbnail.
    /// </summary>
    [ObservableProperty] private BitmapSource? _thumbnail;
    /// <summary>The camera's embedded preview, shown until a render replaces it.</summary>
    public BitmapSource? EmbeddedThumbnail { get; set; }
    /// <summary>What was last pushed through the GPU pipeline for this image.</summary>
    public BitmapSource? RenderedThumbnail { get; set; }
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private RawMetadata? _metadata;
    [ObservableProperty] private int _rating;
    [ObservableProperty] private PickFlag _flag;
    [ObservableProperty] private string _colorLabel;
    [ObservableProperty] private bool _isEdited;
    [ObservableProperty] private bool _isSelected;

    private EditSettings _settings = new();
    /// <summary>
    /// IsEdited is recomputed on each assignment by comparing against a fresh default EditSettings,
    /// so assigning all-default settings clears the edited mark.
    /// </summary>
    public EditSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            IsEdited = !value.ContentEquals(new EditSettings());
            OnPropertyChanged();
        }
    }

    public HistoryStack History { get; } = new();
    /// <summary>Full-resolution decoded preview, used while this image is active.</summary>
    public BitmapSource? LargePreview { get; set; }

    /// <summary>
    /// InfoLine is computed from Metadata, so a metadata change must also announce it.
    /// </summary>
    partial void OnMetadataChanged(RawMetadata? value) => OnPropertyChanged(nameof(InfoLine));

    public string InfoLine => Metadata is null ? FileName
        : $"{FileName}   {Metadata.CameraName}   {Metadata.Lens}   {Metadata.FocalText} {Metadata.ApertureText} {Metadata.ShutterText} {Metadata.IsoText}";

    /// <summary>
    /// Bundles rating, flag, color label and settings for writing a sidecar.
    /// </summary>
    public SidecarData ToSidecar() => new()
    {
        Rating = Rating, Flag = Flag, ColorLabel = ColorLabel, Settings = Settings,
    };

    /// <summary>
    /// Settings is assigned through its property so IsEdited is recalculated from the loaded
    /// sidecar.
    /// </summary>
    public void ApplySidecar(SidecarData d)
    {
        Rating = d.Rating;
        Flag = d.Flag;
        ColorLabel = d.ColorLabel;
        Settings = d.Settings;
    }
}
