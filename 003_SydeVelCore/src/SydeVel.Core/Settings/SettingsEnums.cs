namespace SydeVel.Core.Settings;

public enum WhiteBalanceMode { AsShot, Auto, Custom, Daylight, Cloudy, Shade, Tungsten, Fluorescent, Flash }

public enum HighlightMode { Clip, Blend }

/// <summary>Mhc is kept only so that older sidecars load; it is read as Rcd.</summary>
public enum DemosaicMethod { Rcd, Bilinear, Mhc }

public enum PickFlag { None, Pick, Reject }
