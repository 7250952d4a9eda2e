namespace Fenreria.Core;

/// <summary>Result of timing one DNS server; AvgMs is -1 when it answered no name.</summary>
public sealed record DnsStats(string Name, string Address, double AvgMs, int Failed);
