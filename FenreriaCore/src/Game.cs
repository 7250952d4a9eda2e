/*
 * Holds the identification and launch details of one game found in a launcher; each string
 * property starts empty rather than null.
 */
namespace Fenreria.Core;

/// <summary>A game found in some launcher.</summary>
public sealed class Game
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string InstallDir { get; set; } = "";
    public string Exe { get; set; } = "";
    public string LaunchUri { get; set; } = "";
}
