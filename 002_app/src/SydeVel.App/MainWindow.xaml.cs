/*
 * Runs the editor window. It builds the view model and attaches the viewer, wires the curve editor
 * and the HSL slider rows made in code, restores window placement from the app settings and saves
 * it on close, and turns control events into view-model calls. The edit handlers take the label
 * key from the control's Tag and record the change under its translated text. The dialog handlers
 * call the view model only when their dialog returns a result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using SydeVel.App.Controls;
using SydeVel.App.Localization;
using SydeVel.App.Services;
using SydeVel.App.ViewModels;
using SydeVel.App.Views;
using SydeVel.Core.Merge;
using SydeVel.Core.Settings;

namespace SydeVel.App;

/// <summary>
/// The editor: tool bar, history and presets, preview, develop panels and filmstrip.
/// Settings are edited in place by bindings; the handlers here record each change
/// with <see cref="MainViewModel.Touch"/> and open the dialogs.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(AppSettings app)
    {
        InitializeComponent();
        // The view model must exist before Viewer.Attach and the curve handlers, all of which
        // reach it through _vm.
        _vm = new MainViewModel(app, Dispatcher);
        DataContext = _vm;
        Viewer.Attach(_vm);
        // Curve changes are recorded under the translated curve-panel label, and the separate
        // committed event calls CommitPending.
        Curve.AddHandler(CurveEditor.CurveChangedEvent, new RoutedEventHandler((_, _) => _vm.Touch(Loc.T("Panel.Curves"))));
        Curve.AddHandler(CurveEditor.CurveCommittedEvent, new RoutedEventHandler((_, _) => _vm.CommitPending()));
        // Builds the HSL panel: three parts times one row per band. Example: part Hue with band
        // index 2 gives the key Hsl.Hue.<name of band 2>, bound to Settings.Color.HslHue[2]. These
        // rows keep the default Records, so each slider carries its key in Tag for the edit
        // handlers.
        foreach (var (part, array) in new[] { ("Hue", "HslHue"), ("Saturation", "HslSaturation"), ("Luminance", "HslLuminance") })
        {
            for (var i = 0; i < ColorSettings.BandNames.Length; i++)
                HslPanel.Children.Add(new SliderRow { Key = $"Hsl.{part}.{ColorSettings.BandNames[i]}", Path = $"Settings.Color.{array}[{i}]" });
        }
        RecentLuts.ItemsSource = app.RecentLuts;

        // A NaN left position means no placement was saved, so the default start-up location
        // stays; otherwise the window is placed at the saved position.
        if (!double.IsNaN(app.WindowLeft))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = app.WindowLeft;
            Top = app.WindowTop;
        }
        Width = app.WindowWidth;
        Height = app.WindowHeight;
        if (app.WindowMaximized) WindowState = WindowState.Maximized;
        FilmRow.Height = new GridLength(app.FilmstripHeight);
        // The last folder is reopened only after the window has loaded.
        Loaded += (_, _) => { if (app.LastFolder is not null) _vm.OpenFolder(app.LastFolder); };
        Closing += (_, _) =>
        {
            // When the window is maximized or minimized, Left, Top, Width and Height are not its
            // normal-size bounds, so RestoreBounds is saved instead; the maximized flag is stored
            // separately and reapplied at start-up.
            var r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            (app.WindowLeft, app.WindowTop, app.WindowWidth, app.WindowHeight) = (r.Left, r.Top, r.Width, r.Height);
            app.WindowMaximized = WindowState == WindowState.Maximized;
            app.FilmstripHeight = FilmRow.ActualHeight;
            _vm.Shutdown();
        };
    }

    // ==================== edits (the control's Tag is the label key) ====================

    private void Edit_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only sliders with a string Tag are recorded; rows built with Records false have a null
        // Tag and stop here, as does every change while SuppressTouch is set or no photo is
        // current.
        if (e.OriginalSource is not Slider { Tag: string key } || _vm.SuppressTouch || _vm.Current is null) return;
        _vm.Touch(Loc.T(key));
        // The renderer reads temperature and tint only in Custom mode
        if (key.StartsWith("WhiteBalance.") && _vm.Settings.WhiteBalance.Mode != WhiteBalanceMode.Custom)
        {
            // The mode is changed directly on the settings object, so Rebind("Settings") follows
            // for the controls bound under Settings.
            _vm.Settings.WhiteBalance.Mode = WhiteBalanceMode.Custom;
            _vm.Rebind("Settings");
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Check boxes are recorded on each click that comes from a box whose Tag is a string key.
        if (e.OriginalSource is CheckBox { Tag: string key }) _vm.Touch(Loc.T(key));
    }

    private void Edit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not ComboBox { Tag: string key } || _vm.SuppressTouch) return;
        _vm.Touch(Loc.T(key));
        // After recording, the white-balance mode and crop-aspect combos also get a view-model
        // follow-up; other keys are only recorded.
        if (key == "WhiteBalance.Mode") _vm.UpdateWhiteBalanceDisplay();
        else if (key == "Geometry.CropAspect") _vm.ApplyCropAspect();
    }

    // ==================== photos ====================

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Starts in an empty initial directory when no folder has been opened before.
        var d = new OpenFolderDialog { InitialDirectory = _vm.App.LastFolder ?? "" };
        if (d.ShowDialog(this) == true) _vm.OpenFolder(d.FolderName);
    }

    private void Filmstrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => _vm.SelectionChanged(Filmstrip.SelectedItems.Cast<PhotoItem>().ToList());

    /// <summary>
    /// The rating is the button's text parsed as an integer, so each rating button's Content must
    /// be a digit string; flag buttons likewise carry a PickFlag name in Tag.
    /// </summary>
    private void Rating_Click(object sender, RoutedEventArgs e) => _vm.SetRating(int.Parse((string)((Button)sender).Content));

    private void Flag_Click(object sender, RoutedEventArgs e) => _vm.SetFlag(Enum.Parse<PickFlag>((string)((Button)sender).Tag));

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are ignored while typing in a text box or while any modifier is held, so
        // digits and letters still reach text fields.
        if (e.OriginalSource is TextBoxBase || Keyboard.Modifiers != ModifierKeys.None) return;
        switch (e.Key)
        {
            // Example: key D3 gives rating 3 (D3 − D0); handled keys set Handled, and any other
            // key returns untouched.
            case >= Key.D0 and <= Key.D5: _vm.SetRating(e.Key - Key.D0); break;
            case Key.P: _vm.SetFlag(PickFlag.Pick); break;
            case Key.X: _vm.SetFlag(PickFlag.Reject); break;
            case Key.U: _vm.SetFlag(PickFlag.None); break;
            case Key.Left: _vm.Navigate(-1); break;
            case Key.Right: _vm.Navigate(1); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>The selected photos in filmstrip order, else the current one.</summary>
    private List<PhotoItem> Targets() => _vm.SelectedPhotos.Count > 0
        ? _vm.Photos.Where(_vm.SelectedPhotos.Contains).ToList()
        : _vm.Current is { } c ? [c] : [];

    private void Zoom_Click(object sender, RoutedEventArgs e) => _vm.RequestZoom((string)((Button)sender).Tag);

    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Nothing happens when the selection is not a code string or matches the loaded language,
        // so choosing the current language neither reloads strings nor saves settings.
        if (LanguageCombo.SelectedValue is not string code || code == Loc.Instance.Language) return;
        Loc.Instance.Load(code);
        _vm.App.Language = code;
        _vm.App.Save();
    }

    // ==================== history, presets, copy / paste ====================

    private void History_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives index -1 and is skipped.
        if (HistoryList.SelectedIndex >= 0) _vm.GoToHistory(HistoryList.SelectedIndex);
    }

    private void PresetApply_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is UserPreset p) _vm.ApplyPreset(p);
    }

    private void PresetDelete_Click(object sender, RoutedEventArgs e)
    {
        if (PresetList.SelectedItem is UserPreset p) _vm.DeletePreset(p);
    }

    private void PresetSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TextInputDialog.Ask(this, Loc.T("Preset.Save"), Loc.T("Preset.Name"), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Saving needs a non-blank name, which is trimmed; a cancelled sections dialog returns
        // null and saves nothing.
        if (SectionsDialog.Ask(this, Loc.T("Preset.Save"), SettingsSection.AllButGeometry) is { } s) _vm.SavePreset(name.Trim(), s);
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (SectionsDialog.Ask(this, Loc.T("Menu.Paste"), SettingsSection.AllButGeometry) is { } s) _vm.PasteSettings(s);
    }

    private void Sync_Click(object sender, RoutedEventArgs e)
    {
        if (SectionsDialog.Ask(this, Loc.T("Menu.Sync"), SettingsSection.AllButGeometry) is { } s) _vm.SyncSettings(s);
    }

    // ==================== LUT and lens ====================

    private void Lut_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFileDialog { Filter = "Cube LUT (*.cube)|*.cube" };
        if (d.ShowDialog(this) == true) _vm.SetLut(d.FileName);
    }

    private void LutNone_Click(object sender, RoutedEventArgs e) => _vm.SetLut(null);

    /// <summary>
    /// Re-reads the bound recent-LUT list each time the drop-down opens.
    /// </summary>
    private void RecentLuts_DropDownOpened(object? sender, EventArgs e) => RecentLuts.Items.Refresh();

    private void RecentLuts_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentLuts.SelectedItem is not string path) return;
        // Clearing the selection lets the same LUT be picked again; the SelectionChanged raised by
        // this reset has no item and returns at the check above.
        RecentLuts.SelectedIndex = -1;
        _vm.SetLut(path);
    }

    private void Lens_Click(object sender, RoutedEventArgs e)
    {
        // The lens dialog opens only when a photo is current, starting from its lens override; the
        // chosen id and Remember flag go to SetLens.
        if (_vm.Current is null) return;
        if (LensDialog.Ask(this, _vm.LensDb, _vm.Settings.Lens.LensOverride) is { } choice) _vm.SetLens(choice.Id, choice.Remember);
    }

    // ==================== export and merge ====================

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Targets the selected photos in filmstrip order, else the current photo; with neither,
        // nothing is exported.
        var items = Targets();
        if (items.Count == 0) return;
        var dlg = new ExportDialog(_vm.App, items.Count) { Owner = this };
        if (dlg.ShowDialog() == true) await _vm.RunBatchAsync(items, dlg.Result);
    }

    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag gives the merge kind; fewer than two target photos only sets a status
        // message.
        var kind = (string)((Button)sender).Tag;
        var items = Targets();
        if (items.Count < 2) { _vm.StatusText = Loc.T("Merge.NeedTwo"); return; }
        // The output path is suggested from the first target's path and the kind, and the callback
        // passes the dialog's two arguments and the captured items to MergeAsync.
        new MergeDialog(kind, items, MergeOutput.SuggestPath(items[0].Path, kind),
            (r, p) => _vm.MergeAsync(r, items, p)) { Owner = this }.ShowDialog();
    }
}
