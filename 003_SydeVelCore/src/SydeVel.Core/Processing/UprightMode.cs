namespace SydeVel.Core.Processing;

/// <summary>Automatic perspective modes, in the order the app offers them after "Off".</summary>
public enum UprightMode { Level, Vertical, Auto, Full }
