/*
 * Sharpening and noise-reduction parameters for one image; every member is a value type, so
 * MemberwiseClone gives an independent copy.
 */
namespace SydeVel.Core.Settings;

public enum NoiseReductionMethod { Wavelet, Bilateral, NonLocalMeans, Off }

public sealed class DetailSettings
{
    // Sharpening.
    public double SharpenAmount { get; set; } = 25;
    public double SharpenRadius { get; set; } = 1.0;
    public double SharpenThreshold { get; set; } = 10;
    public double SharpenMasking { get; set; }

    /// <summary>
    /// EditSettings.With copies these four under the NoiseReduction flag and the sharpen fields
    /// under the Detail flag.
    /// </summary>
    public NoiseReductionMethod NoiseMethod { get; set; } = NoiseReductionMethod.Wavelet;
    public double LumaStrength { get; set; }
    public double LumaDetail { get; set; } = 50;
    public double ChromaStrength { get; set; } = 25;

    public DetailSettings Clone() => (DetailSettings)MemberwiseClone();
}
