using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SydeVel.App.Localization;

namespace SydeVel.App.Controls;

/// <summary>
/// One develop slider: a translated label, a slider bound to <see cref="Path"/> under the
/// view model, and a <see cref="NumberEditor"/> that shows and types the slider's value.
/// The slider carries <see cref="Key"/> in its Tag so the window can record the change.
/// </summary>
public sealed class SliderRow : Grid
{
    /// <summary>String key of the label; also the history label of a change.</summary>
    public string Key { get; set; } = "";
    /// <summary>Binding path, e.g. Settings.Tone.Exposure.</summary>
    public string Path { get; set; } = "";
    public double Minimum { get; set; } = -100;
    public double Maximum { get; set; } = 100;
    public double Step { get; set; } = 1;
    public int Decimals { get; set; }
    public string Suffix { get; set; } = "";
    /// <summary>False for rows that set a tool option rather than an edit.</summary>
    public bool Records { get; set; } = true;

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        label.SetBinding(TextBlock.TextProperty, new Binding("[" + Key + "]") { Source = Loc.Instance, Mode = BindingMode.OneWay });
        var slider = new Slider
        {
            Minimum = Minimum, Maximum = Maximum, SmallChange = Step, LargeChange = Step * 10,
            TickFrequency = Step, IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center, Tag = Records ? Key : null,
        };
        slider.SetBinding(Slider.ValueProperty, new Binding(Path));
        var editor = new NumberEditor
        {
            Minimum = Minimum, Maximum = Maximum, Step = Step, Decimals = Decimals,
            ShowPlus = Minimum < 0, Suffix = Suffix,
        };
        editor.SetBinding(NumberEditor.ValueProperty, new Binding(nameof(Slider.Value)) { Source = slider });
        SetColumn(slider, 1);
        SetColumn(editor, 2);
        Children.Add(label);
        Children.Add(slider);
        Children.Add(editor);
    }
}
