/*
 * Shows a formatted number in a TextBlock and, on a click, swaps it for a TextBox in the same Grid
 * cell so the value can be typed, stepped with the arrow keys, or cancelled. BeginEdit opens the
 * box and subscribes to the window's PreviewMouseDown, and Finish closes it, unsubscribes, and
 * parses and commits the text when asked to apply. Commit clamps and rounds the number, then hands
 * it to Apply when set or writes it to Value. The Value, Decimals, ShowPlus and Suffix callbacks
 * redraw the text through UpdateText, and Tab moves the edit to a neighbouring editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SydeVel.App.Localization;

namespace SydeVel.App.Controls;

/// <summary>
/// A slider value that can be typed from the keyboard: a click turns the text
/// into an input box in the same cell.
/// </summary>
public sealed class NumberEditor : Grid
{
    /// <summary>
    /// Static, so it switches click-to-type for every NumberEditor at once; a direct call to
    /// BeginEdit does not check it.
    /// </summary>
    public static bool TypingEnabled { get; set; } = true;

    /// <summary>
    /// Two-way by default, so a Value written by Commit flows back to a bound source; the callback
    /// redraws the shown text.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumberEditor),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberEditor)d).UpdateText()));

    /// <summary>
    /// Minimum and Maximum have no change callback and act only in Commit's clamp, so a Value set
    /// from outside is shown unclamped; Math.Clamp throws if Minimum exceeds Maximum.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberEditor), new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberEditor), new PropertyMetadata(double.MaxValue));

    /// <summary>
    /// Unit for Up/Down in the box; Shift multiplies it by ten.
    /// </summary>
    public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
        nameof(Step), typeof(double), typeof(NumberEditor), new PropertyMetadata(1.0));

    /// <summary>
    /// Clamped to 0..15 wherever it is used, so negative or large values still format and round
    /// without throwing.
    /// </summary>
    public static readonly DependencyProperty DecimalsProperty = DependencyProperty.Register(
        nameof(Decimals), typeof(int), typeof(NumberEditor), new PropertyMetadata(0, (d, _) => ((NumberEditor)d).UpdateText()));

    public static readonly DependencyProperty ShowPlusProperty = DependencyProperty.Register(
        nameof(ShowPlus), typeof(bool), typeof(NumberEditor), new PropertyMetadata(false, (d, _) => ((NumberEditor)d).UpdateText()));

    public static readonly DependencyProperty SuffixProperty = DependencyProperty.Register(
        nameof(Suffix), typeof(string), typeof(NumberEditor), new PropertyMetadata("", (d, _) => ((NumberEditor)d).UpdateText()));

    /// <summary>Handler that applies the value; without it the value is written to Value.</summary>
    public Action<double>? Apply { get; set; }

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public int Decimals { get => (int)GetValue(DecimalsProperty); set => SetValue(DecimalsProperty, value); }
    public bool ShowPlus { get => (bool)GetValue(ShowPlusProperty); set => SetValue(ShowPlusProperty, value); }
    public string Suffix { get => (string)GetValue(SuffixProperty); set => SetValue(SuffixProperty, value); }

    /// <summary>
    /// Frozen brushes can be shared by every instance through the static fields.
    /// </summary>
    static Brush Frozen(Brush b) { b.Freeze(); return b; }
    static readonly Brush HoverBrush = Frozen(new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)));
    static readonly Brush BoxBackground = Frozen(new SolidColorBrush(Color.FromRgb(0x17, 0x18, 0x1B)));
    static readonly Brush BoxBorder = Frozen(new SolidColorBrush(Color.FromRgb(0x4F, 0xA3, 0xFF)));

    // TextBox template without the standard chrome: background and border on a rounded Border.
    static readonly ControlTemplate BoxTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\r\n" +
        "                 xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"TextBox\">\r\n" +
        "    <Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\"\r\n" +
        "            BorderThickness=\"{TemplateBinding BorderThickness}\" CornerRadius=\"3\">\r\n" +
        "        <ScrollViewer x:Name=\"PART_ContentHost\" Focusable=\"False\" VerticalAlignment=\"Center\"\r\n" +
        "                      HorizontalScrollBarVisibility=\"Hidden\" VerticalScrollBarVisibility=\"Hidden\"/>\r\n" +
        "    </Border>\r\n" +
        "</ControlTemplate>");

    readonly TextBlock _text = new()
    {
        FontSize = 12,
        TextAlignment = TextAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Wraps the text to give it a hover background and a click target; MinWidth keeps short
    /// numbers easy to hit.
    /// </summary>
    readonly Border _host = new()
    {
        Child = null,
        MinWidth = 54,
        Padding = new Thickness(4, 1, 4, 1),
        CornerRadius = new CornerRadius(3),
        Background = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
    // Input box: dark background, blue outline; hidden while no edit is in progress.
    readonly TextBox _box = new()
    {
        Width = 64,
        Height = 22,
        MinHeight = 22,
        FontSize = 12,
        Padding = new Thickness(3, 0, 3, 0),
        Template = BoxTemplate,
        Background = BoxBackground,
        BorderBrush = BoxBorder,
        BorderThickness = new Thickness(1),
        Foreground = Brushes.White,
        CaretBrush = Brushes.White,
        SelectionBrush = BoxBorder,
        HorizontalAlignment = HorizontalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// True from BeginEdit until Finish; Finish can be reached from Enter, Escape, Tab, a window
    /// click and focus loss, and this flag lets only the first of those act.
    /// </summary>
    bool _editing;
    /// <summary>
    /// Window whose PreviewMouseDown is subscribed for the current edit, kept so Finish
    /// unsubscribes from that same window.
    /// </summary>
    Window? _window;

    public bool IsEditing => _editing;

    public NumberEditor()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        _host.Child = _text;
        Children.Add(_host);
        Children.Add(_box);

        // The highlight, IBeam cursor and tooltip appear only when typing is possible at the
        // moment the mouse enters.
        _host.MouseEnter += (_, _) => { bool a = TypingEnabled && IsEnabled; _host.Background = a ? HoverBrush : Brushes.Transparent; _host.Cursor = a ? Cursors.IBeam : null; _host.ToolTip = a ? Localization.Loc.T("Slider.TypeTip"): null; };
        _host.MouseLeave += (_, _) => _host.Background = Brushes.Transparent;
        _host.MouseLeftButtonDown += (_, e) =>
        {
            if (!TypingEnabled) { return; }
            BeginEdit();
            e.Handled = true;   // the click goes no further
        };
        _box.PreviewKeyDown += OnBoxKey;
        // Focus has already moved elsewhere, so the value is applied without pulling focus back.
        _box.LostKeyboardFocus += (_, _) => Finish(apply: true, refocus: false);
        UpdateText();
    }

    public void BeginEdit()
    {
        // A disabled or invisible editor is not opened
        if (_editing || !IsEnabled || !IsVisible) { return; }
        _editing = true;
        _box.Text = Format(Value, false);
        // Hidden rather than Collapsed, so the host keeps its size while the box sits over it in
        // the same cell.
        _host.Visibility = Visibility.Hidden;
        _box.Visibility = Visibility.Visible;
        // The box is made visible and laid out before keyboard focus is moved to it.
        _box.UpdateLayout();
        Keyboard.Focus(_box);
        _box.SelectAll();
        // focus may have left during layout: give it back once input is processed
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_editing && !_box.IsKeyboardFocusWithin)
            {
                Keyboard.Focus(_box);
                _box.SelectAll();
            }
        });
        // Subscribing at window level lets a click anywhere outside the box end the edit.
        _window = Window.GetWindow(this);
        if (_window != null) { _window.PreviewMouseDown += OnWindowMouseDown; }
    }

    void OnWindowMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject dep && IsInside(dep, _box)) { return; }
        Finish(apply: true, refocus: true);
    }

    static bool IsInside(DependencyObject? d, DependencyObject ancestor)
    {
        // Uses the visual parent for Visual and Visual3D and the logical parent otherwise, so a
        // click on a content element such as text still walks up to the box.
        for (var cur = d; cur != null; cur = cur is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
        {
            if (cur == ancestor) { return true; }
        }
        return false;
    }

    void OnBoxKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: Finish(apply: true, refocus: true); e.Handled = true; break;
            case Key.Escape: Finish(apply: false, refocus: true); e.Handled = true; break;
            case Key.Up:
            case Key.Down:
            {
                // Unparsable text steps from the current Value; with Step 0.5, Shift+Down on "2"
                // gives 2 - 5 = -3 before Commit clamps it.
                double cur = TryParse(_box.Text, out double p) ? p : Value;
                double step = Step * (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1)
                    * (e.Key == Key.Up ? 1 : -1);
                Commit(cur + step);
                _box.Text = Format(Value, false);
                _box.SelectAll();
                e.Handled = true;
                break;
            }
            case Key.Tab:
            {
                bool back = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                // Opening the neighbour moves focus, which can already end this edit through
                // LostKeyboardFocus; the Finish call then returns early. Refocus is asked only
                // when there is no neighbour.
                NumberEditor? next = Neighbour(back);
                next?.BeginEdit();
                Finish(apply: true, refocus: next == null);
                e.Handled = true;   // the neighbour already took focus, the standard Tab is not needed
                break;
            }
        }
    }

    void Finish(bool apply, bool refocus)
    {
        // Makes Finish a no-op when the edit is already closed.
        if (!_editing) { return; }
        _editing = false;
        if (_window != null)
        {
            _window.PreviewMouseDown -= OnWindowMouseDown;
            _window = null;
        }
        // Text that does not parse commits nothing and the display reverts to Value.
        if (apply && TryParse(_box.Text, out double v)) { Commit(v); }
        // Read before the box is collapsed, because a collapsed box no longer holds focus.
        bool hadFocus = _box.IsKeyboardFocusWithin;
        _box.Visibility = Visibility.Collapsed;
        _host.Visibility = Visibility.Visible;
        _host.Background = Brushes.Transparent;
        UpdateText();
        if (refocus && hadFocus)
        {
            Window? w = Window.GetWindow(this);
            if (w != null) { Keyboard.Focus(w); }
        }
    }

    void Commit(double v)
    {
        // Example: 3.456 with Minimum 0, Maximum 10 and Decimals 1 becomes 3.5; 12 with Maximum 10
        // becomes 10.
        v = Math.Round(Math.Clamp(v, Minimum, Maximum), Math.Clamp(Decimals, 0, 15));
        // -0.0 equals 0, so this replaces it with +0.0; rounding -0.04 to one decimal would
        // otherwise format as "-0.0".
        if (v == 0) { v = 0; }   // no -0
        if (Math.Abs(v - Value) < 1e-12) { return; }   // no echo of the command for the same value
        if (Apply != null) { Apply(v); } else { Value = v; }
    }

    /// <summary>The neighbouring NumberEditor within the nearest ScrollViewer or window, wrapping around.</summary>
    NumberEditor? Neighbour(bool back)
    {
        // Climbs to the nearest ScrollViewer or Window; without either, root ends at the top of
        // the visual tree.
        DependencyObject root = this;
        for (DependencyObject? d = this; d != null; d = VisualTreeHelper.GetParent(d))
        {
            root = d;
            if (d is ScrollViewer or Window) { break; }
        }
        var list = new List<NumberEditor>();
        Collect(root, list);
        int i = list.IndexOf(this);
        // Wraps around: with three editors, going back from index 0 gives (0 + 2) % 3 = 2, and
        // going forward from 2 gives 0. Null when this editor is not in the list or is the only
        // one.
        return i < 0 || list.Count < 2 ? null : list[(i + (back ? list.Count - 1 : 1)) % list.Count];
    }

    static void Collect(DependencyObject d, List<NumberEditor> list)
    {
        // Hidden subtrees are skipped, and a NumberEditor is not descended into; a disabled one is
        // left out.
        if (d is UIElement el && !el.IsVisible) { return; }
        if (d is NumberEditor n) { if (n.IsEnabled) { list.Add(n); } return; }
        int count = VisualTreeHelper.GetChildrenCount(d);
        for (int i = 0; i < count; i++) { Collect(VisualTreeHelper.GetChild(d, i), list); }
    }

    static bool TryParse(string text, out double v)
    {
        // Turns U+2212 minus into a hyphen and comma into a dot, and drops plus signs and ordinary
        // and non-breaking spaces, so text typed in a comma-decimal culture or copied from the
        // display parses with the invariant culture.
        string t = text.Replace('−', '-').Replace(',', '.').Replace("+", "").Replace(" ", "").Replace("\u00A0", "").Trim();
        int end = t.Length;
        // Strips a trailing unit; "12.5ms" becomes "12.5".
        while (end > 0 && !char.IsDigit(t[end - 1]) && t[end - 1] != '.') { end--; }   // «%», «°», «ms»
        // IsFinite rejects values such as "1e400" that parse to infinity.
        return double.TryParse(t.AsSpan(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            && double.IsFinite(v);
    }

    /// <summary>
    /// Uses the current culture, so the separator can be a comma; TryParse maps it back. The plus
    /// sign is added only for positive values.
    /// </summary>
    string Format(double v, bool plus) =>
        (plus && v > 0 ? "+" : "") + v.ToString("F" + Math.Clamp(Decimals, 0, 15), CultureInfo.CurrentCulture);

    void UpdateText()
    {
        _text.Text = Format(Value, ShowPlus) + Suffix;
        // Refreshes the box text only when the user is not typing in it.
        if (_editing && !_box.IsKeyboardFocusWithin) { _box.Text = Format(Value, false); }
    }
}
