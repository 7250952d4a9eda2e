namespace Fenreria.Core;

/// <summary>Um achado da checagem da máquina: o que foi visto, o que fazer e, se houver, o botão que resolve.</summary>
public sealed record CheckItem
{
    public string Id { get; init; } = "";
    public string Area { get; init; } = "";
    public CheckLevel Level { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Fix { get; init; } = "";
    /// <summary>
    /// A page name (tweaks, clean, startup...), "hz:&lt;device&gt;|&lt;hz&gt;" for Displays.SetHz, or an
    /// https link; empty when there is nothing to click.
    /// </summary>
    public string Action { get; init; } = "";
    public string ActionLabel { get; init; } = "";
}
