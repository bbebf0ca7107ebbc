/*
 * Builds, in code, a modal window that collects options for merging a set of photos either as HDR
 * or as a panorama, then hands a MergeRequest to an async delegate supplied by the caller. The
 * constructor creates the mode-specific controls only when the kind string equals "hdr", and
 * creates the panorama controls otherwise. RunAsync later fills the request fields for absent
 * controls with defaults. RunAsync checks and normalizes the output path and asks before
 * overwriting. It then locks the UI and shows the delegate's progress text. On success it closes
 * with DialogResult true; on failure it restores the controls and shows the error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SydeVel.App.Localization;
using SydeVel.App.ViewModels;
using SydeVel.Core.Merge;

namespace SydeVel.App.Views;

public sealed class MergeDialog : Window
{
    /// <summary>
    /// Passed unchanged into the request. Only the exact value "hdr" selects HDR controls, and any
    /// other value gets the panorama controls.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// The caller's merge work. It is awaited once per run, and any exception it throws is treated
    /// as a failed merge.
    /// </summary>
    private readonly Func<MergeRequest, IProgress<string>, Task> _run;
    private readonly TextBox _output;
    private readonly CheckBox _autoTone;
    /// <summary>
    /// These nullable controls exist for only one mode. The rest stay null for the dialog's
    /// lifetime, so RunAsync must use null-coalescing defaults for them.
    /// </summary>
    private readonly CheckBox? _align;
    private readonly ComboBox? _deghost;
    private readonly ComboBox? _projection;
    private readonly CheckBox? _autoCrop;
    private readonly CheckBox? _exposure;
    private readonly CheckBox? _lens;
    private readonly ComboBox? _maxMp;
    private readonly TextBlock _progress;
    private readonly ProgressBar _bar;
    private readonly Button _ok;
    private readonly Button _cancel;
    private readonly StackPanel _options;
    /// <summary>
    /// True only while the delegate is awaited. The Closing handler refuses to close the window
    /// while it is set.
    /// </summary>
    private bool _running;

    public MergeDialog(string kind, IReadOnlyList<PhotoItem> items, string suggestedPath,
        Func<MergeRequest, IProgress<string>, Task> run)
    {
        _kind = kind;
        _run = run;
        bool hdr = kind == "hdr";
        Title = Loc.T(hdr ? "Merge.HdrTitle" : "Merge.PanoTitle");
        Width = 470;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = (Brush)Application.Current.FindResource("PanelBg");
        Brush muted = (Brush)Application.Current.FindResource("Muted");

        var stack = new StackPanel { Margin = new Thickness(16) };

        // Lists at most six file names. For example, with 9 items the first six are joined with
        // commas, followed by an ellipsis.
        string names = string.Join(", ", items.Take(6).Select(i => i.FileName));
        if (items.Count > 6) names += ", …";
        stack.Children.Add(new TextBlock { Text = Loc.F("Merge.Frames", items.Count), FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = names, Foreground = muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T(hdr ? "Merge.HdrHint" : "Merge.PanoHint"),
            Foreground = muted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });

        _options = new StackPanel();
        if (hdr)
        {
            _align = new CheckBox { Content = Loc.T("Merge.AutoAlign"), IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _options.Children.Add(_align);
            // RunAsync casts the selected index straight to DeghostLevel, so this entry order is
            // the order of that enum as the code uses it. Index 2, the third entry, is
            // preselected.
            _deghost = Combo(new[] { "Off", "Low", "Medium", "High" }.Select(x => (object)Loc.T("Merge.Deghost." + x)).ToArray(), 2);
            _options.Children.Add(Row(Loc.T("Merge.Deghost"), _deghost));
        }
        else
        {
            _projection = Combo(new[] { "Auto", "Spherical", "Cylindrical", "Planar" }.Select(x => (object)Loc.T("Merge.Proj." + x)).ToArray(), 0);
            _options.Children.Add(Row(Loc.T("Merge.Projection"), _projection));
            // RunAsync maps index 0, 1, 2 and 3 to 30, 60, 120 and 250 megapixels. Preselecting
            // index 1 therefore means 60.
            _maxMp = Combo(new object[] { "30 MP", "60 MP", "120 MP", "250 MP" }, 1);
            _options.Children.Add(Row(Loc.T("Merge.MaxSize"), _maxMp));
            _autoCrop = new CheckBox { Content = Loc.T("Merge.AutoCrop"), IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _exposure = new CheckBox { Content = Loc.T("Merge.Exposure"), IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _lens = new CheckBox { Content = Loc.T("Merge.Lens"), IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
            _options.Children.Add(_autoCrop);
            _options.Children.Add(_exposure);
            _options.Children.Add(_lens);
        }
        // Auto tone is created in both modes, so it is the one option that is never null.
        _autoTone = new CheckBox { Content = Loc.T("Merge.AutoTone"), IsChecked = true, Margin = new Thickness(0, 2, 0, 2) };
        _options.Children.Add(_autoTone);

        _options.Children.Add(new TextBlock { Text = Loc.T("Merge.Output"), Margin = new Thickness(0, 10, 0, 4) });
        var outRow = new DockPanel();
        var browse = new Button { Content = Loc.T("Merge.Browse"), Style = (Style)Application.Current.FindResource("SmallButton"), Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        _output = new TextBox { Text = suggestedPath, VerticalContentAlignment = VerticalAlignment.Center };
        // Seeds the save dialog by splitting the current text into folder and file name. The text
        // box changes only when the user confirms the dialog.
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "SYDEVEL HDR (*.aphdr)|*.aphdr",
                FileName = System.IO.Path.GetFileName(_output.Text),
                InitialDirectory = System.IO.Path.GetDirectoryName(_output.Text) ?? "",
            };
            if (dialog.ShowDialog(this) == true) _output.Text = dialog.FileName;
        };
        outRow.Children.Add(browse);
        outRow.Children.Add(_output);
        _options.Children.Add(outRow);
        _options.Children.Add(new TextBlock { Text = Loc.T("Merge.OutputHint"), Foreground = muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        stack.Children.Add(_options);

        _bar = new ProgressBar { Height = 6, IsIndeterminate = true, Margin = new Thickness(0, 14, 0, 4), Visibility = Visibility.Collapsed };
        _progress = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = muted, Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(_bar);
        stack.Children.Add(_progress);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        _ok = new Button { Content = Loc.T("Merge.Run"), IsDefault = true, MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        _ok.Click += async (_, _) => await RunAsync();
        _cancel = new Button { Content = Loc.T("Common.Cancel"), IsCancel = true, MinWidth = 90 };
        buttons.Children.Add(_ok);
        buttons.Children.Add(_cancel);
        stack.Children.Add(buttons);

        Content = stack;
        // Cancelling here also stops closing from the title bar while a merge is running, since
        // the Cancel button alone is just disabled.
        Closing += (_, e) => { if (_running) e.Cancel = true; };
    }

    /// <summary>
    /// Builds a combo box in the shared small style with the given entry preselected.
    /// </summary>
    private static ComboBox Combo(object[] items, int selected)
    {
        var c = new ComboBox { Style = (Style)Application.Current.FindResource("SmallCombo"), ItemsSource = items, SelectedIndex = selected };
        c.Margin = new Thickness(8, 2, 0, 2);
        return c;
    }

    /// <summary>
    /// DockPanel docks the label left by default, and the last child fills the remaining width, so
    /// the control takes the space beside the 150-wide label.
    /// </summary>
    private static DockPanel Row(string label, Control c)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var text = new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(text);
        panel.Children.Add(c);
        return panel;
    }

    private async Task RunAsync()
    {
        string output = _output.Text.Trim();
        // An empty or whitespace-only path returns silently, with no message shown.
        if (output.Length == 0) return;
        // The comparison ignores case, so a name that already ends in the extension in upper case
        // is kept as typed. Otherwise the extension is appended once.
        if (!output.EndsWith(LinearImageFile.Extension, StringComparison.OrdinalIgnoreCase)) output += LinearImageFile.Extension;
        // Relative paths resolve against the process's current directory. Any exception from an
        // unusable path shows the bad-path message and stops the run.
        try { output = System.IO.Path.GetFullPath(output); }
        catch { _progress.Text = Loc.T("Merge.BadPath"); return; }
        string? folder = System.IO.Path.GetDirectoryName(output);
        // The folder must already exist, because nothing here creates it.
        if (folder == null || !System.IO.Directory.Exists(folder))
        {
            _progress.Text = Loc.T("Merge.BadPath");
            return;
        }
        // The prompt appears only if the file exists, and any answer except Yes ends the run.
        if (System.IO.File.Exists(output) &&
            System.Windows.MessageBox.Show(this, Loc.F("Merge.Overwrite", System.IO.Path.GetFileName(output)),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Both option groups are always filled. Fields for absent controls default to true,
        // deghost index 2, projection index 0 and 60 megapixels. Math.Max turns a SelectedIndex of
        // -1, meaning no selection, into 0.
        var req = new MergeRequest
        {
            Kind = _kind,
            OutputPath = output,
            AutoTone = _autoTone.IsChecked ?? false,
            Hdr = new HdrMergeOptions
            {
                AutoAlign = _align?.IsChecked ?? true,
                Deghost = (DeghostLevel)Math.Max(_deghost?.SelectedIndex ?? 2, 0),
            },
            Pano = new PanoramaOptions
            {
                Projection = (PanoProjection)Math.Max(_projection?.SelectedIndex ?? 0, 0),
                AutoCrop = _autoCrop?.IsChecked ?? true,
                ExposureCompensation = _exposure?.IsChecked ?? true,
                LensCorrection = _lens?.IsChecked ?? true,
                MaxMegapixels = (_maxMp?.SelectedIndex ?? 1) switch { 0 => 30, 2 => 120, 3 => 250, _ => 60 },
            },
        };

        // The whole option panel and both buttons are disabled before awaiting, so the request
        // cannot change and no second run can start.
        _running = true;
        _options.IsEnabled = false;
        _ok.IsEnabled = false;
        _cancel.IsEnabled = false;
        _bar.Visibility = Visibility.Visible;
        _progress.Foreground = (Brush)Application.Current.FindResource("Muted");
        // Progress<T> captures the UI synchronization context when it is constructed here, so
        // messages reported from a worker thread update the text block on the UI thread.
        var progress = new Progress<string>(m => _progress.Text = m);
        try
        {
            await _run(req, progress);
            // Cleared before setting DialogResult, because setting it closes the window, and the
            // Closing handler would cancel that close while the flag is set.
            _running = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Restores every control that the start of the run disabled and hides the bar, so the
            // user can adjust options and retry.
            _running = false;
            _options.IsEnabled = true;
            _ok.IsEnabled = true;
            _cancel.IsEnabled = true;
            _bar.Visibility = Visibility.Collapsed;
            _progress.Foreground = Brushes.OrangeRed;
            // For an AggregateException, the first inner exception's message is shown instead of
            // the wrapper's generic text.
            _progress.Text = (ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex).Message;
        }
    }
}
