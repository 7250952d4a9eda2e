namespace Fenreria.Core;

/// <summary>
/// Base for the operation records; it declares no members of its own.
/// </summary>
public abstract record Op;
