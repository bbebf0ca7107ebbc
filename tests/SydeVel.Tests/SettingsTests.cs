/*
 * Checks the JSON round trip of edit settings, diffs carried onto other settings, copying by
 * section, and the sidecar and preset stores on disk. Edited supplies settings differing from the
 * defaults in several sections.
 */
using SydeVel.Core.Settings;

namespace SydeVel.Tests;

public class SettingsTests
{
    /// <summary>
    /// Each call builds a new object, usable as a fresh expected value.
    /// </summary>
    private static EditSettings Edited()
    {
        var s = new EditSettings();
        s.Tone.Exposure = 0.7;
        s.WhiteBalance.Mode = WhiteBalanceMode.Custom;
        s.WhiteBalance.Temperature = 4200;
        s.Raw.Demosaic = DemosaicMethod.Bilinear;
        s.Detail.NoiseMethod = NoiseReductionMethod.NonLocalMeans;
        s.Geometry.Angle = 2.5;
        s.Curves.Master = [new(0, 0), new(0.5, 0.6), new(1, 1)];
        return s;
    }

    [Fact]
    public void JsonRoundTripKeepsEnumNamesAndValues()
    {
        var s = Edited();
        var json = s.ToJson();
        // Enums are serialised by name, not by number.
        Assert.Contains("\"Bilinear\"", json);
        Assert.Contains("\"NonLocalMeans\"", json);
        Assert.True(EditSettings.FromJson(json).ContentEquals(s));
        // Legacy MHC is read as RCD.
        Assert.Equal(DemosaicMethod.Rcd, EditSettings.FromJson(json.Replace("\"Bilinear\"", "\"Mhc\"")).Raw.Demosaic);
    }

    [Fact]
    public void DiffAppliesOnlyTheChangedFields()
    {
        var before = new EditSettings();
        var after = Edited();
        var changes = SettingsDiff.Changes(before, after);
        // Changes are keyed by a path of section and field names, here Tone then Exposure.
        Assert.Contains(changes, c => c.Path.SequenceEqual(["Tone", "Exposure"]));

        var other = new EditSettings();
        other.Tone.Contrast = 30;
        // Contrast is not among the changes, as before and after both keep its default, so the 30
        // set on other survives the apply.
        var applied = SettingsDiff.Apply(other, changes);
        Assert.Equal(0.7, applied.Tone.Exposure);
        Assert.Equal(30, applied.Tone.Contrast);
        Assert.Equal(DemosaicMethod.Bilinear, applied.Raw.Demosaic);
        Assert.Empty(SettingsDiff.Changes(after, after.Clone()));
    }

    [Fact]
    public void WithCopiesOnlyTheChosenSections()
    {
        var target = new EditSettings();
        var source = Edited();
        // Only the Tone and Crop flags are copied: the angle stays 0 and white balance stays at
        // the target's AsShot.
        var r = target.With(source, SettingsSection.Tone | SettingsSection.Crop);
        Assert.Equal(0.7, r.Tone.Exposure);
        Assert.Equal(0, r.Geometry.Angle);
        Assert.Equal(WhiteBalanceMode.AsShot, r.WhiteBalance.Mode);

        // AllButGeometry brings the 4200 temperature but still not the 2.5° angle.
        var all = target.With(source, SettingsSection.AllButGeometry);
        Assert.Equal(4200, all.WhiteBalance.Temperature);
        Assert.Equal(0, all.Geometry.Angle);
    }

    [Fact]
    public void SidecarAndPresetStoresSaveAndLoad()
    {
        var dir = Directory.CreateTempSubdirectory("sydevel-store").FullName;
        var raw = Path.Combine(dir, "a.dng");
        var sidecars = new SidecarStore();
        Assert.Null(sidecars.Load(raw));
        sidecars.Save(raw, new SidecarData { Settings = Edited(), Rating = 4, Flag = PickFlag.Pick });
        // Next to the RAW, the sidecar is the RAW path with Extension appended.
        Assert.True(File.Exists(raw + SidecarStore.Extension));
        var back = sidecars.Load(raw)!;
        Assert.Equal((4, PickFlag.Pick), (back.Rating, back.Flag));
        Assert.True(back.Settings.ContentEquals(Edited()));

        var central = new SidecarStore { StoreNextToRaw = false, CentralFolder = Path.Combine(dir, "central") };
        central.Save(Path.Combine(dir, "b.dng"), new SidecarData { Rating = 2 });
        Assert.Equal(2, central.Load(Path.Combine(dir, "b.dng"))!.Rating);
        // With StoreNextToRaw off, the path lies under CentralFolder.
        Assert.StartsWith(central.CentralFolder, central.GetPath(Path.Combine(dir, "b.dng")));
        // Deleting also removes the older sidecar next to the RAW, which Load would fall back to.
        central.Save(raw, new SidecarData { Rating = 1 });
        central.Delete(raw);
        Assert.Null(central.Load(raw));

        var presets = new PresetStore(Path.Combine(dir, "presets"));
        presets.Save(new UserPreset { Name = "Warm/Bright", Settings = Edited() });
        // This unreadable file is skipped by LoadAll, which Single confirms by finding only the
        // saved preset.
        File.WriteAllText(Path.Combine(presets.Folder, "broken.json"), "{ not json");
        var loaded = Assert.Single(presets.LoadAll());
        // The name with its slash comes back unchanged, and Sections defaults to AllButGeometry
        // when not set.
        Assert.Equal(("Warm/Bright", SettingsSection.AllButGeometry), (loaded.Name, loaded.Sections));
        presets.Delete(loaded);
        Assert.Empty(presets.LoadAll());
    }
}
