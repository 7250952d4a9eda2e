namespace Fenreria.App;

/// <summary>
/// Art placeholder: the program logos (vector path and brand colour, by catalog id) are not part
/// of this source. The map is empty, so every row falls back to the program's icon or its initial.
/// </summary>
public static class Logos
{
    public static readonly IReadOnlyDictionary<string, (string Path, string Hex)> All = new Dictionary<string, (string Path, string Hex)>();
}
