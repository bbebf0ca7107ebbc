/*
 * Drives the main window of a raw photo editor. It holds the loaded photos, the photo shown
 * (Current) and the selection, and turns UI changes into edit settings. Slider-style changes call
 * Touch, which asks for a render and restarts a 600 ms timer. When the timer fires, CommitPending
 * pushes the settings into the photo's history, writes the sidecar, schedules a thumbnail refresh
 * and, with auto-sync on, copies the diff to the other selected photos. Discrete actions go
 * through Modify and ReplaceSettings, which clone, change and commit at once. Long analyses,
 * merges and thumbnails await the preview service and recheck that the same photo is still shown
 * before storing results.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SydeVel.Core.Export;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SydeVel.Core.Gpu;
using SydeVel.App.Localization;
using SydeVel.App.Services;
using SydeVel.Core.Lens;
using SydeVel.Core.Merge;
using SydeVel.Core.Processing;
using SydeVel.Core.Raw;
using SydeVel.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SydeVel.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Settings returns this shared object when no photo is shown. Touch, Modify and the other edit
    /// paths return early in that case, so nothing written to it is ever committed.
    /// </summary>
    private static readonly EditSettings Empty = new();
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Copies persisted app settings into the services and properties, pushes stored lens aliases
    /// into the shared lens database, builds the filtered filmstrip view, creates the two debounce
    /// timers and loads the user presets. The dispatcher is used for the timers and to bring
    /// background callbacks back to its thread.
    /// </summary>
    public MainViewModel(AppSettings app, Dispatcher dispatcher)
    {
        App = app;
        _dispatcher = dispatcher;
        Preview = new PreviewService();
        Thumbs = new ThumbnailService(dispatcher, 2);
        Sidecars.StoreNextToRaw = app.SidecarNextToRaw;
        ShowClipping = app.ShowClipping;
        Languages = Loc.Instance.Available();

        // Sync user-defined lenses into the global database
        foreach (var kvp in app.LensAliases)
        {
            // The indexer overwrites an alias with the same key instead of throwing on duplicates.
            LensDb.UserAliases[kvp.Key] = kvp.Value;
        }

        // This is the default view over Photos. Its filter hides photos without removing them from
        // the collection, and Navigate walks this view, so filtered-out photos are skipped.
        PhotosView = CollectionViewSource.GetDefaultView(Photos);
        // A photo passes when its rating is at least FilterRating and its flag matches FilterFlag:
        // 1 keeps only picks, 2 hides rejects, 3 keeps only rejects, and any other value keeps
        // all. For example, FilterRating 3 with FilterFlag 2 shows an unflagged 4-star photo but
        // hides a 4-star reject. The predicate is re-evaluated only when the view is refreshed.
        PhotosView.Filter = o => o is PhotoItem p
            && p.Rating >= FilterRating
            && FilterFlag switch { 1 => p.Flag == PickFlag.Pick, 2 => p.Flag != PickFlag.Reject, 3 => p.Flag == PickFlag.Reject, _ => true };

        // Debounce for Touch. Each Touch restarts it, and after 600 ms without another Touch it
        // calls CommitPending, which stops it again. A DispatcherTimer built with a callback
        // starts at once, hence the Stop right after.
        _commitTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background,
            delegate { CommitPending(); }, dispatcher);
        _commitTimer.Stop();

        // Regenerates the filmstrip thumbnail once a burst of changes settles
        _thumbTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(1500), DispatcherPriority.Background,
            (s, _) => { ((DispatcherTimer)s!).Stop(); RefreshThumbnail(Current); }, dispatcher);
        // Stopped because the constructor started it. CommitPending and ReplaceSettings restart
        // it, and its tick stops it before refreshing, so it fires once per burst of edits.
        _thumbTimer.Stop();

        // Assigned to the field rather than the property, so OnAutoSyncChanged does not run during
        // construction and the setting is not saved straight back.
        _autoSync = app.AutoSync;
        foreach (var p in Presets.LoadAll()) UserPresets.Add(p);
        // The handler posts to the dispatcher, so the status text is set on the UI thread
        // whichever thread raises RenderFailed.
        Preview.RenderFailed += (path, ex) => _dispatcher.BeginInvoke(() =>
            StatusText = Loc.F("Status.RenderFailed", Path.GetFileName(path), ex.Message));
    }

    public AppSettings App { get; }
    public PreviewService Preview { get; }
    public ThumbnailService Thumbs { get; }
    public LensDatabase LensDb => LensDatabase.Default;
    public SidecarStore Sidecars { get; } = new();
    public PresetStore Presets { get; } = new();
    public ObservableCollection<PhotoItem> Photos { get; } = [];
    /// <summary>
    /// Replaced as a whole by SelectionChanged; it may or may not contain Current. It drives
    /// IsMultiEdit, Targets, ApplyToTargets and the sync paths.
    /// </summary>
    public List<PhotoItem> SelectedPhotos { get; set; } = [];
    public ObservableCollection<UserPreset> UserPresets { get; } = [];
    public ObservableCollection<HistoryEntry> HistoryItems { get; } = [];
    /// <summary>
    /// The first entry, with a null id, stands for no film look; SelectedFilm falls back to it when
    /// the stored preset id matches no entry.
    /// </summary>
    public IReadOnlyList<FilmChoice> FilmChoices { get; } = new List<FilmChoice> { new(null, "None", "") }
        .Concat(FilmLooks.All.Select(f => new FilmChoice(f.Id, f.Name, f.Category))).ToList();
    /// <summary>
    /// Labels read by AspectValue: "Free" means no constraint, "Original" means the frame's own
    /// ratio, and the others are width:height.
    /// </summary>
    public IReadOnlyList<string> CropAspects { get; } = ["Free", "Original", "1:1", "4:5", "5:4", "3:2", "2:3", "4:3", "3:4", "16:9", "9:16", "1.91:1", "5:7", "7:5"];
    public ICollectionView PhotosView { get; }
    /// <summary>
    /// Raised whenever the preview image should be rendered again.
    /// </summary>
    public event Action? RenderRequested;

    public event Action<string>? ZoomRequested;

    /// <summary>Asks the preview to zoom: "fit" or a factor ("1" = 100 %).</summary>
    public void RequestZoom(string zoom) => ZoomRequested?.Invoke(zoom);

    public IReadOnlyList<LanguageInfo> Languages { get; }
    public System.Array WhiteBalanceModes { get; } = Enum.GetValues<WhiteBalanceMode>();
    public DemosaicMethod[] DemosaicMethods { get; } = [DemosaicMethod.Bilinear, DemosaicMethod.Rcd];
    public System.Array HighlightModes { get; } = Enum.GetValues<HighlightMode>();
    public System.Array NoiseMethods { get; } = Enum.GetValues<NoiseReductionMethod>();

    /// <summary>
    /// The photo shown in the editor. Assigning it runs OnCurrentChanging against the old photo
    /// first, then OnCurrentChanged for the new one.
    /// </summary>
    [ObservableProperty] private PhotoItem? _current;
    [ObservableProperty] private bool _beforeAfter;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _renderInfo = "";
    [ObservableProperty] private string _lensInfo = "";
    [ObservableProperty] private string _batchText = "";
    [ObservableProperty] private double _batchPercent;
    [ObservableProperty] private bool _batchRunning;
    [ObservableProperty] private uint[]? _histogram;
    [ObservableProperty] private int _levelsChannel;
    [ObservableProperty] private int _curveChannel;
    [ObservableProperty] private string _zoomText = "";
    [ObservableProperty] private bool _showClipping;
    [ObservableProperty] private bool _cropMode;
    [ObservableProperty] private bool _wbPicker;
    [ObservableProperty] private bool _straightenTool;
    [ObservableProperty] private int _filterRating;
    [ObservableProperty] private int _filterFlag;
    /// <summary>
    /// Mirrors Current.History.Index after each sync; -1 means no entry.
    /// </summary>
    [ObservableProperty] private int _historyIndex = -1;
    [ObservableProperty] private string _selectionInfo = "";
    [ObservableProperty] private string _uprightInfo = "";
    [ObservableProperty] private bool _spotTool;
    [ObservableProperty] private RetouchMode _spotMode;
    public System.Array RetouchModes { get; } = Enum.GetValues<RetouchMode>();
    [ObservableProperty] private double _spotSize = 8;
    [ObservableProperty] private double _spotFeather = 50;
    [ObservableProperty] private double _spotOpacity = 100;
    [ObservableProperty] private double _dustSensitivity = 50;
    [ObservableProperty] private bool _detectSensorDust = true;
    [ObservableProperty] private bool _detectLensDust = true;
    [ObservableProperty] private bool _visualizeSpots;
    [ObservableProperty] private int _selectedSpotIndex = -1;
    [ObservableProperty] private bool _merging;
    /// <summary>
    /// Set while OnSelectedSpotIndexChanged copies a spot's values into the brush properties, so
    /// their change hooks do not write the rounded values back to the spot.
    /// </summary>
    private bool _syncingBrush;
    [ObservableProperty] private bool _autoSync;
    [ObservableProperty] private string _multiEditText = "";

    /// <summary>
    /// Snapshot of Current's settings at the last propagation point. PropagateEdits diffs against
    /// it, so only what the user changed since then is copied to the other selected photos.
    /// </summary>
    private EditSettings? _syncBase;
    /// <summary>
    /// While true, PropagateEdits only moves the base forward instead of copying. Explicit applies
    /// set it so their result is not echoed again to the selection.
    /// </summary>
    private bool _propagating;
    /// <summary>
    /// Cloned at copy time, so later edits to the source photo do not change what gets pasted.
    /// </summary>
    private EditSettings? _clipboard;
    private readonly DispatcherTimer _commitTimer;
    /// <summary>
    /// History label for the next commit; the last Touch before the timer fires decides it.
    /// </summary>
    private string _pendingLabel = "Edit";

    /// <summary>True while UI controls are being populated programmatically.</summary>
    public bool SuppressTouch { get; set; }

    /// <summary>
    /// Returns Current's settings object itself, not a copy, so writes through it change the photo
    /// immediately and only need a Touch to be committed.
    /// </summary>
    public EditSettings Settings => Current?.Settings ?? Empty;

    /// <summary>The levels channel currently being edited.</summary>
    public LevelsChannel CurrentLevels => LevelsChannel switch
    {
        1 => Settings.Levels.Red,
        2 => Settings.Levels.Green,
        3 => Settings.Levels.Blue,
        _ => Settings.Levels.Master,
    };

    /// <summary>
    /// Maps CurveChannel 1, 2 and 3 to the red, green and blue curves, and any other value to the
    /// master curve. The setter writes straight into the live settings and neither renders nor
    /// commits.
    /// </summary>
    public List<CurvePoint> CurrentCurve
    {
        get => CurveChannel switch
        {
            1 => Settings.Curves.Red,
            2 => Settings.Curves.Green,
            3 => Settings.Curves.Blue,
            _ => Settings.Curves.Master,
        };
        set
        {
            switch (CurveChannel)
            {
                case 1: Settings.Curves.Red = value; break;
                case 2: Settings.Curves.Green = value; break;
                case 3: Settings.Curves.Blue = value; break;
                default: Settings.Curves.Master = value; break;
            }
        }
    }

    /// <summary>
    /// Raises PropertyChanged for each name with SuppressTouch on, so controls that write back
    /// while refreshing do not record an edit. SuppressTouch is cleared by a Background-priority
    /// dispatcher call rather than in the finally, so binding updates queued at higher priority by
    /// these notifications still see it set.
    /// </summary>
    public void Rebind(params string[] names)
    {
        SuppressTouch = true;
        try { foreach (var p in names) OnPropertyChanged(p); }
        finally { _dispatcher.BeginInvoke(() => SuppressTouch = false, DispatcherPriority.Background); }
    }

    public void RebindAll()
    {
        // Drops a spot selection that no longer exists, for example index 2 after an undo leaves
        // only 2 spots.
        if (SelectedSpotIndex >= Settings.Retouch.Spots.Count) SelectedSpotIndex = -1;
        // "Settings" refreshes every binding that goes through Settings; the remaining names are
        // computed from it and need their own notifications.
        Rebind("Settings", nameof(CurrentLevels), nameof(CurrentCurve), nameof(SelectedFilm), nameof(SpotInfo), nameof(LutName));
    }

    // ==================== property change hooks ====================

    partial void OnCurrentChanging(PhotoItem? value)
    {
        if (Current is not null) Current.IsActive = false;
        if (Current is not null) Current.PropertyChanged -= OnCurrentItemChanged;
        if (value is not null) value.IsActive = true;
        // Commits while Current still holds the old photo, so a pending edit lands in its history
        // and sidecar rather than the new photo's.
        CommitPending();
        // A thumbnail refresh still waiting for the old photo runs now, because after the switch
        // the timer's tick would refresh the new photo instead.
        if (Current is not null && _thumbTimer.IsEnabled)
        {
            _thumbTimer.Stop();
            RefreshThumbnail(Current);
        }
    }

    partial void OnCurrentChanged(PhotoItem? value)
    {
        // The auto-sync base starts from the new photo's settings, so nothing edited before the
        // switch is propagated again.
        ResetSyncBase();
        UpdateMultiEdit();
        SelectedSpotIndex = -1;
        UprightInfo = "";
        HistoryItems.Clear();
        if (value is not null)
        {
            // A photo with no history gets an opening entry holding its loaded settings, so its
            // first edit has a state to undo to.
            if (value.History.Items.Count == 0) value.History.Push(Loc.T("History.Open"), value.Settings);
            foreach (var e in value.History.Items) HistoryItems.Add(e);
            HistoryIndex = value.History.Index;
            value.PropertyChanged += OnCurrentItemChanged;
            Thumbs.Enqueue(value);
            // Prefetch the neighbours once the current photo is decoded
            var index = Photos.IndexOf(value);
            // The next photo comes first, then the previous one, then the one after next, and
            // indexes outside the list are dropped. For the first of 5 photos only indexes 1 and 2
            // remain.
            var neighbours = new[] { index + 1, index - 1, index + 2 }
                .Where(i => i >= 0 && i < Photos.Count)
                .Select(i => Photos[i].Path).ToList();
            // Prefetch waits for the current photo's decode so the neighbours do not compete with
            // it. The continuation runs on the thread pool and also runs when the decode failed.
            Preview.GetRawAsync(value.Path).ContinueWith(_ => { Preview.Prefetch(neighbours); }, TaskScheduler.Default);
            UpdateLensInfo();
            UpdateWhiteBalanceDisplay();
        }
        // Rebinding comes after history and lens state are set, so the panels read the new photo's
        // values with SuppressTouch on.
        RebindAll();
        OnPropertyChanged(nameof(CurrentInfo));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        RenderRequested?.Invoke();
    }

    /// <summary>The current photo's metadata arrives after it is shown (ThumbnailService): the info and lens lines follow.</summary>
    private void OnCurrentItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PhotoItem.Metadata)) return;
        OnPropertyChanged(nameof(CurrentInfo));
        UpdateLensInfo();
    }

    partial void OnBeforeAfterChanged(bool value) => RenderRequested?.Invoke();

    partial void OnShowClippingChanged(bool value)
    {
        // Stored in AppSettings but not saved here; it is written when App.Save runs, for example
        // at shutdown.
        App.ShowClipping = value;
        RenderRequested?.Invoke();
    }

    /// <summary>
    /// Crop, the white-balance picker, straighten and the spot tool turn each other off. Turning
    /// crop on leaves straighten alone, because straighten itself switches crop on.
    /// </summary>
    partial void OnCropModeChanged(bool value)
    {
        if (value)
        {
            WbPicker = false;
            SpotTool = false;
        }
        RenderRequested?.Invoke();
    }

    /// <summary>
    /// The picker clears straighten and the spot tool; crop mode stays as it is.
    /// </summary>
    partial void OnWbPickerChanged(bool value)
    {
        if (value)
        {
            StraightenTool = false;
            SpotTool = false;
        }
    }

    /// <summary>
    /// Straighten works inside crop mode, so enabling it switches crop on, which also triggers a
    /// render.
    /// </summary>
    partial void OnStraightenToolChanged(bool value)
    {
        if (value)
        {
            WbPicker = false;
            SpotTool = false;
            CropMode = true;
        }
    }

    partial void OnLevelsChannelChanged(int value) => Rebind(nameof(CurrentLevels));

    partial void OnCurveChannelChanged(int value) => Rebind(nameof(CurrentCurve));

    partial void OnFilterRatingChanged(int value) => PhotosView.Refresh();

    partial void OnFilterFlagChanged(int value) => PhotosView.Refresh();

    /// <summary>
    /// Turning the spot tool off also deselects the current spot.
    /// </summary>
    partial void OnSpotToolChanged(bool value)
    {
        if (value)
        {
            CropMode = false;
            WbPicker = false;
            StraightenTool = false;
        }
        else SelectedSpotIndex = -1;
        RenderRequested?.Invoke();
    }

    /// <summary>
    /// A mode change is discrete, so it is committed at once. The size, feather and opacity hooks
    /// below only render again, leaving the change in the live settings until a later commit
    /// records it.
    /// </summary>
    partial void OnSpotModeChanged(RetouchMode value)
    {
        if (_syncingBrush) return;
        var spot = SelectedSpot;
        if (spot is null || spot.Mode == value) return;
        spot.Mode = value;
        Touch(Loc.T("History.Spot"));
        CommitPending();
    }

    partial void OnSpotSizeChanged(double value)
    {
        if (_syncingBrush) return;
        var spot = SelectedSpot;
        if (spot is null) return;
        // Brush size is in thousandths of the image: 8 becomes a radius of 0.008, after clamping
        // to 0.5–200, so radii range from 0.0005 to 0.2.
        spot.Radius = Math.Clamp(value, 0.5, 200) / 1000;
        RenderRequested?.Invoke();
    }

    partial void OnSpotFeatherChanged(double value)
    {
        if (_syncingBrush) return;
        var spot = SelectedSpot;
        if (spot is null) return;
        // Feather and opacity map 0–100 to 0–1, so 50 becomes 0.5.
        spot.Feather = Math.Clamp(value, 0, 100) / 100;
        RenderRequested?.Invoke();
    }

    partial void OnSpotOpacityChanged(double value)
    {
        if (_syncingBrush) return;
        var spot = SelectedSpot;
        if (spot is null) return;
        spot.Opacity = Math.Clamp(value, 0, 100) / 100;
        RenderRequested?.Invoke();
    }

    partial void OnVisualizeSpotsChanged(bool value) => RenderRequested?.Invoke();

    /// <summary>
    /// Copies the selected spot back into the brush controls: radius 0.008 shows as size 8.0 and
    /// feather 0.5 as 50. The guard keeps the four brush hooks from writing these values back or
    /// committing a Spot entry.
    /// </summary>
    partial void OnSelectedSpotIndexChanged(int value)
    {
        var spot = SelectedSpot;
        if (spot is not null)
        {
            // Show the selected spot's brush without writing it back
            _syncingBrush = true;
            try
            {
                SpotSize = Math.Round(spot.Radius * 1000, 1);
                SpotFeather = Math.Round(spot.Feather * 100);
                SpotOpacity = Math.Round(spot.Opacity * 100);
                SpotMode = spot.Mode;
            }
            finally { _syncingBrush = false; }
        }
        RenderRequested?.Invoke();
    }

    /// <summary>
    /// Pending edits are committed under the old sync state first. The base is then reset so the
    /// new mode diffs only later edits, and App.Save persists the choice immediately.
    /// </summary>
    partial void OnAutoSyncChanged(bool value)
    {
        CommitPending();
        App.AutoSync = value;
        App.Save();
        ResetSyncBase();
        UpdateMultiEdit();
    }

    // ==================== photo management ====================

    public void OpenFolder(string folder)
    {
        // A missing folder is ignored without a status message.
        if (!Directory.Exists(folder)) return;
        // Commits before the list is replaced, so the current photo's pending edit reaches its
        // sidecar.
        CommitPending();
        App.LastFolder = folder;
        // Keeps only files RawDecoder accepts, in name order ignoring case; subfolders are not
        // searched.
        var files = Directory.EnumerateFiles(folder).Where(RawDecoder.IsRawFile).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        LoadFiles(files);
        StatusText = Loc.F("Status.Loaded", files.Count, folder);
    }

    /// <summary>
    /// Replaces the whole list. Each photo's sidecar, if found, is applied before the photo is
    /// added, and SidecarLoaded is set even when there is none.
    /// </summary>
    public void LoadFiles(IReadOnlyList<string> files)
    {
        Photos.Clear();
        foreach (var path in files)
        {
            var item = new PhotoItem(path);
            var sidecar = Sidecars.Load(path);
            if (sidecar is not null) item.ApplySidecar(sidecar);
            item.SidecarLoaded = true;
            Photos.Add(item);
        }
        for (var i = Photos.Count - 1; i >= 0; i--) Thumbs.Enqueue(Photos[i]);
        // Selecting the first photo runs OnCurrentChanged; with an empty list Current becomes
        // null.
        Current = Photos.FirstOrDefault();
    }

    // ==================== edit pipeline ====================

    public string CurrentInfo => Current?.InfoLine ?? "";

    /// <summary>A settings change happened; the newest state is committed shortly after.</summary>
    public void Touch(string label)
    {
        // Ignored while Rebind refreshes controls, or when no photo is shown.
        if (SuppressTouch || Current is null) return;
        // Only the label is stored: the settings were already changed in place, so the commit
        // reads them from the photo.
        _pendingLabel = label;
        RenderRequested?.Invoke();
        // Stop then Start restarts the 600 ms interval. A drag that touches every 100 ms commits
        // once, 600 ms after it ends.
        _commitTimer.Stop();
        _commitTimer.Start();
    }

    /// <summary>Records the pending edit in the current photo's history and persists it.</summary>
    public void CommitPending()
    {
        // Besides the timer tick, this runs before photo switches, undo, copy, batch, merge and
        // similar steps. Stopping first keeps an already queued tick from committing the same
        // state again.
        _commitTimer.Stop();
        var item = Current;
        if (item is null) return;
        // A full history drops its oldest entry as it adds one: the count alone cannot tell a new entry.
        var top = item.History.Index >= 0 ? item.History.Items[item.History.Index] : null;
        item.History.Push(_pendingLabel, item.Settings);
        // If the entry at the index is still the old top object, Push recorded nothing, and the
        // sidecar, thumbnail and propagation steps are skipped.
        if (item.History.Items[item.History.Index] == top) return;   // identical
        // IsEdited is false when the settings match a fresh default, so a photo reset to defaults
        // shows its embedded thumbnail again.
        item.IsEdited = !item.Settings.ContentEquals(new EditSettings());
        SaveSidecar(item);
        SyncHistoryList(item);
        _thumbTimer.Stop();
        _thumbTimer.Start();               // filmstrip thumbs follow edits once the burst settles
        // Propagation runs after the current photo is saved and copies only what differs from
        // _syncBase.
        PropagateEdits(_pendingLabel);
    }

    /// <summary>
    /// Rebuilds the visible history only for the photo being shown. Edits stored on other photos,
    /// by auto-sync or paste, change their history without touching this list.
    /// </summary>
    private void SyncHistoryList(PhotoItem? item)
    {
        if (!ReferenceEquals(item, Current)) return;
        HistoryItems.Clear();
        foreach (var e in item!.History.Items) HistoryItems.Add(e);
        HistoryIndex = item.History.Index;
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    public void SaveSidecar(PhotoItem item)
    {
        // A failed write is shown in the status line and swallowed, so the in-memory edit stays
        // and the caller carries on.
        try { Sidecars.Save(item.Path, item.ToSidecar()); }
        catch (System.Exception ex) { StatusText = Loc.F("Status.SidecarFailed", ex.Message); }
    }

    /// <summary>Applies settings and records them in history immediately.</summary>
    public void ReplaceSettings(EditSettings s, string label)
    {
        if (Current is null) return;
        // Cancels a pending Touch commit, since the given settings replace the live ones as the
        // state to record.
        _commitTimer.Stop();
        Current.Settings = s;
        // Unlike CommitPending, this pushes without checking whether anything changed.
        Current.History.Push(label, s);
        SaveSidecar(Current);
        SyncHistoryList(Current);
        // Rebinding is needed because s is a new object, which controls bound through the old
        // Settings would not see.
        RebindAll();
        UpdateLensInfo();
        RenderRequested?.Invoke();
        _thumbTimer.Stop();
        _thumbTimer.Start();
        PropagateEdits(label);
    }

    /// <summary>
    /// Changes the shown photo without auto-sync copying the change; ForEachTarget uses it because
    /// each selected photo gets its own computed result. Restoring the previous flag lets calls
    /// nest, and resetting the base keeps the next user edit from being diffed against the older
    /// state.
    /// </summary>
    private void ModifyCurrentOnly(string label, System.Action<EditSettings> change)
    {
        var prev = _propagating;
        _propagating = true;
        try { Modify(label, change); }
        finally { _propagating = prev; ResetSyncBase(); }
    }

    /// <summary>True when edits made to the current photo propagate to the other selected ones.</summary>
    public bool IsMultiEdit => AutoSync && Current is not null && SelectedPhotos.Count > 1 && SelectedPhotos.Contains(Current);

    /// <summary>
    /// Cloned so later in-place edits to Current do not alter the base.
    /// </summary>
    private void ResetSyncBase() => _syncBase = Current?.Settings.Clone();

    public void SelectionChanged(List<PhotoItem> selection)
    {
        // Commits before SelectedPhotos changes, so a pending edit propagates to the old selection
        // and not the new one.
        CommitPending();
        SelectedPhotos = selection;
        ResetSyncBase();
        UpdateMultiEdit();
    }

    private void UpdateMultiEdit() => MultiEditText = IsMultiEdit ? Loc.F("Sync.Editing", SelectedPhotos.Count) : "";

    /// <summary>
    /// Current comes first, then the other selected photos, so the shown photo is processed first.
    /// Outside multi-edit, only Current is returned.
    /// </summary>
    private List<PhotoItem> EditTargets()
        => Current is null ? [] : IsMultiEdit ? [Current, .. SelectedPhotos.Where(p => p != Current)] : [Current];

    /// <summary>Copies the just-committed diff to the other selected photos.</summary>
    private void PropagateEdits(string label)
    {
        var cur = Current;
        if (cur is null) return;
        // Even when nothing is copied, the base moves forward, so switching into multi-edit later
        // does not replay older edits.
        if (_propagating || !IsMultiEdit || _syncBase is null) { _syncBase = cur.Settings.Clone(); return; }
        // Only the changes found between _syncBase and the current settings are handed to
        // SettingsDiff.Apply for each other photo, rather than the whole settings object.
        var changes = SettingsDiff.Changes(_syncBase, cur.Settings);
        _syncBase = cur.Settings.Clone();
        if (changes.Count == 0) return;
        var n = 0;
        foreach (var p in SelectedPhotos)
        {
            if (p == cur) continue;
            StoreSettings(p, SettingsDiff.Apply(p.Settings, changes), label);
            n++;
        }
        // The count includes the current photo: with 4 selected, 3 others are updated and the
        // status shows 4.
        StatusText = Loc.F("Status.AutoSynced", label, n + 1);
    }

    /// <summary>
    /// Stores settings for a photo that is not being shown. It gives the photo an opening history
    /// entry if it has none, so it can be undone to its prior state, then pushes, saves and queues
    /// a thumbnail, without rebinding or rendering.
    /// </summary>
    private void StoreSettings(PhotoItem t, EditSettings s, string label)
    {
        if (t.History.Items.Count == 0) t.History.Push(Loc.T("History.Open"), t.Settings);
        t.Settings = s;
        t.History.Push(label, s);
        SaveSidecar(t);
        QueueThumbnail(t);
    }

    /// <summary>
    /// Photos waiting for a thumbnail after background edits; a photo already in the list is not
    /// added twice.
    /// </summary>
    private readonly List<PhotoItem> _thumbQueue = [];
    private readonly DispatcherTimer _thumbTimer;
    /// <summary>
    /// True while one drain loop runs; other calls only add to the queue.
    /// </summary>
    private bool _thumbBusy;

    /// <summary>
    /// Only the first caller drains the queue. Photos added during the 700 ms wait or while a
    /// render is in progress are picked up by the same loop, and photos are rendered one at a time
    /// in queue order.
    /// </summary>
    private async void QueueThumbnail(PhotoItem p)
    {
        if (!_thumbQueue.Contains(p)) _thumbQueue.Add(p);
        if (_thumbBusy) return;
        _thumbBusy = true;
        try
        {
            await Task.Delay(700);   // one pass refreshes however many photos were touched
            while (_thumbQueue.Count > 0)
            {
                var item = _thumbQueue[0];
                _thumbQueue.RemoveAt(0);
                await RefreshThumbnailAsync(item);
            }
        }
        finally { _thumbBusy = false; }
    }

    /// <summary>Updates an edit atomically, applies it immediately and saves the sidecar.</summary>
    public void Modify(string label, System.Action<EditSettings> change)
    {
        if (Current is null) return;
        // Works on a clone and hands it to ReplaceSettings, so the change is applied as a whole
        // and the live object bound to controls is replaced, not mutated.
        var s = Current.Settings.Clone();
        change(s);
        ReplaceSettings(s, label);
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo()
    {
        // Committing first means undo steps back from the latest state instead of losing an
        // uncommitted change.
        CommitPending();
        var s = Current?.History.Undo();
        if (s is null) return;
        Current!.Settings = s;
        SaveSidecar(Current);
        SyncHistoryList(Current);
        RebindAll();
        UpdateLensInfo();
        RenderRequested?.Invoke();
        // Undo on the shown photo also propagates in multi-edit: the diff between _syncBase and
        // the restored settings is copied to the other selected photos.
        PropagateEdits(Loc.T("Menu.Undo"));
    }

    private bool CanUndo() => Current?.History.CanUndo ?? false;

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo()
    {
        CommitPending();
        var s = Current?.History.Redo();
        if (s is null) return;
        Current!.Settings = s;
        SaveSidecar(Current);
        SyncHistoryList(Current);
        RebindAll();
        UpdateLensInfo();
        RenderRequested?.Invoke();
        PropagateEdits(Loc.T("Menu.Redo"));
    }

    private bool CanRedo() => Current?.History.CanRedo ?? false;

    public void GoToHistory(int index)
    {
        // Selecting the entry already active does nothing. Here only the index moves; the history
        // list is not rebuilt.
        if (Current is null || index == Current.History.Index) return;
        var s = Current.History.GoTo(index);
        if (s is null) return;
        Current.Settings = s;
        SaveSidecar(Current);
        HistoryIndex = index;
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        RebindAll();
        UpdateLensInfo();
        RenderRequested?.Invoke();
        PropagateEdits(Loc.T("Panel.History"));
    }

    [RelayCommand]
    private void ResetAll()
    {
        if (Current is null) return;
        // A fresh EditSettings holds the defaults; only the geometry is carried over.
        var s = new EditSettings();
        s.Geometry = Current.Settings.Geometry.Clone();   // keep the crop/rotation frame
        ReplaceSettings(s, Loc.T("History.Reset"));
    }

    [RelayCommand]
    private void CopySettings()
    {
        if (Current is null) return;
        CommitPending();
        _clipboard = Current.Settings.Clone();
        StatusText = Loc.T("Status.Copied");
    }

    /// <summary>
    /// sections picks which parts of the clipboard are copied via EditSettings.With. The targets
    /// are the whole selection, or the shown photo when nothing is selected.
    /// </summary>
    public void PasteSettings(SettingsSection sections)
    {
        if (_clipboard is null) { StatusText = Loc.T("Status.ClipboardEmpty"); return; }
        ApplyToTargets(_clipboard, sections, Loc.T("History.Paste"));
    }

    /// <summary>
    /// Copies the current photo's chosen sections to every other selected photo, whatever AutoSync
    /// is set to, and leaves the current photo unchanged.
    /// </summary>
    public void SyncSettings(SettingsSection sections)
    {
        if (Current is null) return;
        CommitPending();
        var source = Current.Settings.Clone();
        var targets = SelectedPhotos.Where(p => p != Current).ToList();
        foreach (var p in targets) ApplyTo(p, source, sections, Loc.T("History.Sync"));
        StatusText = Loc.F("Status.Synced", targets.Count);
        ResetSyncBase();
    }

    private void ApplyToTargets(EditSettings source, SettingsSection sections, string label)
    {
        // Unlike Targets(), a single selected photo counts here even if it is not the one shown.
        var targets = SelectedPhotos.Count > 0 ? SelectedPhotos.ToList() : Current is null ? [] : [Current];
        var prev = _propagating;
        _propagating = true;   // one explicit apply, no follow-up propagation
        try
        {
            foreach (var p in targets)
            {
                // The shown photo goes through ReplaceSettings so its controls rebind; other
                // photos go through StoreSettings.
                if (p == Current) ReplaceSettings(p.Settings.With(source, sections), label);
                else ApplyTo(p, source, sections, label);
            }
        }
        finally { _propagating = prev; ResetSyncBase(); }
        StatusText = Loc.F("Status.Pasted", targets.Count);
    }

    private void ApplyTo(PhotoItem t, EditSettings source, SettingsSection sections, string label)
    {
        StoreSettings(t, t.Settings.With(source, sections), label);
    }

    /// <summary>
    /// Rating and flag go to the whole selection only when more than one photo is selected;
    /// otherwise only to the shown photo.
    /// </summary>
    private IEnumerable<PhotoItem> Targets() => SelectedPhotos.Count > 1 ? SelectedPhotos : Current is null ? [] : [Current];

    public void SetRating(int r)
    {
        foreach (var p in Targets()) { p.Rating = r; SaveSidecar(p); }
        // Refreshing re-applies the filter, so a photo can disappear from the filmstrip after its
        // rating or flag changes.
        PhotosView.Refresh();
    }

    public void SetFlag(PickFlag f)
    {
        foreach (var p in Targets()) { p.Flag = f; SaveSidecar(p); }
        PhotosView.Refresh();
    }

    /// <summary>
    /// Moves within the filtered, sorted view and clamps at both ends: from the 2nd of 5 visible
    /// photos, delta -3 lands on the 1st. If Current is filtered out, IndexOf gives -1, so delta +1
    /// lands on the first visible photo.
    /// </summary>
    public void Navigate(int delta)
    {
        var list = PhotosView.Cast<PhotoItem>().ToList();
        if (list.Count == 0) return;
        var i = Current is null ? 0 : list.IndexOf(Current);
        i = Math.Clamp(i + delta, 0, list.Count - 1);
        Current = list[i];
    }

    // ==================== film emulation ====================

    public FilmChoice SelectedFilm
    {
        get => FilmChoices.FirstOrDefault(f => f.Id == Settings.Film.PresetId) ?? FilmChoices[0];
        set
        {
            // Ignored while rebinding and when the same look is picked again, so refreshing the
            // list does not add history entries.
            if (SuppressTouch || Current is null || value is null || value.Id == Settings.Film.PresetId) return;
            Modify(Loc.T("History.Film") + ": " + value.Name, s =>
            {
                s.Film.PresetId = value.Id;
                // A look chosen at zero strength would show no effect, so the strength is raised
                // to 100.
                if (s.Film.Strength <= 0) s.Film.Strength = 100;
            });
        }
    }

    public void ApplyPreset(UserPreset p)
    {
        if (Current is null) return;
        // The preset's own sections limit which parts of its settings are applied.
        ApplyToTargets(p.Settings, p.Sections, Loc.T("History.Preset") + ": " + p.Name);
    }

    public void SavePreset(string name, SettingsSection sections)
    {
        if (Current is null) return;
        // Committing first makes the preset include a pending edit. A preset with the same name
        // replaces the listed one.
        CommitPending();
        var p = new UserPreset { Name = name, Sections = sections, Settings = Current.Settings.Clone() };
        Presets.Save(p);
        var existing = UserPresets.FirstOrDefault(x => x.Name == name);
        if (existing is not null) UserPresets.Remove(existing);
        UserPresets.Add(p);
    }

    public void DeletePreset(UserPreset p)
    {
        Presets.Delete(p);
        UserPresets.Remove(p);
    }

    public void SetLut(string? path)
    {
        Modify(Loc.T("History.Lut"), s =>
        {
            s.Lut.Path = path;
            if (s.Lut.Strength <= 0) s.Lut.Strength = 100;
        });
        // Recent LUTs are kept newest first without duplicates; the list is not saved here.
        if (path is not null && !App.RecentLuts.Contains(path))
            App.RecentLuts.Insert(0, path);
    }

    public string LutName => Settings.Lut.Path is { } p ? Path.GetFileNameWithoutExtension(p) : Loc.T("Lut.None");

    // ==================== lens correction ====================

    public void UpdateLensInfo()
    {
        // A manual override wins, shown by its display name or its raw id if the database does not
        // know it. Without metadata yet, a detecting message appears, and OnCurrentItemChanged
        // calls back here when metadata arrives. With metadata, auto-detection uses lens name,
        // makes, model, focal range and aperture.
        var item = Current;
        if (item is null) { LensInfo = ""; return; }
        var meta = item.Metadata;
        var over = item.Settings.Lens.LensOverride;
        if (over is not null)
        {
            LensInfo = LensDb.FindById(over)?.DisplayName ?? over;
            return;
        }
        if (meta is null) { LensInfo = Loc.T("Lens.Detecting"); return; }
        var detected = LensDb.AutoDetect(meta.Lens, meta.LensMake, meta.Make, meta.Model,
            meta.LensMinFocal, meta.LensMaxFocal, 0, meta.Aperture);
        LensInfo = detected is not null ? Loc.T("Lens.Auto") + ": " + detected.DisplayName
            : string.IsNullOrEmpty(meta.Lens) ? Loc.T("Lens.Unknown") : Loc.F("Lens.NotFound", meta.Lens);
    }

    public void SetLens(string? lensId, bool remember)
    {
        // With remember, the choice becomes an alias for this camera make, lens name and focal
        // range, kept both in the database and in the saved app settings. The photo's own override
        // is cleared so detection picks up the alias. A null id removes the alias. Without
        // remember, only this photo's override is set.
        var meta = Current?.Metadata;
        if (remember && meta is not null)
        {
            LensDb.SetAlias(meta.Make, meta.Lens, meta.LensMinFocal, meta.LensMaxFocal, lensId);
            var key = LensDatabase.AliasKey(meta.Make, meta.Lens, meta.LensMinFocal, meta.LensMaxFocal);
            if (lensId is null) App.LensAliases.Remove(key);
            else App.LensAliases[key] = lensId;
            App.Save();
        }
        Modify(Loc.T("History.Lens"), s =>
        {
            s.Lens.LensOverride = remember ? null : lensId;
            // The profile is switched on in both cases.
            s.Lens.ProfileEnabled = true;
        });
        UpdateLensInfo();
    }

    // ==================== white balance display ====================

    public async void UpdateWhiteBalanceDisplay()
    {
        var item = Current;
        if (item is null) return;
        // Custom mode already holds the user's values. For other modes, the effective temperature
        // and tint are computed from the raw data and written into the settings for display.
        var wb = item.Settings.WhiteBalance.Clone();
        if (wb.Mode == WhiteBalanceMode.Custom) return;
        try
        {
            var raw = await Preview.GetRawAsync(item.Path);
            var (temp, tint) = await Preview.InvokeAsync(p => p.DescribeWhiteBalance(raw, wb));
            // The awaits may finish after the user has moved on, so the result is dropped if
            // another photo is shown or the mode changed meanwhile.
            if (item != Current || item.Settings.WhiteBalance.Mode != wb.Mode) return;
            // Written into the live settings with no history entry and no commit.
            item.Settings.WhiteBalance.Temperature = Math.Round(temp);
            item.Settings.WhiteBalance.Tint = Math.Round(tint, 1);
            Rebind("Settings");
        }
        catch { }
    }

    // ==================== auto tools ====================

    public async void PickWhiteBalance(double tx, double ty)
    {
        var item = Current;
        if (item is null) return;
        // The analysis runs on a clone, so edits made while it is in progress do not affect it.
        var s = item.Settings.Clone();
        try
        {
            var raw = await Preview.GetRawAsync(item.Path);
            var result = await Preview.InvokeAsync(p => AutoAdjust.PickWhiteBalance(p, raw, s, tx, ty));
            if (result is null || item != Current) return;
            var (temp, tint) = result.Value;
            Modify(Loc.T("History.WhiteBalance"), x =>
            {
                x.WhiteBalance.Mode = WhiteBalanceMode.Custom;
                // Results are clamped to 2000–50000 K and a tint of −150 to 150, then rounded, so
                // a pick of 61234 K is stored as 50000.
                x.WhiteBalance.Temperature = Math.Round(Math.Clamp(temp, 2000, 50000));
                x.WhiteBalance.Tint = Math.Round(Math.Clamp(tint, -150, 150), 1);
            });
        }
        catch (System.Exception ex) { StatusText = ex.Message; }
    }

    [RelayCommand]
    private async Task AutoTone()
    {
        if (Current is null) return;
        CommitPending();
        // Each target gets its own AutoTone result rather than a copy of the shown photo's.
        await ForEachTarget(Loc.T("History.AutoTone"), async (item, raw) =>
        {
            var s = item.Settings.Clone();
            var t = await Preview.InvokeAsync(p => AutoAdjust.AutoTone(p, raw, s));
            // Returns the change to make instead of storing it, so ForEachTarget decides how each
            // photo is updated.
            return x => x.Tone = t;
        });
    }

    /// <summary>
    /// Runs a per-photo analysis over the target photos (current + any multi-selection).
    /// The current photo's cached source is reused; the others are decoded uncached.
    /// </summary>
    private async Task ForEachTarget(string label,
        Func<PhotoItem, RawImage, Task<Action<EditSettings>?>> compute)
    {
        // Targets are captured once, so a selection change during the awaits does not alter the
        // run. A failure on one photo is shown in the status line and the loop continues.
        var targets = EditTargets();
        var active = Current;
        for (var i = 0; i < targets.Count; i++)
        {
            var item = targets[i];
            if (targets.Count > 1) StatusText = $"{label} {i + 1}/{targets.Count}";
            try
            {
                var raw = item == active
                    ? await Preview.GetRawAsync(item.Path)
                    : await Preview.GetRawUncachedAsync(item.Path);
                var apply = await compute(item, raw);
                if (apply is null) continue;
                // Checked against Current when storing: the shown photo goes through
                // ModifyCurrentOnly, which rebinds it without auto-sync copying its result onto
                // the others.
                if (item == Current) ModifyCurrentOnly(label, apply);
                else { var s = item.Settings.Clone(); apply(s); StoreSettings(item, s, label); }
            }
            catch (System.Exception ex) { StatusText = $"{item.FileName}: {ex.Message}"; }
        }
        // Replaces the last per-photo progress or error text with a summary when several photos
        // were processed.
        if (targets.Count > 1) StatusText = Loc.F("Status.AutoSynced", label, targets.Count);
    }

    [RelayCommand]
    private void AutoWhiteBalance()
    {
        // Only the mode is set; UpdateWhiteBalanceDisplay then fills in the resulting temperature
        // and tint.
        Modify(Loc.T("History.AutoWb"), x => x.WhiteBalance.Mode = WhiteBalanceMode.Auto);
        UpdateWhiteBalanceDisplay();
    }

    [RelayCommand]
    private async Task AutoStraighten()
    {
        if (Current is null) return;
        CommitPending();
        double last = 0;
        await ForEachTarget(Loc.T("History.Straighten"), async (item, raw) =>
        {
            var s = item.Settings.Clone();
            var angle = await Preview.InvokeAsync(p => AutoAdjust.AutoStraighten(p, raw, s));
            if (item == Current) last = angle;   // status refers to the photo shown
            return x => x.Geometry.Angle = angle;
        });
        // In multi-edit, the summary from ForEachTarget stays instead.
        if (!IsMultiEdit) StatusText = Loc.F("Status.Straightened", last.ToString("0.00"));
    }

    public void ApplyStraightenLine(double deviationDegrees)
    {
        // Rotating by -deviation straightens a line that deviates by `deviationDegrees`
        Modify(Loc.T("History.Straighten"), x => x.Geometry.Angle =
            Math.Round(Math.Clamp(x.Geometry.Angle - deviationDegrees, -45, 45), 2));
    }

    // ==================== geometry ====================

    [RelayCommand]
    private void RotateLeft() => Modify(Loc.T("History.Rotate"), s =>
    {
        // Adding 3 modulo 4 is one quarter turn back, so 0 becomes 3. The crop returns to the full
        // frame because the old rectangle belonged to the other orientation.
        s.Geometry.Rotation90 = (s.Geometry.Rotation90 + 3) % 4;
        s.Geometry.Crop = CropRect.Full;
    });

    [RelayCommand]
    private void RotateRight() => Modify(Loc.T("History.Rotate"), s =>
    {
        s.Geometry.Rotation90 = (s.Geometry.Rotation90 + 1) % 4;
        s.Geometry.Crop = CropRect.Full;
    });

    [RelayCommand]
    private void FlipHorizontal() => Modify(Loc.T("History.Flip"), s => s.Geometry.FlipHorizontal = !s.Geometry.FlipHorizontal);

    [RelayCommand]
    private void FlipVertical() => Modify(Loc.T("History.Flip"), s => s.Geometry.FlipVertical = !s.Geometry.FlipVertical);

    /// <summary>
    /// Replaces the whole geometry with defaults except the quarter-turn rotation, so angle, flips,
    /// perspective and crop are all reset.
    /// </summary>
    [RelayCommand]
    private void ResetCrop() => Modify(Loc.T("History.ResetCrop"), s =>
        s.Geometry = new GeometrySettings { Rotation90 = s.Geometry.Rotation90 });

    /// <summary>Full frame size in output orientation (rotation applied), before the crop.</summary>
    public (int Width, int Height)? FrameSize(PhotoItem? item = null)
    {
        // Returns null until the sensor size is known. QuarterTurns combines the camera's
        // orientation flag with the user's rotation, and an odd count swaps the sides, so a
        // 6000×4000 sensor turned once gives 4000×6000.
        item ??= Current;
        if (item is null || item.SensorWidth <= 0) return null;
        var o = GeometryModel.TotalOrientation(item.SensorFlip, item.Settings.Geometry).QuarterTurns;
        return o % 2 == 1 ? (item.SensorHeight, item.SensorWidth) : (item.SensorWidth, item.SensorHeight);
    }

    /// <summary>
    /// Returns width over height: "4:5" gives 0.8 and "1.91:1" gives 1.91. Unreadable text or a
    /// height of zero or less gives null, the same as "Free".
    /// </summary>
    public static double? AspectValue(string aspect, double frameAspect)
    {
        if (aspect == "Free") return null;
        if (aspect == "Original") return frameAspect;
        var parts = aspect.Split(':');
        return parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var w)
            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) && h > 0
                ? w / h : null;
    }

    /// <summary>Adjusts the current crop to the selected fixed aspect ratio, keeping its center and area.</summary>
    public void ApplyCropAspect()
    {
        // Works in pixels of the oriented frame, then converts back to 0–1 fractions of it.
        var size = FrameSize();
        if (Current is null || size is null) return;
        var (fw, fh) = size.Value;
        var g = Settings.Geometry;
        var aspect = AspectValue(g.CropAspect, (double)fw / fh);
        if (aspect is null) return;
        var c = g.Crop;
        var oldW = c.Width * fw;
        var oldH = c.Height * fh;
        var cx = (c.X + c.Width / 2) * fw;
        var cy = (c.Y + c.Height / 2) * fh;
        // Prefer to keep the image area; fall back to the largest fit when it is too small
        var w = oldW;
        // First keeps the old width; if that would make the crop taller than before, keeps the old
        // height instead. A 3000×2000 crop set to 1:1 tries 3000×3000, which is too tall, and so
        // becomes 2000×2000 around the same center.
        var h = oldW / aspect.Value;
        if (h > oldH) { h = oldH; w = oldH * aspect.Value; }
        // A crop with no width or height has no size to keep, so the largest crop of this ratio,
        // centred in the frame, is used instead.
        if (oldW <= 0 || oldH <= 0 || (w >= fw - 1 && h >= fh - 1 && Math.Abs(w / h - aspect.Value) > 0.01))
        {
            w = fw;
            h = fw / aspect.Value;
            if (h > fh) { h = fh; w = fh * aspect.Value; }
            cx = fw / 2.0;
            cy = fh / 2.0;
        }
        // Clamping slides the rectangle back inside the frame when keeping the old center would
        // push an edge outside it.
        var x = Math.Clamp(cx - w / 2, 0, fw - w);
        var y = Math.Clamp(cy - h / 2, 0, fh - h);
        var crop = new CropRect(x / fw, y / fh, w / fw, h / fh);
        Modify(Loc.T("History.Crop"), s => s.Geometry.Crop = crop);
    }

    /// <summary>Analyzes the photos and applies the auto-upright correction.</summary>
    [RelayCommand]
    private async Task ApplyUpright(string mode)
    {
        var item = Current;
        if (item is null) return;
        CommitPending();
        // A null or "Off" mode clears angle, both perspectives and aspect on the current photo
        // only.
        if (mode == null || mode == "Off")
        {
            Modify(Loc.T("History.Upright") + ": " + Loc.T("Upright.Off"), s =>
            {
                s.Geometry.Angle = 0;
                s.Geometry.PerspectiveVertical = 0;
                s.Geometry.PerspectiveHorizontal = 0;
                s.Geometry.Aspect = 0;
            });
            UprightInfo = "";
            return;
        }
        // Unknown mode names are ignored without a message.
        if (!Enum.TryParse<UprightMode>(mode, out var m)) return;
        UprightInfo = Loc.T("Upright.Analyzing");
        var info = Loc.T("Upright.NoLines");
        await ForEachTarget(Loc.T("History.Upright") + ": " + Loc.T("Upright." + mode), async (photo, raw) =>
        {
            var s = photo.Settings.Clone();
            var r = await Preview.InvokeAsync(p => Upright.Solve(p, raw, s, m));
            // A result with no lines and all three angles zero counts as nothing found, and that
            // photo is left unchanged.
            var noResult = r is null || (r.VerticalLines == 0 && r.HorizontalLines == 0
                && r.Roll == 0 && r.Pitch == 0 && r.Yaw == 0);
            // The info text describes only the photo that was shown when the run started.
            if (photo == item && !noResult)
                info = Loc.F("Upright.Result", r!.Roll.ToString("+0.0;-0.0;0"),
                    r.Pitch.ToString("+0.0;-0.0;0"), r.Yaw.ToString("+0.0;-0.0;0"),
                    r.VerticalLines, r.HorizontalLines);
            if (noResult) return null;
            return x => Upright.Apply(x.Geometry, r!);
        });
        // Written only if that photo is still shown; switching photos has already cleared it in
        // OnCurrentChanged.
        if (item == Current) UprightInfo = info;
    }

    // ==================== retouching ====================

    /// <summary>The spot currently being edited, if any is selected.</summary>
    public RetouchSpot? SelectedSpot =>
        SelectedSpotIndex >= 0 && SelectedSpotIndex < Settings.Retouch.Spots.Count
            ? Settings.Retouch.Spots[SelectedSpotIndex] : null;

    /// <summary>
    /// Reports the total number of spots, then the auto-detected sensor spots and the auto-detected
    /// lens spots; manual spots appear only in the total.
    /// </summary>
    public string SpotInfo
    {
        get
        {
            var spots = Settings.Retouch.Spots;
            return spots.Count == 0
                ? Loc.T("Retouch.NoSpots")
                : Loc.F("Retouch.Count", spots.Count, spots.Count(x => x.Auto && !x.Lens), spots.Count(x => x.Auto && x.Lens));
        }
    }

    /// <summary>Adds a spot taken from the source point and selects it.</summary>
    public void AddSpot(double x, double y, double sourceX, double sourceY)
    {
        if (Current is null) return;
        CommitPending();
        var spot = new RetouchSpot
        {
            X = x, Y = y, SourceX = sourceX, SourceY = sourceY,
            Radius = Math.Clamp(SpotSize, 0.5, 200) / 1000,
            Feather = SpotFeather / 100,
            Opacity = SpotOpacity / 100,
            Mode = SpotMode,
        };
        Modify(Loc.T("History.Spot"), s => s.Retouch.Spots.Add(spot));
        // After Modify, the new spot is the last entry, so selecting it shows its values in the
        // brush controls.
        SelectedSpotIndex = Settings.Retouch.Spots.Count - 1;
    }

    /// <summary>
    /// Starts with the source on the spot itself and lets RetouchTools.FindSource choose a nearby
    /// one. On failure, the source moves right by 2.5 radii, clamped to 0–1: x 0.5 with radius
    /// 0.008 gives a source x of 0.52.
    /// </summary>
    public async void AddSpot(double x, double y)
    {
        var item = Current;
        if (item is null) return;
        CommitPending();
        var spot = new RetouchSpot
        {
            X = x, Y = y, SourceX = x, SourceY = y,
            Radius = Math.Clamp(SpotSize, 0.5, 200) / 1000,
            Feather = SpotFeather / 100,
            Opacity = SpotOpacity / 100,
            Mode = SpotMode,
        };
        // Pick a source point near the dust but on similar content
        try
        {
            var s = item.Settings.Clone();
            var raw = await Preview.GetRawAsync(item.Path);
            // The lambda returns 0 only so it fits the result-returning InvokeAsync.
            await Preview.InvokeAsync(p => { RetouchTools.FindSource(p, raw, s, spot); return 0; });
        }
        catch (System.Exception ex)
        {
            StatusText = ex.Message;
            spot.SourceX = Math.Clamp(x + spot.Radius * 2.5, 0, 1);
        }
        // Dropped if another photo was selected while the source was being searched.
        if (item != Current) return;
        Modify(Loc.T("History.Spot"), s => s.Retouch.Spots.Add(spot.Clone()));
        SelectedSpotIndex = Settings.Retouch.Spots.Count - 1;
    }

    /// <summary>Called after dragging a spot in the overlay.</summary>
    public void SpotEdited()
    {
        // The drag has already changed the spot in place; Touch followed by an immediate commit
        // records it without waiting for the timer.
        Touch(Loc.T("History.Spot"));
        CommitPending();
    }

    public void RemoveSpot(int index)
    {
        if (Current is null || index < 0 || index >= Settings.Retouch.Spots.Count) return;
        // Deselects first, so the brush hooks do not act on a spot whose index is about to shift.
        SelectedSpotIndex = -1;
        Modify(Loc.T("History.SpotRemove"), s => s.Retouch.Spots.RemoveAt(index));
    }

    [RelayCommand]
    private void RemoveSelectedSpot() => RemoveSpot(SelectedSpotIndex);

    [RelayCommand]
    private void ClearSpots()
    {
        if (Current is null || Settings.Retouch.Spots.Count == 0) return;
        SelectedSpotIndex = -1;
        Modify(Loc.T("History.SpotClear"), s => s.Retouch.Spots.Clear());
    }

    [RelayCommand]
    private async Task DetectDust()
    {
        var item = Current;
        if (item is null) return;
        CommitPending();
        StatusText = Loc.T("Retouch.Detecting");
        try
        {
            var s = item.Settings.Clone();
            // Earlier auto spots are removed from the copy passed to detection; manual spots stay
            // in it.
            s.Retouch.Spots.RemoveAll(x => x.Auto);
            var sens = DustSensitivity;
            var sensor = DetectSensorDust;
            var lens = DetectLensDust;
            if (!sensor && !lens)
            {
                StatusText = Loc.T("Retouch.NothingToDetect");
                return;
            }
            var raw = await Preview.GetRawAsync(item.Path);
            var found = await Preview.InvokeAsync(p => RetouchTools.DetectDust(p, raw, s, sens, 60, sensor, lens));
            if (item != Current) return;
            SelectedSpotIndex = -1;
            Modify(Loc.T("History.Dust"), x =>
            {
                // Auto spots are removed again from the latest settings, which may differ from the
                // copy taken before the await. The detected set then replaces them while manual
                // spots stay.
                x.Retouch.Spots.RemoveAll(sp => sp.Auto);
                x.Retouch.Spots.AddRange(found);
            });
            StatusText = Loc.F("Retouch.Found", found.Count(x => !x.Lens), found.Count(x => x.Lens));
        }
        catch (System.Exception ex) { StatusText = ex.Message; }
    }

    // ==================== panorama / HDR ====================

    private static readonly (System.Text.RegularExpressions.Regex Regex, string Key)[] MergeMessages =
    [
        (new(@"^Developing frame (\d+)/(\d+)$"),
            "Merge.P.Developing"),
        (new(@"^Aligning (.+)$"),
            "Merge.P.Aligning"),
        (new(@"^Warping (.+)$"),
            "Merge.P.Warping"),
        (new(@"^De-ghosting$"),
            "Merge.P.Deghosting"),
        (new(@"^Merging$"),
            "Merge.P.Merging"),
        (new(@"^Finding features (\d+)/(\d+)$"),
            "Merge.P.Features"),
        (new(@"^Matching (\d+)-(\d+)$"),
            "Merge.P.Matching"),
        (new(@"^Bundle adjustment$"),
            "Merge.P.Bundle"),
        (new(@"^Exposure compensation$"),
            "Merge.P.Exposure"),
        (new(@"^Blending$"),
            "Merge.P.Blending"),
        (new(@"^The frames were taken at different focal lengths \((\d+)-(\d+) mm\)"),
            "Merge.E.Focal"),
        (new(@"^All frames must have the same size"),
            "Merge.E.SameSize"),
        (new(@"^No overlapping frames found"),
            "Merge.E.NoOverlap"),
        (new(@"^Not enough connected frames"),
            "Merge.E.NotConnected"),
    ];

    /// <summary>
    /// The engines report their progress in English; translate it so the operation dialog
    /// and the status line stay in the selected language.
    /// </summary>
    public static string LocalizeMerge(string message)
    {
        // Tries the patterns in order and uses the first match; the captured groups, without the
        // whole-match group, become the format arguments. "Developing frame 2/5" formats
        // Merge.P.Developing with "2" and "5". Text that matches no pattern is returned unchanged.
        foreach (var (regex, key) in MergeMessages)
        {
            var m = regex.Match(message);
            if (m.Success) return Loc.F(key, m.Groups.Cast<System.Text.RegularExpressions.Group>().Skip(1).Select(g => (object)g.Value).ToArray());
        }
        return message;
    }

    public async Task MergeAsync(MergeRequest r, IReadOnlyList<PhotoItem> items, IProgress<string> uiProgress)
    {
        // Each engine message is localized before it reaches the UI's progress handler.
        var progress = new SyncProgress(m => uiProgress.Report(LocalizeMerge(m)));
        if (items.Count < 2) throw new InvalidOperationException(Loc.T("Merge.NeedTwo"));
        CommitPending();
        var paths = items.Select(i => i.Path).ToList();
        // The develop settings come from the first photo in items only.
        var settings = items[0].Settings.Clone();
        Merging = true;
        try
        {
            // Decoding, merging and saving run on a worker thread with their own GPU context and
            // pipeline, which are disposed when the task ends.
            var report = await Task.Run(() =>
            {
                using var gpu = new GpuContext();
                using var pipeline = new RenderPipeline(gpu);
                var raws = new List<RawImage>();
                for (var i = 0; i < paths.Count; i++)
                {
                    progress.Report(Loc.F("Merge.Decoding", i + 1, paths.Count));
                    // Every frame is decoded up front and held in memory until the merge returns.
                    raws.Add(RawDecoder.Decode(paths[i]));
                }
                (RawImage Raw, string Report) result;
                try
                {
                    result = r.Kind == "hdr"
                        ? HdrMerge.Merge(pipeline, raws, settings, r.Hdr, progress)
                        : Panorama.Stitch(pipeline, raws, settings, r.Pano, progress);
                }
                // Engine errors carry English-only messages
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
                { throw new InvalidOperationException(LocalizeMerge(ex.Message), ex); }
                // Releases the list's references to the decoded frames before saving.
                raws.Clear();
                progress.Report(Loc.T("Merge.Saving"));
                MergeOutput.Save(pipeline, result.Raw, r.OutputPath, r.Kind, paths, result.Report);
                return result.Report;
            });

            // Clears any cached decode for the output path, since the merge may have overwritten a
            // file that was already open.
            Preview.Invalidate(r.OutputPath);
            var existing = Photos.FirstOrDefault(x => string.Equals(x.Path, r.OutputPath, StringComparison.OrdinalIgnoreCase));
            // A new result goes right after the photo listed last in items; a result that replaces
            // an existing entry keeps that entry's position.
            var index = existing is null ? Photos.IndexOf(items[^1]) + 1 : Photos.IndexOf(existing);
            if (existing is not null) Photos.Remove(existing);
            var item = new PhotoItem(r.OutputPath) { SidecarLoaded = true };
            var sc = Sidecars.Load(r.OutputPath);
            if (sc is not null) item.ApplySidecar(sc);
            Photos.Insert(Math.Clamp(index, 0, Photos.Count), item);
            Thumbs.Enqueue(item);
            Current = item;
            StatusText = Loc.F("Merge.Done", Path.GetFileName(r.OutputPath)) + "  " + report.Split('\n')[0];
            // Auto-tone runs only on a result without saved edits, for example not when a sidecar
            // found for that path already holds edits.
            if (r.AutoTone && !item.IsEdited) await AutoToneCommand.ExecuteAsync(null);
        }
        finally { Merging = false; }
    }

    /// <summary>
    /// Fire-and-forget entry used by the timer tick and by photo switches; RefreshThumbnailAsync
    /// swallows its own errors.
    /// </summary>
    public async void RefreshThumbnail(PhotoItem? item) => await RefreshThumbnailAsync(item);

    /// <summary>
    /// Regenerates the filmstrip thumbnail from the current edits (develops the full frame,
    /// so the crop is honored — a quarter-size preview would scale-up a tiny crop).
    /// </summary>
    public async Task RefreshThumbnailAsync(PhotoItem? item)
    {
        if (item is null) return;
        // An unedited photo goes back to its embedded thumbnail, with no render.
        if (!item.IsEdited)
        {
            item.RenderedThumbnail = null;
            item.Thumbnail = item.EmbeddedThumbnail;
            return;
        }
        try
        {
            var s = item.Settings.Clone();
            // Uncached decode so thumbnail generation does not evict the selected photo.
            var raw = item == Current
                ? await Preview.GetRawAsync(item.Path)
                : await Preview.GetRawUncachedAsync(item.Path);
            var rgba = await Preview.InvokeAsync(p =>
            {
                // CreateGeometry gives the crop in sensor pixels, and rendering exactly that
                // rectangle keeps detail when the crop is small.
                var rect = p.CreateGeometry(raw, s, true).CropPixels;
                const double target = 320;
                // The longest side is scaled to 320, so a 6000×4000 crop renders at 320×213, and
                // neither side falls below 1.
                var scale = target / Math.Max(rect.Width, rect.Height);
                return p.RenderPreview(raw, s, new PreviewView
                {
                    X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height,
                    OutputWidth = Math.Max(1, (int)(rect.Width * scale)),
                    OutputHeight = Math.Max(1, (int)(rect.Height * scale)),
                    Histogram = false,
                });
            });
            // Four bytes per BGRA pixel give a stride of width × 4.
            var bmp = BitmapSource.Create(rgba.Width, rgba.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, rgba.Bgra, rgba.Width * 4);
            // Freezing makes the bitmap read-only and usable across threads.
            bmp.Freeze();
            item.RenderedThumbnail = bmp;
            item.Thumbnail = bmp;
        }
        catch { }
    }

    // ==================== batch ====================

    private CancellationTokenSource? _batchCts;

    public async Task RunBatchAsync(IReadOnlyList<PhotoItem> items, ExportSettings export)
    {
        // A call while a batch is running, or with no items, is ignored.
        if (BatchRunning || items.Count == 0) return;
        CommitPending();
        App.LastExport = export.Clone();
        App.Save();
        // Each job takes a clone of its photo's settings, so edits made during the export do not
        // affect it.
        var jobs = items.Select(i => new BatchJob(i.Path, i.Settings.Clone())).ToList();
        _batchCts = new CancellationTokenSource();
        BatchRunning = true;
        BatchPercent = 0;
        BatchText = Loc.F("Batch.Starting", jobs.Count);
        var batch = new BatchProcessor();
        try
        {
            var result = await batch.RunAsync(jobs, export,
                new Progress<BatchProgress>(p =>
                {
                    // Finished, failed and skipped jobs all count toward the percentage: 8 done, 1
                    // failed and 1 skipped out of 20 shows 50 %. Max(Total, 1) avoids dividing by
                    // zero.
                    BatchPercent = 100.0 * (p.Completed + p.Failed + p.Skipped) / Math.Max(p.Total, 1);
                    BatchText = Loc.F("Batch.Progress", p.Completed, p.Total, p.Failed, p.FilesPerSecond.ToString("0.0"));
                    if (p.LastError is not null) StatusText = p.LastError;
                }), _batchCts.Token);
            BatchText = Loc.F("Batch.Done", result.Completed, result.Total, result.Failed, result.Elapsed.TotalSeconds.ToString("0.0"));
            // Null when no output file was reported.
            LastExportFolder = result.LastOutput is null ? null : Path.GetDirectoryName(result.LastOutput);
        }
        catch (System.Exception ex)
        {
            // Any exception from the run, including one thrown on cancellation, ends up in the
            // batch text.
            BatchText = ex.Message;
        }
        finally
        {
            BatchRunning = false;
            _batchCts = null;
        }
    }

    /// <summary>Destination of the most recent batch export.</summary>
    public string? LastExportFolder { get; private set; }

    [RelayCommand]
    private void CancelBatch() => _batchCts?.Cancel();

    /// <summary>
    /// Commits and saves first, then cancels a running batch and disposes the thumbnail and preview
    /// services.
    /// </summary>
    public void Shutdown()
    {
        CommitPending();
        App.Save();
        _batchCts?.Cancel();
        Thumbs.Dispose();
        Preview.Dispose();
    }
}
