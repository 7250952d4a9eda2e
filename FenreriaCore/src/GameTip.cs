namespace Fenreria.Core;

/// <summary>One recommendation from game tuning.</summary>
public sealed record GameTip(string Setting, string Value, string Why);
