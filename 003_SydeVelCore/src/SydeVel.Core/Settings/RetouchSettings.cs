/*
 * Spot-removal edits stored as a list of spots; cloning copies the list and each spot, so edits to
 * a copy leave the original untouched.
 */
namespace SydeVel.Core.Settings;

public enum RetouchMode { Heal, Clone }

/// <summary>Retouch = spot remove. Metadata only.</summary>
public sealed class RetouchSpot
{
    public double X { get; set; }          // target, normalized to full image
    public double Y { get; set; }
    /// <summary>
    /// Scaled by the image's long side: on a 6000-pixel side, 0.008 gives a 48-pixel radius.
    /// </summary>
    public double Radius { get; set; } = 0.008;  // × long side
    public double Feather { get; set; } = 0.5;
    public double Opacity { get; set; } = 1.0;
    public RetouchMode Mode { get; set; }
    public bool Auto { get; set; }
    public double SourceX { get; set; }     // manual source
    public double SourceY { get; set; }
    public bool Lens { get; set; }

    public RetouchSpot Clone() => (RetouchSpot)MemberwiseClone();
}

public sealed class RetouchSettings
{
    public List<RetouchSpot> Spots { get; set; } = [];
    public RetouchSettings Clone() => new() { Spots = [.. Spots.Select(x => x.Clone())] };
}
