using System;
using System.Collections.Generic;

namespace Fenreria.Core;

/// <summary>Uma categoria de limpeza: só arquivos dentro destas pastas (e de extensões conhecidas) são tocados.</summary>
public sealed class CleanTarget
{
	public required string Id { get; init; }
	public required string Title { get; init; }
	public string Description { get; init; } = "";
	public bool DefaultOn { get; init; } = true;
	public bool NeedsAdmin { get; init; }
	public bool IsRecycleBin { get; init; }
	/// <summary>
	/// Computed on each call, so folders that appear or vanish between scans are picked up; the
	/// default yields no folders, and the target does nothing.
	/// </summary>
	public Func<IEnumerable<string>> Roots { get; init; } = () => [];
	/// <summary>
	/// A file name wildcard; "*" takes every file under the roots.
	/// </summary>
	public string Pattern { get; init; } = "*";
	public bool Recurse { get; init; } = true;
	/// <summary>Conteúdos em uso (.tmp recém-criados por apps, por exemplo) exigem limiar de idade.</summary>
	public TimeSpan MinAge { get; init; } = TimeSpan.Zero;
}

/// <summary>
/// Kept counts files that matched but were left in place, such as ones in use or younger than
/// MinAge.
/// </summary>
public sealed record CleanResult(long FreedBytes, int Deleted, int Kept);
